// Stand-in for the UACHelper package (elevation check and elevated start), which no registry here serves.
using System.Diagnostics;

namespace UACHelper
{
    public static class UACHelper
    {
        public static bool IsElevated => Environment.IsPrivilegedProcess;

        /// <summary>
        /// Starts the program through the shell with the "runas" verb, which asks for elevation.
        /// </summary>
        public static Process StartElevated(ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
            return Process.Start(startInfo);
        }
    }
}
