// Stand-in for the control system SDK's console (Crestron.SimplSharp), which no registry serves:
// lines go to the process console, and "ver -v" is answered from CONTROL_SYSTEM_VERSION.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// Only "ver -v" is known; its reply is the environment variable CONTROL_SYSTEM_VERSION,
        /// and an unset variable or any other command gives false with an empty reply.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = command == "ver -v" ? Environment.GetEnvironmentVariable("CONTROL_SYSTEM_VERSION") ?? string.Empty : string.Empty;
            return reply.Length > 0;
        }
    }
}
