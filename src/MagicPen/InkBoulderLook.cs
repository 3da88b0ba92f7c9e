/*
 * Draws a cosmetic outline and highlight on a pen boulder and fades it while it is alive. Attach
 * adds the component and builds both doodles as children of the boulder. Update then recolours the
 * boulder sprite each frame from the ink state and applies one shared fade to all three pieces.
 * End destroys the doodles and the component.
 */
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

// Cosmetic look on a pen boulder: doodle edge + highlight arc.
internal sealed class InkBoulderLook : MonoBehaviour
{
   private PenManager.InkBoulder b; private SpriteRenderer ren;
   private Doodle edge, highlight; private float t, end = -1f;

   public static InkBoulderLook Attach(Boulder boulder, PenManager.InkBoulder b)
   {
      var a = boulder.gameObject.AddComponent<InkBoulderLook>();
      a.b = b; a.ren = boulder.GetComponent<SpriteRenderer>();
      // The outline radius is the larger sprite half-extent scaled by 0.92, so extents (0.5, 0.4)
      // give 0.46; with no renderer or sprite it falls back to 0.5.
      float r = a.ren != null && a.ren.sprite != null ? Mathf.Max(a.ren.sprite.bounds.extents.x, a.ren.sprite.bounds.extents.y) * 0.92f : 0.5f;
      // Both doodles sort one order above the boulder sprite on the same layer, so they draw over
      // it.
      int order = a.ren != null ? a.ren.sortingOrder + 1 : 10;
      int layer = a.ren != null ? a.ren.sortingLayerID : 0;
      var c = b.Frozen ? new Color(0.92f, 0.98f, 1f) : PenArt.InkLine(b.Color);
      a.edge = Doodle.Create(boulder.transform, order, layer);
      a.edge.Set(DoodleShapes.Circle(r, 22), true).Style(c, 0.09f, 0f);
      a.highlight = Doodle.Create(boulder.transform, order, layer);
      a.highlight.Set(DoodleShapes.Arc(r * 0.72f, 30f, 120f, 10), false).Style(PenArt.Light(b.Color), 0.06f, 0f);
      return a;
   }

   public void End(bool melted)
   {
      // Unity's overloaded null check makes this return if the component has already been
      // destroyed.
      if (this == null) return;
      if (edge != null) Destroy(edge.gameObject);
      if (highlight != null) Destroy(highlight.gameObject);
      Destroy(this);
   }

   private void Update()
   {
      if (b == null || ren == null) return;
      t += Time.deltaTime;
      var c = PenManager.BoulderColor(b.Color, b.Frozen);
      // A thrown boulder fades out over its last 2 s so it never pops.
      float left = (float) (b.Life - b.Age);
      // For example, with 1 s left the fade is 0.35 + 0.65 × 0.5 = 0.675. At 0 s left it is 0.35,
      // and the clamp keeps later values between 0 and 1.
      float fade = b.Thrown && left < 2f ? Mathf.Clamp01(0.35f + 0.65f * left / 2f) : 1f;
      ren.color = new Color(c.r, c.g, c.b, fade);
      if (edge != null) edge.Alpha = fade;
      if (highlight != null) highlight.Alpha = 0.8f * fade;
   }
}
