using TMPro;
using UnityEngine;

namespace AltaTor;

// Readout on the cart's screen, written in LateUpdate from the OrbCartBox:
// either the stored dollar value, or how full the cart is as a percentage
// (rounded down, "FULL" once at capacity), coloured along a 0–100 curve.
public class OrbCartScreen : MonoBehaviour
{
    public TextMeshPro? text;
    public bool showValue;
    private OrbCartBox? orbBox;
    private string? shown;

    private void Start()
    {
        // The box is looked up once, inactive children included. A box added after Start is never
        // picked up.
        orbBox = GetComponentInChildren<OrbCartBox>(true);
    }

    private void LateUpdate()
    {
        if (text == null || orbBox == null || orbBox.Box == null)
            return;
        // The +0.001 absorbs float error. For example, 0.29 * 100 can come out as 28.9999 and
        // would otherwise floor to 28.
        int pct = Mathf.Clamp(Mathf.FloorToInt(orbBox.Fill * 100f + 0.001f), 0, 100);
        string want = showValue
            ? "<color=#bd4300>$</color>" + SemiFunc.DollarGetString(Mathf.Max(0, Mathf.RoundToInt(orbBox.Box.CurrentValue)))
            : orbBox.IsFull ? "FULL" : pct + "%";
        // Text is also rewritten if something else has changed text.text since the last write.
        if (want == shown && text.text == want)
            return;
        shown = want;
        text.text = want;
        text.color = showValue
            ? Color.white
            : SemiFunc.ColorDifficultyGet(0f, 100f, pct);
    }
}
