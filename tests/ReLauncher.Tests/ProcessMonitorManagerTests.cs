/*
 * Exercises ProcessMonitorManager on Linux. Starting it starts the driver's service and yields one
 * start and one end for a short child in the test's session. A Start without the service throws
 * and logs, after which Stop only logs a skip. Pausing stops a child until a resume that is told
 * it was paused. Waits poll through TestLog.Until for up to 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ReLauncher.Tests
{
    public class ProcessMonitorManagerTests
    {
        /// <summary>
        /// Name of the service the monitor needs; the first two tests check its state through
        /// ServiceInstaller.
        /// </summary>
        private const string DriverService = "brisatec_proc_info";

        [Fact]
        public void StartStartsTheServiceAndRaisesStartAndEndInTheSession()
        {
            var changes = new List<ProcessChange>();
            var pmm = new ProcessMonitorManager();
            // The handler and the test both touch the list, so every access holds its lock.
            pmm.ProcessChanged += (sender, args) => { lock (changes) changes.AddRange(args.ProcessChanges); };
            // The service must start out stopped, so that the Running check after Start shows
            // Start started it.
            Assert.Equal(ServiceState.Stop, ServiceInstaller.GetServiceStatus(DriverService));
            uint session;
            ProcessMonitorManager.ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out session);

            pmm.Start();
            try
            {
                Assert.Equal(ServiceState.Running, ServiceInstaller.GetServiceStatus(DriverService));
                var child = Process.Start("sleep", "0.5");
                child.WaitForExit();
                // Polls for the end change so the checks below do not race the batched events.
                Assert.True(TestLog.Until(() => { lock (changes) return changes.Any(c => c.Id == child.Id && !c.Created); }));

                lock (changes)
                {
                    var started = Assert.Single(changes, c => c.Id == child.Id && c.Created);
                    var ended = Assert.Single(changes, c => c.Id == child.Id && !c.Created);
                    // The end's session must match too, even though the process is gone when its
                    // end is reported.
                    Assert.Equal(Tuple.Create("sleep", ProcessChangeType.Started, (int)session), Tuple.Create(started.Name, started.Type, started.SessionId));
                    Assert.Equal(Tuple.Create("sleep", ProcessChangeType.Stopped, (int)session), Tuple.Create(ended.Name, ended.Type, ended.SessionId));
                }
            }
            finally
            {
                // Removes the client; the stand-in refuses an unknown one, so a second removal
                // would throw where the second Stop only skips.
                pmm.Stop();
            }
            pmm.Stop();
        }

        [Fact]
        public void StartThrowsAndLogsWithoutTheDriverAndStopThenSkips()
        {
            var pmm = new ProcessMonitorManager();
            // While this is set, the service is expected to read NotInstalled; it is cleared in
            // finally so later tests, which run one at a time, see the service again.
            Environment.SetEnvironmentVariable("STUB_SERVICE_MISSING", "1");
            try
            {
                Assert.Equal(ServiceState.NotInstalled, ServiceInstaller.GetServiceStatus(DriverService));
                Assert.Throws<Exception>(() => pmm.Start());
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_SERVICE_MISSING", null);
            }

            // Stop after a failed Start must not throw; the log text is gathered from every file
            // in the folder.
            pmm.Stop();
            var log = TestLog.Text(TestLog.Folder);
            Assert.Contains("ProcessMonitorManager.Start exception", log);
            Assert.Contains("ProcessMonitorManager.Stop Skipping, not started", log);
        }

        [Fact]
        public void PauseStopsAProcessAndOnlyAPausedOneIsResumed()
        {
            var pmm = new ProcessMonitorManager();
            var child = Process.Start("sleep", "30");
            try
            {
                Assert.True(pmm.PauseProcess(child.Id));
                Assert.True(TestLog.Until(() => State(child.Id) == 'T'));

                // With pausedProcess false the call must leave the process stopped; the 300 ms
                // wait gives a wrongful resume time to show.
                pmm.ResumeProcess(child.Id, false);
                Thread.Sleep(300);
                Assert.Equal('T', State(child.Id));

                pmm.ResumeProcess(child.Id, true);
                Assert.True(TestLog.Until(() => State(child.Id) != 'T'));
            }
            finally
            {
                child.Kill();
            }
            child.WaitForExit();

            Assert.False(pmm.PauseProcess(child.Id));
        }

        private static char State(int processId)
        {
            var stat = File.ReadAllText("/proc/" + processId + "/stat");
            // The state letter follows the ')' that closes the command name and a space;
            // LastIndexOf copes with a name that itself holds ')'. 'T' means stopped.
            return stat[stat.LastIndexOf(')') + 2];
        }
    }
}
