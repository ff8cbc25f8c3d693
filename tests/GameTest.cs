/*
 * Base for every test class: the constructor clears the static stubs of the game, plug-in loader,
 * item registry and network, removes Harmony patches left by an earlier load, and starts the game
 * in a new temporary folder. Every line the plug-in logs is collected in Log until Dispose
 * unsubscribes and deletes the folder. The helpers write config and PNG files into that folder and
 * read the registry and prefabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltaTor.Tests;

// Each test gets a new game folder and an empty scene with the game's prefabs; it loads the
// plug-in through the example host, as the example does.
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, so config and icon files never leak between tests.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("AltaTor.Tests.").FullName;
    protected readonly List<string> Log = new();

    protected GameTest()
    {
        PlayerLoop.Clear();
        Items.Clear();
        Chainloader.PluginInfos.Clear();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.SentCalls.Clear();
        // The camera drop is static and would carry over from a test with a shrunk local rider.
        CartPlusContents.LocalCameraDrop = 0f;
        // Every load patches again, so the last test's patches come off first.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        ManualLogSource.LineLogged += Log.Add;
        Host.StartGame(Folder);
    }

    public void Dispose()
    {
        ManualLogSource.LineLogged -= Log.Add;
        PlayerLoop.Clear();
        Directory.Delete(Folder, true);
    }

    protected void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "AltaTor.cfg"), text);
    }

    protected void WritePng(string relativePath, int size, Color32[] pixels)
    {
        var path = Path.Combine(Folder, "StreamingAssets", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Flattens the pixels into RGBA byte order for the PNG writer.
        var bytes = pixels.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
        // The file is created under StreamingAssets, after its directory.
        using var file = File.Create(path);
        new ImageWriter().WritePng(bytes, size, size, ColorComponents.RedGreenBlueAlpha, file);
    }

    protected bool Logged(string text) => Log.Any(line => line.Contains(text));
    protected static string[] Shop => Items.RegisteredItems.Select(i => i.item.itemName).ToArray();
    protected static ItemAttributes Registered(string name) => Items.RegisteredItems.Single(i => i.item.itemName == name);
    protected static GameObject Prefab(string path) => Resources.Load<GameObject>(path);

    /// <summary>
    /// Compares by straight-line distance between the two vectors, not per component.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, got {actual}");
}
