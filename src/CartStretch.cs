using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace AltaTor;

// Records how each part of a cart moves when the cart is stretched, and replays that for any
// delta. Parts that do not span the cart's centre slide out as a whole. Parts that span it have
// their meshes and box/capsule colliders stretched, and their children are visited in turn. The
// "In Cart" trigger box is handled on its own. Which is which is worked out once, from the cart's
// bounds at capture time.
internal partial class CartStretch {
    private readonly HashSet<string> skipNames;
    private readonly List<Entry> entries = new();
    private Func<Transform, bool> rigid;

    // The cart's local centre and size, which every decision is measured against.
    internal Vector3 Center { get; private set; }
    internal Vector3 Size { get; private set; }

    private const float SpanFraction = 0.5f;   // share of the cart's size a part must cover to span an axis
    private const float DeadZone = 0.05f;      // distance around the centre that counts as the centre

    private CartStretch(HashSet<string> skipNames) => this.skipNames = skipNames;

    /// <summary>Plan how <paramref name="cart"/> stretches; nothing is changed yet. Parts for
    /// which <paramref name="rigid"/> returns true only slide, they never stretch.</summary>
    internal static CartStretch Capture(Transform cart, Vector3 center, Vector3 size,
                                        Func<Transform, bool> rigid = null) {
        var recipe = new CartStretch(new HashSet<string>()) {
            Center = center, Size = size, rigid = rigid,
        };
        foreach (Transform child in cart) recipe.Visit(cart, child);
        Plugin.Log.LogInfo($"Cart stretch: centre {center}, body size {size}, {recipe.entries.Count} parts.");
        return recipe;
    }

    // Replay the plan on a cart for the given delta. Parts that are gone are skipped, and a part
    // that fails is logged without stopping the rest.
    internal void Apply(Transform cart, Vector3 delta, HashSet<Mesh> ownMeshes) {
        foreach (var entry in entries) {
            var t = Find(cart, entry.Path);
            if (t == null) continue;
            try {
                entry.Apply(cart, t, delta, ownMeshes);
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Cart stretch: '{entry.Path}' failed: {e.Message}");
            }
        }
    }

    // The delta for a stretch by the given factor: half the size gained, on each side.
    internal Vector3 DeltaForFactor(Vector3 factor) =>
        Vector3.Scale(Size, factor - Vector3.one) * 0.5f;

    // One child of the cart at a time. A part that spans no axis, or is rigid, slides as a whole
    // subtree. A part that spans the centre gets entries for its mesh and its box and capsule
    // colliders, and its children are visited one by one.
    private void Visit(Transform cart, Transform t) {
        // Skipped parts get no entry, and their children are not visited either.
        if (skipNames.Contains(t.name) || t.name.StartsWith("Item Volume")) return;
        var path = PathOf(cart, t);

        // The cart's trigger box is resized along with the body.
        if (t.name == "In Cart" && t.GetComponent<BoxCollider>() is var box && box != null) {
            entries.Add(new TransformBoxEntry(path, t, CartBounds(cart, box), recipe: this));
            return;
        }

        // Bounds cover the whole subtree, inactive components included, so a part spans if any
        // descendant mesh or collider does.
        var b = TrySubtreeBounds(cart, t, out var span) ? span
                // Colliderless pivot with no real extent: treat it as one point.
                : new Bounds(cart.InverseTransformPoint(t.position), Vector3.zero);
        // A rigid part slides by the shift of its bounds centre even if it spans, and its children
        // move with it rather than getting entries.
        if (!SpansAny(b) || rigid is not null && rigid(t)) {
            entries.Add(new MoveEntry(path, t, shift: Shift(b.center)));
            return;
        }
        var mf = t.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
            entries.Add(new MeshEntry(path, cart, mf, recipe: this));
        foreach (var boxCollider in t.GetComponents<BoxCollider>())
            entries.Add(new BoxEntry(path, cart, boxCollider, recipe: this));
        foreach (var capsule in t.GetComponents<CapsuleCollider>())
            entries.Add(new CapsuleEntry(path, cart, capsule, recipe: this));
        // Children of a spanning part are judged on their own bounds, so one child can stretch
        // while another slides.
        foreach (Transform child in t) Visit(cart, child);
    }

    // A part spans an axis when it reaches past the dead zone on both sides of the centre and
    // covers at least SpanFraction of the cart along that axis.
    private bool Spans(Bounds b, int axis) =>
        b.min[axis] < Center[axis] - DeadZone && b.max[axis] > Center[axis] + DeadZone &&
        b.size[axis] >= Size[axis] * SpanFraction;

    /// <summary>
    /// Example: with centre x 0 and size x 1.2, a part from -0.5 to 0.5 spans x (1.0 ≥ 0.6), but
    /// one from -0.04 to 0.7 does not, because it never gets past -0.05.
    /// </summary>
    private bool SpansAny(Bounds b) => Spans(b, 0) || Spans(b, 1) || Spans(b, 2);

    // A part's step along each cart axis for a whole-cart stretch: along/against where it sits
    // off-centre, nothing where it is level with the middle.
    private Vector3 Shift(Vector3 p) {
        // Example: with centre z 0, a part centred at z 0.3 gets +1, one at z -0.03 gets 0.
        var shift = Vector3.zero;
        for (var a = 0; a < 3; a++) {
            float d = p[a] - Center[a];
            shift[a] = Mathf.Abs(d) < DeadZone ? 0f : Mathf.Sign(d);
        }
        return shift;
    }

    // A part's verdict: which cart axes it spans (stretch) and how it shifts along the others.
    // Axes are decided independently.
    private void Classify(Bounds b, out Vector3 spans, out Vector3 shift) {
        spans = Vector3.zero;
        // A spanned axis drops its shift, so on each axis a part either stretches or slides, never
        // both.
        shift = Shift(b.center);
        for (var a = 0; a < 3; a++) {
            if (Spans(b, a)) {
                spans[a] = 1f;
                shift[a] = 0f;
            }
        }
    }

    // How far one point of a part moves once the cart has stretched: on spanned axes the point
    // follows the side it lies on, on the rest the part's own shift applies.
    private Vector3 PointOffset(Vector3 p, Vector3 spans, Vector3 shift, Vector3 delta) {
        var offset = Vector3.zero;
        for (var a = 0; a < 3; a++) {
            float s = shift[a];
            if (spans[a] > 0f) {
                float d = p[a] - Center[a];
                // This threshold is much tighter than DeadZone, so vertices just off centre still
                // follow their side. Example: with delta x 0.3, a vertex at x -0.4 ends at -0.7,
                // one at x 0.0005 stays.
                s = Mathf.Abs(d) < 1e-3f ? 0f : Mathf.Sign(d);
            }
            offset[a] = s * delta[a];
        }
        return offset;
    }

    // ------------------------------------------------------------------
    // Local AABBs
    // ------------------------------------------------------------------

    // Every mesh box and collider box in a subtree, local to the cart root. False when the
    // subtree has neither.
    private static bool TrySubtreeBounds(Transform cart, Transform root, out Bounds bounds) {
        bounds = default;
        var any = false;
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true)) {
            if (mf.sharedMesh == null) continue;
            Encapsulate(ref bounds, ref any, TransformBounds(mf.sharedMesh.bounds, mf.transform, cart));
        }
        foreach (var c in root.GetComponentsInChildren<Collider>(true)) {
            if (!TryLocalBounds(c, out var local)) continue;
            Encapsulate(ref bounds, ref any, TransformBounds(local, c.transform, cart));
        }
        return any;
    }

    private static void Encapsulate(ref Bounds b, ref bool any, Bounds add) {
        // The first box seeds the result. Encapsulating into a default Bounds would pull in the
        // origin.
        if (!any) { b = add; any = true; }
        else b.Encapsulate(add);
    }

    // The collider's own box, from its own parameters. Mesh colliders carry their mesh's bounds.
    internal static bool TryLocalBounds(Collider c, out Bounds local) {
        switch (c) {
            case BoxCollider box:
                local = new Bounds(box.center, box.size);
                return true;
            case CapsuleCollider cap: {
                // Example: radius 0.2, height 0.3, direction y gives 0.4 × 0.4 × 0.4, since height
                // is never shorter than the diameter.
                var size = Vector3.one * (cap.radius * 2f);
                size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
                local = new Bounds(cap.center, size);
                return true;
            }
            case SphereCollider sphere:
                local = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                return true;
            case MeshCollider meshCollider when meshCollider.sharedMesh != null:
                local = meshCollider.sharedMesh.bounds;
                return true;
            default:
                local = default;
                return false;
        }
    }

    // A box collider's own box as bounds local to the cart.
    internal static Bounds CartBounds(Transform cart, BoxCollider box) =>
        TransformBounds(new Bounds(box.center, box.size), box.transform, cart);

    /// <summary>
    /// All eight corners are carried over and boxed again, so a rotated box grows. A unit square
    /// turned 45° comes out about 1.41 wide.
    /// </summary>
    internal static Bounds TransformBounds(Bounds local, Transform from, Transform to) {
        var centre = local.center;
        var half = local.extents;
        var bounds = new Bounds();
        for (var i = 0; i < 8; i++) {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z.
            var corner = centre + new Vector3(
                (i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y,
                (i & 4) == 0 ? -half.z : half.z);
            var p = to.InverseTransformPoint(from.TransformPoint(corner));
            if (i == 0) bounds = new Bounds(p, Vector3.zero);
            else bounds.Encapsulate(p);
        }
        return bounds;
    }

    /// <summary>
    /// For each local axis of t: the cart axis it mostly points along, and its length in cart
    /// units, kept at least 1e-6 so it is never zero.
    /// </summary>
    private static void AxisMap(Transform cart, Transform t, out int[] cartAxis, out float[] unit) {
        cartAxis = new int[3];
        unit = new float[3];
        for (var a = 0; a < 3; a++) {
            var axis = Vector3.zero;
            axis[a] = 1f;
            var dir = cart.InverseTransformVector(t.TransformVector(axis));
            var m = new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z));
            // Ties go to the lower axis, x before y before z.
            cartAxis[a] = m.x >= m.y && m.x >= m.z ? 0 : m.y >= m.z ? 1 : 2;
            unit[a] = Mathf.Max(dir.magnitude, 1e-6f);
        }
    }

    // "wheels#0/Cylinder#2": child names with sibling indices so same-named children line up.
    private static string PathOf(Transform root, Transform t) {
        var bits = new List<string>();
        for (var node = t; node != null && node != root; node = node.parent) {
            // Index counts earlier siblings with the same name, so the third "Cylinder" becomes
            // "Cylinder#2". The root itself is not part of the path.
            var index = 0;
            if (node.parent != null)
                for (var i = 0; i < node.GetSiblingIndex(); i++)
                    if (node.parent.GetChild(i).name == node.name) index++;
            bits.Add(node.name + "#" + index);
        }
        bits.Reverse();
        return string.Join("/", bits);
    }

    /// <summary>
    /// The reverse of PathOf. Null as soon as a name or its count can't be matched.
    /// </summary>
    private static Transform Find(Transform root, string path) {
        var node = root;
        foreach (var bit in path.Split('/')) {
            // LastIndexOf, because a name may itself contain '#'.
            var hash = bit.LastIndexOf('#');
            var name = bit[..hash];
            var want = int.Parse(bit[(hash + 1)..]);
            Transform next = null;
            foreach (Transform child in node) {
                if (child.name != name) continue;
                // Counts down through same-named children, taking the want-th one.
                if (want-- == 0) { next = child; break; }
            }
            if (next == null) return null;
            node = next;
        }
        return node;
    }

    // ------------------------------------------------------------------
    // Things a stretch does
    // ------------------------------------------------------------------

    // One CPU-readable copy per source mesh, shared by every entry that uses it. A mesh that
    // could not be read is recorded as null and keeps its shape.
    private static readonly Dictionary<Mesh, Mesh> readableCopies = new();

    internal static Mesh ReadableCopy(Mesh src) {
        // Failures are cached as null too, so an unreadable mesh is tried only once.
        if (readableCopies.TryGetValue(src, out var existing)) return existing;
        Mesh copy = null;
        try {
            if (src.isReadable) copy = Object.Instantiate(src);
            else {
                // Not CPU-readable: copy the vertex and index buffers back from the GPU.
                copy = new Mesh { indexFormat = src.indexFormat };
                // The layout has to be set before any buffer data can go in.
                copy.SetVertexBufferParams(src.vertexCount, src.GetVertexAttributes());
                for (var buffer = 0; buffer < src.vertexBufferCount; buffer++) {
                    using var gpu = src.GetVertexBuffer(buffer);
                    var bytes = new byte[gpu.count * gpu.stride];
                    gpu.GetData(bytes);
                    // Bounds recalculation is turned off here. Bounds are copied from the source
                    // further down instead.
                    copy.SetVertexBufferData(bytes, 0, 0, bytes.Length, buffer,
                                             MeshUpdateFlags.DontValidateIndices |
                                             MeshUpdateFlags.DontNotifyMeshUsers |
                                             MeshUpdateFlags.DontRecalculateBounds);
                }
                using var indices = src.GetIndexBuffer();
                var ibytes = new byte[indices.count * indices.stride];
                indices.GetData(ibytes);
                copy.SetIndexBufferParams(indices.count, src.indexFormat);
                copy.SetIndexBufferData(ibytes, 0, 0, ibytes.Length,
                    MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers |
                    MeshUpdateFlags.DontRecalculateBounds);
                // Submeshes are set after the index buffer, which they point into.
                copy.subMeshCount = src.subMeshCount;
                for (var sub = 0; sub < src.subMeshCount; sub++)
                    copy.SetSubMesh(sub, src.GetSubMesh(sub),
                        MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers |
                        MeshUpdateFlags.DontRecalculateBounds);
                copy.bounds = src.bounds;
            }
            copy.name = src.name + " (Readable)";
            // Keeps the copy from being unloaded as unused.
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Reading vertices back checks that the copy really is CPU-readable. A mismatch lands
            // in the catch, and the mesh is recorded as null.
            if (copy.vertexCount != src.vertexCount || copy.vertices.Length != src.vertexCount)
                throw new InvalidOperationException(
                    $"read {copy.vertices.Length} of {src.vertexCount} vertices");
        } catch (Exception e) {
            Plugin.Log.LogWarning($"Cart stretch: couldn't read mesh '{src.name}' ({e.Message}); it keeps its shape.");
            // The half-made copy is kept from unloading, so it is freed here.
            if (copy != null) Object.Destroy(copy);
            copy = null;
        }
        readableCopies[src] = copy;
        return copy;
    }

    private abstract class Entry {
        internal readonly string Path;
        protected Entry(string path) => Path = path;
        // 'delta' is how far each side of the cart has moved out along each cart axis.
        internal abstract void Apply(Transform cart, Transform t, Vector3 delta,
            HashSet<Mesh> ownMeshes);
    }

    // Whole part slides to and fro.
    private class MoveEntry : Entry {
        private readonly Vector3 localPosition;
        private readonly Vector3 shift;   // per-axis: -1, 0 or +1
        internal MoveEntry(string path, Transform t, Vector3 shift) : base(path) {
            localPosition = t.localPosition;
            this.shift = shift;
        }
        internal override void Apply(Transform cart, Transform t, Vector3 delta,
                                     HashSet<Mesh> ownMeshes) {
            // The step is in cart axes. Going through the cart and the parent turns it into the
            // parent's local space, so rotated or scaled parents get the right step.
            var worldOffset = Vector3.Scale(shift, delta);
            var local = t.parent != null ? t.parent.InverseTransformVector(cart.TransformVector(worldOffset))
                                          : worldOffset;
            // Built from the recorded position, not the current one, so applying again replaces
            // the last stretch rather than adding to it.
            t.localPosition = localPosition + local;
        }
    }

    // The cart's trigger box, kept with its original placement and size.
    private partial class TransformBoxEntry : Entry {
        private readonly Vector3 localPosition;
        private readonly Vector3 localScale;
        private readonly Vector3 spans;
        private readonly Vector3 shift;
        private readonly Bounds bounds;
        private readonly CartStretch recipe;
        internal TransformBoxEntry(string path, Transform t, Bounds cartBounds, CartStretch recipe) : base(path) {
            localPosition = t.localPosition;
            localScale = t.localScale;
            bounds = cartBounds;
            this.recipe = recipe;
            recipe.Classify(cartBounds, out spans, out shift);
        }
    }

    private partial class BoxEntry : Entry {
        private readonly int index;
        private readonly Vector3 center, size;
        private readonly Vector3 spans, shift;
        internal BoxEntry(string path, Transform cart, BoxCollider box, CartStretch recipe) : base(path) {
            // Position among the object's box colliders, so the same one can be told apart from
            // its siblings.
            index = Array.IndexOf(box.GetComponents<BoxCollider>(), box);
            center = box.center;
            size = box.size;
            recipe.Classify(CartBounds(cart, box), out spans, out shift);
        }
    }

    private partial class CapsuleEntry : Entry {
        private readonly int index;
        private readonly Vector3 center;
        private readonly Vector3 spans, shift;
        private readonly float height;
        internal CapsuleEntry(string path, Transform cart, CapsuleCollider cap, CartStretch recipe) : base(path) {
            index = Array.IndexOf(cap.GetComponents<CapsuleCollider>(), cap);
            center = cap.center;
            height = cap.height;
            // A capsule can only stretch along its own axis; across it, it shifts as a whole.
            TryLocalBounds(cap, out var local);
            var b = TransformBounds(local, cap.transform, cart);
            recipe.Classify(b, out spans, out shift);
            AxisMap(cart, cap.transform, out var cartAxis, out _);
            // The cart axis the capsule's own direction mostly points along.
            int axis = cartAxis[cap.direction];
            var along = recipe.Shift(b.center);
            // Every other axis is forced to slide by the shift of the capsule's centre.
            for (var a = 0; a < 3; a++)
                if (a != axis) { spans[a] = 0f; shift[a] = along[a]; }
        }
    }

    // A mesh whose vertices are moved one by one.
    private partial class MeshEntry : Entry {
        private readonly Vector3[] vertices;     // the template's own, untouched vertices
        private readonly Vector3[] cartPoints;   // the same vertices in cart-local space
        private readonly Matrix4x4 fromCart;     // cart space back to the mesh's own space
        private readonly Vector3 spans, shift;   // per cart axis: stretch, or shift as a whole
        private readonly Mesh template;          // readable copy of the original mesh
        private readonly CartStretch recipe;
        internal MeshEntry(string path, Transform cart, MeshFilter mf, CartStretch recipe) : base(path) {
            this.recipe = recipe;
            template = ReadableCopy(mf.sharedMesh);
            var worldBounds = TransformBounds(mf.sharedMesh.bounds, mf.transform, cart);
            // Classification is made even for an unreadable mesh.
            recipe.Classify(worldBounds, out spans, out shift);

            // The entry still exists, but it has no vertices to move.
            if (template == null) return; // unreadable: keeps its shape
            vertices = template.vertices;
            cartPoints = new Vector3[vertices.Length];
            // Mesh space to cart space. Its inverse takes moved cart points back.
            var toCart = cart.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            fromCart = toCart.inverse;
            // Cart-space positions are worked out once here, so applying needs no further lookups.
            for (var i = 0; i < vertices.Length; i++)
                cartPoints[i] = toCart.MultiplyPoint3x4(vertices[i]);
        }
    }
}
