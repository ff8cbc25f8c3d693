/*
 * Tests the stretched cart that CartPlusBuilder registers: the prefab's shape and parts, the
 * CartStretch geometry rules, and the shrink-and-grow cycle driven by holding and letting go of
 * the stasis button. Each behaviour test spawns a cart through SpawnPlus, which loads the plug-in
 * first. It then advances simulated time with Host.Run and reads mesh sizes, load scales, emission
 * colours and log lines. Cart sizes are compared with the vanilla medium cart's body scaled by
 * PlusSize, and load scales with Small. Networked behaviour is read from the calls recorded in
 * PhotonNetwork.SentCalls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace AltaTor.Tests;

public class CartPlusTests : GameTest
{
    /// <summary>
    /// Per-axis factor between the built cart's body and the vanilla body: 1.4 times as wide and
    /// long, 1.1 times as tall.
    /// </summary>
    private static readonly Vector3 PlusSize = new(1.4f, 1.1f, 1.4f);

    /// <summary>
    /// Reads the shared mesh's own bounds, so it measures the stretched vertices and ignores any
    /// scale on the transform.
    /// </summary>
    private static Vector3 BodySize(Transform cart) => cart.Find("Cart Mesh").GetComponent<MeshFilter>().sharedMesh.bounds.size;
    private static Vector3 CartSize => BodySize(Prefab("Items/Item Cart Medium").transform);
    // The share of its size a load keeps in the small basket.
    private static float Small => CartPlusBuilder.BasketSmall.size.z / CartPlusBuilder.BasketFull.size.z;
    /// <summary>
    /// A point 0.1 above the cart's origin in its local frame, moved sideways by x and lengthwise
    /// by z, so loads land in the basket wherever the cart stands.
    /// </summary>
    private static Vector3 InBasket(GameObject cart, float x = 0f, float z = 0f) => cart.transform.TransformPoint(new Vector3(x, 0.1f, z));
    /// <summary>
    /// Grabs the cart at the button's world position; the returned grabber must be handed to
    /// Host.LetGo to release the button.
    /// </summary>
    private static PhysGrabber PressButton(GameObject cart) => Host.Grab(cart, cart.GetComponentInChildren<CartPlusButton>().transform.position);
    /// <summary>
    /// Uses Renderer.material, the per-renderer instance, so it sees emission set on this cart
    /// rather than the shared prefab material.
    /// </summary>
    private static Color Emission(GameObject cart, string part) => cart.transform.Find(part).GetComponent<Renderer>().material.GetColor("_EmissionColor");

    /// <summary>
    /// The plug-in must load before the spawn, because the cart is only known by name once
    /// registered.
    /// </summary>
    private GameObject SpawnPlus()
    {
        Host.LoadPlugin();
        return Host.Spawn("C.A.R.T. Plus", new Vector3(1f, 0f, -2f));
    }

    [Fact]
    public void CartPlusPrefab_IsTheCartStretched_WithAStasisButtonAtTheFarEnd()
    {
        Host.LoadPlugin();
        var attributes = Registered("C.A.R.T. Plus");
        var cart = attributes.transform;

        Assert.Equal("Item Cart Plus", cart.name);
        Assert.StartsWith("A wider, longer C.A.R.T.", attributes.item.description);
        Assert.Equal((3_000f, 4_500f), (attributes.item.value.valueMin, attributes.item.value.valueMax));
        Near(Vector3.Scale(CartSize, PlusSize), BodySize(cart));

        var button = cart.GetComponentInChildren<CartPlusButton>(true);
        Assert.Equal("Cart Wall Collider", button.name);
        // Beyond z 1.2 puts the button at the end away from the handle.
        Assert.True(button.transform.position.z > 1.2f);
        Assert.Equal(0.7f, button.transform.localScale.x, 3);
        var knob = cart.Find("Cart Handle (Stasis Button)/Knob Ring").GetComponent<Renderer>().sharedMaterial;
        Assert.Equal((CartPlusBuilder.IconMaterialName, "cart_plus_shrink_icon"), (knob.name, knob.mainTexture.name));
        Assert.NotNull(cart.Find(CartPlusBuilder.ButtonBarName));
        Assert.NotNull(cart.Find("Cart Handle Frame (Stasis Button)"));
        Assert.NotNull(cart.Find("Cart Mesh/Handle Lamp (Stasis Button)"));
        Assert.NotNull(cart.Find(CartPlusBuilder.MeterName + "/Fill"));
        // The handle-end bumper had no twin at the far end and was copied there; the handle-end
        // wall had one.
        var farWalls = cart.Cast<Transform>().Where(t => t.name == "Cart Wall Collider" && t.GetComponent<CartPlusButton>() == null
            && CartStretch.CartBounds(cart, t.GetComponent<BoxCollider>()).center.z > 0.3f);
        // The button also carries the wall name, so it is excluded; the two counted are the
        // original far wall and the copied bumper.
        Assert.Equal(2, farWalls.Count());

        Near(new Vector3(0.9f, 0.6f, 1.5f), CartPlusBuilder.BasketSmall.size);
        Near(new Vector3(1.3f, 0.67f, 2.2f), CartPlusBuilder.BasketFull.size);
        // Only the start of the logged size is matched, so the later component is not pinned.
        Assert.True(Logged("Room needed to grow back: (1.40, 0.77, "));
    }

    [Fact]
    public void CartStretch_SlidesAndStretchesParts_AndApplyingAgainReplacesTheLastStretch()
    {
        var cart = SpawnPlus().transform;
        var vanilla = Prefab("Items/Item Cart Medium").transform;
        var own = new HashSet<Mesh>();

        // Two stretches in a row on one cart: the assertions below match only the second delta, so
        // each Apply replaces the previous stretch instead of adding to it.
        CartPlusBuilder.Stretch.Apply(cart, CartPlusBuilder.FullDelta * 0.5f, own);
        CartPlusBuilder.Stretch.Apply(cart, new Vector3(0.1f, 0f, 0.2f), own);

        // Spanning parts stretch: the body, the left wall (which also steps out), the In Cart box.
        Near(CartSize + new Vector3(0.2f, 0f, 0.4f), BodySize(cart));
        // The stretched mesh is a new one, recorded in the set passed to Apply.
        Assert.Contains(cart.Find("Cart Mesh").GetComponent<MeshFilter>().sharedMesh, own);
        var wall = cart.Find("Cart Wall Collider").GetComponent<BoxCollider>();
        // The left wall's centre moves 0.1 outwards, the x delta.
        Near(new Vector3(-0.1f, 0f, 0f), wall.center);
        Near(new Vector3(0.04f, 0.7f, 2f), wall.size);
        Near(new Vector3(1.1f, 0.6f, 1.9f), CartStretch.CartBounds(cart, cart.Find("In Cart").GetComponent<BoxCollider>()).size);
        // A part off the centre slides as a whole.
        Near(vanilla.Find("Cart Grab Point").localPosition + new Vector3(0f, 0f, -0.2f), cart.Find("Cart Grab Point").localPosition);
        // Stretching a spawned cart leaves the registered prefab at its built size.
        Near(Vector3.Scale(CartSize, PlusSize), BodySize(Registered("C.A.R.T. Plus").transform));
    }

    // A capsule stretches along its own axis only, and a box turned a quarter round grows along
    // the local axis that lies along the cart's.
    [Fact]
    public void CartStretch_CapsulesAndTurnedBoxes_StretchAlongTheCartAxesTheySpan()
    {
        Host.LoadPlugin();
        var rig = new GameObject("Rig").transform;
        var pole = new GameObject("Pole").AddComponent<CapsuleCollider>();
        var crate = new GameObject("Crate").AddComponent<BoxCollider>();
        pole.transform.SetParent(rig, false);
        crate.transform.SetParent(rig, false);
        pole.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        crate.transform.localPosition = new Vector3(0.3f, 0f, 0f);
        pole.transform.localRotation = crate.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
        (pole.direction, pole.radius, pole.height) = (0, 0.05f, 1.6f);
        crate.size = new Vector3(1.6f, 0.2f, 0.2f);

        // Captures the rig's parts, then stretches by 0.1, 0.2 and 0.3 along the cart's x, y and
        // z.
        var stretch = CartStretch.Capture(rig, Vector3.zero, new Vector3(1f, 1f, 1.6f));
        stretch.Apply(rig, new Vector3(0.1f, 0.2f, 0.3f), new HashSet<Mesh>());

        // The pole's axis lies along the cart's z after the quarter turn, so 1.6 grows by twice
        // 0.3 to 2.2.
        Assert.Equal(2.2f, pole.height, 4);
        // The pole sits 0.5 up, off centre in y, so its centre slides by the y delta of 0.2.
        Near(new Vector3(0f, 0.2f, 0f), pole.center);
        Near(new Vector3(2.2f, 0.2f, 0.2f), crate.size);
        // The crate sits 0.3 off centre in x, so it slides by the x delta 0.1, which after the
        // quarter turn is its local z.
        Near(new Vector3(0f, 0f, 0.1f), crate.center);
    }

    [Fact]
    public void CartPlus_HoldingTheButtonShrinksItAndItsLoad_LettingGoGrowsItBack()
    {
        var cart = SpawnPlus();
        var vase = VanillaPrefabs.SpawnValuable("Vase", InBasket(cart), 1_000f, enemyOrb: false);
        // Spawned as a remote player, so only the avatar visuals are scaled; the local camera case
        // is tested separately.
        var rider = VanillaPrefabs.SpawnPlayer("Rider", InBasket(cart, 0.3f, 0.5f), local: false);
        var visuals = rider.playerAvatarVisuals.transform;
        // Feet sunk half a metre into the floor: the belt is still in the basket.
        var sunk = VanillaPrefabs.SpawnPlayer("Sunk", cart.transform.TransformPoint(new Vector3(-0.3f, -0.5f, -0.5f)), local: false);
        var hand = PressButton(cart);

        Host.Run(0.2f);
        // Taken before the 0.5 s the full shrink is given, so the width is still between full and
        // vanilla here.
        Assert.Equal(1.2f, BodySize(cart.transform).x, 2);
        Host.Run(0.3f);
        Near(CartSize, BodySize(cart.transform));
        // The vase is matched with a looser tolerance of 0.01 than the default 0.001.
        Near(Vector3.one * Small, vase.transform.localScale, 0.01f);
        Near(Vector3.one * Small, visuals.localScale);
        Near(Vector3.one * Small, sunk.playerAvatarVisuals.transform.localScale);
        // While the button is held, the knob ring and button bar light green and the meter fill
        // collapses to a tiny width.
        Assert.Equal(Color.green, Emission(cart, "Cart Handle (Stasis Button)/Knob Ring"));
        Assert.Equal(Color.green, Emission(cart, CartPlusBuilder.ButtonBarName));
        Assert.Equal(0.0001f, cart.transform.Find("Stasis Meter/Fill").localScale.x, 5);

        Host.LetGo(cart, hand);
        Host.Run(0.5f);
        Near(Vector3.Scale(CartSize, PlusSize), BodySize(cart.transform));
        Near(Vector3.one, vase.transform.localScale);
        Near(Vector3.one, visuals.localScale);
        Assert.Equal(Color.red, Emission(cart, "Cart Handle (Stasis Button)/Knob Ring"));
        // After letting go the meter fill returns to its full width.
        Assert.Equal(CartPlusBuilder.MeterWidth, cart.transform.Find("Stasis Meter/Fill").localScale.x, 5);
    }

    // Shrinks the cart, puts something fixed where the full-size cart would reach, lets go, and
    // gives it time to grow.
    private GameObject ShrinkThenBlock(string name, Vector3 at, Vector3 size)
    {
        var cart = SpawnPlus();
        var hand = PressButton(cart);
        Host.Run(0.5f);
        // The block is placed only after the shrink, so it meets the cart only as it tries to grow
        // back.
        var block = new GameObject(name).AddComponent<BoxCollider>();
        block.transform.position = cart.transform.TransformPoint(at);
        block.size = size;
        Host.LetGo(cart, hand);
        Host.Run(0.5f);
        return cart;
    }

    [Fact]
    public void CartPlus_WithNoRoomToGrow_WaitsSmall()
    {
        // A thin, 3-wide barrier across the cart's path near the far end leaves no way to grow, so
        // the cart stays vanilla size.
        var cart = ShrinkThenBlock("Doorway", new Vector3(0f, 0.4f, 0.9f), new Vector3(3f, 1f, 0.1f));

        Near(CartSize, BodySize(cart.transform));
        Assert.True(Logged("C.A.R.T. Plus: no room to grow back yet (blocked by Doorway, layer Default)."));
    }

    [Fact]
    public void CartPlus_BlockedOnOneSide_GrowsTowardsTheOpenSide()
    {
        // A wall on the cart's right side only: the cart still reaches full size by moving away
        // from it.
        var cart = ShrinkThenBlock("Wall", new Vector3(0.65f, 0.4f, 0f), new Vector3(0.1f, 2f, 4f));

        Near(Vector3.Scale(CartSize, PlusSize), BodySize(cart.transform));
        // Spawned at x 1, the cart ends at x 0.9, the shift of -0.1 in the log line.
        Near(new Vector3(0.9f, 0f, -2f), cart.transform.position);
        Assert.True(Logged("C.A.R.T. Plus: growing towards the open side (shift (-0.10, 0.00, 0.00))."));
    }

    [Fact]
    public void CartPlus_WhatLeavesTheSmallBasket_GoesBackToFullSize()
    {
        var cart = SpawnPlus();
        var vase = VanillaPrefabs.SpawnValuable("Vase", InBasket(cart), 1_000f, enemyOrb: false);
        var rider = VanillaPrefabs.SpawnPlayer("Rider", InBasket(cart, 0.3f, 0.5f), local: false);
        // The grabber is never released, so the cart stays small while the loads leave.
        PressButton(cart);
        Host.Run(0.5f);

        // Moving 3 m sideways takes both loads out of the small basket.
        vase.transform.position += Vector3.right * 3f;
        rider.transform.position += Vector3.right * 3f;
        Host.Run(0.2f);

        Near(Vector3.one, vase.transform.localScale);
        Near(Vector3.one, rider.playerAvatarVisuals.transform.localScale);
        Assert.True(Logged("C.A.R.T. Plus: Vase left the basket, back to full size."));
        Assert.True(Logged("C.A.R.T. Plus: player Rider left the basket, back to full size."));
        Near(CartSize, BodySize(cart.transform));
    }

    [Fact]
    public void CartPlus_TheLocalRidersCamera_SinksWithThemAndComesBack()
    {
        var cart = SpawnPlus();
        var rig = VanillaPrefabs.SpawnPlayer("Me", InBasket(cart), local: true).transform.Find("Camera Rig");
        var hand = PressButton(cart);

        Host.Run(0.5f);
        // The local rider's camera rig drops from 1.5 to 1.5 times Small while shrunk and is
        // restored on growing.
        Assert.Equal(1.5f * Small, rig.localPosition.y, 3);

        Host.LetGo(cart, hand);
        Host.Run(0.5f);
        Assert.Equal(1.5f, rig.localPosition.y, 3);
    }

    [Fact]
    public void CartPlus_InARoom_TheMasterShrinksAndGrowsItThroughRpcs()
    {
        // The base class leaves this client as master, so in a room the shrink and grow go out as
        // RPCs to all.
        PhotonNetwork.InRoom = true;
        var cart = SpawnPlus();
        var vase = VanillaPrefabs.SpawnValuable("Vase", InBasket(cart), 1_000f, enemyOrb: false);
        var hand = PressButton(cart);

        Host.Run(0.5f);
        var shrink = Assert.Single(PhotonNetwork.SentCalls, c => c.Method == "CartPlusShrinkRPC");
        Assert.Equal(RpcTarget.All, shrink.Target);
        // The shrink RPC carries one argument: the array of view IDs of the loads, here only the
        // vase.
        Assert.Equal(new[] { vase.GetComponent<PhotonView>().ViewID }, (int[])shrink.Args.Single());
        Near(Vector3.one * Small, vase.transform.localScale, 0.01f);

        Host.LetGo(cart, hand);
        Host.Run(0.5f);
        Assert.Contains(PhotonNetwork.SentCalls, c => c.Method == "CartPlusGrowRPC" && c.Target == RpcTarget.All);
        Near(Vector3.Scale(CartSize, PlusSize), BodySize(cart.transform));
    }

    [Fact]
    public void DebugExport_WritesObjFilesWhenBuilt_AndOnceAfterTheFirstRegrow()
    {
        // Clears the private static flag so the once-only export can happen in this test whatever
        // ran before.
        typeof(CartPlus).GetField("exportedAfterRegrow", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var cart = SpawnPlus();
        var debug = Path.Combine(Folder, "BepInEx", "AltaTor debug");

        Assert.True(File.Exists(Path.Combine(debug, "cart_vanilla.obj")));
        var built = File.ReadAllLines(Path.Combine(debug, "cart_plus.obj"));
        Assert.Contains("o Cart_Mesh", built);
        Assert.Contains(built, l => l.StartsWith("v ") && l.EndsWith(" 1.15"));
        Assert.Contains("o Inside_BoxCollider", File.ReadAllLines(Path.Combine(debug, "cart_plus_colliders.obj")));

        var afterRegrow = Path.Combine(debug, "cart_plus_after_regrow.obj");
        // Two regrows: the first writes the after-regrow files, the folder is then deleted, and
        // the second must not write them again.
        for (int i = 0; i < 2; i++)
        {
            var hand = PressButton(cart);
            Host.Run(0.5f);
            Host.LetGo(cart, hand);
            Host.Run(0.5f);
            Assert.Equal(i == 0, File.Exists(afterRegrow));
            Assert.Equal(i == 0, File.Exists(Path.Combine(debug, "cart_plus_colliders_after_regrow.obj")));
            if (i == 0)
                Directory.Delete(debug, true);
        }
    }
}
