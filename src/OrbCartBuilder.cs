using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace AltaTor;

/// <summary>
/// Builds the "Orb C.A.R.T." prefab once per session, grafting parts from the vanilla
/// pocket cart and the hauler rather than reusing either of them, so Pocket C.A.R.T. and
/// Hauler behave exactly as vanilla while the third cart gets its own behaviour.
///
/// The hauler's hatch box is copied in and fitted to the basket, the handle end keeps
/// an orb-value screen, and a fill screen on a black panel is added on the far end.
/// </summary>
internal static class OrbCartBuilder
{
    /// <summary>
    /// Only OrbCartBuilder.Build returns a prefab, and it is parked under a hidden, inactive
    /// holder. It returns null if either vanilla prefab or its expected components are missing, so
    /// callers must handle null.
    /// </summary>
    internal const string PrefabName = "Item Cart Orb";
    internal const string DisplayName = "Orb C.A.R.T.";

    private const string PocketCartPath = "Items/Item Cart Small";
    private const string HaulerPath = "Items/Item Vehicle Semiscooter";

    private const float BasketCenterX = 0.02f;
    private const float FarScreenZ = 0.405f;
    private const float FarScreenY = 0.07f;
    private static readonly Vector2 FarScreenSize = new Vector2(0.26f, 0.13f);

    /// <summary>
    /// Applied to both ends of the copied value range. For example, 100–200 becomes 300–600.
    /// </summary>
    internal const float PriceMultiplier = 3f;

    internal const float HatchFill = 1f;
    internal const float HatchOffset = -0.15f;
    internal static readonly bool Decals = true;
    internal static readonly bool HatchStretch = true;

    private static GameObject holder;

    internal static GameObject Build()
    {
        var pocketPrefab = Resources.Load<GameObject>(PocketCartPath);
        var haulerPrefab = Resources.Load<GameObject>(HaulerPath);
        if (pocketPrefab == null || haulerPrefab == null)
        {
            Plugin.Log.LogError($"Vanilla prefabs not found (pocket cart: {pocketPrefab != null}, hauler: {haulerPrefab != null}). Has the game changed its resource paths?");
            return null;
        }

        var srcAttributes = pocketPrefab.GetComponent<ItemAttributes>();
        var srcBox = haulerPrefab.GetComponentInChildren<ItemValuableBox>(true);
        if (srcAttributes == null || srcAttributes.item == null || srcBox == null)
        {
            Plugin.Log.LogError("Vanilla prefabs are missing expected components (ItemAttributes / ItemValuableBox).");
            return null;
        }

        // The holder is inactive, so the cart instantiated under it never runs Awake or Start.
        // DontDestroyOnLoad keeps it alive across scene loads, and HideAndDontSave keeps it out of
        // the hierarchy and out of saved scenes.
        holder = new GameObject("AltaTor.OrbCart.PrefabHolder");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);
        holder.hideFlags = HideFlags.HideAndDontSave;

        var cart = UnityEngine.Object.Instantiate(pocketPrefab, holder.transform);
        cart.name = PrefabName;

        // Order matters: GraftBox hides the box's screen and railing renderers before measuring,
        // and SetupScreen expects the pocket cart's ValueScreen to still be intact.
        SetupItem(cart, srcAttributes.item, pocketPrefab);
        var box = GraftBox(cart, srcBox);
        SetupScreen(cart);

        if (Settings.TryGetOrbCartTint(out var orbTint))
            TintBody(cart, orbTint);
        if (Decals)
            AddDecals(cart);

        Plugin.Log.LogInfo($"Built {DisplayName} prefab (box limit ${box.valueLimit:N0}).");
        return cart;
    }

    private static void SetupItem(GameObject cart, Item source, GameObject pocketPrefab)
    {
        // Cloning the Item keeps the vanilla pocket cart's shared asset from being renamed or
        // repriced.
        var item = UnityEngine.Object.Instantiate(source);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null; // shop & inventory show itemName rather than a localized copy
        item.description = "A pocketable C.A.R.T. with a hatch that only swallows enemy orbs. The handle screen shows the orbs' total value, the far-end screen how full it is.";
        if (source.value != null)
        {
            // The value asset is cloned for the same reason; only the clone's range is multiplied.
            var worth = UnityEngine.Object.Instantiate(source.value);
            worth.name = "Item Cart Orb Value";
            worth.valueMin *= PriceMultiplier;
            worth.valueMax *= PriceMultiplier;
            item.value = worth;
        }

        var attributes = cart.GetComponent<ItemAttributes>();
        attributes.item = item;
        // Prefers a freshly built icon, then the bundled one. If both are null, the pocket cart's
        // icon stays.
        var icon = OrbCartIcon.Build(source, pocketPrefab) ?? OrbCartAssets.Icon;
        if (icon != null)
            attributes.icon = icon;
    }

    /// <summary>Duplicates the hauler's hatch box into the cart as "Orb Box" with our limit rules.</summary>
    private static ItemValuableBox GraftBox(GameObject cart, ItemValuableBox srcBox)
    {
        var boxObject = UnityEngine.Object.Instantiate(srcBox.gameObject, cart.transform, false);
        boxObject.name = "Orb Box";
        var boxTransform = boxObject.transform;
        boxTransform.localPosition = Vector3.zero;
        boxTransform.localRotation = Quaternion.identity;
        boxTransform.localScale = Vector3.one;

        var box = boxObject.GetComponent<ItemValuableBox>();
        // The capacity setting is read once, when the prefab is built.
        box.valueLimit = Settings.OrbCartCapacity.Value;
        box.typeLimit = ValuableVolume.Type.VeryTall;

        if (box.boxChecker != null)
            box.boxChecker.gameObject.AddComponent<OrbCartChecker>();

        // Every collider in the hatch box becomes a trigger, so the only solid surface is the lid
        // plate added in FitBoxToBasket.
        foreach (var boxCollider in boxObject.GetComponentsInChildren<Collider>(true))
            boxCollider.isTrigger = true;

        StripBoxMotion(boxObject); // no joints, rigidbodies or separate transform sync - attached parts must not move separately.

        // These renderers must be disabled before FitBoxToBasket runs, because
        // TryGetVisibleMeshBounds skips disabled renderers. Otherwise the screen and railing would
        // widen the measured footprint.
        if (box.textScreenAnimatorTransform != null)
            HideVisuals(box.textScreenAnimatorTransform);
        else if (box.textScreen != null)
            HideVisuals(box.textScreen.transform);
        var railing = boxTransform.Find("Railing");
        if (railing != null)
            HideVisuals(railing);

        FitBoxToBasket(cart, box);
        boxObject.AddComponent<OrbCartBox>();
        return box;
    }

    // Removes the joints, the Photon transform/rigidbody views and the rigidbodies from the
    // grafted box, then drops the emptied entries from any PhotonView's observed list.
    private static void StripBoxMotion(GameObject boxObject)
    {
        var parts = new List<string>();
        foreach (var c in boxObject.GetComponentsInChildren<Component>(true))
            if (c != null && c is not Transform)
                parts.Add(c.transform.name + ":" + c.GetType().Name);
        Plugin.Log.LogInfo("Orb Box parts: " + string.Join(", ", parts));

        var purged = new List<string>();
        // Joints go first because a Joint depends on its Rigidbody, and Unity will not remove a
        // Rigidbody that a Joint still needs. DestroyImmediate, rather than Destroy, makes each
        // removal take effect before the next search.
        foreach (var j in boxObject.GetComponentsInChildren<Joint>(true))
        {
            purged.Add(j.name + ":" + j.GetType().Name);
            UnityEngine.Object.DestroyImmediate(j);
        }

        foreach (var view in boxObject.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (view is PhotonTransformView or PhotonTransformViewClassic or PhotonRigidbodyView)
            {
                purged.Add(view.name + ":" + view.GetType().Name);
                UnityEngine.Object.DestroyImmediate(view);
            }
        }

        // Removed only after the joints and rigidbody views that depend on them are gone.
        foreach (var body in boxObject.GetComponentsInChildren<Rigidbody>(true))
        {
            purged.Add(body.name + ":Rigidbody");
            UnityEngine.Object.DestroyImmediate(body);
        }

        foreach (var view in boxObject.GetComponentsInChildren<PhotonView>(true))
            view.ObservedComponents?.RemoveAll(component => component == null);

        if (purged.Count > 0)
            Plugin.Log.LogInfo("Orb Box: removed " + string.Join(", ", purged) + " so the box stays fixed to the cart.");
    }

    /// <summary>
    /// Fits the hatch to the basket: the box is scaled to the basket's footprint and its
    /// top is placed relative to the rim, a solid lid collider is added at that height and
    /// the box checker is moved and scaled to cover the basket opening.
    /// </summary>
    private static void FitBoxToBasket(GameObject cart, ItemValuableBox box)
    {
        var cartTransform = cart.transform;
        var boxTransform = box.transform;

        if (!TryGetBasketBounds(cart, out var basket))
        {
            Plugin.Log.LogWarning("Could not measure the basket; using fallback hatch placement.");
            basket = new Bounds(new Vector3(BasketCenterX, 0.1f, 0f), new Vector3(0.72f, 0.56f, 0.72f));
        }

        // Prefer the measured rim of the cart walls; the basket's box collider top is only
        // a fallback.
        string rimSource = "in-cart volume";
        // The rim is accepted only if it lies at least 0.1 above the basket floor and below the
        // collider top, so it can only lower the basket's top.
        if (TryGetRimHeight(cart, out var rim) && rim > basket.min.y + 0.1f && rim < basket.max.y)
        {
            var min = basket.min;
            var max = basket.max;
            max.y = rim;
            basket.SetMinMax(min, max);
            rimSource = "cart walls";
        }

        // Measure the visible geometry only; hidden parts such as the "Railing" are skipped.
        if (!TryGetVisibleMeshBounds(boxTransform, cartTransform, out var footprint) ||
            footprint.size.x < 0.01f || footprint.size.y < 0.01f || footprint.size.z < 0.01f)
        {
            Plugin.Log.LogWarning("Could not measure the hatch box; using fallback hatch placement.");
            footprint = new Bounds(new Vector3(0f, 0.17f, 0f), new Vector3(0.55f, 0.34f, 0.55f));
        }

        float inset = 1f;
        var sx = basket.size.x * inset;
        var sz = basket.size.z * inset;
        // The horizontal scale is the smaller of the two footprint ratios. The vertical scale can
        // never exceed it. With the fallback sizes, x and z give 0.72 / 0.55 ≈ 1.309, and y gives
        // 0.56 × 0.98 / 0.34 ≈ 1.614, so y is also 1.309.
        var footprintScale = Mathf.Min(sx / footprint.size.x, sz / footprint.size.z);
        var fit = Mathf.Min(footprintScale, basket.size.y * 0.98f / footprint.size.y);
        var scale = new Vector3(sx / footprint.size.x, fit, sz / footprint.size.z);
        if (!HatchStretch)
            scale = new Vector3(footprintScale, fit, footprintScale);
        boxTransform.localScale = scale;

        // Vertical: the hatch's TOP plane sits HatchOffset above the rim.
        float rimY = basket.max.y + HatchOffset;
        // Places the scaled box's highest point exactly at rimY and centres it on the basket. With
        // HatchOffset at -0.15, a basket top of 0.38 puts that point at 0.23.
        boxTransform.localPosition = new Vector3(
            basket.center.x - footprint.center.x * scale.x,
            rimY - footprint.max.y * scale.y,
            basket.center.z - footprint.center.z * scale.z);

        // The physics collider is a thin solid plate just below the hatch's top plane.
        var lid = CreateGrabbableCollider(cart, "Orb Hatch Lid");
        lid.transform.SetParent(cartTransform, false);
        // The plate is 0.03 thick and centred 0.015 below rimY, so its top face lies exactly on
        // rimY.
        lid.transform.localPosition = new Vector3(basket.center.x, rimY - 0.015f, basket.center.z);
        lid.transform.localRotation = Quaternion.identity;
        lid.transform.localScale = Vector3.one;
        var collider = lid.GetComponent<BoxCollider>();
        collider.isTrigger = false;
        collider.center = Vector3.zero;
        collider.size = new Vector3(basket.size.x, 0.03f, basket.size.z);

        // Place the box checker above the hatch, covering the basket opening.
        if (box.boxChecker != null)
        {
            var checkerTransform = box.boxChecker.transform;
            var checkerCenter = new Vector3(basket.center.x, rimY + 0.225f - 0.02f, basket.center.z);
            var checkerSize = new Vector3(basket.size.x * 0.98f, 0.49f, basket.size.z * 0.98f);
            checkerTransform.localRotation = Quaternion.identity;
            // Set in world space because the checker may sit under the newly scaled box, so its
            // local position would be scaled too.
            checkerTransform.position = cartTransform.TransformPoint(checkerCenter);
            // The box's localScale was assigned above, so the parent's lossyScale already includes
            // it. Dividing by it gives a world size of checkerSize × cart scale. For example, a
            // parent x-scale of 1.309 turns 0.7056 into a local x of about 0.539.
            var parentScale = checkerTransform.parent != null ? checkerTransform.parent.lossyScale : Vector3.one;
            var cartScale = cartTransform.lossyScale;
            checkerTransform.localScale = new Vector3(checkerSize.x * cartScale.x / parentScale.x, checkerSize.y * cartScale.y / parentScale.y, checkerSize.z * cartScale.z / parentScale.z);
        }

        Plugin.Log.LogInfo($"Hatch fitted: basket {basket.size}, box scale {scale}, rim at y={rimY:F3} (from {rimSource}).");
    }

    /// <summary>
    /// The height of the basket's rim: the top shared by most "Cart Wall Collider" meshes,
    /// or else the top of the visible "Cart Mesh".
    /// </summary>
    private static bool TryGetRimHeight(GameObject cart, out float rim)
    {
        rim = 0f;
        var tops = new List<float>();
        foreach (Transform child in cart.transform)
        {
            if (child.name != "Cart Wall Collider")
                continue;
            var filter = child.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;
            tops.Add(TransformBounds(filter.sharedMesh.bounds, child, cart.transform).max.y);
        }

        // At least two walls are needed so that a single odd wall cannot set the rim.
        if (tops.Count >= 2)
        {
            // The sides of the basket all share one rim, so take the height shared by the
            // most walls rather than the overall maximum.
            int best = 0;
            float sum = 0f;
            foreach (var t in tops)
            {
                int n = 0;
                float s = 0f;
                foreach (var u in tops)
                {
                    // Tops within 0.02 of each other count as one height. For tops 0.30, 0.31 and
                    // 0.45, the first two form a group of 2, so the rim is 0.305. On a tie, the
                    // first group found wins.
                    if (Mathf.Abs(u - t) > 0.02f)
                        continue;
                    n++;
                    s += u;
                }
                if (n > best)
                {
                    best = n;
                    sum = s;
                }
            }
            if (best >= 2)
            {
                rim = sum / best;
                return true;
            }
        }

        // This is the fallback when fewer than two walls agree, and it uses the whole visible
        // body's top.
        var cartMesh = cart.transform.Find("Cart Mesh");
        if (cartMesh == null || !TryGetVisibleMeshBounds(cartMesh, cart.transform, out var meshBounds))
            return false;
        rim = meshBounds.max.y;
        return true;
    }

    private static bool TryGetBasketBounds(GameObject cart, out Bounds bounds)
    {
        bounds = default;
        var physCart = cart.GetComponentInChildren<PhysGrabInCart>(true);
        var box = physCart != null ? physCart.GetComponent<BoxCollider>() : null;
        if (box == null)
            return false;

        // The rim rules rely on the in-cart trigger volume defining the basket. Each side must
        // exceed 0.05 for the bounds to count.
        bounds = TransformBounds(new Bounds(box.center, box.size), box.transform, cart.transform);
        return bounds.size.x > 0.05f && bounds.size.y > 0.05f && bounds.size.z > 0.05f;
    }

    private static bool TryGetVisibleMeshBounds(Transform root, Transform space, out Bounds bounds)
    {
        bounds = default;
        var found = false;
        // Includes inactive children but skips any renderer that is disabled.
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (renderer == null || !renderer.enabled || filter.sharedMesh == null)
                continue;

            var local = TransformBounds(filter.sharedMesh.bounds, filter.transform, space);
            if (!found)
            {
                bounds = local;
                found = true;
            }
            else
            {
                bounds.Encapsulate(local);
            }
        }
        return found;
    }

    private static Bounds TransformBounds(Bounds local, Transform from, Transform to)
    {
        var center = local.center;
        var extents = local.extents;
        Bounds result = default;
        // Bit 0, 1 and 2 of i select the sign of x, y and z, giving all 8 corners. Transforming
        // every corner keeps the result enclosing the box even when the two spaces are rotated
        // relative to each other.
        for (int i = 0; i < 8; i++)
        {
            var corner = center + new Vector3(
                (i & 1) == 0 ? -extents.x : extents.x,
                (i & 2) == 0 ? -extents.y : extents.y,
                (i & 4) == 0 ? -extents.z : extents.z);
            var transformed = to.InverseTransformPoint(from.TransformPoint(corner));
            if (i == 0)
                result = new Bounds(transformed, Vector3.zero);
            else
                result.Encapsulate(transformed);
        }
        return result;
    }

    /// <summary>
    /// Makes a grabbable Phys Grab collider by cloning one of the cart's existing ones
    /// (a childless Phys Grab Object Collider with a non-trigger BoxCollider), keeping only
    /// its transform, box collider and grab collider components.
    /// </summary>
    private static GameObject CreateGrabbableCollider(GameObject cart, string name)
    {
        PhysGrabObjectCollider wall = null;
        foreach (var collider in cart.GetComponentsInChildren<PhysGrabObjectCollider>(true))
        {
            var box = collider.GetComponent<BoxCollider>();
            // A childless source means cloning it brings no extra objects along.
            if (box != null && !box.isTrigger && collider.transform.childCount == 0)
            {
                wall = collider;
                break;
            }
        }

        GameObject lid;
        if (wall != null)
        {
            lid = UnityEngine.Object.Instantiate(wall.gameObject, cart.transform, false);
            // GetComponents returns an array, so destroying components while looping over it is
            // safe.
            foreach (var component in lid.GetComponents<Component>())
            {
                if (component is Transform or BoxCollider or PhysGrabObjectCollider or PhysGrabObjectBoxCollider)
                    continue;
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
        else
        {
            Plugin.Log.LogWarning("No grabbable collider found to copy; the hatch may not be grabbable.");
            lid = new GameObject();
            lid.layer = ReferenceColliderLayer(cart);
            lid.tag = "Phys Grab Object";
            lid.AddComponent<BoxCollider>();
            lid.AddComponent<PhysGrabObjectCollider>();
        }

        lid.name = name;
        return lid;
    }

    /// <summary>The layer the cart's own grab colliders use.</summary>
    private static int ReferenceColliderLayer(GameObject cart)
    {
        foreach (var box in cart.GetComponentsInChildren<BoxCollider>(true))
            if (!box.isTrigger && box.GetComponent<PhysGrabObjectBoxCollider>() != null)
                return box.gameObject.layer;
        // Falls back to the cart root's layer when no solid box collider has a
        // PhysGrabObjectBoxCollider.
        return cart.layer;
    }

    /// <summary>
    /// Replaces the pocket cart's value screen with our own: one OrbCartScreen drives the
    /// handle-end TextMeshPro with the value readout, a second drives the far-end panel.
    /// </summary>
    private static void SetupScreen(GameObject cart)
    {
        var originalScreen = cart.GetComponentInChildren<ValueScreen>(true);
        if (originalScreen == null || originalScreen.displayText == null)
        {
            Plugin.Log.LogWarning("Pocket C.A.R.T. value screen not found; the Orb C.A.R.T. will have no fill readout.");
            return;
        }

        // Disabled so it does not also write to the display text that the handle OrbCartScreen now
        // drives.
        originalScreen.enabled = false;
        var handle = cart.AddComponent<OrbCartScreen>();
        handle.text = originalScreen.displayText;
        handle.showValue = true;

        var far = AddFarScreen(cart.transform, originalScreen.displayText);
        if (far != null)
        {
            var screen = cart.AddComponent<OrbCartScreen>();
            screen.text = far;
            screen.showValue = false;
        }
    }

    /// <summary>
    /// A black panel on the far wall, turned to face outward, with a copy of the handle
    /// screen's TextMeshPro in front of it. The copy keeps the source's world scale so the
    /// glyphs match the handle screen. Returns null if the text can't be copied.
    /// </summary>
    private static TextMeshPro AddFarScreen(Transform cart, TextMeshPro source)
    {
        var root = new GameObject("Orb Fill Screen");
        root.transform.SetParent(cart, false);
        root.transform.localPosition = new Vector3(BasketCenterX, FarScreenY, FarScreenZ);
        // Turned 180° so the screen faces out of the far end.
        root.transform.localEulerAngles = new Vector3(0f, 180f, 0f);

        var panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
        UnityEngine.Object.DestroyImmediate(panel.GetComponent<Collider>());
        panel.name = "Panel";
        panel.transform.SetParent(root.transform, false);
        panel.transform.localPosition = new Vector3(0f, 0f, -0.001f); // just proud of the wall
        panel.transform.localScale = new Vector3(FarScreenSize.x, FarScreenSize.y, 1f);
        var shader = Shader.Find("Sprites/Default");
        var renderer = panel.GetComponent<MeshRenderer>();
        if (shader != null)
            renderer.sharedMaterial = new Material(shader)
            {
                name = "Orb Fill Screen Panel",
                color = new Color(0.03f, 0.03f, 0.04f, 1f)
            };
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var textObject = UnityEngine.Object.Instantiate(source.gameObject, root.transform, false);
        textObject.name = "Text";
        // Children are removed in reverse order so that the indices stay valid while destroying.
        for (int i = textObject.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(textObject.transform.GetChild(i).gameObject);
        foreach (var behaviour in textObject.GetComponents<MonoBehaviour>())
            if (behaviour is not TextMeshPro)
                UnityEngine.Object.DestroyImmediate(behaviour);
        textObject.transform.localPosition = new Vector3(0f, 0f, -0.002f); // just proud of the panel
        textObject.transform.localRotation = Quaternion.identity;
        var sourceScale = source.transform.lossyScale;
        var cartScale = cart.lossyScale;
        // Assumes the root has unit scale (it is only rotated), so the copy ends up with the same
        // world scale as the handle text.
        textObject.transform.localScale = new Vector3(sourceScale.x / cartScale.x, sourceScale.y / cartScale.y, sourceScale.z / cartScale.z);
        var text = textObject.GetComponent<TextMeshPro>();
        if (text == null)
        {
            Plugin.Log.LogWarning("Orb C.A.R.T.: couldn't copy the screen text; no fill screen on the far end.");
            return null;
        }
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Overflow;
        // Dividing by the local scale gives the text rect the panel's world size. For example, a
        // scale of 0.1 gives a sizeDelta of 2.6 × 1.3. The 0.0001 floor avoids division by zero.
        var scaleX = Mathf.Max(Mathf.Abs(textObject.transform.localScale.x), 0.0001f);
        text.rectTransform.sizeDelta = new Vector2(
            FarScreenSize.x / scaleX,
            FarScreenSize.y / Mathf.Max(Mathf.Abs(textObject.transform.localScale.y), 0.0001f));
        text.enableAutoSizing = true;
        text.fontSizeMin = 0.1f;
        // Auto-sizing may shrink the text to fit but never grows it past the handle screen's font
        // size.
        text.fontSizeMax = Mathf.Max(text.fontSize, 0.1f);
        Plugin.Log.LogInfo($"Orb C.A.R.T. fill screen: handle text '{source.name}' world scale {source.transform.lossyScale}, size {source.rectTransform.sizeDelta}, font {source.fontSize}; at {root.transform.localPosition}.");
        return text;
    }

    private static void TintBody(GameObject cart, Color tint)
    {
        var body = cart.transform.Find("Cart Mesh");
        if (body == null)
            return;

        // Tint via a per-part material copy: that leaves the source pocket prefab untouched.
        foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials returns a copy, so the edited array has to be assigned back.
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                    continue;
                materials[i] = new Material(materials[i]) { name = materials[i].name + " (Orb Tint)" };

                // Materials may expose their colour under either property name; both are
                // multiplied by the tint.
                if (materials[i].HasProperty("_BaseColor"))
                    materials[i].SetColor("_BaseColor", materials[i].GetColor("_BaseColor") * tint);
                if (materials[i].HasProperty("_Color"))
                    materials[i].SetColor("_Color", materials[i].GetColor("_Color") * tint);
            }
            renderer.sharedMaterials = materials;
        }
    }

    private static void AddDecals(GameObject cart)
    {
        // Quad decals with the emblem texture on both sides, reusing a copy of the body's
        // own material so the decals light like the rest of the cart.
        var emblem = OrbCartAssets.Emblem;
        var body = cart.transform.Find("Cart Mesh");
        var bodyRenderer = body != null ? body.GetComponentInChildren<Renderer>(true) : null;
        if (emblem == null || bodyRenderer == null || bodyRenderer.sharedMaterial == null)
            return;

        // One material is shared by both decals. Its colours are set to white so the emblem is not
        // tinted by the body's colour or by the orb tint.
        var material = new Material(bodyRenderer.sharedMaterial) { name = "Orb Emblem" };
        material.mainTexture = emblem;
        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", Color.white);
        if (material.HasProperty("_Color"))
            material.SetColor("_Color", Color.white);
        if (material.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", emblem);
        if (material.HasProperty("_BaseMap"))
            material.SetTexture("_BaseMap", emblem); // URP-style name fallback
        AddDecal(cart.transform, material, "Orb Decal Left",
            new Vector3(-0.375f, FarScreenY, 0f), new Vector3(0f, 90f, 0f), size: 0.26f);
        AddDecal(cart.transform, material, "Orb Decal Right",
            new Vector3(0.415f, FarScreenY, 0f), new Vector3(0f, -90f, 0f), size: 0.26f);
    }

    private static void AddDecal(Transform parent, Material material, string name, Vector3 position, Vector3 euler, float size)
    {
        var decal = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The primitive's collider is removed so the decal does not affect physics or grabbing.
        UnityEngine.Object.DestroyImmediate(decal.GetComponent<Collider>());
        decal.name = name;
        decal.transform.SetParent(parent, false);
        decal.transform.localPosition = position;
        decal.transform.localEulerAngles = euler;
        decal.transform.localScale = new Vector3(size, size, 1f);
        var renderer = decal.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    private static void HideVisuals(Transform root)
    {
        // Only renderers and lights are disabled. The objects and their colliders stay.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (var light in root.GetComponentsInChildren<Light>(true))
            light.enabled = false;
    }
}
