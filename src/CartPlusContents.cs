using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace AltaTor;

//Carts Plus' basket: what goes in, and what riding in it makes of things.
//Items in the basket are gathered, scaled down, and held relative to the cart
//until they leave; the player scales by scaling who draws them. The player
//controller itself is untouched so cart stability is unchanged.
internal class CartPlusContents
{
    //How long each lock on a held item lasts; it is renewed on every hold.
    private const float LockRefresh = 0.25f;

    //Time to trade the full-size basket for the small one.
    private const float SettleSeconds = 1f;

    //The basket's box is 0.3 in from the outer shell, so anything touching it
    //reaches this.
    private const float GatherMargin = 0.1f;

    //How far outside the basket a thing may get before it counts as having left.
    private const float LeaveMargin = 0.3f;

    //Lifts a rider's gate check to the belt, so the middle of an avatar standing
    //in the floor still counts.
    private const float PlayerUp = 1.2f;

    //How far the local camera sits below its rest while riding shrunk, so the
    //picture is level with what a full-size rider sees.
    internal static float LocalCameraDrop;

    private class Item
    {
        internal PhysGrabObject obj;
        internal Transform t;
        internal Rigidbody rb;
        internal PhysGrabObjectImpactDetector impact;
        internal Vector3 full;
        internal Vector3 small;
        internal Quaternion rotation;
        internal Vector3 scale;
        internal Collider[] colliders;
        internal bool riding;
    }

    private class Rider
    {
        internal PlayerAvatar player;
        internal Transform visuals;
        internal Vector3 scale;
        internal float eyeHeight;
    }

    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> TumbleRef
        = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocalRef
        = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadRef
        = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DisabledRef
        = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerTumble, PhysGrabObject> TumbleObjectRef
        = AccessTools.FieldRefAccess<PlayerTumble, PhysGrabObject>("physGrabObject");

    private static bool IsLocal(PlayerAvatar p) => IsLocalRef(p);
    private static bool Gone(PlayerAvatar p) => DeadRef(p) || DisabledRef(p);

    private readonly Transform cart;
    private readonly PhysGrabObject self;
    private readonly List<Collider> cartColliders = new List<Collider>();
    private readonly List<Item> items = new List<Item>();
    private readonly List<Rider> riders = new List<Rider>();
    private Vector3 anchorFull;
    private Vector3 anchorSmall;
    private float itemScale = 1f;

    internal bool Active => items.Count > 0 || riders.Count > 0;
    internal int Count => items.Count + riders.Count;
    internal float ItemScale => itemScale;

    internal CartPlusContents(Transform cart, PhysGrabObject self)
    {
        this.cart = cart;
        this.self = self;
        // Inactive colliders are included so items can later ignore all of them; triggers are left
        // out since they never collide.
        foreach (Collider c in cart.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger)
                cartColliders.Add(c);
    }

    //Everything inside the full-size basket's box: small valuables and items,
    //and also players. The valuables among them are only flags; the shrinking
    //is done to whatever is returned here.
    internal List<Component> Gather()
    {
        var found = new List<Component>();
        var seen = new HashSet<PhysGrabObject>();
        if (!TryBasket(out Transform inCart, out BoxCollider box)) return found;

        Vector3 center = inCart.TransformPoint(box.center);
        Vector3 half = Vector3.Scale(box.size, inCart.lossyScale) * 0.5f;
        // A negative scale would give negative extents, which the box query cannot use.
        half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));

        var sb = new StringBuilder();
        foreach (Collider hit in Physics.OverlapBox(center, half, inCart.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject obj = hit.GetComponentInParent<PhysGrabObject>();
            if (obj == null || obj == self) continue;
            // An object with several colliders is hit several times; only its first hit counts.
            if (!seen.Add(obj)) continue;
            // The cart's own parts are never gathered.
            if (obj.transform.IsChildOf(cart)) continue;
            // Tumbling players are left out here and taken in through the player list below.
            if (obj.GetComponentInParent<PlayerTumble>() != null) continue;

            string skip = SkipReason(obj, inCart, box);
            sb.Append(skip == null ? " +" + obj.name : " -" + obj.name + " (" + skip + ")");
            if (skip == null) found.Add(obj);
        }

        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p == null || p.playerAvatarVisuals == null || p.photonView == null) continue;
            if (p.photonView.ViewID >= 16000000) continue;
            if (Gone(p)) continue;
            if (!PlayerInBasket(p, inCart, box, GatherMargin)) continue;
            sb.Append(" +player " + p.name);
            found.Add(p);
        }

        Plugin.Log.LogInfo("C.A.R.T. Plus: basket check:" + (sb.Length > 0 ? sb.ToString() : " empty") + ".");
        return found;
    }

    //What keeps a thing out even when it is in the basket, or null if it should go.
    private static string SkipReason(PhysGrabObject obj, Transform inCart, BoxCollider box)
    {
        if (obj.GetComponentInParent<PhysGrabHinge>() != null) return "door/hinge";
        if (obj.GetComponentInParent<EnemyRigidbody>() != null) return "enemy";
        if (obj.GetComponentInParent<ValuableObject>() == null
            && obj.GetComponentInParent<ItemAttributes>() == null
            && obj.GetComponentInParent<PlayerDeathHead>() == null) return "not a valuable or item";

        if (obj.playerGrabbing != null && obj.playerGrabbing.Count > 0) return "held";
        if (!Inside(Middle(obj), inCart, box, GatherMargin)) return "middle outside the basket";
        return null;
    }

    //What was put here but has come out of the basket, so what it was should stop being small.
    internal List<Component> FindLeavers()
    {
        var left = new List<Component>();
        if (!TryBasket(out Transform inCart, out BoxCollider box)) return left;
        foreach (Item it in items)
        {
            // Riding items are pinned in place, so only items that Loosen has let go are checked.
            if (it.obj == null || it.riding) continue;
            if (Inside(Middle(it.obj), inCart, box, LeaveMargin)) continue;
            left.Add(it.obj);
        }
        foreach (Rider r in riders)
        {
            if (r.player == null) continue;
            // A dead or disabled rider counts as leaving, so its scale and camera are restored.
            if (Gone(r.player) || !PlayerInBasket(r.player, inCart, box, LeaveMargin))
                left.Add(r.player);
        }
        return left;
    }

    private bool TryBasket(out Transform inCart, out BoxCollider box)
    {
        inCart = cart.Find("In Cart");
        box = inCart != null ? inCart.GetComponent<BoxCollider>() : null;
        return box != null;
    }

    private static Vector3 Middle(PhysGrabObject obj)
    {
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        return rb != null ? rb.worldCenterOfMass : obj.transform.position;
    }

    //Whether a world point is inside the basket box, in the cart's own frame.
    //extraUp grows the top only, so a player counts once the belt is in.
    private static bool Inside(Vector3 world, Transform inCart, BoxCollider box, float margin, float extraUp = 0f)
    {
        // The box is tested in the frame of the basket's parent, where CartBounds measures it.
        Transform frame = inCart.parent != null ? inCart.parent : inCart;
        Bounds b = CartStretch.CartBounds(frame, box);
        Vector3 p = frame.InverseTransformPoint(world);
        Vector3 min = b.min - Vector3.one * margin;
        Vector3 max = b.max + Vector3.one * margin;
        max.y += extraUp;
        return p.x >= min.x && p.x <= max.x
            && p.y >= min.y && p.y <= max.y
            && p.z >= min.z && p.z <= max.z;
    }

    private static bool PlayerInBasket(PlayerAvatar p, Transform inCart, BoxCollider box, float margin)
    {
        PlayerTumble t = TumbleRef(p);
        PhysGrabObject obj = t != null && t.isActiveAndEnabled ? TumbleObjectRef(t) : null;
        // A tumbling player is judged by the middle of its tumble object; otherwise by its feet or
        // its belt, PlayerUp above them.
        if (obj != null && Inside(Middle(obj), inCart, box, margin)) return true;
        return Inside(p.transform.position, inCart, box, margin)
            || Inside(p.transform.position + Vector3.up * PlayerUp, inCart, box, margin, PlayerUp);
    }

    //Takes the things in and starts the shrink: items scale about the basket's belt,
    //players scale about where they stand.
    internal void Begin(List<Component> things)
    {
        Bounds fullB = CartPlusBuilder.BasketFull;
        Bounds smallB = CartPlusBuilder.BasketSmall;

        // The smaller of the width and depth ratios, so a shrunk load fits both ways; height is
        // not used. Full 1.0 by 1.2 and small 0.6 by 0.9 give min(0.6, 0.75) = 0.6. The 0.001
        // floor keeps a zero-sized full basket from dividing by zero.
        itemScale = Mathf.Min(smallB.size.x / Mathf.Max(fullB.size.x, 0.001f),
            smallB.size.z / Mathf.Max(fullB.size.z, 0.001f));

        //Each basket is measured from its own floor, so the shrunk things sit on
        //the shrunk floor and not on whatever is left of the full-size one.
        float fullFloor = FloorTop(fullB.min.y);
        // The small floor keeps the same height gap to the full floor that the two baskets'
        // bottoms have.
        float smallFloor = fullFloor + (smallB.min.y - fullB.min.y);

        anchorFull = new Vector3(fullB.center.x, fullFloor, fullB.center.z);
        anchorSmall = new Vector3(smallB.center.x, smallFloor, smallB.center.z);

        foreach (Component c in things)
        {
            if (c is PlayerAvatar p) AddRider(p);
            else if (c is PhysGrabObject obj) AddItem(obj);
        }
        // w = 1 is full size at the original spots, so taking things in causes no jump; the shrink
        // is then driven down towards 0.
        Hold(1f);
        Plugin.Log.LogInfo($"C.A.R.T. Plus: shrinking {items.Count} object(s) and {riders.Count} player(s) to {itemScale:P0}.");
    }

    private void AddItem(PhysGrabObject obj)
    {
        if (obj == null || items.Exists(i => i.obj == obj)) return;
        Transform t = obj.transform;
        Vector3 rel = cart.InverseTransformPoint(t.position);
        var it = new Item
        {
            obj = obj,
            t = t,
            rb = obj.GetComponent<Rigidbody>(),
            impact = obj.GetComponent<PhysGrabObjectImpactDetector>(),
            full = rel,
            small = anchorSmall + (rel - anchorFull) * itemScale,
            rotation = Quaternion.Inverse(cart.rotation) * t.rotation,
            scale = t.localScale,
            colliders = obj.GetComponentsInChildren<Collider>(true),
        };
        items.Add(it);
        Ride(it, true);
    }

    private void AddRider(PlayerAvatar p)
    {
        if (p == null || p.playerAvatarVisuals == null) return;
        if (riders.Exists(r => r.player == p)) return;
        var rider = new Rider { player = p, visuals = p.playerAvatarVisuals.transform };
        // The visuals' scale as taken in, restored exactly on release.
        rider.scale = rider.visuals.localScale;
        // Only the local player needs an eye height, since only its camera is lowered.
        if (IsLocal(p))
        {
            //The height from the feet to the eyes, measured while still full size.
            Camera cam = Camera.main;
            // Clamped to 0.5 to 2, with 1.4 when there is no main camera.
            rider.eyeHeight = cam != null
                ? Mathf.Clamp(cam.transform.position.y - p.transform.position.y, 0.5f, 2f)
                : 1.4f;
        }
        riders.Add(rider);
    }

    //Top of the cart's floor in the cart's own frame, or the fallback when there is none.
    private float FloorTop(float fallback)
    {
        Transform inside = cart.Find("Inside");
        BoxCollider box = inside != null ? inside.GetComponentInChildren<BoxCollider>(true) : null;
        // Without the floor box, the basket's own bottom is used.
        if (box == null) return fallback;
        return CartStretch.CartBounds(cart, box).max.y;
    }

    //Turns collisions between an item and the cart off while it rides, and back on
    //when it stops riding, so it does not push the cart apart.
    private void Ride(Item it, bool on)
    {
        it.riding = on;
        foreach (Collider a in it.colliders)
            foreach (Collider b in cartColliders)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, on);
    }

    //Re-seats riders and items at the given blend between small and full size.
    internal void Hold(float w)
    {
        bool asMaster = SemiFunc.IsMasterClientOrSingleplayer();
        // w = 0 gives the small basket and itemScale, w = 1 full size.
        float scale = Mathf.Lerp(itemScale, 1f, w);

        foreach (Item it in items)
        {
            if (it.obj == null || it.t == null || !it.riding) continue;
            Vector3 rel = Vector3.Lerp(it.small, it.full, w);
            Vector3 pos = cart.TransformPoint(rel);
            Quaternion rot = cart.rotation * it.rotation;
            it.t.SetPositionAndRotation(pos, rot);
            it.t.localScale = it.scale * scale;
            if (it.rb != null)
            {
                // The rigidbody is moved with the transform so physics does not pull the item back
                // to its old pose.
                it.rb.position = pos;
                it.rb.rotation = rot;
                // Velocities are cleared only on bodies that physics moves; a kinematic body is
                // left alone.
                if (!it.rb.isKinematic)
                {
                    it.rb.linearVelocity = Vector3.zero;
                    it.rb.angularVelocity = Vector3.zero;
                }
            }
            if (asMaster)
            {
                // These locks last only LockRefresh seconds, so they lapse unless Hold is called
                // again within that time. Only the master or a single player sets them.
                it.obj.OverrideKinematic(LockRefresh);
                it.obj.OverrideGrabDisable(LockRefresh);
                it.obj.OverrideIndestructible(LockRefresh);
                if (it.impact != null) it.impact.ImpactDisable(LockRefresh);
            }
        }

        foreach (Rider r in riders)
        {
            if (r.player == null || r.visuals == null) continue;
            r.visuals.localScale = r.scale * scale;
            if (IsLocal(r.player))
                LocalCameraDrop = r.eyeHeight * (1f - scale);
        }
    }

    //While the settled basket grows back to full size, start handing things back so
    //the cart wall pushes loose stuff out and nothing pops when it finally releases
    //them. Restoring the scale is left to Release, since whether something goes back
    //to full size or stays small is what it has decided.
    internal void Loosen(Vector3 cartVelocity)
    {
        bool asMaster = SemiFunc.IsMasterClientOrSingleplayer();
        foreach (Item it in items)
        {
            if (it.obj == null || !it.riding) continue;
            Ride(it, false);
            if (!asMaster) continue;
            it.obj.OverrideIndestructible(1f);
            if (it.impact != null) it.impact.ImpactDisable(0.5f);
            if (it.rb != null)
            {
                it.rb.linearVelocity = cartVelocity;
                it.rb.angularVelocity = Vector3.zero;
            }
        }
    }

    //A thing that came back loose earns its place: measure it now, where the grow has
    //put it, and let it count as riding again.
    internal void Tighten()
    {
        foreach (Item it in items)
        {
            // Only items handed back by Loosen are measured again.
            if (it.obj == null || it.t == null || it.riding) continue;
            Vector3 small = cart.InverseTransformPoint(it.t.position);
            it.small = small;
            // The inverse of the mapping in AddItem, so blending back to full size starts where
            // the item is now.
            it.full = anchorFull + (small - anchorSmall) / Mathf.Max(itemScale, 0.001f);
            it.rotation = Quaternion.Inverse(cart.rotation) * it.t.rotation;
            Ride(it, true);
        }
    }

    //One thing has left the basket but the rest are still in it, so that one goes
    //back to full size and stops counting as small.
    internal void Drop(Component c)
    {
        int i = items.FindIndex(x => x.obj == c);
        if (i >= 0)
        {
            // No velocity is set, so the leaving item keeps its own motion.
            RestoreItem(items[i], Vector3.zero, false);
            items.RemoveAt(i);
            Plugin.Log.LogInfo("C.A.R.T. Plus: " + c.name + " left the basket, back to full size.");
            return;
        }
        int j = riders.FindIndex(x => x.player == c);
        if (j >= 0)
        {
            RestoreRider(riders[j]);
            riders.RemoveAt(j);
            Plugin.Log.LogInfo("C.A.R.T. Plus: player " + c.name + " left the basket, back to full size.");
        }
    }

    //Everything back to full size and out from riding; items go with the cart's velocity.
    internal void Release(Vector3 cartVelocity)
    {
        foreach (Item it in items)
            RestoreItem(it, cartVelocity, true);
        foreach (Rider r in riders)
            RestoreRider(r);
        // Counted before the lists are cleared so the log shows what was released.
        if (Count > 0)
            Plugin.Log.LogInfo($"C.A.R.T. Plus: released {items.Count} object(s) and {riders.Count} player(s).");
        items.Clear();
        riders.Clear();
    }

    private void RestoreItem(Item it, Vector3 velocity, bool setVelocity)
    {
        if (it.obj == null || it.t == null) return;
        it.t.localScale = it.scale;
        // Collisions with the cart come back only for an item that had them turned off.
        if (it.riding) Ride(it, false);
        // Locks and velocity are set only by the master or a single player.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        it.obj.OverrideIndestructible(1f);
        if (it.impact != null) it.impact.ImpactDisable(0.5f);
        if (setVelocity && it.rb != null)
        {
            it.rb.linearVelocity = velocity;
            it.rb.angularVelocity = Vector3.zero;
        }
    }

    private void RestoreRider(Rider r)
    {
        if (r.visuals != null) r.visuals.localScale = r.scale;
        if (r.player != null && IsLocal(r.player)) LocalCameraDrop = 0f;
    }
}

//The local camera keeps its eyes on the player's head, so scaling the visuals does nothing
//for it; this sinks it only while a Cart Plus holds someone small.
[HarmonyPatch(typeof(CameraCrouchPosition), "Update")]
internal static class CartPlusCameraPatch
{
    /// <summary>
    /// The drop currently built into the camera's local position, so it can be taken out again.
    /// </summary>
    private static float applied;

    [HarmonyPrefix]
    private static void Before(CameraCrouchPosition __instance, out Vector3 __state)
    {
        // The position before Update runs, so the postfix can tell whether Update rewrote it.
        __state = __instance.transform.localPosition;
    }

    [HarmonyPostfix]
    private static void After(CameraCrouchPosition __instance, Vector3 __state)
    {
        float want = CartPlusContents.LocalCameraDrop;
        // Nothing is wanted and nothing is still applied, so the camera is left to Update alone.
        if (want <= 0f && applied <= 0f) return;
        Transform t = __instance.transform;
        Vector3 p = t.localPosition;
        // If Update left the camera where it was, last frame's drop is still in it and is undone
        // first; if Update moved it, the position is fresh and only the new drop applies. Applied
        // 0.3 and wanted 0.2 on an unchanged camera gives +0.3 - 0.2, a net lift of 0.1.
        if (p == __state) p.y += applied;
        p.y -= want;
        t.localPosition = p;
        applied = want;
    }
}
