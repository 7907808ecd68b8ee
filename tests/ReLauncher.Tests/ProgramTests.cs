using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ReLauncher.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program as its users do, with its own TEMP and a setting that names "target",
        /// then starts copies of a program of that name: from a redirected path with a redirected
        /// document as argument, from another path, and from the redirected path in another session.
        /// </summary>
        [Fact]
        public void ProgramMonitorsAndKillsOnlyARedirectedTargetOfItsSession()
        {
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var logFolder = Directory.CreateDirectory(Path.Combine(temp, Path.GetFileName(TestLog.Folder.TrimEnd('/')))).FullName;
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "ReLauncher.exe"), Path.Combine(temp, "ReLauncher.exe"));
            File.WriteAllText(Path.Combine(temp, "ReLauncher.exe.config"),
                              File.ReadAllText(Path.Combine(bin, "ReLauncher.exe.config"))
                                  .Replace("</ArrayOfString>", "<string>target</string></ArrayOfString>"));
            // Made and started through other programs: under MONO_IOMAP this process would read
            // the backslashes as folders.
            var redirected = temp + @"/D:\Cache\2020-01-02UTC-x-5\Volumes\C\Apps\target";
            var document = temp + @"/D:\Cache\2020-01-02UTC-x-5\Volumes\C\Docs\a.txt";
            var elsewhere = temp + "/target";
            Process.Start("cp", string.Format("/usr/bin/tail \"{0}\"", redirected)).WaitForExit();
            Process.Start("cp", string.Format("/bin/sleep \"{0}\"", elsewhere)).WaitForExit();
            Process.Start("touch", string.Format("\"{0}\"", document)).WaitForExit();

            var start = new ProcessStartInfo("mono", Path.Combine(temp, "ReLauncher.exe")) { UseShellExecute = false };
            start.EnvironmentVariables["TEMP"] = temp;
            var relauncher = Process.Start(start);
            var targets = new Process[0];
            try
            {
                Assert.True(TestLog.Until(() => TestLog.Text(logFolder).Contains("ProcessMonitorManager.Listen _clientIndex")));
                targets = new[]
                {
                    Process.Start("env", string.Format("\"{0}\" -f \"{1}\"", redirected, document)),
                    Process.Start(elsewhere, "30"),
                    Process.Start("setsid", string.Format("\"{0}\" -f \"{1}\"", redirected, document))
                };

                Assert.True(targets[0].WaitForExit(20000));
                Assert.True(TestLog.Until(() => TestLog.Text(logFolder).Contains("Got a very interesting process: target - " + elsewhere.Replace('/', '\\'))));
                Thread.Sleep(1000);
                Assert.False(targets[1].HasExited);
                Assert.False(targets[2].HasExited);
                Assert.False(relauncher.HasExited);
                var log = TestLog.Text(logFolder);
                Assert.Contains("Relauncher starting", log);
                Assert.Contains(string.Format("Match: {0}/D:\\Cache\\2020-01-02UTC-x-5\\Volumes\\C\\ => Relaunching.", temp), log);
            }
            finally
            {
                foreach (var process in targets.Concat(new[] { relauncher }).Where(p => !p.HasExited))
                    process.Kill();
            }
        }
    }
}
