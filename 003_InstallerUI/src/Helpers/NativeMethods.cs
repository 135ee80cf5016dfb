/*
 * Restarts the machine by starting shutdown.exe from the system directory with a zero-second
 * timeout.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace InstallerUI.Helpers
{
    public static class NativeMethods
    {
        /// <summary>Restarts the machine at once.</summary>
        public static void Reboot()
        {
            Process.Start(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 0");
        }
    }
}
