using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Abilities.MagicPen;

namespace MiraVia
{
    /// <summary>The mod's start: BepInEx creates this component, and Awake applies the mod.</summary>
    [BepInPlugin(Guid, "MiraVia Magic Pen", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "miravia.magicpen";

        internal static ManualLogSource Log;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            PenAbility.Register();
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Sibling abilities may load after Awake, when the two patches that look them up by name found nothing (their
        /// Prepare returned false); both are tried again here.
        /// </summary>
        private void Start()
        {
            harmony.CreateClassProcessor(typeof(Patch_CancerBolt_PenSlick)).Patch();
            harmony.CreateClassProcessor(typeof(Patch_FreezeRay_PenSlickFreeze)).Patch();
        }
    }
}
