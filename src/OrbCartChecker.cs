/*
 * Empty component that the cart builder adds to the grafted hatch box's checker object.
 */
using UnityEngine;

namespace AltaTor;

public class OrbCartChecker : MonoBehaviour
{
}
