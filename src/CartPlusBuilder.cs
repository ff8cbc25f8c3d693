using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AltaTor;

/// <summary>
/// Builds the "Item Cart Plus" prefab from the game's own Item Cart Medium: a copy with a
/// stasis (shrink) button at its far end, stretched to <see cref="SizeMultiplier"/> of the
/// C.A.R.T.'s size and sold at a higher price.
/// </summary>
internal static class CartPlusBuilder
{
    internal const string PrefabName = "Item Cart Plus";
    internal const string DisplayName = "C.A.R.T. Plus";

    private const string CartPath = "Items/Item Cart Medium";

    /// <summary>How much bigger the Plus is than the C.A.R.T. (width, height, length).</summary>
    internal static readonly Vector3 SizeMultiplier = new(1.4f, 1.1f, 1.4f);

    /// <summary>Price multiplier for the Plus.</summary>
    internal const float PriceMultiplier = 1.5f;
    /// <summary>
    /// These are set only by Build, and stay default if it returns before reaching them.
    /// </summary>
    internal static CartStretch Stretch { get; private set; }
    internal static Vector3 FullDelta { get; private set; }
    internal static Bounds BasketSmall { get; private set; }
    internal static Bounds BasketFull { get; private set; }
    internal static Bounds RoomFull { get; private set; }
    /// <summary>
    /// Kept so the dormant holder, and the prefab under it, stay referenced.
    /// </summary>
    private static GameObject holder;

    internal const string MeterName = "Stasis Meter";
    internal const string ButtonBarName = "Cart Handle Bar (Stasis Button)";
    private const float ButtonBarScale = 0.7f;
    /// <summary>Copied frame faces entirely above this height (cart space) become the bar.</summary>
    private const float BarMinY = 0.28f;
    internal const float MeterWidth = 0.6f;
    /// <summary>Name of the generated material on the shrink icon.</summary>
    internal const string IconMaterialName = "Stasis Button Shrink Icon";

    /// <summary>
    /// Builds the prefab and registers it. Returns null if the game's cart cannot be found
    /// (for example after an update that moved or renamed its resources).
    /// </summary>
    internal static GameObject Build()
    {
        var source = Resources.Load<GameObject>(CartPath);
        if (source == null)
        {
            Plugin.Log.LogError("Vanilla C.A.R.T. not found at '" + CartPath + "'. Has the game changed its resource paths?");
            return null;
        }

        var sourceItem = source.GetComponent<ItemAttributes>();
        if (sourceItem == null || sourceItem.item == null || source.GetComponent<PhysGrabCart>() == null)
        {
            Plugin.Log.LogError("Vanilla C.A.R.T. is missing expected components (ItemAttributes / PhysGrabCart).");
            return null;
        }

        // Dormant holder: the copy is deactivated and parented while it is being edited so that
        // nothing runs on it early, and hideFlags keep it out of the hierarchy.
        holder = new GameObject("AltaTor.CartPlus.PrefabHolder");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;

        var cart = Object.Instantiate(source, holder.transform);
        cart.name = PrefabName;
        var cartT = cart.transform;

        LogParts(cart);
        SetupItem(cart, sourceItem.item);

        if (!TryGetBodyBounds(cartT, out var body))
        {
            Plugin.Log.LogError("Couldn't measure the C.A.R.T.'s body; the C.A.R.T. Plus will not be available.");
            return null;
        }

        var center = body.center;
        var inCart = cart.GetComponentInChildren<PhysGrabInCart>(true);
        var inCartCollider = inCart != null ? inCart.GetComponent<BoxCollider>() : null;

        if (inCartCollider != null)
        {
            // The basket collider's x and z become the mirror center; the height stays the body's.
            var inside = CartStretch.CartBounds(cartT, inCartCollider);
            center.x = inside.center.x;
            center.z = inside.center.z;
        }

        CartDebugExport.Export(cartT, "cart_vanilla");
        // The button has to exist before Capture so that the predicate below can pick out its
        // parts.
        AddButton(cartT, center);

        Stretch = CartStretch.Capture(
            cartT,
            center,
            body.size,
            t => t.name == ButtonBarName
                 || t.name == "Cart Handle (Stasis Button)"
                 || t.GetComponent<CartPlusButton>() != null);
        FullDelta = Stretch.DeltaForFactor(SizeMultiplier);

        // Measured before Apply, this is the basket at the C.A.R.T.'s size, and the same collider
        // measured after Apply gives BasketFull. Both stay default when there is no in-cart
        // collider.
        if (inCartCollider != null)
            BasketSmall = CartStretch.CartBounds(cartT, inCartCollider);

        Stretch.Apply(cartT, FullDelta, new HashSet<Mesh>());

        if (inCartCollider != null)
            BasketFull = CartStretch.CartBounds(cartT, inCartCollider);

        bool hasRoom = false;
        Bounds room = default;
        // The union of every solid box collider after stretching, with triggers left out. With no
        // solid collider, RoomFull stays a zero-size box at the origin.
        foreach (var c in cartT.GetComponentsInChildren<BoxCollider>(true))
        {
            if (c.isTrigger) continue;
            var b = CartStretch.CartBounds(cartT, c);
            if (!hasRoom) { room = b; hasRoom = true; }
            else room.Encapsulate(b);
        }
        RoomFull = room;

        Plugin.Log.LogInfo("Room needed to grow back: " + RoomFull.size + " around " + RoomFull.center + " (cart space).");
        Plugin.Log.LogInfo("Basket: " + BasketSmall.size + " at C.A.R.T. size, " + BasketFull.size + " at full size.");

        CartDebugExport.Export(cartT, "cart_plus");
        CartDebugExport.ExportColliders(cartT, "cart_plus_colliders");

        cart.AddComponent<CartPlus>();

        Plugin.Log.LogInfo("Built " + DisplayName + " prefab (" + SizeMultiplier + " x the C.A.R.T.'s width, height, length; walls " + FullDelta + " further out).");
        return cart;
    }

    /// <summary>A copy of the C.A.R.T.'s item with its own name, description and a higher price.</summary>
    private static void SetupItem(GameObject cart, Item source)
    {
        var item = Object.Instantiate(source);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.description = "A wider, longer C.A.R.T. The button on its far end shrinks it, and everything in it, to fit through tight doors.";

        if (source.value != null)
        {
            var value = Object.Instantiate(source.value);
            value.name = "Item Cart Plus Value";
            // For example, a range of 100..200 becomes 150..300.
            value.valueMin *= PriceMultiplier;
            value.valueMax *= PriceMultiplier;
            item.value = value;
        }

        cart.GetComponent<ItemAttributes>().item = item;
    }

    /// <summary>
    /// The C.A.R.T.'s body is its "Cart Mesh" child; its mesh bounds in cart space are the size
    /// that the stretch follows.
    /// </summary>
    private static bool TryGetBodyBounds(Transform cartT, out Bounds body)
    {
        body = default;

        var mesh = cartT.Find("Cart Mesh");
        var mf = mesh != null ? mesh.GetComponent<MeshFilter>() : null;
        if (mf == null || mf.sharedMesh == null)
            return false;

        body = CartStretch.TransformBounds(mf.sharedMesh.bounds, mf.transform, cartT);
        // A body under 0.1 in any direction counts as not measured, which stops the build.
        return body.size.x > 0.1f && body.size.y > 0.1f && body.size.z > 0.1f;
    }

    /// <summary>
    /// Puts a stasis button on the cart's far end: turned copies of the handle, of its collider
    /// (narrowed, carrying the button script), of the handle-end wall colliders that have no
    /// counterpart at the far end, of the handle frame and of the body's parts behind the cut,
    /// plus a recharge meter mirrored from the haul screen.
    /// </summary>
    private static void AddButton(Transform cartT, Vector3 center)
    {
        var handle = cartT.Find("Cart Handle");
        var grabPoint = cartT.Find("Cart Grab Point");

        // The handle's collider is the wall collider closest to the grab point.
        Transform handleCollider = null;
        float best = float.MaxValue;
        if (grabPoint != null)
        {
            foreach (Transform t in cartT)
            {
                if (t.name != "Cart Wall Collider") continue;
                var box = t.GetComponentInChildren<BoxCollider>(true);
                if (box == null) continue;
                // Find with a plain name looks only at direct children, so the grab point's
                // localPosition is already in cart space and can be compared with collider centers
                // directly.
                float d = Vector3.Distance(CartStretch.CartBounds(cartT, box).center, grabPoint.localPosition);
                if (d < best) { best = d; handleCollider = t; }
            }
        }

        if (handle == null || handleCollider == null)
        {
            Plugin.Log.LogError("The C.A.R.T.'s handle wasn't found (mesh: " + (handle != null) + ", collider: " + (handleCollider != null)
                + "); the C.A.R.T. Plus will have no stasis button.");
            return;
        }

        var body = cartT.Find("Cart Mesh");
        var bodyFilter = body != null ? body.GetComponent<MeshFilter>() : null;
        // The fallback is used when the body mesh can't be read.
        float farEnd = bodyFilter != null && bodyFilter.sharedMesh != null
            ? CartStretch.TransformBounds(bodyFilter.sharedMesh.bounds, body, cartT).max.z
            : center.z + 0.97f;
        // The far end mirrored through the center gives the handle end, pushed 0.005 further out
        // so faces lying exactly on it don't count. With center.z 0 and farEnd 0.97 the cut is at
        // z -0.975, and faces below it belong to the handle end.
        float frameCut = 2f * center.z - farEnd - 0.005f;

        var copied = new List<string>();
        TurnedCopy(handle, cartT, center).name = "Cart Handle (Stasis Button)";
        copied.Add(handle.name);

        var button = TurnedCopy(handleCollider, cartT, center);
        // The button keeps the wall-collider name, so the wall loop below has to skip it
        // explicitly.
        button.name = handleCollider.name;
        Object.DestroyImmediate(button.GetComponent<MeshRenderer>());
        button.AddComponent<CartPlusButton>();
        copied.Add("handle collider");
        var scale = button.transform.localScale;
        // Narrowed across only, matching the bar's width scale.
        button.transform.localScale = new Vector3(scale.x * ButtonBarScale, scale.y, scale.z);

        // Finds the turned handle copy named above, not the original handle.
        var knobs = cartT.Find("Cart Handle (Stasis Button)");
        if (knobs != null)
            SetShrinkIcon(knobs);

        // Wall colliders at the handle end, and the bounds of all the others.
        var handleEnd = new List<Transform>();
        var existing = new List<Bounds>();
        foreach (Transform t in cartT)
        {
            if (t.name != "Cart Wall Collider" || t == handleCollider || t == button.transform) continue;
            var box = t.GetComponentInChildren<BoxCollider>(true);
            if (box == null) continue;
            var b = CartStretch.CartBounds(cartT, box);
            existing.Add(b);
            // Colliders centered more than 0.3 toward the handle from the center count as the
            // handle end. The others only serve as the far end's existing walls in the duplicate
            // check.
            if (b.center.z < center.z - 0.3f)
                handleEnd.Add(t);
        }

        foreach (var t in handleEnd)
        {
            var b = CartStretch.CartBounds(cartT, t.GetComponentInChildren<BoxCollider>(true));
            var mirror = new Vector3(2f * center.x - b.center.x, b.center.y, 2f * center.z - b.center.z);
            // A match within 0.08 in both center and size means the mirrored spot is already
            // covered.
            if (existing.Exists(o => Vector3.Distance(o.center, mirror) < 0.08f && Vector3.Distance(o.size, b.size) < 0.08f))
                continue; // the far end already has one

            var copy = TurnedCopy(t, cartT, center);
            copy.name = t.name;
            Object.DestroyImmediate(copy.GetComponent<MeshRenderer>());
            copied.Add(string.Format("collider {0:F2}x{1:F2}x{2:F2} at z {3:F2}", b.size.x, b.size.y, b.size.z, b.center.z));
        }

        if (body != null)
        {
            if (CopyHandleFrame(body, cartT, center, frameCut))
                copied.Add("handle frame");

            foreach (Transform part in body)
            {
                var mf = part.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // Only parts that end before the cut, and so lie entirely at the handle end, are
                // turned around.
                if (CartStretch.TransformBounds(mf.sharedMesh.bounds, part, cartT).max.z >= frameCut) continue;

                TurnedCopy(part, cartT, center).name = part.name + " (Stasis Button)";
                copied.Add(part.name);
            }
        }

        if (TryGetScreenBounds(cartT, out var screen))
        {
            var sc = screen.center;
            AddMeter(cartT, new Vector3(2f * center.x - sc.x, sc.y, 2f * center.z - sc.z), screen.size);
        }
        else
        {
            Plugin.Log.LogWarning("Stasis button: the haul screen wasn't found; no recharge meter.");
        }

        Plugin.Log.LogInfo(string.Format("Stasis button: copied {0} to the far end (frame cut at z={1:F2}, far end z={2:F2}).",
            string.Join(", ", copied), frameCut, farEnd));
    }

    /// <summary>The haul screen's bounds in cart space (its own mesh, or all meshes under it).</summary>
    private static bool TryGetScreenBounds(Transform cartT, out Bounds bounds)
    {
        bounds = default;
        var screen = cartT.Find("Screen/Display Wide") ?? cartT.Find("Screen");
        if (screen == null)
            return false;

        var mf = screen.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            bounds = CartStretch.TransformBounds(mf.sharedMesh.bounds, screen, cartT);
            return true;
        }

        bool found = false;
        foreach (var f in screen.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            var b = CartStretch.TransformBounds(f.sharedMesh.bounds, f.transform, cartT);
            if (!found) { bounds = b; found = true; }
            else bounds.Encapsulate(b);
        }
        return found;
    }

    /// <summary>
    /// Copies the body mesh's faces past <paramref name="zCut"/> (the handle end), and the pieces
    /// that stick out past it, turned around to the far end. Faces entirely above
    /// <see cref="BarMinY"/> become the bar (narrowed to ButtonBarScale), the rest the frame.
    /// </summary>
    /// <param name="zCut">Cart-space z at the handle end; faces beyond it are copied.</param>
    private static bool CopyHandleFrame(Transform body, Transform cartT, Vector3 c, float zCut)
    {
        var mf = body.GetComponent<MeshFilter>();
        var mr = body.GetComponent<MeshRenderer>();
        var source = mf != null && mf.sharedMesh != null ? CartStretch.ReadableCopy(mf.sharedMesh) : null;
        if (source == null || mr == null)
        {
            Plugin.Log.LogWarning("Stasis button: couldn't read the body mesh; the far handle has no frame.");
            return false;
        }

        var toCart = cartT.worldToLocalMatrix * mf.transform.localToWorldMatrix;
        var verts = source.vertices;
        var norms = source.normals;
        var uvs = source.uv;

        var v = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++) v[i] = toCart.MultiplyPoint3x4(verts[i]);

        // Vertices that belong together (a face split into two material subsets, for instance)
        // travel together, decided once on the original vertices.
        var parent = new int[verts.Length];
        // Union-find with path halving: each step points a node at its grandparent, so later
        // lookups stay short.
        int Root(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        void Join(int a, int b) { a = Root(a); b = Root(b); if (a != b) parent[a] = b; }
        for (int i = 0; i < verts.Length; i++) parent[i] = i;
        var seen = new Dictionary<Vector3Int, int>();
        for (int i = 0; i < verts.Length; i++)
        {
            // Positions are rounded to thousandths of a cart unit. Vertices within half of that
            // share a key and are joined even when the mesh stores them separately for different
            // normals, UVs or submeshes.
            var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 1000), Mathf.RoundToInt(v[i].y * 1000), Mathf.RoundToInt(v[i].z * 1000));
            if (seen.TryGetValue(key, out int j)) Join(i, j);
            else seen[key] = i;
        }

        var faces = new int[source.subMeshCount][];
        for (int s = 0; s < source.subMeshCount; s++)
        {
            faces[s] = source.GetTriangles(s);
            // Every triangle ties its three vertices into one piece. After this loop each root
            // stands for one connected piece of the body.
            for (int t = 0; t + 2 < faces[s].Length; t += 3)
            {
                Join(faces[s][t], faces[s][t + 1]);
                Join(faces[s][t], faces[s][t + 2]);
            }
        }

        var bounds = new Dictionary<int, Bounds>();
        for (int i = 0; i < verts.Length; i++)
        {
            int r = Root(i);
            // Bounds is a struct, so the encapsulated copy has to be written back into the
            // dictionary.
            if (bounds.TryGetValue(r, out var b)) { b.Encapsulate(v[i]); bounds[r] = b; }
            else bounds[r] = new Bounds(v[i], Vector3.zero);
        }

        // The frame: pieces that stick out past the cut and don't reach far back into the body.
        var frame = new HashSet<int>();
        foreach (var kv in bounds)
        {
            var b = kv.Value;
            bool behind = b.min.z < zCut - 0.01f;   // extends past the cut
            bool stopsNear = b.max.z < zCut + 0.17f;  // ...and stops close to it
            // This is true for a panel over 1 unit across and 0.5 tall, and such panels are kept
            // out even when they cross the cut. A piece spanning z -1.0 to -0.85 with the cut at
            // -0.975 passes both tests above (-1.0 < -0.985 and -0.85 < -0.805).
            bool wide = b.size.x > 1 && b.size.y > 0.5f; // not a wide panel
            if (behind && stopsNear && !wide)
                frame.Add(kv.Key);
        }

        var barTris = new List<int>[source.subMeshCount];
        var frameTris = new List<int>[source.subMeshCount];
        int count = 0;
        for (int s = 0; s < source.subMeshCount; s++)
        {
            barTris[s] = [];
            frameTris[s] = [];
            var f = faces[s];
            for (int t = 0; t + 2 < f.Length; t += 3)
            {
                // A triangle is taken when all three corners lie past the cut, or when its piece
                // is in the frame even though part of it lies inside the cut.
                bool pastCut = v[f[t]].z < zCut && v[f[t + 1]].z < zCut && v[f[t + 2]].z < zCut;
                if (!pastCut && !frame.Contains(Root(f[t])))
                    continue;

                // Only triangles with every corner above BarMinY go to the bar. Triangles
                // straddling that height stay in the full-width frame.
                var patch = v[f[t]].y > BarMinY && v[f[t + 1]].y > BarMinY && v[f[t + 2]].y > BarMinY
                    ? barTris[s] : frameTris[s];
                patch.Add(f[t]);
                patch.Add(f[t + 1]);
                patch.Add(f[t + 2]);
                count++;
            }
        }

        if (count == 0)
        {
            Plugin.Log.LogInfo("Stasis button: no body pieces stick out behind the handle-end wall; no frame copied.");
            return false;
        }

        // Both meshes share the same source arrays. An empty list makes MakeTurnedMesh build
        // nothing, so the bar or the frame can be absent on its own.
        MakeTurnedMesh(ButtonBarName, barTris, source, v, norms, uvs, toCart, c, ButtonBarScale, body, mr, cartT);
        MakeTurnedMesh("Cart Handle Frame (Stasis Button)", frameTris, source, v, norms, uvs, toCart, c, 1f,
            body, mr, cartT);

        Plugin.Log.LogInfo(string.Format("Stasis button: handle frame = {0} of the body's {1} pieces, {2} triangles (sticking out past z={3:F2}); bar above y={4:F2} narrowed to {5:P0}.",
            frame.Count, bounds.Count, count, zCut, BarMinY, ButtonBarScale));
        return true;
    }

    /// <summary>
    /// Builds the collected faces as a mesh child of the cart: the body's geometry turned
    /// around (<paramref name="widthScale"/> narrower across), with the body's shared materials
    /// and shadow setting.
    /// </summary>
    /// <param name="n">Body normals (mesh frame); brought into cart space, corrected for the width scaling and turned around with the vertices.</param>
    private static void MakeTurnedMesh(string name, List<int>[] subTris, Mesh src, Vector3[] cartV, Vector3[] n, Vector2[] uv, Matrix4x4 toCart, Vector3 c, float widthScale, Transform body, MeshRenderer mr, Transform cartT)
    {
        // Only the vertices the faces use, in first-use order.
        var newIndex = new Dictionary<int, int>();
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var outSub = new List<int>[subTris.Length];
        int triangles = 0;
        for (int s = 0; s < subTris.Length; s++)
        {
            outSub[s] = [];
            foreach (int oldIndex in subTris[s])
            {
                if (!newIndex.TryGetValue(oldIndex, out int i))
                {
                    i = verts.Count;
                    newIndex[oldIndex] = i;
                    var v = cartV[oldIndex];
                    float x = c.x + (v.x - c.x) * widthScale;
                    // Narrowing happens about the center before the turn: with c.x 0, v.x 0.5 and
                    // widthScale 0.7, x becomes 0.35 and the vertex lands at -0.35. Negating both
                    // x and z is a half turn, not a reflection, so the triangles keep their
                    // winding.
                    verts.Add(new Vector3(2f * c.x - x, v.y, 2f * c.z - v.z));
                    if (n != null && n.Length == cartV.Length)
                    {
                        var dn = toCart.MultiplyVector(n[oldIndex]);
                        // Squeezing positions across by widthScale stretches normals across by its
                        // inverse. The 0.01 floor keeps a zero scale from dividing by zero.
                        dn.x /= Mathf.Max(widthScale, 0.01f);
                        // Turned the same way as the vertices, and renormalized because the
                        // division changed the normal's length.
                        norms.Add(new Vector3(-dn.x, dn.y, -dn.z).normalized);
                    }
                    if (uv != null && uv.Length == cartV.Length)
                        uvs.Add(uv[oldIndex]);
                }
                outSub[s].Add(i);
                triangles++;
            }
        }
        // With no triangles, no mesh or child object is created.
        if (triangles == 0) return;

        var mesh = new Mesh { name = name };
        // 16-bit indices address at most 65535 vertices. Past the 65000 margin the format switches
        // to 32-bit, and this happens before any vertices are set.
        if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(verts);
        // Normals and UVs go in only when every vertex got one. A source array of the wrong length
        // leaves them out rather than misaligned.
        if (norms.Count == verts.Count) mesh.SetNormals(norms);
        if (uvs.Count == verts.Count) mesh.SetUVs(0, uvs);
        mesh.subMeshCount = outSub.Length;
        for (int s = 0; s < outSub.Length; s++) mesh.SetTriangles(outSub[s], s);
        // RecalculateNormals needs the triangles, so it has to come after SetTriangles.
        if (norms.Count != verts.Count) mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset; // kept alive while the prefab sits unused

        var part = new GameObject(name) { layer = body.gameObject.layer };
        part.transform.SetParent(cartT, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = part.AddComponent<MeshRenderer>();
        r.sharedMaterials = mr.sharedMaterials; // references, not copies: the game's own materials
        r.shadowCastingMode = mr.shadowCastingMode;
    }

    /// <summary>The shrink icon on the button's ring, replacing the hand icon.</summary>
    /// <remarks>
    /// The material is copied off the knob's own (same shader) and shows the shrink-arrows
    /// sprite (<see cref="CartPlusAssets.ShrinkIcon"/>). Tiling and offset are fitted to the
    /// knob mesh's UV range (0.5 wide, 1 tall); the offset is kept in <see cref="IconBaseOffset"/>.
    /// </remarks>
    private static void SetShrinkIcon(Transform knobs)
    {
        // The ring is the child renderer centered closest to the knobs' own position across the cart.
        Renderer ring = null;
        float best = float.MaxValue;
        foreach (var r in knobs.GetComponentsInChildren<Renderer>(true))
        {
            // Offsets are measured across the cart in the parent's space, so the ring is picked by
            // its side-to-side position alone.
            float dx = Mathf.Abs(knobs.parent.InverseTransformPoint(r.bounds.center).x - knobs.parent.InverseTransformPoint(knobs.position).x);
            // The knobs transform itself is never chosen as the ring.
            if (r.transform != knobs && dx < best) { best = dx; ring = r; }
        }

        var icon = CartPlusAssets.ShrinkIcon;
        if (ring == null || icon == null || ring.sharedMaterial == null)
        {
            Plugin.Log.LogWarning("Stasis button: couldn't set the shrink icon; the button keeps the hand.");
            return;
        }

        var mine = new Material(ring.sharedMaterial) { name = IconMaterialName };
        mine.mainTexture = icon;
        // The icon is set on whichever texture slots the shader has, as well as on mainTexture.
        if (mine.HasProperty("_BaseMap")) mine.SetTexture("_BaseMap", icon);
        if (mine.HasProperty("_MainTex")) mine.SetTexture("_MainTex", icon);
        if (mine.HasProperty("_EmissionMap")) mine.SetTexture("_EmissionMap", icon);

        var handTiling = mine.mainTextureScale;
        var handOffset = mine.mainTextureOffset;

        var vertexStats = "UVs unreadable; kept the hand's tiling";
        var mf = ring.GetComponent<MeshFilter>();
        var mesh = mf != null && mf.sharedMesh != null ? CartStretch.ReadableCopy(mf.sharedMesh) : null;
        var uvs = mesh != null ? mesh.uv : null;
        // Stays the hand's offset unless the knob's UVs give a usable range.
        IconBaseOffset = handOffset;
        if (uvs != null && uvs.Length > 0)
        {
            float minU = float.MaxValue, maxU = float.MinValue, minV = float.MaxValue, maxV = float.MinValue;
            foreach (var uv in uvs)
            {
                minU = Mathf.Min(minU, uv.x); maxU = Mathf.Max(maxU, uv.x);
                minV = Mathf.Min(minV, uv.y); maxV = Mathf.Max(maxV, uv.y);
            }
            // A range near zero would make the tiling blow up, so the hand's tiling and offset are
            // kept in that case.
            if (maxU - minU > 0.0001f && maxV - minV > 0.0001f)
            {
                // Fits the knob's UV range to 0.5 across and 1 up. For example, u 0.25..0.75 and v
                // 0..0.5 give tiling (1, 2) and offset (-0.25, 0), which maps the range to u
                // 0..0.5 and v 0..1.
                var tile = new Vector2(0.5f / (maxU - minU), 1f / (maxV - minV));
                IconBaseOffset = new Vector2(-minU * tile.x, -minV * tile.y);
                mine.mainTextureScale = tile;
                vertexStats = "knob UVs u " + minU.ToString("F3") + ".." + maxU.ToString("F3") + ", v " + minV.ToString("F3") + ".." + maxV.ToString("F3")
                    + " -> tiling " + tile + ", offset " + IconBaseOffset;
            }
        }
        mine.mainTextureOffset = IconBaseOffset;
        ring.sharedMaterial = mine; // a material copy off a shared resource: not disposed

        Plugin.Log.LogInfo("Stasis button: '" + ring.name + "' shows the shrink icon (shader " + mine.shader.name
            + "; the hand's tiling was " + handTiling + ", offset " + handOffset + "; " + vertexStats + ").");
    }

    /// <summary>Texture offset the shrink icon starts from.</summary>
    internal static Vector2 IconBaseOffset { get; private set; }

    /// <summary>Copies a part under the same parent, mirrored through the cart's center and turned half around.</summary>
    private static GameObject TurnedCopy(Transform original, Transform cartT, Vector3 c)
    {
        var copy = Object.Instantiate(original.gameObject, original.parent, false);
        var t = copy.transform;
        var p = cartT.InverseTransformPoint(original.position);
        // Mirrored through the center across and along, with height unchanged: a part at (0.2,
        // 0.5, -0.9) around a center at x 0, z 0 lands at (-0.2, 0.5, 0.9).
        t.position = cartT.TransformPoint(new Vector3(2f * c.x - p.x, p.y, 2f * c.z - p.z));
        // The original's rotation is taken into cart space, turned 180° about the cart's up axis
        // and put back into world space. The copy then faces the opposite way however the cart is
        // oriented.
        t.rotation = cartT.rotation * Quaternion.Euler(0f, 180f, 0f) * (Quaternion.Inverse(cartT.rotation) * original.rotation);
        return copy;
    }

    /// <summary>
    /// A readout at the far end, mirrored from the C.A.R.T.'s haul screen: a dark backing panel
    /// and a green fill in front of it.
    /// </summary>
    private static void AddMeter(Transform cartT, Vector3 position, Vector3 screenSize)
    {
        var meter = new GameObject(MeterName);
        meter.transform.SetParent(cartT, false);
        meter.transform.localPosition = position;
        meter.transform.localRotation = Quaternion.Euler(0, 180f, 0); // facing out the far end
        var shader = Shader.Find("Sprites/Default");

        // Backing first, fill in front of it.
        float width = Mathf.Max(screenSize.x * 0.92f, MeterWidth + 0.04f);
        float height = Mathf.Clamp(screenSize.y * 0.8f, 0.08f, 0.4f);
        MeterPart(meter.transform, "Back", Vector3.zero,
            new Vector3(width, height, 0.01f), shader, new Color(0.05f, 0.05f, 0.07f), 3000);
        // After the half turn, local -z faces out of the far end. At -0.012 the fill's back face
        // (-0.010) sits just clear of the backing's front (-0.005).
        MeterPart(meter.transform, "Fill", new Vector3(0, 0, -0.012f),
            new Vector3(MeterWidth, Mathf.Min(0.07f, height * 0.4f), 0.004f), shader, CartPlus.MeterColor, 3001);
    }

    private static void MeterPart(Transform parent, string name, Vector3 position, Vector3 size, Shader shader, Color color, int renderQueue)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(part.GetComponent<Collider>()); // visual only
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = size;

        var r = part.GetComponent<MeshRenderer>();
        if (shader != null)
        {
            var mat = r.sharedMaterial = new Material(shader) { name = "Stasis Meter " + name, color = color };
            // The fill's queue of 3001 draws it after the backing's 3000.
            mat.renderQueue = renderQueue; // over the game's opaque geometry
        }
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>Logs the cart's parts and their offsets from its center, with the components that decide what they do.</summary>
    private static void LogParts(GameObject cart)
    {
        var sb = new StringBuilder("C.A.R.T. parts:");

        foreach (Transform child in cart.transform)
            Describe(sb, child, cart.transform, 1);
        var rootComponents = new List<string>();
        foreach (var c in cart.GetComponents<Component>())
            if (c != null) rootComponents.Add(c.GetType().Name);
        sb.Append("\n  (root) ").Append(string.Join(", ", rootComponents));

        Plugin.Log.LogInfo(sb.ToString());
    }

    private static void Describe(StringBuilder sb, Transform t, Transform cartT, int depth)
    {
        var components = new List<string>();
        foreach (var c in t.GetComponents<Component>())
            if (c != null && c is not Transform) components.Add(c.GetType().Name);

        var p = cartT.InverseTransformPoint(t.position);
        sb.Append('\n').Append(' ', depth * 2).Append(t.name)
          .Append(string.Format(" @({0:F2},{1:F2},{2:F2}) s{3} [{4}]", p.x, p.y, p.z, t.localScale, string.Join(", ", components)));

        // Only children and grandchildren are listed.
        if (depth < 2)
            foreach (Transform child in t)
                Describe(sb, child, cartT, depth + 1);
    }
}
