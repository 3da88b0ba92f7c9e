/*
 * For each collision, finds the StickyRoundedRectangle that was hit, either on the collider's own
 * object or through PenManager.SegmentFor, and adds it once to the stroke's Supports. Nothing is
 * recorded while the stroke has no Anchor.
 */
using HarmonyLib;
using MiraVia.Data;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen
{
    // Collects the platforms an anchored stroke rests on.
    internal sealed class PenWeightContact : MonoBehaviour, ICollisionCallback
    {
        public PenManager.Stroke Stroke;
        public bool IsDestroyed { get; set; }
        public int HierarchyNumber { get; set; }
        public bool IsEnabled() => !IsDestroyed;
        public void OnCollide(CollisionInformation c)
        {
            FixTransform f = c.colliderPP.fixTrans;
            if (Stroke == null || f == null || f.IsDestroyed || Stroke.Anchor == null) return;
            StickyRoundedRectangle s = f.GetComponent<StickyRoundedRectangle>();
            if (s == null)
            {
                var seg = PenManager.SegmentFor(c.colliderPP.instanceId);
                if (seg != null) s = seg.Body != null ? seg.Body.GetComponent<StickyRoundedRectangle>() : null;
            }
            if (s == null || s.IsDestroyed) return;
            var segment = PenManager.SegOf(s);
            // The stroke's own segments never count as its support.
            if (segment != null && segment.Stroke == Stroke) return;
            // A contact normal with y below 0.15, such as a wall or an underside, is not counted
            // as a support.
            if (s.currentNormal(c.contactPoint).y < (BoplFixedMath.Fix)0.15) return;
            if (!Stroke.Supports.Contains(s)) Stroke.Supports.Add(s);
        }
    }
}
