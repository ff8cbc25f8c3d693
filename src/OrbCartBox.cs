using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace AltaTor;

// The Orb C.A.R.T's box: an ItemValuableBox whose value limit comes from the
// config, synced from the host to everyone else. The box and its hatches are
// held at the pose they had in Awake.
public class OrbCartBox : MonoBehaviour
{
    private PhotonView? photonView;

    // Capture the fitted pose in Awake and hold it through LateUpdate and
    // FixedUpdate, logging when the pose has to be put back.
    private Vector3 fittedPosition;
    private Vector3 fittedScale;
    private Quaternion fittedRotation;
    private Transform? hatch1;
    private Transform? hatch2;
    private Vector3 hatch1Position;
    private Vector3 hatch2Position;

    // Log the drift once (when the safety net first has to act) so a recurrence
    // is diagnosable from the log without spamming a line every frame.
    private bool driftLogged;

    internal ItemValuableBox? Box { get; private set; }

    /// <summary>
    /// Awake runs before Start, so valueLimit holds the local config value until the host's
    /// buffered RPC overwrites it on other clients. The pose captured here is the one HoldPose
    /// restores.
    /// </summary>
    private void Awake()
    {
        Box = GetComponent<ItemValuableBox>();
        photonView = GetComponent<PhotonView>();
        if (Box != null)
            Box.valueLimit = Settings.OrbCartCapacity.Value;

        fittedPosition = transform.localPosition;
        fittedRotation = transform.localRotation;
        fittedScale = transform.localScale;
        if (Box != null)
        {
            hatch1 = Box.hatch1Transform;
            hatch2 = Box.hatch2Transform;
            if (hatch1 != null)
                hatch1Position = hatch1.localPosition;
            if (hatch2 != null)
                hatch2Position = hatch2.localPosition;
        }
    }

    /// <summary>
    /// HoldPose runs in both LateUpdate and FixedUpdate, so drift picked up in either loop is put
    /// back before the next frame is drawn.
    /// </summary>
    private void LateUpdate() => HoldPose("LateUpdate");

    private void FixedUpdate() => HoldPose("FixedUpdate");

    // localScale and localRotation are watched too, as are both hatches.
    private void HoldPose(string when)
    {
        Transform target = transform;
        // A sqrMagnitude limit of 0.000001 is a distance of 0.001 units. Rotation tolerates up to
        // 0.01 degrees.
        bool moved = (target.localPosition - fittedPosition).sqrMagnitude > 0.000001f
            || Quaternion.Angle(target.localRotation, fittedRotation) > 0.01f
            || (target.localScale - fittedScale).sqrMagnitude > 0.000001f;
        // && binds tighter than ||, so each hatch is only compared when that hatch exists.
        bool hatchMoved = hatch1 != null && (hatch1.localPosition - hatch1Position).sqrMagnitude > 0.000001f
            || hatch2 != null && (hatch2.localPosition - hatch2Position).sqrMagnitude > 0.000001f;
        if (!moved && !hatchMoved)
            return;

        if (!driftLogged)
        {
            // First time only: say what moved it, how far, and where it was put
            // back, so the why can be worked out from the log.
            driftLogged = true;
            Plugin.Log.LogWarning(
                $"Orb Box moved off its fitted spot (seen in {when}, host: {SemiFunc.IsMasterClientOrSingleplayer()}): " +
                $"box pos {target.localPosition} (fitted {fittedPosition}), scale {target.localScale} (fitted {fittedScale}), " +
                $"rot {target.localEulerAngles} (fitted {fittedRotation.eulerAngles}), parent '{(target.parent != null ? target.parent.name : "none")}'" +
                (hatchMoved ? $", hatches {hatch1?.localPosition} / {hatch2?.localPosition} (fitted {hatch1Position} / {hatch2Position})" : "") +
                ". Putting it back.");
        }
        // Restoring happens on every drift, not just the logged first one.
        target.localPosition = fittedPosition;
        target.localRotation = fittedRotation;
        target.localScale = fittedScale;
        if (hatch1 != null)
            hatch1.localPosition = hatch1Position;
        if (hatch2 != null)
            hatch2.localPosition = hatch2Position;
    }

    /// <summary>
    /// Only the host sends the limit. In single player there is no one to send to, so Awake's
    /// config value stands.
    /// </summary>
    private void Start()
    {
        // Push the host's capacity to the other clients (buffered, so late
        // joiners get it too).
        if (Box != null && photonView != null && SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClient())
            photonView.RPC("OrbCartSetLimitRPC", RpcTarget.OthersBuffered, Box.valueLimit);
    }

    /// <summary>
    /// The RPC name string in Start must match this method's name.
    /// </summary>
    [PunRPC]
    private void OrbCartSetLimitRPC(float limit, PhotonMessageInfo info)
    {
        // Only the host is allowed to change it.
        if (info.Sender != null && !info.Sender.IsMasterClient)
            return;

        // A zero or negative limit is ignored, so valueLimit stays positive and Fill never divides
        // by zero.
        if (Box != null && limit > 0f)
            Box.valueLimit = limit;
    }

    // How full the cart is as a 0..1 fraction of its custom capacity.
    internal float Fill => Box != null && Box.valueLimit > 0f
        ? Mathf.Clamp01(Box.CurrentValue / Box.valueLimit)
        : 0f;

    // True once the cart is at (effectively) its capacity.
    internal bool IsFull => Box != null && Box.CurrentValue >= Box.valueLimit - 0.5f;
}
