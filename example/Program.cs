using System;
using System.IO;

namespace Example
{
    /// <summary>Does the host's part: loads the plug-in the way BepInEx does and runs a scenario file.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
                return 2;
            }
            Scenario.Run(File.ReadAllText(args[0]));
            return 0;
        }
    }
}
