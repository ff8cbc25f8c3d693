// The example host: it does BepInEx's and the game's part, with the stand-ins in stubs/, so the
// plug-in loads as it does in the game and its carts can be tried in an empty level.
// Usage: Example [game folder]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AltaTor;
using BepInEx;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public const float Frame = 1f / 60f;

    // The game folder holds BepInEx/ (config/, AltaTor debug/) and StreamingAssets/.
    public static void StartGame(string gameFolder)
    {
        Paths.BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
        Application.streamingAssetsPath = Path.Combine(gameFolder, "StreamingAssets");
        VanillaPrefabs.Load();
    }

    // As BepInEx's chainloader does: the plug-in's entry in PluginInfos, Plugin added to a manager
    // object, Awake run.
    public static Plugin LoadPlugin()
    {
        var info = new PluginInfo(typeof(Plugin).GetCustomAttribute<BepInPlugin>());
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var plugin = manager.AddComponent<Plugin>();
        info.Instance = plugin;
        return plugin;
    }

    public static void Run(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / Frame); i++)
            PlayerLoop.RunFrame(Frame);
    }

    // The shop's item of that name spawned into the level, or null when it isn't in the shop.
    public static GameObject Spawn(string itemName, Vector3 position)
    {
        var attributes = Items.RegisteredItems.FirstOrDefault(i => i.item.itemName == itemName);
        if (attributes == null) return null;
        var spawned = Object.Instantiate(attributes.gameObject);
        spawned.transform.position = position;
        return spawned;
    }

    // A player's hand taking hold of the cart at a world point.
    public static PhysGrabber Grab(GameObject cart, Vector3 point)
    {
        var hand = new GameObject("Hand");
        hand.transform.position = point;
        var grabber = hand.AddComponent<PhysGrabber>();
        grabber.physGrabPoint = hand.transform;
        cart.GetComponent<PhysGrabObject>().playerGrabbing.Add(grabber);
        return grabber;
    }

    public static void LetGo(GameObject cart, PhysGrabber hand) => cart.GetComponent<PhysGrabObject>().playerGrabbing.Remove(hand);
}

public static class Program
{
    public static void Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "AltaTor example game");
        Host.StartGame(folder);
        Host.LoadPlugin();

        Console.WriteLine("Shop:");
        foreach (var a in Items.RegisteredItems)
            Console.WriteLine($"  {a.item.itemName}: ${a.item.value.valueMin:N0} to ${a.item.value.valueMax:N0}, icon '{a.icon?.name}'");

        var orbCart = Host.Spawn("Orb C.A.R.T.", new Vector3(-3f, 0f, 0f));
        if (orbCart != null)
        {
            VanillaPrefabs.SpawnValuable("Enemy Orb", orbCart.transform.TransformPoint(new Vector3(0.02f, 0.3f, 0f)), 2_500f, enemyOrb: true);
            VanillaPrefabs.SpawnValuable("Vase", orbCart.transform.TransformPoint(new Vector3(0.02f, 0.3f, 0.1f)), 4_000f, enemyOrb: false);
            Host.Run(0.1f);
            foreach (var screen in orbCart.GetComponents<OrbCartScreen>())
                Console.WriteLine($"Orb C.A.R.T. {(screen.showValue ? "value" : "fill")} screen: {screen.text.text}");
        }

        var plus = Host.Spawn("C.A.R.T. Plus", new Vector3(3f, 0f, 0f));
        if (plus != null)
        {
            var valuable = VanillaPrefabs.SpawnValuable("Vase", plus.transform.TransformPoint(new Vector3(0f, 0.1f, 0f)), 1_000f, enemyOrb: false);
            var body = plus.transform.Find("Cart Mesh").GetComponent<MeshFilter>();
            var hand = Host.Grab(plus, plus.GetComponentInChildren<CartPlusButton>().transform.position);
            Host.Run(0.5f);
            Console.WriteLine($"C.A.R.T. Plus held: body {body.sharedMesh.bounds.size}, valuable scale {valuable.transform.localScale}");
            Host.LetGo(plus, hand);
            Host.Run(0.5f);
            Console.WriteLine($"C.A.R.T. Plus let go: body {body.sharedMesh.bounds.size}, valuable scale {valuable.transform.localScale}");
        }
    }
}
