/*
 * Writes OBJ text files of a cart's geometry into an "AltaTor debug" folder under the BepInEx
 * root, one for the rendered meshes and one for collider bounds drawn as boxes, with every vertex
 * expressed in the cart's own local space. Both exports skip anything whose path up to the cart
 * passes through a transform whose name starts with "Item Volume". Each OBJ object is named by its
 * transform path below the cart. A running vertex base lets the face indices of many meshes
 * address one shared vertex list. Any exception is caught and logged as a warning, so a failed
 * export never interrupts the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace AltaTor;

/// <summary>
/// Debug export: dumps every visible mesh under a cart, item volumes left out, into
/// <c>BepInEx/AltaTor debug/</c> as an OBJ in cart space, so the cart's shape after a pass can be
/// looked at vertex for vertex.
/// </summary>
internal static class CartDebugExport
{
    internal static readonly bool Enabled = true;

    internal static void Export(Transform cart, string fileName)
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "AltaTor debug");
            Directory.CreateDirectory(dir);

            StringBuilder sb = new("# ");
            sb.Append(cart.name);
            sb.Append(" in cart space (x width, y up, z length)\n");
            // OBJ vertex indices are 1-based and count across the whole file, so baseVertex is the
            // index that vertex 0 of the current mesh gets.
            int baseVertex = 1;
            // Inactive children are included here; only the renderer's enabled flag decides
            // whether a mesh is written.
            foreach (MeshFilter mf in cart.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = mf.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled || mf.sharedMesh == null || InItemVolume(mf.transform, cart))
                {
                    continue;
                }
                // Meshes whose data is not readable go through CartStretch.ReadableCopy; a null
                // copy means the mesh is skipped.
                Mesh m = mf.sharedMesh.isReadable ? mf.sharedMesh : CartStretch.ReadableCopy(mf.sharedMesh);
                if (m == null)
                {
                    continue;
                }
                // Mesh space to world, then world to cart space, so every vertex lands in the
                // cart's own axes.
                Matrix4x4 toCart = cart.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                sb.Append("o ").Append(PathOf(cart, mf.transform).Replace(' ', '_')).Append('\n');
                foreach (Vector3 v in m.vertices)
                {
                    Vector3 c = toCart.MultiplyPoint3x4(v);
                    sb.Append("v ").Append(F(c.x)).Append(' ').Append(F(c.y)).Append(' ').Append(F(c.z)).Append('\n');
                }
                int[] tris = m.triangles;
                // The i + 2 bound stops at the last whole triangle if the index count is not a
                // multiple of three.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    sb.Append("f ").Append(tris[i] + baseVertex).Append(' ')
                      .Append(tris[i + 1] + baseVertex).Append(' ')
                      .Append(tris[i + 2] + baseVertex).Append('\n');
                }
                // Example: a first mesh of 24 vertices uses indices 1 to 24, and the next mesh
                // starts at 25.
                baseVertex += m.vertexCount;
            }
            string file = Path.Combine(dir, fileName + ".obj");
            File.WriteAllText(file, sb.ToString());
            Plugin.Log.LogInfo("Debug: wrote " + file);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Debug: couldn't export " + fileName + ": " + e.Message);
        }
    }

    /// <summary>
    /// Colliders as boxes, which is how the physics step sees this cart: the meshes can agree while these do not.
    /// </summary>
    internal static void ExportColliders(Transform cart, string fileName)
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "AltaTor debug");
            Directory.CreateDirectory(dir);

            StringBuilder sb = new("# ");
            sb.Append(cart.name);
            sb.Append(" colliders in cart space\n");
            int baseVertex = 1;
            foreach (Collider c in cart.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger || InItemVolume(c.transform, cart) || !CartStretch.TryLocalBounds(c, out Bounds b))
                {
                    continue;
                }
                sb.Append("o ").Append(PathOf(cart, c.transform).Replace(' ', '_')).Append('_').Append(c.GetType().Name).Append('\n');
                // Corner number bits pick the sign per axis: bit 1 x, bit 2 y, bit 4 z; corner 5
                // (binary 101) is +x, -y, +z.
                Vector3 e = b.extents;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = b.center + new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z);
                    // The bounds are taken in the collider's transform space, then moved to world
                    // and back into cart space.
                    Vector3 p = cart.InverseTransformPoint(c.transform.TransformPoint(local));
                    sb.Append("v ").Append(F(p.x)).Append(' ').Append(F(p.y)).Append(' ').Append(F(p.z)).Append('\n');
                }
                // Each row is one box face as a quad in corner numbers: the first row has bit 4
                // clear on all corners (the -z face), the second is +z, then -y, +y, -x and +x.
                int[,] faces = { { 0, 1, 3, 2 }, { 4, 6, 7, 5 }, { 0, 4, 5, 1 }, { 2, 3, 7, 6 }, { 0, 2, 6, 4 }, { 1, 5, 7, 3 } };
                for (int f = 0; f < 6; f++)
                {
                    sb.Append("f ").Append(faces[f, 0] + baseVertex).Append(' ').Append(faces[f, 1] + baseVertex).Append(' ')
                      .Append(faces[f, 2] + baseVertex).Append(' ').Append(faces[f, 3] + baseVertex).Append('\n');
                }
                // Every box adds exactly eight vertices.
                baseVertex += 8;
            }
            string file = Path.Combine(dir, fileName + ".obj");
            File.WriteAllText(file, sb.ToString());
            Plugin.Log.LogInfo("Debug: wrote " + file);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Debug: couldn't export " + fileName + ": " + e.Message);
        }
    }

    /// <summary>
    /// The walk starts at t itself and stops before the cart; if t is not under the cart it runs up
    /// to the scene root.
    /// </summary>
    private static bool InItemVolume(Transform t, Transform cart)
    {
        for (Transform p = t; p != null && p != cart; p = p.parent)
        {
            if (p.name.StartsWith("Item Volume"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The path excludes the root's own name; for example a wheel under "Body" gives "Body/Wheel".
    /// </summary>
    private static string PathOf(Transform root, Transform t)
    {
        string s = t.name;
        for (Transform p = t.parent; p != null && p != root; p = p.parent)
        {
            s = p.name + "/" + s;
        }
        return s;
    }

    /// <summary>
    /// Up to five decimals with trailing zeros dropped, and the invariant culture keeps "." as
    /// decimal point in any locale: 2f gives "2", 1.5f gives "1.5".
    /// </summary>
    private static string F(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
}
