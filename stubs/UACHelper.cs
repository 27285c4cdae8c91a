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
            try { return Process.Start(startInfo); }
            // Declining the prompt cancels the start (error 1223), which leaves no process.
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return null; }
        }
    }
}
