/*
 * Declares an empty MonoBehaviour with no fields or behavior, usable only as a component tag.
 */
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

internal sealed class InkMark : MonoBehaviour
{
}
