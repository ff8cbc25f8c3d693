/*
 * Builds the Orb C.A.R.T's shop sprite by copying a baked icon's pixels, blending an overlay into
 * that array in place, and writing the result into a fresh texture. Build drives the flow:
 * LoadPocketIcon returns the first candidate PNG that decodes, Build checks that it is 512 pixels
 * on each side, and Over mixes in the overlay before the loaded texture is destroyed. Every
 * failure, thrown or not, logs a warning and returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using REPOLib.Modules;
using UnityEngine;

namespace AltaTor;

// The Orb C.A.R.T's shop icon: the Pocket C.A.R.T's baked 512x512 icon PNG
// (from StreamingAssets/BakedIcons/Items) with the hatch overlay blended on top.
// If the PNG is missing or the wrong size this returns null and the Orb C.A.R.T
// keeps its prefab's icon.
internal static class OrbCartIcon
{
    /// <summary>
    /// Last resort, tried only after both name-based keys miss.
    /// </summary>
    private const string KnownPocketIconFile = "a13809b12dec3e54d6e320802e6797d4.png";
    /// <summary>
    /// Over indexes the icon and the overlay pixel for pixel, so both must be exactly this size.
    /// </summary>
    private const int OverlaySize = 512;

    internal static Sprite? Build(Item? pocketItem, GameObject pocketPrefab)
    {
        // Declared outside the try so the catch can still destroy a texture that loaded before a
        // later step threw.
        Texture2D? icon = null;
        try
        {
            icon = LoadPocketIcon(pocketItem, pocketPrefab);
            if (icon == null)
            {
                Plugin.Log.LogWarning("Pocket C.A.R.T. icon not found; using the built-in Orb C.A.R.T. icon.");
                return null;
            }
            if (icon.width != OverlaySize || icon.height != OverlaySize)
            {
                Plugin.Log.LogWarning($"Pocket C.A.R.T. icon is {icon.width}x{icon.height}, expected {OverlaySize}; using the built-in icon.");
                UnityEngine.Object.Destroy(icon);
                return null;
            }
            Color32[] px = icon.GetPixels32();
            Over(px, OrbCartAssets.HatchOverlay);
            var tex = new Texture2D(OverlaySize, OverlaySize, TextureFormat.RGBA32, false) { name = "Orb Cart Icon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Keeps Unity's unused-asset cleanup from unloading the texture while the sprite still
            // uses it.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.SetPixels32(px);
            // No mipmaps are built, and the pixel data stays readable after upload.
            tex.Apply(false, false);
            UnityEngine.Object.Destroy(icon);
            // Pivot at the centre, 100 pixels per unit, so the sprite spans 5.12 units on each
            // side.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, OverlaySize, OverlaySize), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Orb Cart Icon";
            return sprite;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not compose the Orb C.A.R.T. icon ({e.Message}); using the built-in icon.");
            if (icon != null) UnityEngine.Object.Destroy(icon);
            return null;
        }
    }

    // The Pocket C.A.R.T's finished PNG. Tries the SemiIconMaker key built from
    // the item and prefab names, then prefab|prefab, then the known
    // content-hash filename.
    private static Texture2D? LoadPocketIcon(Item? pocketItem, GameObject pocketPrefab)
    {
        // The trailing separator is trimmed because Path.Combine adds its own.
        string root = Application.streamingAssetsPath.TrimEnd('/', '\\');
        var candidates = new List<string>();
        if (pocketItem != null)
            candidates.Add(SemiIconMaker.BakedIconPath("Items", pocketItem.name + "|" + pocketPrefab.name));
        candidates.Add(SemiIconMaker.BakedIconPath("Items", pocketPrefab.name + "|" + pocketPrefab.name));
        candidates.Add(@"BakedIcons/Items/" + KnownPocketIconFile);

        foreach (string rel in candidates)
        {
            string abs = Path.Combine(root, rel);
            if (!File.Exists(abs))
                continue;
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the PNG's
            // size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // If the bytes don't decode, that texture is destroyed and the next candidate is
            // tried.
            if (tex.LoadImage(File.ReadAllBytes(abs), false))
                return tex;
            UnityEngine.Object.Destroy(tex);
        }
        return null;
    }

    // Standard "over" alpha blend of the overlay onto the icon's pixels.
    private static void Over(Color32[] dst, Texture2D? overlay)
    {
        // A missing or wrongly sized overlay leaves the icon untouched.
        if (overlay == null || overlay.width != OverlaySize || overlay.height != OverlaySize)
            return;
        Color32[] src = overlay.GetPixels32();
        for (int i = 0; i < dst.Length; i++)
        {
            int a = src[i].a;
            // Fully transparent overlay pixels change nothing, and opaque ones replace the icon
            // pixel outright.
            if (a == 0)
                continue;
            if (a == 255)
            {
                dst[i] = src[i];
                continue;
            }
            int da = dst[i].a;
            // Example: a = 128 over da = 255 gives 128 + 255·127/255 = 255, so the result stays
            // opaque.
            int outA = a + da * (255 - a) / 255;
            if (outA == 0)
            {
                dst[i] = default;
                continue;
            }
            // Each channel is weighted by its alpha and divided by outA, in truncating integer
            // maths; overlay red 255 at a = 128 over opaque black gives 32640/255 = 128.
            dst[i] = new Color32(
                (byte)((src[i].r * a + dst[i].r * da * (255 - a) / 255) / outA),
                (byte)((src[i].g * a + dst[i].g * da * (255 - a) / 255) / outA),
                (byte)((src[i].b * a + dst[i].b * da * (255 - a) / 255) / outA),
                (byte)outA);
        }
    }
}
