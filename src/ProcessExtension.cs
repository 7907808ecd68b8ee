/*
 * Reads a process's full command line by querying WMI's Win32_Process class for the process id.
 */
using System.Management;
using System.Text;

namespace ReLauncher
{
    public static class ProcessExtension
    {
        public static string GetCommandLine(this System.Diagnostics.Process process)
        {
            StringBuilder sb = new StringBuilder();
            using (var searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject @base in results)
                {
                    // Each returned row adds its CommandLine followed by a space, so the result
                    // ends with a space, and it is empty when no row comes back.
                    sb.Append(@base["CommandLine"]);
                    sb.Append(" ");
                }
            }
            return sb.ToString();
        }
    }
}
