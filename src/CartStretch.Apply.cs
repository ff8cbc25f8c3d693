using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AltaTor;

// How each recorded part is replayed for a delta. Every Apply starts from what its entry recorded
// at capture, never from the part's current state, so applying again replaces the last stretch.
internal partial class CartStretch {
    // A step along the cart's axes, in t's own local space.
    private static Vector3 ToLocal(Transform cart, Transform t, Vector3 step) =>
        t.InverseTransformVector(cart.TransformVector(step));

    // A growth along the cart's axes, as a growth along each of t's own axes.
    private static Vector3 GrowthToLocal(Transform cart, Transform t, Vector3 growth) {
        AxisMap(cart, t, out var cartAxis, out var unit);
        var local = Vector3.zero;
        for (var a = 0; a < 3; a++) local[a] = growth[cartAxis[a]] / unit[a];
        return local;
    }

    // A spanning part reaches past the dead zone on both sides, so on a spanned axis each side
    // moves out by delta (PointOffset's rule): it grows by twice delta and its middle stays. On the
    // other axes the whole part moves by its shift.
    private static Vector3 Growth(Vector3 spans, Vector3 delta) => Vector3.Scale(spans, delta) * 2f;

    private partial class TransformBoxEntry {
        internal override void Apply(Transform cart, Transform t, Vector3 delta, HashSet<Mesh> ownMeshes) {
            var box = t.GetComponent<BoxCollider>();
            if (box == null) return;
            // The recorded box with each side moved by the same rule as a mesh's points.
            var min = bounds.min + recipe.PointOffset(bounds.min, spans, shift, delta);
            var max = bounds.max + recipe.PointOffset(bounds.max, spans, shift, delta);
            AxisMap(cart, t, out var cartAxis, out _);
            var scale = localScale;
            for (var a = 0; a < 3; a++) {
                int c = cartAxis[a];
                scale[a] = localScale[a] * (max[c] - min[c]) / Mathf.Max(bounds.size[c], 1e-6f);
            }
            t.localScale = scale;
            t.localPosition = localPosition;
            // Scaling moves a box whose centre is off its pivot, so the middle is put back where the
            // moved bounds want it.
            var offset = (min + max) * 0.5f - CartBounds(cart, box).center;
            t.localPosition = localPosition + (t.parent != null ? ToLocal(cart, t.parent, offset) : offset);
        }
    }

    private partial class BoxEntry {
        internal override void Apply(Transform cart, Transform t, Vector3 delta, HashSet<Mesh> ownMeshes) {
            var boxes = t.GetComponents<BoxCollider>();
            if (index < 0 || index >= boxes.Length) return;
            boxes[index].center = center + ToLocal(cart, t, Vector3.Scale(shift, delta));
            boxes[index].size = size + GrowthToLocal(cart, t, Growth(spans, delta));
        }
    }

    private partial class CapsuleEntry {
        internal override void Apply(Transform cart, Transform t, Vector3 delta, HashSet<Mesh> ownMeshes) {
            var capsules = t.GetComponents<CapsuleCollider>();
            if (index < 0 || index >= capsules.Length) return;
            var capsule = capsules[index];
            capsule.center = center + ToLocal(cart, t, Vector3.Scale(shift, delta));
            // Only the capsule's own axis can span, so only its height grows.
            capsule.height = height + GrowthToLocal(cart, t, Growth(spans, delta))[capsule.direction];
        }
    }

    private partial class MeshEntry {
        internal override void Apply(Transform cart, Transform t, Vector3 delta, HashSet<Mesh> ownMeshes) {
            if (template == null) return; // unreadable: keeps its shape
            var mf = t.GetComponent<MeshFilter>();
            if (mf == null) return;
            // The first Apply on a cart gives it its own copy of the template; later ones reuse it.
            var mesh = mf.sharedMesh;
            if (mesh == null || !ownMeshes.Contains(mesh)) {
                mesh = Object.Instantiate(template);
                mf.sharedMesh = mesh;
                ownMeshes.Add(mesh);
            }
            var moved = new Vector3[cartPoints.Length];
            for (var i = 0; i < moved.Length; i++)
                moved[i] = fromCart.MultiplyPoint3x4(cartPoints[i] + recipe.PointOffset(cartPoints[i], spans, shift, delta));
            mesh.vertices = moved;
            mesh.RecalculateBounds();
        }
    }
}
