/*
 * Loads PNG images embedded in the plugin assembly into textures for the orb cart, reading each
 * resource stream in full and decoding it into an RGBA32 texture. A failed load is not remembered,
 * so the next access tries again.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace AltaTor;

// Art for the orb cart, embedded in the plugin. The icon and the emblem are loaded once and
// cached; a missing or undecodable resource logs a warning and yields null.
internal static class OrbCartAssets {
    private static Sprite icon;
    private static Texture2D emblem;

    internal static Sprite Icon {
        get {
            if (icon != null) return icon;
            var tex = Load("icon.png");
            if (tex == null) return null;
            icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f); // 100 pixels per unit
            icon.name = "Orb Cart Icon";
            return icon;
        }
    }

    internal static Texture2D Emblem => emblem != null ? emblem : emblem = Load("emblem.png", mipmaps: true);

    /// <summary>
    /// Not cached: each access decodes a new texture.
    /// </summary>
    internal static Texture2D HatchOverlay => Load("hatch_overlay.png");

    private static Texture2D Load(string file, bool mipmaps = false) {
        var res = "AltaTor.Assets.orb_cart_" + file;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
        if (stream is null) { Plugin.Log.LogWarning($"Embedded asset '{res}' is missing."); return null; }
        var bytes = new byte[stream.Length];
        int read = 0;
        // Read may return fewer bytes than asked for, so it loops; a zero return stops early.
        while (read < bytes.Length) {
            int n = stream.Read(bytes, read, bytes.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // LoadImage resizes this texture to the image's own dimensions.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps) {
            name = Path.GetFileNameWithoutExtension(file),
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        if (!ImageConversion.LoadImage(tex, bytes)) {
            Plugin.Log.LogWarning($"Could not decode embedded asset '{res}'.");
            // The hide flag keeps it from being unloaded, so it is destroyed here.
            Object.Destroy(tex);
            return null;
        }
        return tex;
    }
}
