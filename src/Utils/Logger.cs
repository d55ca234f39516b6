/*
 * Writes SDK messages to the debug output with a "GalriLix" prefix, optionally followed by a
 * bracketed tag.
 */
using System.Diagnostics;

namespace GalriLix.Utils
{
    static class Logger
    {
        public static void Log(string message)
        {
            Debug.WriteLine("GalriLix: " + message);
        }

        public static void Log(string message, string tag)
        {
            Debug.WriteLine("GalriLix [" + tag + "]: " + message);
        }
    }
}
