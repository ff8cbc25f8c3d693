using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace AltaTor;

// Registers the carts: Orb C.A.R.T and C.A.R.T Plus. Each builder hands back a
// complete item prefab and REPOLib registers it as a shop item.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
// Soft dependency on the superseded OrbCart mod's GUID. It's checked in Awake
// only to warn the player that the old mod should be removed.
[BepInDependency("OrbCart", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "AltaTor";
    public const string Name = "AltaTor";
    public const string Version = "1.0.0";
    private const string OldOrbCartGuid = "OrbCart";

    internal static ManualLogSource Log { get; private set; } = null!;

    /// <summary>
    /// Log must be set before anything logs, and Settings must be bound before any entry is read.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Settings.Bind(Config);

        // Patches are applied whichever carts are switched on. The checker patch only acts on
        // objects carrying OrbCartChecker.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        // The old OrbCart mod is deprecated: this pack ships the Orb C.A.R.T
        // itself now. If it is still installed, warn and skip ours so there's
        // only one.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(OldOrbCartGuid))
        {
            Log.LogWarning("The old OrbCart mod is installed. It's deprecated and its cart is now part of AltaTor; uninstall OrbCart. This pack's Orb C.A.R.T. is skipped so there aren't two.");
        }
        else if (Settings.OrbCartEnabled.Value)
        {
            Register("Orb C.A.R.T.", OrbCartBuilder.Build);
        }
        else
        {
            Log.LogInfo("Orb C.A.R.T. is switched off in the config.");
        }

        // C.A.R.T Plus does not depend on the old OrbCart mod being absent.
        if (Settings.CartPlusEnabled.Value)
            Register("C.A.R.T. Plus", CartPlusBuilder.Build);
        else
            Log.LogInfo("C.A.R.T. Plus is switched off in the config.");

        Log.LogInfo($"{Name} {Version} loaded.");
    }

    // Builds one cart and registers it with REPOLib, logging any failure and
    // carrying on with the carts that are left.
    private static void Register(string displayName, Func<GameObject> build)
    {
        // A builder that throws and one that returns null both end at the same "not available"
        // error.
        GameObject? prefab = null;
        try
        {
            prefab = build();
        }
        catch (Exception e)
        {
            Log.LogError($"Building the {displayName} failed: {e}");
        }

        if (prefab == null)
        {
            Log.LogError($"{displayName} could not be built; it will not be available.");
            return;
        }

        var attributes = prefab.GetComponent<ItemAttributes>();
        // A null result from RegisterItem is taken to mean registration failed, and the cart is
        // skipped.
        if (Items.RegisterItem(attributes) == null)
        {
            Log.LogError($"REPOLib refused to register the {displayName}.");
            return;
        }
        Log.LogInfo($"{displayName} registered.");
    }
}
