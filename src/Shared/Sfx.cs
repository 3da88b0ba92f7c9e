using System;

namespace MiraVia.Shared
{
    /// <summary>The game's own named sounds.</summary>
    internal static class Sfx
    {
        /// <summary>
        /// Plays the game's sound of that name through the game's sound player; it never throws into the simulation
        /// that calls it.
        /// </summary>
        public static void Play(string soundName)
        {
            try
            {
                AudioManager sounds = AudioManager.Get();
                if (sounds != null)
                {
                    sounds.Play(soundName);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Oyun sesi calinamadi: " + soundName + " (" + e.Message + ")");
            }
        }
    }
}
