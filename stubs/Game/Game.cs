// Stand-in for the game's own classes (no namespace, as in the game): the parts the plug-in finds on
// the vanilla prefabs, with the private fields it reads under their own names, and what the host
// needs to act as the game and its players. Not the game's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Photon.Pun;
using TMPro;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public Value value;
}

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValue;
}

// Marks an enemy's orb, which is also a ValuableObject.
public class EnemyValuable : MonoBehaviour { }

public class ValueScreen : MonoBehaviour
{
    public TextMeshPro displayText;
}

public class PhysGrabObjectComponentInsideBoxChecker : MonoBehaviour
{
    private List<Type> cachedTypes = new();
    public bool checkForValuableTypes = true;

    private void Start() => cachedTypes.Add(typeof(ValuableObject));

    // The valuables in its trigger box that carry one of cachedTypes, or any valuable while
    // checkForValuableTypes is on.
    internal IEnumerable<ValuableObject> TakenIn()
    {
        var box = GetComponent<BoxCollider>();
        if (box == null) yield break;
        var half = Vector3.Scale(box.size, transform.lossyScale) * 0.5f;
        half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
        var seen = new HashSet<ValuableObject>();
        foreach (var hit in Physics.OverlapBox(transform.TransformPoint(box.center), half, transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            var valuable = hit.GetComponentInParent<ValuableObject>();
            if (valuable == null || !seen.Add(valuable)) continue;
            if (checkForValuableTypes || cachedTypes.Any(t => valuable.GetComponents<Component>().Any(t.IsInstanceOfType)))
                yield return valuable;
        }
    }
}

public class ItemValuableBox : MonoBehaviour
{
    public float valueLimit = 50_000f;
    public ValuableVolume.Type typeLimit = ValuableVolume.Type.Medium;
    public PhysGrabObjectComponentInsideBoxChecker boxChecker;
    public TextMeshPro textScreen;
    public Transform textScreenAnimatorTransform;
    public Transform hatch1Transform;
    public Transform hatch2Transform;

    // The dollar value of what the checker takes in, up to the limit.
    public float CurrentValue => boxChecker == null ? 0f : Mathf.Min(boxChecker.TakenIn().Sum(v => v.dollarValue), valueLimit);
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public Rigidbody rb;
    // Seconds left on each override.
    private float kinematic, grabDisabled, indestructible;

    private void Awake() => rb = GetComponent<Rigidbody>();

    private void Update()
    {
        kinematic = Mathf.Max(0f, kinematic - Time.deltaTime);
        grabDisabled = Mathf.Max(0f, grabDisabled - Time.deltaTime);
        indestructible = Mathf.Max(0f, indestructible - Time.deltaTime);
        if (rb != null) rb.isKinematic = kinematic > 0f;
        if (grabDisabled > 0f) playerGrabbing.Clear();
    }

    public void OverrideKinematic(float seconds)
    {
        kinematic = Mathf.Max(kinematic, seconds);
        if (rb != null) rb.isKinematic = true;
    }

    public void OverrideGrabDisable(float seconds) => grabDisabled = Mathf.Max(grabDisabled, seconds);
    public void OverrideIndestructible(float seconds) => indestructible = Mathf.Max(indestructible, seconds);
}

public class PhysGrabber : MonoBehaviour
{
    public Transform physGrabPoint;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private float disabled;
    private void Update() => disabled = Mathf.Max(0f, disabled - Time.deltaTime);
    public void ImpactDisable(float seconds) => disabled = Mathf.Max(disabled, seconds);
}

public class PhysGrabCart : MonoBehaviour { }
public class PhysGrabInCart : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class EnemyRigidbody : MonoBehaviour { }
public class EnemyParent : MonoBehaviour { }
public class PlayerDeathHead : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    // Read by the plug-in through AccessTools, under these names.
    private PlayerTumble tumble;
    private bool isLocal;
#pragma warning disable CS0169
    private bool deadSet;
    private bool isDisabled;
#pragma warning restore CS0169

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        tumble = GetComponentInChildren<PlayerTumble>(true);
        isLocal = GetComponentInChildren<CameraCrouchPosition>(true) != null;
    }
}

public class PlayerTumble : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
}

// Holds the local camera at its standing height, easing back to it after a crouch.
public class CameraCrouchPosition : MonoBehaviour
{
    private float standing, height;

    private void Awake() => standing = height = transform.localPosition.y;

    private void Update()
    {
        height = Mathf.Lerp(height, standing, 10f * Time.deltaTime);
        var p = transform.localPosition;
        p.y = height;
        transform.localPosition = p;
    }
}

public static class SemiFunc
{
    public static string DollarGetString(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    // Green at min, red at max.
    public static Color ColorDifficultyGet(float min, float max, float value) =>
        Color.Lerp(Color.green, Color.red, (value - min) / (max - min));

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => PlayerLoop.objects
        .Where(o => o.activeInHierarchy).Select(o => o.GetComponent<PlayerAvatar>()).Where(p => p != null).ToList();
}

public static class SemiIconMaker
{
    // Baked icons are named after a hash of their key.
    public static string BakedIconPath(string folder, string key) =>
        $"BakedIcons/{folder}/{Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()}.png";
}
