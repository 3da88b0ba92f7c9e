namespace MiraVia.Shared
{
    /// <summary>The game's own named sounds.</summary>
    internal static class Sfx
    {
        /// <summary>
        /// Plays the game's sound of that name. The game offers the mod no named-sound player, so there is nothing
        /// to forward to and the call is silent; it never throws into the simulation that calls it.
        /// </summary>
        public static void Play(string soundName)
        {
        }
    }
}
