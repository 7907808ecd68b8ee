/*
 * Watches for newly created processes in the same session as this program. When one whose name is
 * in the ReTargetProcesses setting was started with a command line matching CapRegex, it kills
 * that process and starts it again from the system drive. Start subscribes the handler to a
 * ProcessMonitorManager, starts the manager, and stops it on process exit. Each batch of changes
 * arrives through ProcessChangedEventArgs, and the command line is read through GetCommandLine.
 * Every step is logged, and an exception for one target is logged without ending the loop.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

namespace ReLauncher
{
    class Monitor
    {
        
        /// <summary>
        /// Matches everything up to and including the first volume letter folder, such as
        /// "...2020-01-02UTC...-5\Volumes\C\", so a redirected path in the arguments is not taken
        /// in; that prefix is replaced by the system drive root.
        /// </summary>
        private static readonly Regex CapRegex = new Regex(@".*?\d{4}-\d{2}-\d{2}UTC.*?-\d*\\Volumes\\\w\\", RegexOptions.Compiled);
        static LogWriter LogWriter = LogWriter.Instance;

        public static void Start()
        {
            uint mySessionId;

            LogWriter.WriteToLog("Process monitoring starting.");
            Process.GetCurrentProcess().EnableRaisingEvents = true;
            var pmm = new ProcessMonitorManager();
            // This program's own session becomes the filter for later changes, so processes in
            // other sessions are ignored.
            ProcessMonitorManager.ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out mySessionId);
            LogWriter.WriteDebug(string.Format("Relauncher is running in session: {0}", mySessionId));

            pmm.ProcessChanged += (sender, args) => args.ProcessChanges.ForEach(change =>
            {
                if (!change.Created) return;
                if (!(change.SessionId == mySessionId)) return;
                
                foreach (string process in Properties.Settings.Default.ReTargetProcesses)
                {
                    try
                    {
                        // Names are compared without regard to case, and each setting entry is
                        // checked in turn against the change.
                        if (!process.Equals(change.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        LogWriter.WriteToLog(string.Format("Got a very interesting process: {0} - {1}", 
                                            change.Name, change.FullPath));
                        Process killee = Process.GetProcessById(change.Id);
                        var commandLine = killee.GetCommandLine();
                        Match match = CapRegex.Match(commandLine);
                        if (match.Success)
                        {
                            LogWriter.WriteToLog(string.Format("Process: {0} has been run with a path matching a Flexapp redirect. ", change.Name)
                                + string.Format("Command Line: {0}. ", commandLine)
                                + string.Format("Match: {0} => ", match.Value)
                                + "Relaunching.");
                            // The running copy is killed before the replacement is started from
                            // the retargeted path.
                            killee.Kill();
                            // Splits at runs of spaces that have an even number of double quotes
                            // after them, so spaces inside quotes are kept. For example, "C:\a
                            // b\x.exe" -f "y z" gives three parts. The trailing space added by
                            // GetCommandLine also yields an empty last part.
                            var commandLineParts = Regex.Split(commandLine, @" +(?=(?:[^""]*""[^""]*"")*[^""]*$)");

                            LogWriter.WriteToLog(string.Format("First part: {0}", commandLineParts[0]));

                            // The matched prefix starts at the beginning of the command line and
                            // so includes any opening quote. It is replaced by the root of the
                            // system directory, such as C:\, and a closing quote is trimmed,
                            // leaving a plain path for FileName.
                            string systemPath =
                                commandLineParts[0].Replace(match.Value,
                                                            Path.GetPathRoot(System.Environment.SystemDirectory)).TrimEnd('"');
                            LogWriter.WriteToLog(string.Format("Retargeted path: {0}", systemPath));
                            string commandLineArgs = string.Empty;
                            for (int i = 1; i < commandLineParts.Length; i++)
                            {
                                commandLineArgs += string.Format("{0} ", commandLineParts[i]);
                            }
                            // Removes the space after the last real part together with the one
                            // left by the empty final part.
                            commandLineArgs = commandLineArgs.TrimEnd(' ');
                            
                            LogWriter.WriteToLog(string.Format("Command Line Arguments: {0}", commandLineArgs));
                            ProcessStartInfo processStartInfo = new ProcessStartInfo();
                            processStartInfo.FileName = systemPath;
                            processStartInfo.Arguments = commandLineArgs;

                            LogWriter.WriteToLog("Launching updated process.");
                            Process.Start(processStartInfo);
                            LogWriter.WriteToLog("Process started successfully");
                        }
                    }
                    catch (Exception e)
                    {
                        LogWriter.WriteToLog(string.Format("Unfortunately couldn't handle process: {0}. Error: {1}", 
                                                            change.FullPath, e));
                    }
                }
            });

            pmm.Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                LogWriter.WriteToLog("Got process exit event. Shutting down.");
                pmm.Stop();
            };
        }
    }
}
