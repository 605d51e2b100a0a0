/*
 * Finds the control system's firmware version by running the "ver -v" console command and parsing
 * the first matching version token, then caches the result in static fields. version and atLeast
 * both take the sync lock and call getVersion, which runs the command only while no version is
 * cached and fewer than three attempts have been made. An empty versionText means unknown: version
 * then returns the empty string and atLeast returns the caller's fallback.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {

        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// Meaningful only once versionText is nonempty.
        /// </summary>
        private static int major_ = 0;
        private static int minor_ = 0;
        /// <summary>
        /// Counts every call that ran the command, including ones that threw or did not match.
        /// </summary>
        private static int attempts = 0;

        /// <summary>
        /// Guards all the static fields; getVersion is called only inside this lock.
        /// </summary>
        private static readonly object sync = new object();

        private static string versionText = String.Empty;

        /// <summary>
        /// Returns the current version of HC3 (or HUB4) that's running, as a formal version number.
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke($"Preparing HC VERSION for identifying...");

            lock (SOLNOTECHomeVersion.sync)
            {
                getVersion();
                return SOLNOTECHomeVersion.versionText;
            }
        }

        /// <summary>
        /// Test if we're running at least a specific major/minor version of HC3 (or HUB4).
        /// </summary>
        /// <param name="unknown">If the version hasn't been detected yet then return this value.</param>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"Preparing HC VERSION to check if we are AT LEAST {major}.{minor}...");

            lock (SOLNOTECHomeVersion.sync)
            {
                getVersion();

                if (SOLNOTECHomeVersion.versionText == String.Empty)
                {
                    return unknown;
                }

                // Example: with major_ 2 and minor_ 7 detected, atLeast(2, 5) and atLeast(2, 7)
                // are true and atLeast(3, 0) is false.
                return SOLNOTECHomeVersion.major_ > major || (SOLNOTECHomeVersion.major_ == major && SOLNOTECHomeVersion.minor_ >= minor);
            }
        }

        private static void getVersion()
        {
            // After a success or three attempts the cached text is reused, so a system whose
            // output never matches stays unknown for the rest of the process.
            if (SOLNOTECHomeVersion.versionText != String.Empty || SOLNOTECHomeVersion.attempts >= 3)
            {
                return;
            }

            SOLNOTECHomeVersion.attempts++;
            onConsole?.Invoke($"Getting HC VERSION for identifying version. (Attempt: {attempts})");

            try
            {
                var output = String.Empty;
                // The command's return value is only logged; success is judged by the regex match
                // on the output.
                var _ = CrestronConsole.SendControlSystemCommand("ver -v", ref output);
                Match match = SOLNOTECHomeVersion.sMatch(output);
                onConsole?.Invoke($"{nameof(_)} = {_}, {nameof(match.Success)} = {match.Success}");

                if (!match.Success)
                {
                    return;
                }

                // Groups 2 and 3 capture the whole major and minor numbers.
                SOLNOTECHomeVersion.major_ = int.Parse(match.Groups[2].Value);
                SOLNOTECHomeVersion.minor_ = int.Parse(match.Groups[3].Value);
                SOLNOTECHomeVersion.versionText = match.Groups[1].Value;
            }
            catch (Exception e)
            {
                // The attempt was already counted, so exceptions also use up the three tries.
                onException?.Invoke("Error getting version.", e);
            }
        }

        /// <summary>
        /// Tries the two prefixes in order and returns the first success; if neither matches, the
        /// failed match from the last try comes back. A null output is searched as an empty string.
        /// Group 1 takes digits, a dot, digits and everything up to the next whitespace.
        /// </summary>
        private static Match sMatch(string output)
        {
            onConsole?.Invoke($"Preparing HC VERSION to SMMATCH HC/HUB3/HUB4...");
            var match = Match.Empty;
            foreach (var prefix in new[] { "Neptune Core ", "Linear " }) {
                match = Regex.Match(output ?? String.Empty, Regex.Escape(prefix) + @"((\d+)\.(\d+)[^\s]*)");
                if (match.Success)
                {
                    break;
                }
            }
            return match;
        }
    }
}
