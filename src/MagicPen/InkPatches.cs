/*
 * Hooks the Macho throw ability, arrow and missile collisions, sticky rounded-rectangle surfaces
 * and grounded player movement, and routes each to PenManager. Every patch does nothing while
 * PenManager.Any is false. Surface patches return false, skipping the game's method, only when
 * PenManager.Surface finds an ink stroke for the rectangle. Otherwise the game's method runs
 * unchanged. On a stroke, a player's local position is a fraction of the stroke path. It moves by
 * speed × delta time ÷ path length and wraps into [0, 1).
 */
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.MagicPen;

// ---------------------------------------------------------------------------
//  Macho: ink gouging, ink boulders, purple reflection
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]
internal static class Patch_MachoThrow2_PenInkEnter
{
   /// <summary>
   /// This field accessor is internal because the gouge patch reuses it to reach the same private
   /// physics field.
   /// </summary>
   internal static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> PhysicsRef = AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");
   private static readonly AccessTools.FieldRef<MachoThrow2, SpriteRenderer> dummyRef = AccessTools.FieldRefAccess<MachoThrow2, SpriteRenderer>("boulderDummy");
   private static readonly AccessTools.FieldRef<MachoThrow2, Color> colorRef = AccessTools.FieldRefAccess<MachoThrow2, Color>("createdPlatfromColor");

   private static void Postfix(MachoThrow2 __instance)
   {
      if (!PenManager.Any) return;
      // The colour field is passed by reference, so PenManager can overwrite it in place on the
      // ability instance.
      PenManager.OnMachoEnter(__instance, PhysicsRef(__instance), dummyRef(__instance), ref colorRef(__instance));
   }
}

[HarmonyPatch(typeof(MachoThrow2), "shrinkPlatform")]
internal static class Patch_MachoThrow2_PenInkGouge
{
   /// <summary>
   /// shrinkPlatform is skipped only when pen ink is active and MachoGouge reports that it handled
   /// this step.
   /// </summary>
   private static bool Prefix(MachoThrow2 __instance, Fix deltaTime)
      => !PenManager.Any || !PenManager.MachoGouge(__instance, Patch_MachoThrow2_PenInkEnter.PhysicsRef(__instance), deltaTime);
}

[HarmonyPatch(typeof(MachoThrow2), "SpawnBoulder")]
internal static class Patch_MachoThrow2_PenInkSpawn
{
   private static readonly AccessTools.FieldRef<MachoThrow2, RingBufferSimple<Boulder>> ringRef = AccessTools.FieldRefAccess<MachoThrow2, RingBufferSimple<Boulder>>("ringBuffer");
   private static readonly AccessTools.FieldRef<RingBufferSimple<Boulder>, int> currentRef = AccessTools.FieldRefAccess<RingBufferSimple<Boulder>, int>("current");

   /// <summary>
   /// Returns the slot just before the ring buffer's current index. Adding Length keeps the modulo
   /// non-negative: with current 0 and Length 4 it reads (0 − 1 + 4) % 4 = 3. Returns null for a
   /// missing or empty buffer.
   /// </summary>
   internal static Boulder Newest(MachoThrow2 macho)
   {
      var rb = ringRef(macho);
      if (rb == null || rb.Length <= 0) return null;
      return rb[(currentRef(rb) - 1 + rb.Length) % rb.Length];
   }
   /// <summary>
   /// Runs after SpawnBoulder, so the slot Newest reads is taken once spawning has finished.
   /// </summary>
   private static void Postfix(MachoThrow2 __instance)
   { if (PenManager.Any) PenManager.OnMachoBoulder(__instance, Newest(__instance)); }
}

[HarmonyPatch(typeof(MachoThrow2), "Fire")]
internal static class Patch_MachoThrow2_PenInkQuick
{
   /// <summary>
   /// Quick throws reach PenManager by this route too, and only when quickThrow is true.
   /// </summary>
   private static void Postfix(MachoThrow2 __instance, bool quickThrow)
   { if (quickThrow && PenManager.Any) PenManager.OnMachoBoulder(__instance, Patch_MachoThrow2_PenInkSpawn.Newest(__instance)); }
}

// ---------------------------------------------------------------------------
//  Macho purple paint: re-bounce of thrown projectiles.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(Arrow), "OnCollide")]
internal static class Patch_Arrow_PenPurple
{
   private static bool Prefix(Arrow __instance, CollisionInformation collision)
   {
      if (!PenManager.Any) return true;
      // A true result from PurpleDeflect means the collision was handled, so Arrow's own OnCollide
      // is skipped.
      return !PenManager.PurpleDeflect(__instance.GetComponent<BoplBody>(), collision);
   }
}

[HarmonyPatch(typeof(Missile), "OnCollide")]
internal static class Patch_Missile_PenPurple
{
   // The missile may already be destroyed; leave it to the original then.
   private static bool Prefix(Missile __instance, CollisionInformation collision)
   {
      if (!PenManager.Any || __instance == null) return true;
      return !PenManager.PurpleDeflect(__instance.GetComponent<BoplBody>(), collision);
   }
}

// ---------------------------------------------------------------------------
//  Ink surfaces: walk + rest along an ink stroke outline.
// ---------------------------------------------------------------------------

[HarmonyPatch(typeof(StickyRoundedRectangle), "PositionFromLocalPlayerPos")]
internal static class PenSurfacePositionPatch
{
   private static bool Prefix(StickyRoundedRectangle __instance, Fix localPlayerPos, Fix playerRadius, ref Vec2 __result)
   {
      var s = PenManager.Surface(__instance);
      if (s == null) return true;
      // The position is computed from the stroke path rather than the rectangle's own rounded
      // outline.
      __result = PenManager.SurfacePosition(s, localPlayerPos, playerRadius);
      return false;
   }
}

[HarmonyPatch(typeof(StickyRoundedRectangle), "LocalPlayerPosFromPos")]
internal static class PenSurfaceLocalPatch
{
   /// <summary>
   /// The two arguments are bound by position, as the position and the player radius.
   /// </summary>
   private static bool Prefix(StickyRoundedRectangle __instance, Vec2 __0, Fix __1, ref Fix __result)
   {
      var s = PenManager.Surface(__instance);
      if (s == null) return true;
      __result = PenManager.SurfaceLocal(s, __0, __1);
      return false;
   }
}

[HarmonyPatch(typeof(StickyRoundedRectangle), "currentNormal", new System.Type[] { typeof(Vec2) })]
internal static class PenSurfaceNormalPatch
{
   private static bool Prefix(StickyRoundedRectangle __instance, Vec2 __0, ref Vec2 __result)
   {
      var s = PenManager.Surface(__instance);
      if (s == null) return true;
      // With default as the radius argument, the normal is taken at zero radius.
      __result = PenManager.SurfaceNormal(s, __0, default);
      return false;
   }
}

[HarmonyPatch(typeof(StickyRoundedRectangle), "currentNormal", new System.Type[] { typeof(PlayerBody) })]
internal static class PenSurfaceBodyNormalPatch
{
   private static bool Prefix(StickyRoundedRectangle __instance, PlayerBody __0, ref Vec2 __result)
   {
      var s = PenManager.Surface(__instance);
      if (s == null) return true;
      var pp = __0.GetComponent<PlayerPhysics>();
      // A player already grounded on this same stroke gets the normal at its stored path fraction.
      // Anyone else gets it from world position, and a body without PlayerPhysics uses radius
      // zero.
      if (pp != null && pp.IsGrounded() && PenManager.Surface(pp.getAttachedGround()) == s)
         __result = PenManager.SurfaceNormalAt(s, pp.LocalPlatformPos, pp.radius);
      else
         __result = PenManager.SurfaceNormal(s, __0.position, pp != null ? pp.radius : Fix.Zero);
      return false;
   }
}

// Surface movement along an ink stroke: blocking terrain still limits the
// step, the position advances along the stroke path.
[HarmonyPatch(typeof(StickyRoundedRectangle), "moveAlongSurface",
   new System.Type[] { typeof(PlayerBody), typeof(Fix), typeof(Fix), typeof(Fix), typeof(Fix), typeof(RaycastHit2D[]) },
   new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
internal static class PenSurfaceMovePatch
{
   // maxMovementAllowed is non-public, so it is called through reflection.
   private static readonly MethodInfo maxMovement = AccessTools.Method(typeof(StickyRoundedRectangle), "maxMovementAllowed");
   private static bool Prefix(StickyRoundedRectangle __instance, PlayerBody body, Fix playerRadius, Fix speed, Fix deltaTime,
      Fix localPlatFormPos, ref RaycastHit2D[] hitsBuffer, ref Fix __result)
   {
      var st = PenManager.Surface(__instance);
      if (st == null) return true;
      // The path length depends on the player radius, so the same stroke yields a different length
      // for each radius.
      var length = PenManager.Path(st, playerRadius).Length;
      if (hitsBuffer != null && speed != Fix.Zero)
      {
         // The step direction is the surface normal rotated by MulByNegI, scaled by the signed
         // speed.
         object[] args = { playerRadius, body.position, speed * Vec2.MulByNegI(PenManager.SurfaceNormal(st, body.position, playerRadius)), deltaTime, hitsBuffer, null };
         var maxMovementAllowed = (Fix) maxMovement.Invoke(__instance, args);
         // The buffer is read back from the argument array because the ref parameter may have been
         // replaced inside the call.
         hitsBuffer = (RaycastHit2D[]) args[4];
         // Limits the size of the step but keeps its sign: a speed of −3 with an allowance of 1
         // becomes −1.
         speed = Fix.Min(Fix.Abs(speed), maxMovementAllowed) * (Fix) Fix.Sign(speed);
      }
      // Adding One keeps the SlowMod argument positive when moving backwards, so 0.01 with a step
      // of −0.02 wraps to 0.99. Forward, length 10, position 0.95, speed 2 and delta time 0.1 give
      // 1.97, which becomes 0.97. A zero-length path leaves the position unchanged.
      __result = length > Fix.Zero ? Fix.SlowMod(Fix.One + localPlatFormPos + speed * deltaTime / length, Fix.One) : localPlatFormPos;
      return false;
   }
}

// Walking on a drawn ink stroke: direction, speed and position follow the
// stroke's own normal. Off ink strokes the original Move stays in charge.
[HarmonyPatch(typeof(PlayerPhysics), "Move")]
internal static class PenSurfacePlayerMovePatch
{
   private static readonly AccessTools.FieldRef<PlayerPhysics, RaycastHit2D[]> hits =
      AccessTools.FieldRefAccess<PlayerPhysics, RaycastHit2D[]>("blockableTerrainHitBuffer");
   private static readonly MethodInfo maxMovement = AccessTools.Method(typeof(StickyRoundedRectangle), "maxMovementAllowed");
   private static readonly MethodInfo setLocal = AccessTools.PropertySetter(typeof(PlayerPhysics), "LocalPlatformPos");
   private static readonly AccessTools.FieldRef<PlayerPhysics, Fix> friction =
      AccessTools.FieldRefAccess<PlayerPhysics, Fix>("PlatformSlipperyness01");

   /// <summary>
   /// Low priority makes this prefix run after other prefixes on Move that have higher priority.
   /// </summary>
   [HarmonyPriority(Priority.Low)]
   private static bool Prefix(PlayerPhysics __instance, Vec2 inputVector, Fix simDeltaTime, bool moveAlongSurface)
   {
      // Airborne players and non-ink ground leave movement to the game's Move.
      if (!__instance.IsGrounded()) return true;
      var ground = __instance.getAttachedGround();
      var st = PenManager.Surface(ground);
      if (st == null) return true;
      var body = __instance.GetPlayerBody();
      // A frozen player falls through to the original Move.
      int playerId = body.GetComponent<IPlayerIdHolder>().GetPlayerId();
      if (SelfStab.FreezeBridge.IsPlayerFrozen(playerId)) return true;
      // Per-player delta time.
      var deltaTime = GameTime.FixedDeltaTime(playerId, simDeltaTime);
      var normal = PenManager.SurfaceNormalAt(st, __instance.LocalPlatformPos, __instance.radius);
      var tangent = Vec2.MulByNegI(normal);
      var normalized = Vec2.NormalizedSafe(inputVector);
      var dot = Vec2.Dot(normalized, tangent);
      // A direction is chosen when the input's share along the tangent passes the ground deadzone.
      // It is also chosen when the input does not point away from the surface and that share is at
      // least 0.01. Otherwise the result is zero.
      var desiredDir = (Fix.Abs(dot) >= Constants.GROUNDALIGNMENTDEADZONE || (Vec2.Dot(normal, normalized) <= Fix.Zero && Fix.Abs(dot) >= (Fix) 0.01))
         ? (Fix) Fix.Sign(dot) : Fix.Zero;
      // Without a direction, speed decays by the slipperiness factor each step; with one, it moves
      // toward the direction times Speed at the player's acceleration.
      __instance.groundedSpeed = desiredDir == Fix.Zero
         ? __instance.groundedSpeed * friction(__instance)
         : __instance.incrementTowards(__instance.groundedSpeed, desiredDir * __instance.Speed, __instance.accel, deltaTime);
      if (moveAlongSurface)
      {
         // The part of the body's external velocity along the tangent is added to the walking
         // speed.
         var speed = __instance.groundedSpeed + Vec2.Dot(body.externalVelocity, tangent);
         var buffer = hits(__instance);
         if (buffer != null && speed != Fix.Zero)
         {
            object[] args = { __instance.radius, body.position, tangent * speed, deltaTime, buffer, null };
            var maxMovementAllowed = (Fix) maxMovement.Invoke(ground, args);
            // The possibly replaced hit buffer is stored back into the player's private field.
            hits(__instance) = (RaycastHit2D[]) args[4];
            speed = Fix.Min(Fix.Abs(speed), maxMovementAllowed) * (Fix) Fix.Sign(speed);
         }
         var length = PenManager.Path(st, __instance.radius).Length;
         var local = Fix.SlowMod(Fix.One + __instance.LocalPlatformPos + speed * deltaTime / length, Fix.One);
         // The LocalPlatformPos setter is non-public, so it is called through reflection.
         setLocal.Invoke(__instance, new object[] { local });
         // Orientation from the new position on the stroke.
         normal = PenManager.SurfaceNormalAt(st, local, __instance.radius);
      }
      // The body is aligned to the stroke normal whether or not it moved along the surface.
      // Returning false then skips the game's Move.
      body.up = normal;
      __instance.DropPlatformTest();
      return false;
   }
}
