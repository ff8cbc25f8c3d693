/*
 * Holds the BepInEx config entries, which stay null until Bind runs and must not be read before
 * that. Other code reads the public entries directly, while the tint is parsed only through
 * TryGetOrbCartTint.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AltaTor;

// Plain-BepInEx config, bound in the plugin's Awake.
internal static class Settings
{
    internal static ConfigEntry<bool> OrbCartEnabled = null!;
    internal static ConfigEntry<float> OrbCartCapacity = null!;
    private static ConfigEntry<string> OrbCartTint = null!;
    internal static ConfigEntry<bool> CartPlusEnabled = null!;

    internal static void Bind(ConfigFile c)
    {
        OrbCartEnabled = c.Bind("Orb C.A.R.T.", "Enabled", true,
            "Adds the Orb C.A.R.T. to the shop (restart to apply).");
        // BepInEx keeps this value within 1,000 to 10,000,000.
        OrbCartCapacity = c.Bind("Orb C.A.R.T.", "Capacity", 100_000f,
            new ConfigDescription(
                "Total orb value (in $) the Orb C.A.R.T. holds before it is full. " +
                "The screen shows stored value as a percentage of this. " +
                "The host's value is used and synced to everyone; it applies to carts spawned after the change.",
                new AcceptableValueRange<float>(1_000f, 10_000_000f)));
        // Stored as a string so that an empty value can mean no tint.
        OrbCartTint = c.Bind("Orb C.A.R.T.", "TintColor", "B88CFFFF",
            "Tint colour for the cart body as a hex colour (RRGGBB or RRGGBBAA, e.g. B88CFFFF). Leave empty to keep the same colours as the Pocket C.A.R.T. (restart to apply).");

        CartPlusEnabled = c.Bind("C.A.R.T. Plus", "Enabled", true,
            "Adds the C.A.R.T. Plus to the shop (restart to apply).");
    }

    // Empty → false. Leading '#' optional.
    internal static bool TryGetOrbCartTint(out Color tint)
    {
        tint = Color.white;
        // If Bind hasn't run, the null check turns this into an empty string. For example,
        // "#B88CFF" becomes "B88CFF" and is then parsed as "#B88CFF".
        string hex = (OrbCartTint?.Value ?? "").Trim().TrimStart('#');
        if (hex.Length == 0)
            return false;
        if (ColorUtility.TryParseHtmlString("#" + hex, out tint))
            return true;
        // On a parse failure the method warns and returns false, but tint may already have been
        // changed by the failed parse.
        Plugin.Log.LogWarning($"Orb C.A.R.T. TintColor '{OrbCartTint.Value}' isn't a valid hex colour; keeping the Pocket C.A.R.T.'s colours.");
        return false;
    }
}
