/*
 * Runs a four-state cycle (Big, Shrinking, Small, Growing) on a cart that has a stasis button. On
 * the master client or in singleplayer, Update checks which grabbers hold the cart, treats those
 * whose grip began on the button box as pressing, and either starts a shrink or, through room
 * checks every 0.1 seconds, a regrow; RPCs (or SendMessage offline) let every client change state
 * together. Each client then steps size in Tick, stretching the cart's meshes through CartStretch
 * and updating the button tints and the meter. A CartPlusContents object holds the things gathered
 * at the start of a shrink, is held in FixedUpdate and LateUpdate while active, and is released
 * once the cart is full size. OnDestroy destroys the meshes and material instances this cart
 * created.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AltaTor;

/// <summary>
/// The cart that shrinks: pressing its stasis button shrinks it together with what is inside, and once no hand
/// is on the button it grows back as soon as there is room, moving towards the open side if it has to.
/// The master client watches the button and decides; every client animates its own copy.
/// <c>Bars/Strips (Stasis Button)</c> change color as well; the meter next to the button shows how far the cart has shrunk.
/// </summary>
public class CartPlus : MonoBehaviour
{
    /// <summary>
    /// Full range of size in seconds: size moves by dt / ShrinkSeconds per frame, so 1 to 0 takes
    /// 0.4 s and growing back takes 0.15 s.
    /// </summary>
    private const float ShrinkSeconds = 0.4f;
    private const float GrowSeconds = 0.15f;
    internal static readonly Color MeterColor = new(0.3f, 1f, 0.4f);
    private const float ButtonPadding = 0.04f; // presses count this far outside the button
    private const float RoomMargin = 0.03f;   // overlaps this shallow don't block growing
    /// <summary>
    /// Interval for both the room checks and the checks for things that have left the cart.
    /// </summary>
    private const float RoomCheckEvery = 0.1f;

    private enum State
    {
        Big,
        Shrinking,
        Small,
        Growing
    }

    private PhysGrabObject physGrabObject;
    private PhotonView photonView;
    private BoxCollider button;
    /// <summary>
    /// Every grabber seen holding the cart; a hand is tested against the button only in the frame
    /// it first appears here, so sliding onto the button later is not a press.
    /// </summary>
    private readonly HashSet<PhysGrabber> grabbers = new();
    private readonly HashSet<PhysGrabber> pressing = new();  // hands that took hold on the button
    /// <summary>
    /// Scratch list so grabbers is not changed while it is being iterated.
    /// </summary>
    private readonly List<PhysGrabber> gone = new();

    private State state;
    /// <summary>
    /// 1 is full size, 0 fully shrunk; the raw value drives the meter, while SmoothStep of it
    /// drives stretch, contents and shift.
    /// </summary>
    private float size = 1f;
    private CartPlusContents contents;        // the things inside while it is small
    private readonly HashSet<Mesh> ownMeshes = new();
    private readonly List<Material> buttonMaterials = new();
    private readonly List<Material> stripMaterials = new();
    /// <summary>
    /// Starts at -1 so the first TintButton call always applies colors.
    /// </summary>
    private int shownVisual = -1;

    private Transform meterFill;
    private Material meterMaterial;

    private float roomTimer;
    private float leaveTimer;
    /// <summary>
    /// growShift is the cart-local offset chosen by FindRoom, shiftApplied the eased fraction of it
    /// already moved, lastBlocker the name last logged so a blocker is logged once in a row.
    /// </summary>
    private Vector3 growShift;
    private float shiftApplied;
    private string lastBlocker;

    /// <summary>
    /// Static, so shared by all carts: only the first regrow of any cart writes the debug exports.
    /// </summary>
    private static bool exportedAfterRegrow;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
        contents = new CartPlusContents(transform, physGrabObject);

        CartPlusButton cartButton = GetComponentInChildren<CartPlusButton>(true);
        button = cartButton != null ? cartButton.GetComponentInChildren<BoxCollider>(true) : null;
        if (button == null)
        {
            Plugin.Log.LogWarning("C.A.R.T. Plus: stasis button not found on this cart.");
        }

        // The 3D meter next to the button: full while the cart is big, empty once it is small.
        meterFill = transform.Find(CartPlusBuilder.MeterName + "/Fill");
        if (meterFill != null)
        {
            Renderer r = meterFill.GetComponent<Renderer>();
            if (r != null)
            {
                // Renderer.material returns a per-renderer copy, which is why it is destroyed in
                // OnDestroy.
                meterMaterial = r.material; // an instance: it is tinted per cart and scaled as it empties
            }
        }

        Transform root = transform.Find("Cart Handle (Stasis Button)");
        if (root != null)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials likewise hands out instances, kept so they can be tinted and
                // later destroyed.
                foreach (Material m in r.materials)
                {
                    buttonMaterials.Add(m);
                }
            }
        }

        // The handle bar and the frame behind it are tinted along with the button.
        foreach (string path in new[] { CartPlusBuilder.ButtonBarName, "Cart Handle Frame (Stasis Button)" })
        {
            Transform t = transform.Find(path);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            if (r == null)
            {
                continue;
            }
            foreach (Material m in r.materials)
            {
                stripMaterials.Add(m);
            }
        }
    }

    private void OnDestroy()
    {
        // Anything still held is released with zero velocity before the cart goes away.
        contents?.Release(Vector3.zero);
        foreach (Mesh mesh in ownMeshes)
        {
            if (mesh != null) Destroy(mesh);
        }
        foreach (Material material in buttonMaterials)
        {
            if (material != null) Destroy(material);
        }
        foreach (Material material in stripMaterials)
        {
            if (material != null) Destroy(material);
        }

        if (meterMaterial != null)
        {
            Destroy(meterMaterial);
        }
    }

    private void Update()
    {
        // Only the master decides on shrinking and growing; Tick runs on every client so each copy
        // animates.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            WatchButton();
        }
        Tick(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (contents != null && contents.Active)
        {
            // Called with the same eased size both every physics step and after animation each
            // frame.
            contents.Hold(Mathf.SmoothStep(0f, 1f, size));
        }
    }

    private void LateUpdate()
    {
        if (contents != null && contents.Active)
        {
            contents.Hold(Mathf.SmoothStep(0f, 1f, size));
        }
    }

    /// <summary>The master client only: shrinks while a hand is on the button, grows back once none is and there is room.</summary>
    private void WatchButton()
    {
        if (button == null || physGrabObject == null)
        {
            return;
        }
        List<PhysGrabber> holders = physGrabObject.playerGrabbing;
        gone.Clear();
        // Collects grabbers that were destroyed or no longer hold the cart.
        foreach (PhysGrabber p in grabbers)
        {
            if (p == null || holders == null || !holders.Contains(p))
            {
                gone.Add(p);
            }
        }

        foreach (PhysGrabber p in gone)
        {
            grabbers.Remove(p);
            pressing.Remove(p);
        }
        if (holders != null)
        {
            foreach (PhysGrabber p in holders)
            {
                // Skips null grabbers, ones already known (Add returns false), ones without a grab
                // point, and grips outside the padded button box.
                if (p == null || !grabbers.Add(p) || p.physGrabPoint == null || !OnButton(p.physGrabPoint.position))
                {
                    continue;
                }
                pressing.Add(p);
            }
        }

        WatchLeavers();

        // Stays true as long as any hand whose grip began on the button still holds the cart
        // anywhere.
        bool pressed = pressing.Count > 0;
        if (pressed)
        {
            // Pressing while growing turns the cart straight back into a shrink.
            if (state == State.Big || state == State.Growing)
            {
                StartShrink();
                return;
            }
        }
        if (!pressed && (state == State.Shrinking || state == State.Small))
        {
            // roomTimer is 0 after any other state, so the first room check after release happens
            // at once, then every RoomCheckEvery seconds.
            roomTimer -= Time.deltaTime;
            if (roomTimer > 0f)
            {
                return;
            }
            roomTimer = RoomCheckEvery;
            if (!FindRoom(out Vector3 shift))
            {
                return;
            }
            lastBlocker = null;
            growShift = shift;
            // The shift starts from the current eased size, so only the rest is moved: regrowing
            // from size 0.5 (eased 0.5) moves half of the shift.
            shiftApplied = Mathf.SmoothStep(0f, 1f, size);
            if (shift != Vector3.zero)
            {
                Plugin.Log.LogInfo($"C.A.R.T. Plus: growing towards the open side (shift {shift}).");
            }
            Send("CartPlusGrowRPC");
            return;
        }
        // Reached when big or growing without a press, or when pressed while already shrinking or
        // small.
        roomTimer = 0f;
    }

    /// <summary>While the cart is small, lets go of whatever has left it.</summary>
    private void WatchLeavers()
    {
        if (state != State.Small || !contents.Active)
        {
            return;
        }
        leaveTimer -= Time.deltaTime;
        if (leaveTimer > 0f)
        {
            return;
        }
        leaveTimer = RoomCheckEvery;
        foreach (Component leaver in contents.FindLeavers())
        {
            // Players are addressed by their avatar's PhotonView, other things by their own.
            PhotonView view = leaver is PlayerAvatar avatar ? avatar.photonView : leaver.GetComponent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && photonView != null && view != null)
            {
                photonView.RPC("CartPlusDropRPC", RpcTarget.All, view.ViewID);
            }
            else
            {
                // Offline, or when the thing has no view, only this client drops it.
                contents.Drop(leaver);
            }
        }
    }

    /// <summary>
    /// Gives the PlayerAvatar on the view's object if there is one, else its PhysGrabObject, or
    /// null if the view id is unknown.
    /// </summary>
    private static Component Resolve(int viewId)
    {
        PhotonView view = PhotonView.Find(viewId);
        if (view == null)
        {
            return null;
        }
        PlayerAvatar avatar = view.GetComponent<PlayerAvatar>();
        if (avatar != null)
        {
            return avatar;
        }
        return view.GetComponent<PhysGrabObject>();
    }

    [PunRPC]
    private void CartPlusDropRPC(int viewId)
    {
        Component thing = Resolve(viewId);
        if (thing != null)
        {
            contents.Drop(thing);
        }
    }

    /// <summary>Room to grow in place, or else the nearest shift sideways that has it.</summary>
    private bool FindRoom(out Vector3 shift)
    {
        shift = Vector3.zero;
        Vector3 full = CartPlusBuilder.FullDelta;
        if (HasRoom(Vector3.zero))
        {
            return true;
        }
        // 24 candidates: a 5 by 5 grid of steps of half the full growth along x and z, minus the
        // unshifted center; y is never shifted.
        List<Vector3> candidates = new();
        float[] steps = { -1f, -0.5f, 0f, 0.5f, 1f };
        foreach (float x in steps)
        {
            foreach (float z in steps)
            {
                if (x != 0f || z != 0f)
                {
                    candidates.Add(new Vector3(x * Mathf.Abs(full.x), 0f, z * Mathf.Abs(full.z)));
                }
            }
        }
        // Nearest first: with full growth x 0.4 and z 1.0, (0.2, 0, 0) with squared length 0.04 is
        // tried before (0, 0, 0.5) with 0.25.
        candidates.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
        foreach (Vector3 candidate in candidates)
        {
            if (HasRoom(candidate))
            {
                shift = candidate;
                return true;
            }
        }
        return false;
    }

    private bool HasRoom(Vector3 localShift)
    {
        Bounds room = CartPlusBuilder.RoomFull;
        // A zero-size room box means no check at all, so there is always room.
        if (room.size == Vector3.zero)
        {
            return true;
        }
        // Each half extent shrinks by RoomMargin with a floor of 0.01: an extent of 0.5 becomes
        // 0.47.
        Vector3 half = Vector3.Max(room.extents - Vector3.one * RoomMargin, Vector3.one * 0.01f);
        // The box is the full-size room moved by the shift, scaled by the cart's lossy scale and
        // rotated with it; all layers are queried and triggers ignored.
        foreach (Collider other in Physics.OverlapBox(transform.TransformPoint(room.center + localShift), Vector3.Scale(half, transform.lossyScale), transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            if (other == null || other.transform.IsChildOf(transform))
            {
                continue;
            }
            Rigidbody body = other.attachedRigidbody;
            if (body != null && !body.isKinematic)
            {
                continue; // moving things get pushed aside
            }
            // Grabbable objects, players and enemies never block; the first other collider left
            // does.
            if (other.GetComponentInParent<PhysGrabObject>() != null || other.GetComponentInParent<PlayerAvatar>() != null
                || other.GetComponentInParent<PlayerController>() != null || other.GetComponentInParent<EnemyParent>() != null)
            {
                continue;
            }
            if (other.name != lastBlocker)
            {
                lastBlocker = other.name;
                Plugin.Log.LogInfo("C.A.R.T. Plus: no room to grow back yet (blocked by " + other.name + ", layer " + LayerMask.LayerToName(other.gameObject.layer) + ").");
            }
            return false;
        }
        return true;
    }

    private bool OnButton(Vector3 world)
    {
        Transform t = button.transform;
        // The point is made relative to the box center in the button's own space.
        Vector3 local = t.InverseTransformPoint(world) - button.center;
        Vector3 scale = t.lossyScale;
        for (int axis = 0; axis < 3; axis++)
        {
            // The world-space padding of 0.04 is turned into local units: at a scale of 2 it is
            // 0.02; the 0.0001 floor avoids dividing by zero.
            float padding = ButtonPadding / Mathf.Max(Mathf.Abs(scale[axis]), 0.0001f);
            if (Mathf.Abs(local[axis]) > Mathf.Abs(button.size[axis]) * 0.5f + padding)
            {
                return false;
            }
        }
        return true;
    }

    private void StartShrink()
    {
        // Things are gathered only when starting from Big with contents inactive; a shrink that
        // interrupts Growing keeps the contents it already has.
        List<Component> things = state == State.Big && !contents.Active ? contents.Gather() : new List<Component>();
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            List<int> ids = new();
            foreach (Component thing in things)
            {
                PhotonView view = thing is PlayerAvatar avatar ? avatar.photonView : thing.GetComponent<PhotonView>();
                if (view != null)
                {
                    ids.Add(view.ViewID);
                }
            }
            // The id array is wrapped so it travels as the RPC's single parameter; RpcTarget.All
            // includes the master, which begins shrinking through this RPC too.
            photonView.RPC("CartPlusShrinkRPC", RpcTarget.All, new object[] { ids.ToArray() });
            return;
        }
        BeginShrink(things);
    }

    /// <summary>Tell everyone if it is a multiplayer lobby, or just this cart otherwise: each client acts on its own copy.</summary>
    private void Send(string rpc)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            photonView.RPC(rpc, RpcTarget.All);
        }
        else
        {
            // Calls the named method on this object's components locally, without Photon.
            SendMessage(rpc);
        }
    }

    [PunRPC]
    private void CartPlusShrinkRPC(int[] itemViewIds)
    {
        List<Component> things = new();
        if (itemViewIds != null)
        {
            foreach (int id in itemViewIds)
            {
                Component thing = Resolve(id);
                if (thing != null)
                {
                    things.Add(thing);
                }
            }
        }
        BeginShrink(things);
    }

    private void BeginShrink(List<Component> things)
    {
        // Repeated shrink calls while shrinking or small do nothing.
        if (state != State.Big && state != State.Growing)
        {
            return;
        }
        if (state == State.Big && !contents.Active)
        {
            contents.Begin(things);
        }
        state = State.Shrinking;
    }

    [PunRPC]
    private void CartPlusGrowRPC()
    {
        // A grow request arriving while already big or growing is ignored.
        if (state != State.Shrinking && state != State.Small)
        {
            return;
        }
        contents.Tighten();
        state = State.Growing;
    }

    private void Tick(float dt)
    {
        switch (state)
        {
            case State.Shrinking:
                // Example: at dt 0.02 size drops by 0.05 per frame, reaching 0 after 20 frames.
                SetSize(size - dt / ShrinkSeconds);
                if (size <= 0f)
                {
                    state = State.Small;
                    Rigidbody rigidbody = physGrabObject != null ? physGrabObject.rb : GetComponent<Rigidbody>();
                    // Contents are loosened once, on the frame the cart reaches Small, with the
                    // cart's current velocity.
                    contents.Loosen(rigidbody != null ? rigidbody.linearVelocity : Vector3.zero);
                }
                break;
            case State.Growing:
                SetSize(size + dt / GrowSeconds);
                ShiftWhileGrowing();
                if (size >= 1f)
                {
                    Rigidbody rg = physGrabObject != null ? physGrabObject.rb : GetComponent<Rigidbody>();
                    contents.Release(rg != null ? rg.linearVelocity : Vector3.zero);
                    state = State.Big;

                    if (!exportedAfterRegrow)
                    {
                        exportedAfterRegrow = true;
                        CartDebugExport.Export(transform, "cart_plus_after_regrow");
                        CartDebugExport.ExportColliders(transform, "cart_plus_colliders_after_regrow");
                    }
                }
                break;
        }

        TintButton();
        UpdateMeter();
    }

    private void UpdateMeter()
    {
        if (meterFill == null)
        {
            return;
        }
        // It empties as the cart shrinks: the left end stays put so the bar reads left to right.
        float width = CartPlusBuilder.MeterWidth;
        Vector3 scale = meterFill.localScale;
        // At size 0.75: scale.x 0.45 and position.x -0.3 + 0.225 = -0.075, so the left edge stays
        // at -0.3. The floor keeps the scale from reaching zero.
        scale.x = Mathf.Max(width * size, 0.0001f);
        meterFill.localScale = scale;
        Vector3 position = meterFill.localPosition;
        position.x = -width * 0.5f + width * size * 0.5f;
        meterFill.localPosition = position;

        if (meterMaterial != null)
        {
            // The color is set again every tick.
            meterMaterial.color = MeterColor;
        }
    }

    /// <summary>The master client moves the cart towards the open side, in step with how far it has grown.</summary>
    private void ShiftWhileGrowing()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || growShift == Vector3.zero)
        {
            return;
        }
        float eased = Mathf.SmoothStep(0f, 1f, size);
        // Example: shiftApplied 0.5 and eased now 0.8 moves the cart by 0.3 of growShift this
        // frame.
        float step = eased - shiftApplied;
        if (step <= 0f)
        {
            return;
        }
        shiftApplied = eased;
        // TransformVector applies the cart's rotation and scale to the local shift.
        Vector3 move = transform.TransformVector(growShift * step);
        Rigidbody rigidbody = physGrabObject != null ? physGrabObject.rb : GetComponent<Rigidbody>();
        transform.position += move;
        if (rigidbody != null)
        {
            // The rigidbody position is set along with the transform.
            rigidbody.position = transform.position;
        }
        if (eased >= 1f)
        {
            // Cleared once the whole shift has been applied, so the next grow starts clean.
            growShift = Vector3.zero;
        }
    }

    private void SetSize(float value)
    {
        value = Mathf.Clamp01(value);
        // Skipping near-equal values avoids re-stretching each frame once size is clamped at 0 or
        // 1.
        if (Mathf.Approximately(value, size))
        {
            return;
        }
        size = value;
        CartStretch stretch = CartPlusBuilder.Stretch;
        if (stretch != null)
        {
            // The stretch is FullDelta times eased size: all of it at size 1, none at 0; meshes
            // made by Apply go into ownMeshes for OnDestroy.
            stretch.Apply(transform, CartPlusBuilder.FullDelta * Mathf.SmoothStep(0f, 1f, size), ownMeshes);
        }
    }

    /// <summary>The stasis button's readout and its rim strips: green while shrinking or small, red otherwise.</summary>
    private void TintButton()
    {
        // 1 while shrinking or small, 0 otherwise; material changes happen only when this value
        // flips.
        int visual = state == State.Shrinking || state == State.Small ? 1 : 0;
        if (visual == shownVisual)
        {
            return;
        }
        shownVisual = visual;

        Color color = visual == 1 ? Color.green : Color.red;
        // The x offset of 0.5 selects the second half of the texture.
        Vector2 icon = new(visual == 1 ? 0.5f : 0f, 0f);
        foreach (Material material in stripMaterials)
        {
            if (material != null && material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color);
            }
        }
        foreach (Material material in buttonMaterials)
        {
            if (material == null)
            {
                continue;
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", color);
            }
            if (material.name.StartsWith(CartPlusBuilder.IconMaterialName))
            {
                material.mainTextureOffset = CartPlusBuilder.IconBaseOffset + icon; // it is a row of both icons
            }
            else
            {
                material.mainTextureOffset = icon;
            }
        }
    }
}

/// <summary>
/// Marks the stasis button; its box collider is the area that counts as a press.
/// </summary>
public class CartPlusButton : MonoBehaviour { }
