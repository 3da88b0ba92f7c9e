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

        private void Awake()
        {
            Log = Logger;
            PenAbility.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
