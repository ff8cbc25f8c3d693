// Stand-in for the game's vanilla prefabs and spawns: the Pocket C.A.R.T., the hauler and the
// C.A.R.T., plain box-shaped carts carrying the parts and components the plug-in looks up, kept
// under a hidden inactive holder and registered with Resources as the game's are; and the
// valuables and players the host drops into a level. Not the game's assets; cart space is x
// across, y up, z from the handle (-z) to the far end (+z).
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>
/// Load registers the cart shader with its property names, builds the three carts under one
/// inactive holder, and stores them in Resources' registry under the item paths the plug-in loads.
/// Root, Part, Visible, Collider and the wall and in-cart helpers build each cart, and every mesh
/// and collider they make is a box. SpawnValuable and SpawnPlayer build objects straight into the
/// level instead. A player is assembled while inactive and switched on only after its children
/// exist, so PlayerAvatar's Awake, which looks up the tumble, visuals and camera rig, finds them.
/// </summary>
public static class VanillaPrefabs
{
    public const string ShaderName = "Game/Cart";

    public static void Load()
    {
        Shader.Register(ShaderName, "_Color", "_MainTex", "_EmissionColor", "_EmissionMap");
        var holder = new GameObject("Vanilla Prefabs");
        holder.SetActive(false);
        Resources.registry["Items/Item Cart Small"] = PocketCart(holder.transform);
        Resources.registry["Items/Item Vehicle Semiscooter"] = Hauler(holder.transform);
        Resources.registry["Items/Item Cart Medium"] = Cart(holder.transform);
    }

    private static GameObject PocketCart(Transform holder)
    {
        var cart = Root("Item Cart Small", holder, "Pocket C.A.R.T.", "A C.A.R.T. that fits in a pocket.", 1000f, 1500f);
        Visible(Part("Cart Mesh", cart), new Vector3(0.02f, 0.12f, 0f), new Vector3(0.79f, 0.5f, 0.8f), Body());
        // Three walls share the rim at 0.30; the handle-end wall stands higher.
        GrabWall(cart, new Vector3(-0.355f, 0.1f, 0f), new Vector3(0.04f, 0.4f, 0.8f));
        GrabWall(cart, new Vector3(0.395f, 0.1f, 0f), new Vector3(0.04f, 0.4f, 0.8f));
        GrabWall(cart, new Vector3(0.02f, 0.1f, 0.38f), new Vector3(0.79f, 0.4f, 0.04f));
        GrabWall(cart, new Vector3(0.02f, 0.13f, -0.38f), new Vector3(0.79f, 0.46f, 0.04f));
        InCart(cart, new Vector3(0.02f, 0.17f, 0f), new Vector3(0.7f, 0.4f, 0.72f));
        var screen = Part("Value Screen", cart, new Vector3(0.02f, 0.25f, -0.41f));
        screen.AddComponent<ValueScreen>().displayText = Text(screen);
        return cart;
    }

    private static GameObject Hauler(Transform holder)
    {
        var hauler = new GameObject("Item Vehicle Semiscooter");
        hauler.transform.SetParent(holder, false);
        hauler.AddComponent<Rigidbody>();
        hauler.AddComponent<PhotonView>();
        hauler.AddComponent<PhysGrabObject>();
        var boxObject = Part("Valuable Box", hauler, new Vector3(0f, 0.6f, 0.5f));
        var box = boxObject.AddComponent<ItemValuableBox>();
        boxObject.AddComponent<Rigidbody>();
        boxObject.AddComponent<Joint>();
        var view = boxObject.AddComponent<PhotonView>();
        view.ObservedComponents.Add(boxObject.AddComponent<PhotonTransformView>());
        view.ObservedComponents.Add(boxObject.AddComponent<PhotonRigidbodyView>());

        var shell = Part("Box Mesh", boxObject);
        Visible(shell, new Vector3(0f, 0.17f, 0f), new Vector3(0.55f, 0.34f, 0.55f), Body());
        Collider(shell, new Vector3(0f, 0.17f, 0f), new Vector3(0.55f, 0.34f, 0.55f), false);
        box.hatch1Transform = Part("Hatch 1", boxObject, new Vector3(-0.1375f, 0.34f, 0f)).transform;
        box.hatch2Transform = Part("Hatch 2", boxObject, new Vector3(0.1375f, 0.34f, 0f)).transform;
        Visible(box.hatch1Transform.gameObject, new Vector3(0f, 0.005f, 0f), new Vector3(0.275f, 0.01f, 0.55f), Body());
        Visible(box.hatch2Transform.gameObject, new Vector3(0f, 0.005f, 0f), new Vector3(0.275f, 0.01f, 0.55f), Body());
        // A unit box scaled by its transform, as the plug-in sizes it.
        var checker = Part("Box Checker", boxObject, new Vector3(0f, 0.17f, 0f));
        checker.transform.localScale = new Vector3(0.5f, 0.3f, 0.5f);
        Collider(checker, Vector3.zero, Vector3.one, true);
        box.boxChecker = checker.AddComponent<PhysGrabObjectComponentInsideBoxChecker>();
        // The screen and the railing reach past the box.
        var screen = Part("Screen", boxObject, new Vector3(0.4f, 0.3f, 0f));
        Visible(screen, Vector3.zero, new Vector3(0.02f, 0.2f, 0.3f), Body());
        box.textScreenAnimatorTransform = screen.transform;
        box.textScreen = Text(screen);
        Visible(Part("Railing", boxObject), new Vector3(0f, 0.6f, 0f), new Vector3(0.7f, 0.05f, 0.7f), Body());
        return hauler;
    }

    private static GameObject Cart(Transform holder)
    {
        var cart = Root("Item Cart Medium", holder, "C.A.R.T.", "A cart for hauling valuables.", 2000f, 3000f);
        cart.AddComponent<PhysGrabCart>();
        // The basket's body, with a strut on each side and a bar sticking out behind the
        // handle-end wall.
        var body = Part("Cart Mesh", cart);
        body.AddComponent<MeshFilter>().sharedMesh = Mesh.Boxes("Cart Body",
            Span(new Vector3(-0.5f, 0f, -0.8f), new Vector3(0.5f, 0.7f, 0.8f)),
            Span(new Vector3(-0.45f, 0.1f, -0.95f), new Vector3(-0.4f, 0.25f, -0.7f)),
            Span(new Vector3(0.4f, 0.1f, -0.95f), new Vector3(0.45f, 0.25f, -0.7f)),
            Span(new Vector3(-0.45f, 0.5f, -0.95f), new Vector3(0.45f, 0.56f, -0.9f)));
        body.AddComponent<MeshRenderer>().sharedMaterial = Body();
        Visible(Part("Handle Lamp", body, new Vector3(0f, 0.35f, -0.9f)), Vector3.zero, new Vector3(0.2f, 0.1f, 0.1f), Body());
        Visible(Part("Wheel Axle", body, new Vector3(0f, 0.02f, 0.6f)), Vector3.zero, new Vector3(0.8f, 0.06f, 0.1f), Body());

        var handleMaterial = new Material(Shader.Find(ShaderName)) { name = "Cart Handle", color = new Color(0.2f, 0.2f, 0.2f) };
        handleMaterial.SetColor("_EmissionColor", Color.red);
        var handle = Part("Cart Handle", cart, new Vector3(0f, 0.6f, -1f));
        Visible(Part("Knob Ring", handle, new Vector3(0f, 0f, -0.02f)), Vector3.zero, new Vector3(0.1f, 0.1f, 0.02f), handleMaterial);
        Visible(Part("Handle Grip", handle, new Vector3(-0.22f, 0f, 0f)), Vector3.zero, new Vector3(0.34f, 0.05f, 0.05f), handleMaterial);
        Visible(Part("Handle Grip", handle, new Vector3(0.22f, 0f, 0f)), Vector3.zero, new Vector3(0.34f, 0.05f, 0.05f), handleMaterial);
        Part("Cart Grab Point", cart, new Vector3(0f, 0.6f, -1f));

        Wall(cart, new Vector3(-0.48f, 0.35f, 0f), new Vector3(0.04f, 0.7f, 1.6f));
        Wall(cart, new Vector3(0.48f, 0.35f, 0f), new Vector3(0.04f, 0.7f, 1.6f));
        Wall(cart, new Vector3(0f, 0.35f, 0.78f), new Vector3(1f, 0.7f, 0.04f));
        Wall(cart, new Vector3(0f, 0.35f, -0.78f), new Vector3(1f, 0.7f, 0.04f));
        // The handle's collider, and a bumper at the handle end that the far end lacks.
        Wall(cart, new Vector3(0f, 0.6f, -0.98f), new Vector3(0.8f, 0.08f, 0.08f));
        Wall(cart, new Vector3(0f, 0.1f, -0.88f), new Vector3(0.6f, 0.1f, 0.1f));
        InCart(cart, new Vector3(0f, 0.4f, 0f), new Vector3(0.9f, 0.6f, 1.5f));
        Collider(Part("Inside", cart, new Vector3(0f, 0.02f, 0f)), Vector3.zero, new Vector3(0.92f, 0.04f, 1.52f), false);
        var screen = Part("Screen", cart, new Vector3(0f, 0.45f, -0.8f));
        Visible(Part("Display Wide", screen), Vector3.zero, new Vector3(0.5f, 0.2f, 0.02f), Body());
        return cart;
    }

    // A valuable the size of a small vase; an enemy orb also carries EnemyValuable.
    public static GameObject SpawnValuable(string name, Vector3 position, float dollars, bool enemyOrb)
    {
        var valuable = new GameObject(name, typeof(Rigidbody), typeof(PhotonView), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector));
        valuable.transform.position = position;
        valuable.AddComponent<ValuableObject>().dollarValue = dollars;
        if (enemyOrb) valuable.AddComponent<EnemyValuable>();
        Visible(valuable, Vector3.zero, Vector3.one * 0.1f, Body());
        Collider(valuable, Vector3.zero, Vector3.one * 0.1f, false);
        return valuable;
    }

    // A player standing at the given feet position. The local one carries the camera rig at eye
    // height, with the main camera.
    public static PlayerAvatar SpawnPlayer(string name, Vector3 feet, bool local)
    {
        var player = new GameObject(name);
        player.SetActive(false);
        player.transform.position = feet;
        player.AddComponent<PhotonView>();
        var avatar = player.AddComponent<PlayerAvatar>();
        Part("Visuals", player).AddComponent<PlayerAvatarVisuals>();
        var tumble = Part("Tumble", player, new Vector3(0f, 0.5f, 0f));
        tumble.AddComponent<Rigidbody>();
        tumble.AddComponent<PhysGrabObject>();
        tumble.AddComponent<PlayerTumble>().enabled = false;
        if (local)
        {
            var rig = Part("Camera Rig", player, new Vector3(0f, 1.5f, 0f));
            rig.AddComponent<CameraCrouchPosition>();
            var camera = Part("Main Camera", rig);
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
        }
        player.SetActive(true);
        return avatar;
    }

    private static GameObject Root(string name, Transform holder, string itemName, string description, float min, float max)
    {
        var root = new GameObject(name);
        root.transform.SetParent(holder, false);
        var worth = new Value { name = name + " Value", valueMin = min, valueMax = max };
        var item = new Item { name = name, itemName = itemName, description = description, value = worth };
        var icon = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name + " Icon" };
        var attributes = root.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.icon = Sprite.Create(icon, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        attributes.icon.name = icon.name;
        root.AddComponent<PhysGrabObject>();
        root.AddComponent<PhotonView>();
        root.AddComponent<Rigidbody>();
        return root;
    }

    private static GameObject Part(string name, GameObject parent, Vector3 position = default)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = position;
        return part;
    }

    private static Bounds Span(Vector3 min, Vector3 max)
    {
        var b = new Bounds();
        b.SetMinMax(min, max);
        return b;
    }

    private static Material Body() =>
        new(Shader.Find(ShaderName)) { name = "Cart Body", color = new Color(0.8f, 0.8f, 0.8f) };

    private static MeshRenderer Visible(GameObject go, Vector3 center, Vector3 size, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.Boxes(go.name, new Bounds(center, size));
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static void Collider(GameObject go, Vector3 center, Vector3 size, bool trigger)
    {
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.isTrigger = trigger;
    }

    // A wall of the C.A.R.T.: its mesh hidden, its box solid.
    private static void Wall(GameObject cart, Vector3 position, Vector3 size)
    {
        var wall = Part("Cart Wall Collider", cart, position);
        Visible(wall, Vector3.zero, size, Body()).enabled = false;
        Collider(wall, Vector3.zero, size, false);
    }

    // A wall of the Pocket C.A.R.T., grabbable.
    private static void GrabWall(GameObject cart, Vector3 position, Vector3 size)
    {
        var wall = Part("Cart Wall Collider", cart, position);
        wall.AddComponent<MeshFilter>().sharedMesh = Mesh.Boxes("Wall", new Bounds(Vector3.zero, size));
        Collider(wall, Vector3.zero, size, false);
        wall.AddComponent<PhysGrabObjectCollider>();
        wall.AddComponent<PhysGrabObjectBoxCollider>();
    }

    private static void InCart(GameObject cart, Vector3 position, Vector3 size)
    {
        var inCart = Part("In Cart", cart, position);
        Collider(inCart, Vector3.zero, size, true);
        inCart.AddComponent<PhysGrabInCart>();
    }

    private static TextMeshPro Text(GameObject screen)
    {
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(screen.transform, false);
        text.transform.localPosition = new Vector3(0f, 0f, -0.02f);
        text.transform.localScale = Vector3.one * 0.1f;
        ((RectTransform)text.transform).sizeDelta = new Vector2(2f, 1f);
        var tmp = text.AddComponent<TextMeshPro>();
        tmp.fontSize = 2f;
        return tmp;
    }
}
