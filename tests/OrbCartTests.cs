/*
 * Tests the Orb C.A.R.T., built from the Pocket C.A.R.T. with the hauler's valuable box fitted
 * into its basket. The prefab tests check placement of the box, hatch lid and checker, the
 * screens, tint and icon, including fallbacks when the wall heights disagree or the baked icon is
 * missing. The behaviour tests spawn the cart, drop valuables at the hatch point, advance time and
 * read the box's value, screen texts and network calls. The last tests cover the capacity limit
 * sent from the master, which a client accepts only from the master and above zero, and putting
 * the box back on its fitted pose.
 */
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AltaTor.Tests;

public class OrbCartTests : GameTest
{
    // The highest point of the visible meshes under root, in world space.
    private static float VisibleTop(Transform root) =>
        root.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Max(r => r.bounds.max.y);

    /// <summary>
    /// A point in the cart's local frame, 0.3 up, where the tests drop valuables into the hatch.
    /// </summary>
    private static Vector3 Hatch(GameObject cart) => cart.transform.TransformPoint(new Vector3(0.02f, 0.3f, 0f));

    private GameObject SpawnOrbCart()
    {
        Host.LoadPlugin();
        return Host.Spawn("Orb C.A.R.T.", new Vector3(2f, 0f, 1f));
    }

    [Fact]
    public void OrbCartPrefab_IsThePocketCartWithTheHaulersBoxFittedToItsBasket()
    {
        Host.LoadPlugin();
        var attributes = Registered("Orb C.A.R.T.");
        var cart = attributes.transform;
        var pocket = Prefab("Items/Item Cart Small").GetComponent<ItemAttributes>().item;

        Assert.Equal("Item Cart Orb", cart.name);
        Assert.StartsWith("A pocketable C.A.R.T. with a hatch that only swallows enemy orbs.", attributes.item.description);
        Assert.Equal((3_000f, 4_500f), (attributes.item.value.valueMin, attributes.item.value.valueMax));
        // The Pocket C.A.R.T.'s own price is checked as well and stays apart from the Orb's.
        Assert.Equal((1_000f, 1_500f), (pocket.value.valueMin, pocket.value.valueMax));

        var box = cart.Find("Orb Box").GetComponent<ItemValuableBox>();
        Assert.Equal(100_000f, box.valueLimit);
        Assert.Equal(ValuableVolume.Type.VeryTall, box.typeLimit);
        Assert.NotNull(box.boxChecker.GetComponent<OrbCartChecker>());
        // The box has only trigger colliders, no joints or rigidbodies, and no synced transform or
        // rigidbody views.
        Assert.All(box.GetComponentsInChildren<Collider>(true), c => Assert.True(c.isTrigger));
        Assert.Empty(box.GetComponentsInChildren<Joint>(true));
        Assert.Empty(box.GetComponentsInChildren<Rigidbody>(true));
        Assert.Empty(box.GetComponentsInChildren<PhotonTransformView>(true));
        Assert.Empty(box.GetComponentsInChildren<PhotonRigidbodyView>(true));
        Assert.Empty(box.GetComponent<PhotonView>().ObservedComponents);

        // Three walls agree on a rim at 0.30 (the handle end's stands higher): the hatch's top and
        // the solid lid sit 0.15 below it, and the checker covers the opening above.
        Assert.Equal(0.15f, VisibleTop(box.transform), 3);
        var lid = cart.Find("Orb Hatch Lid").GetComponent<BoxCollider>();
        Assert.False(lid.isTrigger);
        Assert.Equal(0.15f, lid.transform.position.y + lid.size.y / 2f, 3);
        var checker = box.boxChecker.transform;
        Near(new Vector3(0.02f, 0.355f, 0f), checker.position);
        Near(new Vector3(0.686f, 0.49f, 0.7056f), Vector3.Scale(checker.lossyScale, checker.GetComponent<BoxCollider>().size));

        var screens = cart.GetComponents<OrbCartScreen>();
        var valueScreen = cart.GetComponentInChildren<ValueScreen>(true);
        Assert.False(valueScreen.enabled);
        // The vanilla value screen is switched off and its text is driven by the value
        // OrbCartScreen.
        Assert.Same(valueScreen.displayText, screens.Single(s => s.showValue).text);
        Assert.True(screens.Single(s => !s.showValue).text.transform.IsChildOf(cart.Find("Orb Fill Screen")));

        var body = cart.Find("Cart Mesh").GetComponent<Renderer>().sharedMaterial;
        // The body is the Pocket's 0.8 grey multiplied channel by channel by the default tint
        // B88CFF.
        Assert.Equal(new Color(0.8f, 0.8f, 0.8f) * new Color(0xB8 / 255f, 0x8C / 255f, 1f), body.color);
        foreach (var side in new[] { "Orb Decal Left", "Orb Decal Right" })
            Assert.Equal("emblem", cart.Find(side).GetComponent<Renderer>().sharedMaterial.mainTexture.name);
    }

    // The Orb's body takes the tint with or without '#'; an empty value, or one that isn't a
    // colour (logged), keeps the Pocket C.A.R.T.'s grey.
    [Theory]
    [InlineData("FF0000", 0.8f, 0f, 0f, false)]
    [InlineData("#00F", 0f, 0f, 0.8f, false)]
    [InlineData("", 0.8f, 0.8f, 0.8f, false)]
    [InlineData("purple-ish", 0.8f, 0.8f, 0.8f, true)]
    public void TintColor_IsReadWithOrWithoutHash_EmptyOrInvalidKeepsTheColours(string tint, float r, float g, float b, bool warns)
    {
        WriteConfig($"[Orb C.A.R.T.]\nTintColor = {tint}\n");

        Host.LoadPlugin();

        var body = Registered("Orb C.A.R.T.").transform.Find("Cart Mesh").GetComponent<Renderer>().sharedMaterial;
        Assert.Equal(new Color(r, g, b), body.color);
        Assert.Equal(warns, Logged($"[Warning: AltaTor] Orb C.A.R.T. TintColor '{tint}' isn't a valid hex colour"));
    }

    [Fact]
    public void OrbHatch_WithNoTwoWallsAgreeing_IsFittedToTheInCartVolume()
    {
        var walls = Prefab("Items/Item Cart Small").transform.Cast<Transform>().Where(t => t.name == "Cart Wall Collider").ToArray();
        // Each wall is raised 0.05 more than the one before, so no two give the same rim height.
        for (int i = 0; i < walls.Length; i++)
            walls[i].localPosition += Vector3.up * (0.05f * i);

        Host.LoadPlugin();

        Assert.True(Logged("(from in-cart volume)"));
        // Without a rim, the hatch top still sits 0.15 below the height taken from the in-cart
        // volume.
        Assert.Equal(0.37f - 0.15f, VisibleTop(Registered("Orb C.A.R.T.").transform.Find("Orb Box")), 3);
    }

    [Fact]
    public void OrbIcon_IsTheBakedPocketIconWithTheHatchOverlayOverIt()
    {
        // Every pixel differs in red and green, so any change to the baked image would show.
        var baked = Enumerable.Range(0, 512 * 512).Select(i => new Color32((byte)i, (byte)(i >> 8), 7, 255)).ToArray();
        WritePng(SemiIconMaker.BakedIconPath("Items", "Item Cart Small|Item Cart Small"), 512, baked);

        Host.LoadPlugin();

        var icon = Registered("Orb C.A.R.T.").icon;
        Assert.Equal("Orb Cart Icon", icon.name);
        Assert.Equal((512, 512), (icon.texture.width, icon.texture.height));
        // The placeholder overlay is clear, so the baked pixels come through as they are.
        Assert.True(baked.SequenceEqual(icon.texture.GetPixels32()));
        Assert.False(Logged("[Warning: AltaTor]"));
    }

    [Theory]
    [InlineData(0, "Pocket C.A.R.T. icon not found; using the built-in Orb C.A.R.T. icon.")]
    [InlineData(256, "Pocket C.A.R.T. icon is 256x256, expected 512; using the built-in icon.")]
    public void OrbIcon_MissingOrWrongSize_LogsAndUsesTheEmbeddedIcon(int size, string warning)
    {
        // Size 0 writes no file; 256 writes an all-clear image of the wrong size.
        if (size > 0)
            WritePng(SemiIconMaker.BakedIconPath("Items", "Item Cart Small|Item Cart Small"), size, new Color32[size * size]);

        Host.LoadPlugin();

        Assert.Contains("[Warning: AltaTor] " + warning, Log);
        // Either way the icon falls back to the embedded texture.
        Assert.Equal("icon", Registered("Orb C.A.R.T.").icon.texture.name);
    }

    [Fact]
    public void OrbIconOverlay_BlendsOverTheIcon()
    {
        var overlay = new Texture2D(512, 512, TextureFormat.RGBA32, false);
        var over = new Color32[512 * 512];
        over[0] = over[1] = new Color32(255, 0, 0, 128);
        over[2] = new Color32(0, 255, 0, 255);
        overlay.SetPixels32(over);
        var icon = new Color32[512 * 512];
        icon[0] = icon[2] = new Color32(0, 0, 255, 255);
        icon[3] = new Color32(1, 2, 3, 4);

        // Calls the private static blend by reflection; it writes its result into the icon array.
        typeof(OrbCartIcon).GetMethod("Over", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { icon, overlay });

        // Half red over opaque blue, half red over nothing, opaque green, and a clear overlay pixel.
        Assert.Equal(new Color32(128, 0, 127, 255), icon[0]);
        Assert.Equal(new Color32(255, 0, 0, 128), icon[1]);
        Assert.Equal(new Color32(0, 255, 0, 255), icon[2]);
        Assert.Equal(new Color32(1, 2, 3, 4), icon[3]);
    }

    [Fact]
    public void OrbHatch_TakesOnlyEnemyOrbs_WhileTheHaulersBoxTakesAnyValuable()
    {
        var cart = SpawnOrbCart();
        var hauler = Object.Instantiate(Prefab("Items/Item Vehicle Semiscooter"));
        hauler.transform.position = new Vector3(-3f, 0f, 0f);
        var orbBox = cart.GetComponentInChildren<ItemValuableBox>();
        var haulerBox = hauler.GetComponentInChildren<ItemValuableBox>();
        // Each box gets an enemy orb and a vase at its opening.
        foreach (var at in new[] { Hatch(cart), haulerBox.boxChecker.transform.position })
        {
            VanillaPrefabs.SpawnValuable("Enemy Orb", at, 300f, enemyOrb: true);
            VanillaPrefabs.SpawnValuable("Vase", at + Vector3.forward * 0.1f, 1_000f, enemyOrb: false);
        }

        Host.Run(0.1f);

        // The orb box counts only the 300 orb; the hauler's counts both, 300 plus 1,000.
        Assert.Equal(300f, orbBox.CurrentValue);
        Assert.False(orbBox.boxChecker.checkForValuableTypes);
        Assert.Equal(1_300f, haulerBox.CurrentValue);
        Assert.True(haulerBox.boxChecker.checkForValuableTypes);
    }

    [Fact]
    public void OrbScreens_ShowTheStoredValueAndTheFillAsAPercentage()
    {
        var cart = SpawnOrbCart();
        VanillaPrefabs.SpawnValuable("Enemy Orb", Hatch(cart), 29_000f, enemyOrb: true);

        Host.Run(0.1f);

        var screens = cart.GetComponents<OrbCartScreen>();
        var value = screens.Single(s => s.showValue).text;
        var fill = screens.Single(s => !s.showValue).text;
        Assert.Equal("<color=#bd4300>$</color>29,000", value.text);
        Assert.Equal(Color.white, value.color);
        // 29,000 of the default 100,000 capacity shows as 29%.
        Assert.Equal("29%", fill.text);
        // The colour comes from the game's difficulty gradient over 0 to 100 at 29.
        Assert.Equal(SemiFunc.ColorDifficultyGet(0f, 100f, 29f), fill.color);
    }

    // Rounded down, so 99.99% isn't shown as 100%; FULL once the stored value reaches capacity.
    [Theory]
    [InlineData(99_990f, "99%")]
    [InlineData(100_000f, "FULL")]
    public void OrbFillScreen_FloorsThePercentage_AndShowsFullAtCapacity(float orbValue, string shown)
    {
        var cart = SpawnOrbCart();
        VanillaPrefabs.SpawnValuable("Enemy Orb", Hatch(cart), orbValue, enemyOrb: true);

        Host.Run(0.1f);

        Assert.Equal(shown, cart.GetComponents<OrbCartScreen>().Single(s => !s.showValue).text.text);
    }

    [Fact]
    public void OrbBox_TakesItsLimitFromCapacity_AndTheHostSendsItBuffered()
    {
        WriteConfig("[Orb C.A.R.T.]\nCapacity = 250000\n");
        PhotonNetwork.InRoom = true;
        var cart = SpawnOrbCart();

        // One frame lets the box read the configured capacity and send it.
        Host.Run(Host.Frame);

        var box = cart.GetComponentInChildren<ItemValuableBox>();
        Assert.Equal(250_000f, box.valueLimit);
        // OthersBuffered keeps the call for players who join later.
        var sent = Assert.Single(PhotonNetwork.SentCalls);
        Assert.Equal((box.GetComponent<PhotonView>().ViewID, "OrbCartSetLimitRPC", RpcTarget.OthersBuffered),
            (sent.ViewID, sent.Method, sent.Target));
        Assert.Equal(250_000f, sent.Args.Single());
    }

    [Fact]
    public void OrbBox_OnAClient_TakesALimitOnlyFromTheMaster_AndOnlyAboveZero()
    {
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = false;
        var cart = SpawnOrbCart();
        Host.Run(Host.Frame);
        var box = cart.GetComponentInChildren<ItemValuableBox>();
        var view = box.GetComponent<PhotonView>();
        Assert.Empty(PhotonNetwork.SentCalls);

        // From a non-master the limit is ignored; from the master 0 is ignored and 5,000 is taken.
        view.Receive(new Player(false), "OrbCartSetLimitRPC", 5_000f);
        Assert.Equal(100_000f, box.valueLimit);
        view.Receive(new Player(true), "OrbCartSetLimitRPC", 0f);
        Assert.Equal(100_000f, box.valueLimit);
        view.Receive(new Player(true), "OrbCartSetLimitRPC", 5_000f);
        Assert.Equal(5_000f, box.valueLimit);
    }

    [Fact]
    public void OrbBox_MovedOffItsFittedPose_IsPutBack_WithOneWarning()
    {
        var box = SpawnOrbCart().GetComponentInChildren<ItemValuableBox>();
        var fitted = box.transform.localPosition;
        var hatchFitted = box.hatch1Transform.localPosition;

        // Moved off twice: the box and hatch are put back both times, but the warning is logged
        // only once.
        for (int i = 0; i < 2; i++)
        {
            box.transform.localPosition += Vector3.up;
            box.hatch1Transform.localPosition += Vector3.right;
            Host.Run(Host.Frame);
            Assert.Equal(fitted, box.transform.localPosition);
            Assert.Equal(hatchFitted, box.hatch1Transform.localPosition);
        }
        Assert.Single(Log, l => l.StartsWith("[Warning: AltaTor] Orb Box moved off its fitted spot"));
    }
}
