/*
 * Holds the magic pen's tuning values: integer limits as const, and fixed-point amounts as static
 * readonly Fix. One lookup picks a tank size by ink colour. Nothing here changes at run time; each
 * Fix is built once when the class first initialises, from an int or double literal. Fix is a
 * struct and so cannot be const, which is why the two groups are declared differently.
 */
using System;
using BoplFixedMath;

namespace MiraVia.Abilities.MagicPen
{
    internal static class PenTuning
    {
        /// <summary>
        /// The ints below are compile-time constants, copied into each place they are used when the
        /// code is built.
        /// </summary>
        public const int MaxSlicks = 16;
        public const int EraseRebuildTicks = 4;
        public const int BombMinSegments = 5;
        public const int BubbleEscapePresses = 6;
        /// <summary>
        /// A uint with only bit 23 set, so it can be tested or combined with bitwise and/or.
        /// </summary>
        public const uint StarShieldBit = 0x800000u;
        public const int TurretShots = 4;
        public const int MaxSegments = 256;
        /// <summary>
        /// The three ink amounts rise in order, 400, 640 and 760. The per-player budget sits under
        /// the shared total, which sits under the hard limit.
        /// </summary>
        public const int InkBudgetPlayer = 400;
        public const int InkBudgetTotal = 640;
        public const int InkHardLimit = 760;
        public const int GreenMaxStrokes = 6;
        public const int MaxPuddles = 160;

        /// <summary>
        /// (Fix)8 converts the int to fixed point once, during type initialisation.
        /// </summary>
        public static readonly Fix Cooldown = (Fix)8;
        public static readonly Fix SessionTime = (Fix)22;
        /// <summary>
        /// Blue has the largest tank at 70; green and red both hold 50, and purple holds 55.
        /// </summary>
        public static readonly Fix TankBlue = (Fix)70;
        public static readonly Fix TankGreen = (Fix)50;
        public static readonly Fix TankRed = (Fix)50;
        public static readonly Fix TankPurple = (Fix)55;

        /// <summary>
        /// Maps each of the four listed inks to its tank. Any other Ink value, such as a cast
        /// number with no named member, falls through to the blue size, 70.
        /// </summary>
        public static Fix TankOf(Ink c)
        {
            switch (c)
            {
                case Ink.Blue: return TankBlue;
                case Ink.Green: return TankGreen;
                case Ink.Red: return TankRed;
                case Ink.Purple: return TankPurple;
                default: return TankBlue;
            }
        }

        /// <summary>
        /// The pen speeds fall in order: SpeedFar 130, SpeedMouse 50, PenSpeed 24, SpeedNear 18,
        /// SpeedTiny 6. PenRange below also equals 24.
        /// </summary>
        public static readonly Fix PenSpeed = (Fix)24;
        public static readonly Fix SpeedFar = (Fix)130;
        public static readonly Fix SpeedMouse = (Fix)50;
        public static readonly Fix SpeedNear = (Fix)18;
        public static readonly Fix SpeedTiny = (Fix)6;
        public static readonly Fix PenRange = (Fix)24;
        /// <summary>
        /// A decimal literal passes through double first, so 2.4 becomes the nearest value the
        /// fixed-point format can hold rather than exactly 2.4.
        /// </summary>
        public static readonly Fix PenStart = (Fix)2.4;
        public static readonly Fix Step = (Fix)0.5;
        /// <summary>
        /// Half, 0.25, is exactly half of Step, 0.5.
        /// </summary>
        public static readonly Fix Half = (Fix)0.25;
        public static readonly Fix BodyRadius = (Fix)0.7;
        /// <summary>
        /// BoplClearance 0.35 is half of BodyRadius 0.7, while RedClearance 0.9 exceeds BodyRadius.
        /// </summary>
        public static readonly Fix BoplClearance = (Fix)0.35;
        public static readonly Fix RedClearance = (Fix)0.9;
        /// <summary>
        /// Blue and green lines both get 9, red gets 6, and PurpleLife further down is also 9.
        /// </summary>
        public static readonly Fix BlueLife = (Fix)9;
        public static readonly Fix GreenLife = (Fix)9;
        public static readonly Fix RedLife = (Fix)6;
        public static readonly Fix RedArm = (Fix)0.3;
        public static readonly Fix MeltTime = (Fix)0.7;
        /// <summary>
        /// Gravity 32 is paired with MaxFall 26, while the drop values further down use DropGravity
        /// 30 and DropMaxFall 30.
        /// </summary>
        public static readonly Fix Gravity = (Fix)32;
        public static readonly Fix MaxFall = (Fix)26;
        public static readonly Fix CrushSpeed = (Fix)9;
        public static readonly Fix CrushFall = (Fix)2;
        public static readonly Fix GrabReturnSpeed = (Fix)5;
        public static readonly Fix GreenDensity = (Fix)0.5;
        public static readonly Fix MaxSink = (Fix)0.6;
        public static readonly Fix SinkWaterGap = (Fix)3;
        /// <summary>
        /// ThrowOwnerSafe 0.4 is shorter than ThrowLethalTime 2.
        /// </summary>
        public static readonly Fix ThrowLethalTime = (Fix)2;
        public static readonly Fix ThrowKillSpeed = (Fix)8;
        public static readonly Fix ThrowOwnerSafe = (Fix)0.4;
        public static readonly Fix SlickMaxHalf = (Fix)6;
        /// <summary>
        /// SlickDropHalf 0.45 is much smaller than SlickMaxHalf 6.
        /// </summary>
        public static readonly Fix SlickDropHalf = (Fix)0.45;
        public static readonly Fix DropGravity = (Fix)30;
        public static readonly Fix DropMaxFall = (Fix)30;
        public static readonly Fix DropLife = (Fix)5;
        public static readonly Fix PuddleLife = (Fix)15;
        /// <summary>
        /// PuddleMerge equals PuddleHalf at 0.5, and PuddleMaxSize 2.2 is exactly ten times
        /// PuddleGrow 0.22.
        /// </summary>
        public static readonly Fix PuddleHalf = (Fix)0.5;
        public static readonly Fix PuddleMerge = (Fix)0.5;
        public static readonly Fix PuddleGrow = (Fix)0.22;
        public static readonly Fix PuddleMaxSize = (Fix)2.2;
        /// <summary>
        /// SlipKeep is below one, so each multiplication by it shrinks a value: 10 becomes 9.65,
        /// then about 9.31.
        /// </summary>
        public static readonly Fix SlipKeep = (Fix)0.965;
        public static readonly Fix SlipAccel = (Fix)0.35;
        /// <summary>
        /// UndersideY is the only negative value here; the parentheses make the minus part of the
        /// converted literal.
        /// </summary>
        public static readonly Fix UndersideY = (Fix)(-0.3);
        public static readonly Fix PurpleLife = (Fix)9;
        public static readonly Fix BounceSpeed = (Fix)44;
        public static readonly Fix BounceRest = (Fix)0.1;
        public static readonly Fix EraserRadius = (Fix)0.75;
        public static readonly Fix ArrowSpeed = (Fix)32;
        public static readonly Fix ArrowAccel = (Fix)120;
        public static readonly Fix ArrowTime = (Fix)3;
        public static readonly Fix PushSpeed = (Fix)24;
        /// <summary>
        /// PlaneMinArea 0.25 and PlaneMaxArea 4 bound a range whose top is sixteen times its
        /// bottom.
        /// </summary>
        public static readonly Fix PlaneMinArea = (Fix)0.25;
        public static readonly Fix PlaneMaxArea = (Fix)4;
        public static readonly Fix PlaneSpeed = (Fix)15;
        public static readonly Fix PlaneTime = (Fix)4;
        /// <summary>
        /// BombFuse and BombBase share the value 1.6, and BombMaxRadius is 7.5.
        /// </summary>
        public static readonly Fix BombFuse = (Fix)1.6;
        public static readonly Fix BombBase = (Fix)1.6;
        public static readonly Fix BombPerSize = (Fix)0.95;
        public static readonly Fix BombMaxRadius = (Fix)7.5;
        public static readonly Fix SignTime = (Fix)3;
        public static readonly Fix SignSlow = (Fix)0.55;
        public static readonly Fix HoverFall = (Fix)0.45;
        public static readonly Fix HoverBlend = (Fix)0.12;
        /// <summary>
        /// EraseRefund uses Fix.One instead of a cast, so it is exactly one.
        /// </summary>
        public static readonly Fix EraseRefund = Fix.One;
        public static readonly Fix BurnTime = (Fix)0.9;
        public static readonly Fix ControlSpeed = (Fix)9;
        public static readonly Fix ControlAccel = (Fix)40;
        public static readonly Fix LiftSpeed = (Fix)4.5;
        public static readonly Fix LiftPause = (Fix)0.5;
        public static readonly Fix BubbleRise = (Fix)2.6;
        public static readonly Fix BubbleTime = (Fix)4;
        public static readonly Fix PortalLife = (Fix)14;
        /// <summary>
        /// PortalCooldown 0.5 is short next to PortalLife 14.
        /// </summary>
        public static readonly Fix PortalCooldown = (Fix)0.5;
        public static readonly Fix PortalDoorHalfW = (Fix)0.85;
        public static readonly Fix PortalDoorHalfH = (Fix)1.3;
        public static readonly Fix PortalDoorLift = (Fix)2.9;
        /// <summary>
        /// PortalExitMinGap 12 is far larger than either portal lift, 2.9 and 2.7.
        /// </summary>
        public static readonly Fix PortalExitMinGap = (Fix)12;
        public static readonly Fix PortalExitLift = (Fix)2.7;
        public static readonly Fix WaveSpeed = (Fix)10;
        public static readonly Fix WaveTime = (Fix)2.2;
        public static readonly Fix WavePush = (Fix)20;
        /// <summary>
        /// FreezeImmune 1.4 is slightly below FreezeTime 1.6.
        /// </summary>
        public static readonly Fix FreezeTime = (Fix)1.6;
        public static readonly Fix FreezeImmune = (Fix)1.4;
        public static readonly Fix SnowflakeLife = (Fix)12;
        public static readonly Fix SnowflakeSpeed = (Fix)2.4;
        public static readonly Fix SnowflakeSteer = (Fix)1.6;
        public static readonly Fix SnowflakeSpin = (Fix)1.7;
        public static readonly Fix GustDrift = (Fix)0.35;
        public static readonly Fix MaxDrift = (Fix)30;
        public static readonly Fix BowlingSpeed = (Fix)18;
        public static readonly Fix BowlingTime = (Fix)6;
        public static readonly Fix BowlingPush = (Fix)28;
        public static readonly Fix TornadoTime = (Fix)5;
        public static readonly Fix TornadoReach = (Fix)2.6;
        public static readonly Fix TornadoOrbit = (Fix)7;
        public static readonly Fix TornadoPull = (Fix)20;
        public static readonly Fix TornadoFling = (Fix)24;
        public static readonly Fix TornadoHold = (Fix)0.9;
        public static readonly Fix ShurikenSpeed = (Fix)28;
        public static readonly Fix ShurikenTime = (Fix)1.6;
        public static readonly Fix SpikeBallScale = (Fix)1.5;
        public static readonly Fix SpikeBallGrow = (Fix)0.35;
        public static readonly Fix SpikeBallLife = (Fix)4.5;
        public static readonly Fix RedArrowSpeed = (Fix)32;
        public static readonly Fix RedArrowTime = (Fix)2;
        /// <summary>
        /// LightningCharge and LightningReach share the value 0.55.
        /// </summary>
        public static readonly Fix LightningCharge = (Fix)0.55;
        public static readonly Fix LightningReach = (Fix)0.55;
        public static readonly Fix LightningImpact = (Fix)2.2;
        public static readonly Fix VortexTime = (Fix)3.5;
        public static readonly Fix VortexPull = (Fix)16;
        public static readonly Fix VortexRange = (Fix)3.5;
        public static readonly Fix LauncherSpeed = (Fix)52;
        public static readonly Fix BallSpeed = (Fix)17;
        public static readonly Fix BallPush = (Fix)22;
        public static readonly Fix HypnoTime = (Fix)3;
        public static readonly Fix HypnoRange = (Fix)2.4;
        public static readonly Fix SuperSpringSpeed = (Fix)70;
        public static readonly Fix SuperSpringPush = (Fix)52;
        public static readonly Fix ItemBounce = (Fix)22;
        public static readonly Fix ItemSpring = (Fix)46;
        public static readonly Fix PowerTime = (Fix)10;
        public static readonly Fix PowerSpeed = (Fix)1.6;
        public static readonly Fix PowerJump = (Fix)1.25;
        public static readonly Fix PowerWarn = (Fix)3;
        public static readonly Fix PowerBump = (Fix)26;
        public static readonly Fix HangoverTime = (Fix)4;
        public static readonly Fix PowerStarLife = (Fix)12;
        public static readonly Fix BlizzardLife = (Fix)9;
        public static readonly Fix BlizzardReach = (Fix)1.2;
        public static readonly Fix BlizzardSlow = (Fix)0.45;
        public static readonly Fix BlizzardFreeze = (Fix)1.3;
        /// <summary>
        /// BlizzardItemDrag 0.93 is below one like SlipKeep, so it shrinks any value it multiplies:
        /// 10 becomes 9.3.
        /// </summary>
        public static readonly Fix BlizzardItemDrag = (Fix)0.93;
        public static readonly Fix BlizzardItemMin = (Fix)4;
        public static readonly Fix BoomerangTime = (Fix)2.4;
        public static readonly Fix BoomerangReach = (Fix)13;
        public static readonly Fix BoomerangWidth = (Fix)3;
        public static readonly Fix BoomerangPush = (Fix)26;
        /// <summary>
        /// TurretFirst 0.6 is shorter than TurretEvery 1.1; TurretShots above holds the count, 4.
        /// </summary>
        public static readonly Fix TurretFirst = (Fix)0.6;
        public static readonly Fix TurretEvery = (Fix)1.1;
        public static readonly Fix TurretCharge = (Fix)0.45;
        public static readonly Fix TurretRange = (Fix)18;
        public static readonly Fix TurretOrbitSpeed = (Fix)9;
        public static readonly Fix TurretLife = (Fix)14;
        public static readonly Fix FireballSpeed = (Fix)16;
        public static readonly Fix FireballRadius = (Fix)0.45;
        public static readonly Fix FireballLife = (Fix)2.6;
        public static readonly Fix CoasterSpeed = (Fix)34;
        public static readonly Fix CoasterLaunch = (Fix)66;
        public static readonly Fix CoasterLife = (Fix)16;
        public static readonly Fix CoasterImmune = (Fix)0.8;
        public static readonly Fix CoasterItemLaunch = (Fix)36;
        /// <summary>
        /// CoasterItemMin 0.8 and CoasterItemMax 3 form a range, and CoasterImmune is also 0.8.
        /// </summary>
        public static readonly Fix CoasterItemMin = (Fix)0.8;
        public static readonly Fix CoasterItemMax = (Fix)3;
        public static readonly Fix SnakeTime = (Fix)7;
        public static readonly Fix SnakeSpeed = (Fix)7;
        public static readonly Fix SnakeLunge = (Fix)15;
        public static readonly Fix SnakeLungeRange = (Fix)3.5;
        public static readonly Fix SnakeLungeRest = (Fix)0.9;
        public static readonly Fix SnakeBite = (Fix)26;
        public static readonly Fix FrozenInkLife = (Fix)10;
        public static readonly Fix IceWalkSpeed = (Fix)2;
        public static readonly Fix IceCrackTime = (Fix)0.55;
        /// <summary>
        /// HoleMaxPull 12 is one fifth of HolePull 60.
        /// </summary>
        public static readonly Fix HoleFeed = (Fix)1.5;
        public static readonly Fix HolePull = (Fix)60;
        public static readonly Fix HoleMaxPull = (Fix)12;
        /// <summary>
        /// CoverReach 0.22 has the same value as PuddleGrow.
        /// </summary>
        public static readonly Fix CoverReach = (Fix)0.22;
    }
}
