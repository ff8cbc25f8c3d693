/*
 * Loads a PNG embedded in the assembly as "AltaTor.Assets." plus the file name into a
 * point-filtered, clamped texture, and keeps the shrink icon in a static field after the first
 * load. A missing or undecodable resource logs a warning and gives null, which is not cached, so
 * the next access tries again.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace AltaTor
{
    static class CartPlusAssets
    {
        private static Texture2D shrinkIcon;
        /// <summary>The stasis button's shrink icon, loaded once from the embedded resources.</summary>
        internal static Texture2D ShrinkIcon => shrinkIcon != null ? shrinkIcon : shrinkIcon = Load("cart_plus_shrink_icon.png");

        private static Texture2D Load(string file)
        {
            string resource = "AltaTor.Assets." + file;
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (s == null)
            {
                Plugin.Log.LogWarning($"Embedded asset '{resource}' is missing.");
                return null;
            }
            // Stream.Read can return fewer bytes than asked for, so this loops until the buffer is
            // full or the stream ends.
            byte[] png = new byte[s.Length];
            int read = 0;
            while (read < png.Length)
            {
                int n = s.Read(png, read, png.Length - read);
                if (n <= 0)
                {
                    break;
                }
                read += n;
            }
            // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's size.
            Texture2D tex = new(2, 2, TextureFormat.RGBA32, false)
            {
                name = Path.GetFileNameWithoutExtension(file),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            if (!ImageConversion.LoadImage(tex, png))
            {
                Plugin.Log.LogWarning($"Could not decode embedded asset '{resource}'.");
                return null;
            }
            return tex;
        }
    }
}
