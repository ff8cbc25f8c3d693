using System;
using System.Collections.Generic;
using HarmonyLib;

namespace AltaTor;

// Harmony fix for the Orb C.A.R.T's inside-box checker.
[HarmonyPatch]
internal static class OrbCartPatches
{
    // For a checker on our own cart, only EnemyValuable types are listed and
    // the valuable-type check is switched off.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhysGrabObjectComponentInsideBoxChecker), "Start")]
    private static void InsideBoxCheckerStart(PhysGrabObjectComponentInsideBoxChecker __instance, List<Type> ___cachedTypes)
    {
        // Harmony fills ___cachedTypes from the checker's private field. This postfix runs after
        // Start has filled the list, so clearing it replaces what Start put there.
        if (__instance.GetComponent<OrbCartChecker>() == null || ___cachedTypes == null)
            return;
        ___cachedTypes.Clear();
        ___cachedTypes.Add(typeof(EnemyValuable));
        __instance.checkForValuableTypes = false;
    }
}
