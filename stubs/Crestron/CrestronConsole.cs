// Stand-in for the Crestron processor's SIMPL# SDK (the host that loads this library), which no
// registry serves. It holds only what the library calls: console lines go to standard output,
// and the "version" console command answers with this stand-in's own version line.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Answers "version" in the processor's form, with the numbers of this stand-in's
        /// assembly version. Any other command is unknown here: false and an empty response.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = string.Empty;
            if (command != "version")
                return false;
            Version lhVersion = typeof(CrestronConsole).Assembly.GetName().Version;
            response = string.Format("Control system stand-in Professional V{0}.{1}.{2}", lhVersion.Major, lhVersion.Minor, lhVersion.Build);
            return true;
        }
    }
}
