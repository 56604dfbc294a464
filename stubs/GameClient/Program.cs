// Stand-in for the game client: notes in a .log file beside itself the folder it was started in, then ends.
using System;
using System.IO;

namespace GameClient
{
    internal static class Program
    {
        private static void Main()
        {
            string exe = typeof(Program).Assembly.Location;
            File.AppendAllText(Path.ChangeExtension(exe, ".log"), "started in " + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
