// Stand-in for the Unity engine's physics types (UnityEngine): colliders, rigidbodies, joints and the
// box query. There is no simulation: bodies move only when code moves them. Not Unity's code;
// written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The collider's own box, in its transform's space.
        internal abstract bool TryLocalBox(out Bounds box);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool TryLocalBox(out Bounds box)
        {
            box = new Bounds(center, size);
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override bool TryLocalBox(out Bounds box)
        {
            var size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            box = new Bounds(center, size);
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override bool TryLocalBox(out Bounds box)
        {
            box = new Bounds(center, Vector3.one * (radius * 2f));
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override bool TryLocalBox(out Bounds box)
        {
            box = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public Vector3 centerOfMass;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    }

    public class Joint : Component { }

    public static class Physics
    {
        // The enabled colliders on active objects in the mask whose world box meets the query's.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var query = new Bounds(Vector3.zero, halfExtents * 2f);
            var box = Box(query, p => center + orientation * p);
            var hits = new List<Collider>();
            foreach (var go in PlayerLoop.objects.Where(o => o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0))
                foreach (var c in go.GetComponents<Collider>())
                {
                    if (!c.enabled || c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                    if (!c.TryLocalBox(out var local)) continue;
                    var other = WorldBox(local, c.transform);
                    if (Meets(box, other)) hits.Add(c);
                }
            return hits.ToArray();
        }

        // There is no simulation, so no pair of colliders ever collides and there is nothing to ignore.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }

        internal static Bounds WorldBox(Bounds local, Transform t) => Box(local, t.TransformPoint);

        // The axis-aligned box around the eight corners of a box, each mapped by the given function.
        private static Bounds Box(Bounds b, System.Func<Vector3, Vector3> map)
        {
            var result = new Bounds(map(b.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(map(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z)));
            return result;
        }

        private static bool Meets(Bounds a, Bounds b) =>
            a.min.x <= b.max.x && a.max.x >= b.min.x && a.min.y <= b.max.y && a.max.y >= b.min.y &&
            a.min.z <= b.max.z && a.max.z >= b.min.z;
    }

    public static class LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < builtIn.Length ? builtIn[layer] : "";
    }
}
