/*
 * Tests loading the plug-in: config binding with defaults, Harmony patches it owns, and
 * registration of the two carts in order. They cover a cart switched off in the config, the older
 * OrbCart plug-in being present, and one cart failing to build or register. Each failure case
 * checks that an error is logged, the other cart still reaches the shop, and the load still ends
 * with the loaded message.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AltaTor.Tests;

public class LoadTests : GameTest
{
    [Fact]
    public void Load_BindsTheConfig_PatchesAndRegistersBothCarts()
    {
        Host.LoadPlugin();

        Assert.Equal(new[] { "Orb C.A.R.T.", "C.A.R.T. Plus" }, Shop);
        // The loaded message must be the last line, after both carts are handled.
        Assert.Equal("[Info   : AltaTor] AltaTor 1.0.0 loaded.", Log.Last());
        var config = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "AltaTor.cfg"));
        // No config file was written, so these lines show the defaults the load writes out.
        Assert.Contains("Capacity = 100000", config);
        Assert.Contains("TintColor = B88CFFFF", config);
        var checkerStart = AccessTools.Method(typeof(PhysGrabObjectComponentInsideBoxChecker), "Start");
        // The patches are identified by their owner id, the plug-in's Guid.
        Assert.Contains(Harmony.GetPatchInfo(checkerStart).Postfixes, p => p.owner == Plugin.Guid);
        var cameraUpdate = AccessTools.Method(typeof(CameraCrouchPosition), "Update");
        Assert.Contains(Harmony.GetPatchInfo(cameraUpdate).Prefixes, p => p.owner == Plugin.Guid);
    }

    [Theory]
    [InlineData("Orb C.A.R.T.", "C.A.R.T. Plus")]
    [InlineData("C.A.R.T. Plus", "Orb C.A.R.T.")]
    public void CartSwitchedOffInTheConfig_IsNotBuilt(string off, string on)
    {
        WriteConfig($"[{off}]\nEnabled = false\n");

        Host.LoadPlugin();

        Assert.Equal(new[] { on }, Shop);
        Assert.Contains($"[Info   : AltaTor] {off} is switched off in the config.", Log);
        // A switched-off cart is skipped before building, so no Built line is logged for it.
        Assert.False(Logged("Built " + off));
    }

    [Fact]
    public void OldOrbCartPlugin_SkipsOnlyTheOrbCart()
    {
        // Only the presence of a loader entry under the id OrbCart is needed for the Orb cart to
        // be skipped.
        Chainloader.PluginInfos["OrbCart"] = new PluginInfo(new BepInPlugin("OrbCart", "OrbCart", "1.0.0"));

        Host.LoadPlugin();

        Assert.Equal(new[] { "C.A.R.T. Plus" }, Shop);
        Assert.Contains(Log, l => l.StartsWith("[Warning: AltaTor] The old OrbCart mod is installed."));
    }

    /// <summary>
    /// Used as a Harmony prefix that throws, so the patched Build fails before its body runs.
    /// </summary>
    private static bool Throw() => throw new InvalidOperationException("broken build");

    [Theory]
    [InlineData("throws", "Orb C.A.R.T.", "Building the Orb C.A.R.T. failed: System.InvalidOperationException: broken build")]
    [InlineData("returns null", "C.A.R.T. Plus", "C.A.R.T. Plus could not be built; it will not be available.")]
    [InlineData("is refused", "Orb C.A.R.T.", "REPOLib refused to register the Orb C.A.R.T.")]
    public void CartThatFails_IsLoggedAndTheOtherStillRegisters(string failure, string failed, string error)
    {
        // A separate Harmony id lets the finally block remove only this test's patch.
        var harmony = new Harmony("AltaTor.Tests");
        try
        {
            if (failure == "throws")
                harmony.Patch(AccessTools.Method(typeof(OrbCartBuilder), nameof(OrbCartBuilder.Build)),
                    prefix: new HarmonyMethod(typeof(LoadTests), nameof(Throw)));
            // A C.A.R.T. that lost a part the builder needs.
            if (failure == "returns null")
                Object.DestroyImmediate(Prefab("Items/Item Cart Medium").GetComponent<PhysGrabCart>());
            // Another mod got the name first.
            if (failure == "is refused")
            {
                var other = new GameObject("Other Cart").AddComponent<ItemAttributes>();
                other.item = new Item { itemName = failed };
                // An item under the same name is registered first.
                Items.RegisterItem(other);
            }
            Host.LoadPlugin();
        }
        finally
        {
            harmony.UnpatchAll("AltaTor.Tests");
        }

        Assert.Contains(Log, l => l.StartsWith("[Error  : AltaTor] " + error));
        // The item registered first under that name has no PhysGrabObject, so the check finds only
        // a cart the plug-in built.
        Assert.DoesNotContain(Items.RegisteredItems, i => i.item.itemName == failed && i.GetComponent<PhysGrabObject>() != null);
        Assert.Contains(failed == "Orb C.A.R.T." ? "C.A.R.T. Plus" : "Orb C.A.R.T.", Shop);
        // Even after a failure the load finishes and logs the loaded message last.
        Assert.Equal("[Info   : AltaTor] AltaTor 1.0.0 loaded.", Log.Last());
    }
}
