using System;
using System.IO;
using BepInEx.Bootstrap;

namespace Example
{
    /// <summary>Does the host's part: loads the plug-in the way BepInEx does and runs the game.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string plugin = Path.Combine(AppContext.BaseDirectory, "MiraVia.MagicPen.dll");
            Chainloader.LoadPlugin(plugin);
            return 0;
        }
    }
}
