/*
 * Watches process starts and exits through a kernel device and turns them into ProcessChanged
 * events that carry session ids and names. Start waits for the required service and turns
 * monitoring on with StartStop. Listen then registers a named activity event with the device and
 * starts a monitor thread. That thread waits on a stop event and on the activity event. Each
 * activity signal starts a short-lived thread that asks the device for up to five records, looks
 * up session ids through a shared cache and raises the event. Stop signals the monitor thread,
 * waits for activity threads, then unregisters the client index that Listen received.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

namespace ReLauncher
{
    /// <summary>
    /// Holds one device registration at a time. _clientIndex, _stopMonitoringEvent and
    /// _activityEvent are written by Listen and read by the worker threads and by StopListening, so
    /// they only hold meaningful values after Start has run.
    /// </summary>
    internal class ProcessMonitorManager : IProcessMonitorManager
    {
        #region fields

        /// <summary>
        /// Win32 device path opened by GetDriverHandle; the \\.\ prefix addresses a device object
        /// rather than a file, so each call opens a fresh handle to the same device.
        /// </summary>
        private const string DriverFile = @"\\.\ProcObsrv";
        /// <summary>
        /// Character count of each name buffer in ProcessCallbackInfo; it is used in a MarshalAs
        /// SizeConst, so it has to stay a compile-time constant.
        /// </summary>
        private const int MAX_PROC = 260;
        /// <summary>
        /// Number of ProcessCallbackInfo records one ClientInfo holds, and so the most changes a
        /// single activity signal can report.
        /// </summary>
        private const int MAX_INFO_LENGTH = 5;
        /// <summary>
        /// These device type, method and access values are combined by CTL_CODE into the IOCTL
        /// codes near the end of the class.
        /// </summary>
        private const uint FILE_DEVICE_UNKNOWN = 0x00000022;
        private const uint IOCTL_UNKNOWN_BASE = FILE_DEVICE_UNKNOWN;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_READ_ACCESS = 0x0001;
        private const uint FILE_WRITE_ACCESS = 0x0002;
        /// <summary>
        /// Win32 error that DeviceIoControl reports when an overlapped request was queued rather
        /// than failed.
        /// </summary>
        private const int ERROR_IO_PENDING = 997;

        /// <summary>
        /// Shared logger; failures in this class are logged here before they are rethrown or
        /// swallowed.
        /// </summary>
        private readonly LogWriter _logManager = LogWriter.Instance;

        /// <summary>
        /// Index the device assigned in Listen. ActivityThreadDoWork passes it to fetch this
        /// client's records, and StopListening passes it to unregister.
        /// </summary>
        private uint _clientIndex = 0;

        /// <summary>
        /// Manual-reset event owned by this class. Once set it stays signalled, so every later wait
        /// on it returns at once until Listen creates a new one.
        /// </summary>
        private IntPtr _stopMonitoringEvent = IntPtr.Zero;
        /// <summary>
        /// Named auto-reset event shared with the device. Each wake of the monitor thread consumes
        /// one signal, and signals that arrive while it is already set are not counted separately.
        /// </summary>
        private IntPtr _activityEvent = IntPtr.Zero;
        private Thread _monitorThread;

        /// <summary>
        /// Set only after every step of Start has completed, so a failed Start makes Stop skip
        /// StopListening.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Maps process id to session id. It is filled on create so the session can still be
        /// reported on exit, when the process can no longer be queried.
        /// </summary>
        private readonly ProcessSessionCache _processSessionCache = new ProcessSessionCache();

        /// <summary>
        /// Activity threads call Increment on entry and Set in their finally. StopListening waits
        /// on it so that requests already running can finish before the client is removed.
        /// </summary>
        private readonly IncrementResetEvent _resetEvent = new IncrementResetEvent(false);

        #endregion fields

        #region constructors

        public ProcessMonitorManager()
        {
        }

        #endregion constructors

        #region events

        /// <summary>
        /// Raised from activity threads rather than from the caller's thread, and possibly from
        /// several of them at once, so handlers must cope with concurrent calls.
        /// </summary>
        public event EventHandler<ProcessChangedEventArgs> ProcessChanged;

        #endregion events

        #region public methods

        public void Start()
        {
            try
            {
                _logManager.WriteDebug("ProcessMonitorManager.Start");

                var driverWasNotStarted = false;
                // Up to 60 attempts one second apart, about a minute in all. A pass that throws
                // nothing clears the flag and leaves the loop at once.
                for (var i = 0; i < 60; i++)
                {
                    try
                    {
                        AssertRequiredServiceAndDriverState();
                        driverWasNotStarted = false;
                        break; // Leave loop if service and driver state are good
                    }
                    catch (Exception)
                    {
                        driverWasNotStarted = true;
                        _logManager.WriteDebug("required services lwluserapp and/or brisatec_proc_info are not started, trying again...");
                        Thread.Sleep(1000);
                    }
                }

                if (driverWasNotStarted)
                {
                    // Calling again to possibly raise exception if the loop above didn't.
                    AssertRequiredServiceAndDriverState();
                }

                // Order matters: monitoring is switched on, then the client is registered and the
                // monitor thread started. _started becomes true only if both calls return.
                StartStop(true);
                Listen();
                _started = true;
            }
            catch (Exception ex)
            {
                _logManager.WriteDebug("ProcessMonitorManager.Start exception");
                _logManager.WriteError(ex);
                throw;
            }
        }

        /// <summary>
        /// Without a successful Start it only logs. If StopListening throws, _started stays true
        /// and the exception is rethrown, so a later Stop runs StopListening again.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_started)
                {
                    _logManager.WriteDebug("ProcessMonitorManager.Stop");
                    StopListening();
                }
                else
                {
                    _logManager.WriteDebug("ProcessMonitorManager.Stop Skipping, not started");
                }

                _started = false;
            }
            catch (Exception ex)
            {
                _logManager.WriteDebug("ProcessMonitorManager.Stop exception");
                _logManager.WriteError(ex);
                throw;
            }
        }

        /// <summary>
        /// Pauses the target by attaching this process as its debugger. Gives whether the attach
        /// worked; any exception gives false.
        /// </summary>
        public bool PauseProcess(int processId)
        {
            try
            {
                return DebugActiveProcess(processId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Detaches only when pausedProcess is true. Callers pass the value PauseProcess returned,
        /// so a failed pause is not followed by a detach. Errors are swallowed, so resuming never
        /// throws.
        /// </summary>
        public void ResumeProcess(int processId, bool pausedProcess)
        {
            if (pausedProcess)
            {
                try
                {
                    DebugActiveProcessStop(processId);
                }
                catch
                {
                    // Do nothing
                }
            }
        }

        #endregion methods

        #region private methods

        /// <summary>
        /// Throws nothing of its own. It starts the required service when the reported status is
        /// Stop and leaves any other status alone, so only exceptions from ServiceInstaller reach
        /// Start's retry loop.
        /// </summary>
        private void AssertRequiredServiceAndDriverState()
        {
            var serviceStatus = ServiceInstaller.GetServiceStatus("brisatec_proc_info");

            if (serviceStatus == ServiceState.Stop)
            {
                ServiceInstaller.StartService("brisatec_proc_info");
            }
        }

        private void RaiseProcessChangedEvent(ProcessChangedEventArgs e)
        {
            // The null-conditional call reads the delegate once, so a handler removed on another
            // thread between the null check and the call does not cause a null reference.
            ProcessChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Activates or de-activates monitoring and forwarding of process creation/exit events.
        /// </summary>
        /// <param name="start">if set to <c>true</c> [start].</param>
        private void StartStop(bool start)
        {
            // Opens its own device handle and sends one ACTIVATE_MONITORING request, with the flag
            // placed in an unmanaged buffer. The finally block releases both the handle and the
            // buffer whatever the outcome.
            var hDriver = IntPtr.Zero;
            var pActivateInfo = IntPtr.Zero;
            try
            {
                _logManager.WriteDebug("ProcessMonitorManager.StartStop start: " + start);
                _logManager.WriteDebug("ProcessMonitorManager.StartStop GetDriveHandle");
                hDriver = GetDriverHandle();

                if (hDriver == IntPtr.Zero)
                    throw new Exception("Failed to get driver handle. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                _logManager.WriteDebug("ProcessMonitorManager.StartStop DeviceIoControl");
                // A bool field in a marshalled struct becomes a four-byte Win32 BOOL, so the
                // device receives 1 or 0 in a four-byte input buffer.
                var activeInfo = new ActivateInfo { bActivate = start };
                pActivateInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ActivateInfo)));
                Marshal.StructureToPtr(activeInfo, pActivateInfo, true);
                uint bytesReturned = 0;
                if (!DeviceIoControl(hDriver, IOCTL_PROCOBSRV_ACTIVATE_MONITORING, pActivateInfo, Marshal.SizeOf(typeof(ActivateInfo)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
                {
                    throw new Exception("Failed to activate/deactivate monitoring. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
                }

                _logManager.WriteDebug("ProcessMonitorManager.StartStop end");
            }
            catch (Exception ex)
            {
                _logManager.WriteDebug("ProcessMonitorManager.StartStop exception");
                _logManager.WriteError(ex);
                throw;
            }
            finally
            {
                if (hDriver != IntPtr.Zero)
                    CloseHandle(hDriver);
                if (pActivateInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pActivateInfo);
            }
        }

        /// <summary>
        /// Starts a listening channel. The monitoring does not start until StartStop is called with true.
        /// </summary>
        private void Listen()
        {
            var hDriver = IntPtr.Zero;
            var pClientInfo = IntPtr.Zero;
            var pIndexData = IntPtr.Zero;
            try
            {
                _logManager.WriteDebug("ProcessMonitorManager.Listen CreateEvent stopMonitoringEvent");
                // A stop event left by an earlier Listen is closed first, so restarting does not
                // leave the old handle open.
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                    CloseHandle(_stopMonitoringEvent);
                    _stopMonitoringEvent = IntPtr.Zero;
                }
                // Manual reset, initially clear and unnamed. Only this process signals it, and it
                // must stay set so the monitor thread sees it on its next wait.
                _stopMonitoringEvent = CreateEvent(IntPtr.Zero, true, false, null);

                if (_stopMonitoringEvent == IntPtr.Zero)
                    throw new Exception("Unable to create stop monitoring event. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                _logManager.WriteDebug("ProcessMonitorManager.Listen CreateEvent activityEvent");
                // A timestamp down to the millisecond makes this name differ from the names of
                // earlier runs. The Global\ prefix puts it in the session-wide namespace, where
                // the kernel side can open it by name.
                var activityEventName = @"Global\" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
                // Auto-reset, so each satisfied wait clears it again for the next signal.
                _activityEvent = CreateEvent(IntPtr.Zero, false, false, activityEventName);

                if (_activityEvent == IntPtr.Zero)
                    throw new Exception("Failed to create activity event. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                _logManager.WriteDebug("ProcessMonitorManager.Listen GetDriveHandle");
                hDriver = GetDriverHandle();

                if (hDriver == IntPtr.Zero)
                    throw new Exception("Failed to get driver handle. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // Register this client with the driver, passing the kernel name of the activity event.
                _logManager.WriteDebug("ProcessMonitorManager.Listen DeviceIoControl");
                // Kernel code sees Global\ objects under \BaseNamedObjects, so the path sent is
                // \BaseNamedObjects\Global\ plus the timestamp: 18 + 7 + 23 = 48 characters, well
                // inside the 128-character field.
                var kernEventName = @"\BaseNamedObjects\" + activityEventName;
                _logManager.WriteDebug("ProcessMonitorManager.Listen kernEventName: " + kernEventName);
                var clientInfo = new ClientInfo
                                 {
                                     EventName = new char[128]
                                 };
                var characters = kernEventName.ToCharArray();
                // A longer name would be cut at 128 characters. The unused tail keeps the zeros
                // from new char[128], and they terminate the string for the device.
                Array.Copy(characters, clientInfo.EventName, Math.Min(characters.Length, 128));

                pClientInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
                Marshal.StructureToPtr(clientInfo, pClientInfo, true);
                pIndexData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt32)));
                uint bytesReturned = 0;
                // Cleared first so that a failed registration does not leave an index from a
                // previous run in place.
                _clientIndex = 0;
                if (!DeviceIoControl(hDriver, IOCTL_PROCOBSRV_ADD_CLIENT, pClientInfo, Marshal.SizeOf(typeof(ClientInfo)), pIndexData, Marshal.SizeOf(typeof(UInt32)), ref bytesReturned, IntPtr.Zero))
                    throw new Exception("Failed to add client. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // The device writes the index as four bytes. Reading an Int32 and casting to uint
                // keeps the same bit pattern.
                _clientIndex = (uint)Marshal.ReadInt32(pIndexData);
                _logManager.WriteDebug("ProcessMonitorManager.Listen _clientIndex: " + _clientIndex);

                // Started only after registration succeeds. The thread copies both event handles
                // into its wait array when it begins, so the fields must already hold them.
                _monitorThread = new Thread(MonitorThreadDoWork) { Priority = ThreadPriority.Highest };
                _monitorThread.Start();
            }
            catch (Exception ex)
            {
                _logManager.WriteDebug("ProcessMonitorManager.Listen exception");
                _logManager.WriteError(ex);
                throw;
            }
            finally
            {
                // Only the temporary handle and buffers are released here. The two events outlive
                // Listen and are closed in StopListening.
                if (hDriver != IntPtr.Zero)
                    CloseHandle(hDriver);
                if (pClientInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pClientInfo);
                if (pIndexData != IntPtr.Zero)
                    Marshal.FreeHGlobal(pIndexData);
            }
        }

        /// <summary>
        /// A thread for checking if stopping monitoring or
        /// if activity information is being sent by the driver
        /// </summary>
        private void MonitorThreadDoWork()
        {
            _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Started");

            // Index 0 is the stop event and index 1 the activity event. WaitForMultipleObjects
            // returns the index of the signalled handle, and when both are set it reports the
            // lower index, so stop takes precedence.
            var objectArray = new IntPtr[2];
            objectArray[0] = _stopMonitoringEvent;
            objectArray[1] = _activityEvent;

            while (true)
            {
                try
                {
                    // Waits for any one handle with an infinite timeout, 0xFFFFFFFF. The same
                    // value as a return means WAIT_FAILED.
                    var waitResult = WaitForMultipleObjects(2, objectArray, false, 0xFFFFFFFF);

                    if (waitResult == 0xFFFFFFFF)
                    {
                        _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork WAIT_FAILED.  Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
                        break;
                    }

                    if (waitResult == 0)
                    {
                        _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Stop monitoring message received.");
                        break;
                    }

                    // Each signal gets its own thread so the loop returns to waiting at once.
                    // Several activity threads may therefore run at the same time.
                    if (waitResult == 1)
                    {
                        var activityThread = new Thread(ActivityThreadDoWork) { Priority = ThreadPriority.Highest };
                        activityThread.Start();
                    }
                    else
                    {
                        _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork unknown waitResult: " + waitResult);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues, so only the stop event or a failed
                    // wait ends this thread.
                    _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork exception");
                    _logManager.WriteError(ex);
                }
            }

            _logManager.WriteDebug("ProcessMonitorManager.MonitorThreadOnDoWork Stopped");
        }

        /// <summary>
        /// A thread to process activity information from the driver
        /// </summary>
        private void ActivityThreadDoWork()
        {
            var hDriver = IntPtr.Zero;
            var pClientInfo = IntPtr.Zero;
            var pIndexData = IntPtr.Zero;
            var pOverlap = IntPtr.Zero;
            var overlapped = new Overlapped();
            // Counted before any work, so StopListening's wait covers this request even if it
            // fails early; the matching Set is in finally.
            _resetEvent.Increment();
            try
            {
                hDriver = GetDriverHandle();

                if (hDriver == IntPtr.Zero)
                    throw new Exception("Failed to get driver handle. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // Closed in finally, once the request is complete.
                overlapped.hEvent = CreateEvent(IntPtr.Zero, true, false, null);

                if (overlapped.hEvent == IntPtr.Zero)
                    throw new Exception("Unable to create stop overlapped event. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // The input buffer carries only the client index, which tells the device whose
                // queued records to return.
                pIndexData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt32)));
                Marshal.WriteInt32(pIndexData, (Int32)_clientIndex);

                var client = new ClientInfo();

                // The output buffer is sized to exactly one ClientInfo, which the device fills
                // when the request completes.
                pClientInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ClientInfo)));
                Marshal.StructureToPtr(client, pClientInfo, true);
                pOverlap = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Overlapped)));
                // The Overlapped data is copied to unmanaged memory because it must stay at a
                // fixed address until the request completes, and a managed object can move.
                Marshal.StructureToPtr(overlapped, pOverlap, true);

                uint bytesReturned = 0;
                // The handle was opened overlapped, so this call may return false with
                // ERROR_IO_PENDING before the driver fills the buffer; GetOverlappedResult below
                // waits for completion.
                if (!DeviceIoControl(hDriver, IOCTL_PROCOBSRV_GET_PROCINFO, pIndexData, Marshal.SizeOf(typeof(UInt32)), pClientInfo, Marshal.SizeOf(typeof(ClientInfo)), ref bytesReturned, pOverlap)
                    && Marshal.GetLastWin32Error() != ERROR_IO_PENDING)
                    throw new Exception("Failed to submit information request. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                uint numBytesTransferred = 0;
                // With bWait true this blocks until the device finishes. The byte count is not
                // checked; the records are read from pClientInfo afterwards.
                if (!GetOverlappedResult(hDriver, pOverlap, ref numBytesTransferred, true))
                    throw new Exception("Failed to get overlapped result output. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                var i = 0;
                // Copies the buffer the device filled back into managed arrays.
                client = (ClientInfo)Marshal.PtrToStructure(pClientInfo, typeof(ClientInfo));

                var processInfo = client.ProcInfo[i];
                var changes = new List<ProcessChange>();
                // Records end at the first entry with a zero parent or process id, or after
                // MAX_INFO_LENGTH entries. Example: three filled records followed by a zeroed one
                // run i = 0, 1, 2 and stop at i = 3; five filled records stop when i reaches 5.
                while (processInfo.hParentId != 0 && processInfo.hProcessId != 0 && i < MAX_INFO_LENGTH)
                {
                    var id = (int)processInfo.hProcessId;

                    // Update session cache appropriately
                    uint sessionId;
                    if (processInfo.bCreate)
                    {
                        // For creates we can be certain the process is live, so can get session id
                        // of running process.
                        ProcessIdToSessionId(Convert.ToUInt32(id), out sessionId);
                        // Add replaces any older entry for a reused process id, so the newest
                        // session is the one kept.
                        _processSessionCache.Add(id, (int)sessionId);
                    }
                    else
                    {
                        // For exits (stops), we can't get session id anymore because the process is gone. Instead
                        // lets' check the cache, go back to running process only if the process is missing in the
                        // cache.
                        var cacheSessionId = _processSessionCache.Get(id);
                        if (cacheSessionId == null)
                        {
                            ProcessIdToSessionId(Convert.ToUInt32(id), out sessionId);
                            _logManager.WriteDebug("unable to find session id, was not in cache, attempting to retrieve from closed process.  session id = " + sessionId);
                        }
                        else
                        {
                            sessionId = Convert.ToUInt32(cacheSessionId);
                        }

                        // Exit entries are dropped from the cache, so a later process that reuses
                        // the id starts without a stale session.
                        _processSessionCache.Remove(id);
                    }

                    // Get client name from buffer
                    var iStr = Array.IndexOf(processInfo.ProcessName, '\0');
                    // The name is cut at its first '\0'. When there is none (iStr is -1) or the
                    // name starts with one (iStr is 0), the whole 260-character buffer is used.
                    // For an empty name that gives 260 zeros, which ToProcessShortName trims to an
                    // empty string.
                    var procName = (iStr > 0 && iStr < processInfo.ProcessName.Length)
                                       ? (new string(processInfo.ProcessName, 0, iStr))
                                       : (new string(processInfo.ProcessName));
                    var shortName = ToProcessShortName(procName);
                    var processChangeType = processInfo.bCreate ? ProcessChangeType.Started : ProcessChangeType.Stopped;

                    // Name holds only the last path segment, FullPath the text up to the
                    // terminator, and Created repeats Type as a bool.
                    changes.Add(new ProcessChange
                                {
                                    Id = id,
                                    SessionId = (int)sessionId,
                                    Name = shortName,
                                    Type = processChangeType,
                                    FullPath = procName,
                                    Created = processInfo.bCreate
                                });

                    i++;
                    if (i < MAX_INFO_LENGTH)
                        processInfo = client.ProcInfo[i];
                }

                // Raised once per request with every parsed record. The list is empty when the
                // first record already has a zero id.
                RaiseProcessChangedEvent(new ProcessChangedEventArgs(changes));
            }
            catch (Exception ex)
            {
                // Logged and not rethrown: this thread has no outer handler, so a rethrow would
                // end the process.
                _logManager.WriteDebug("ProcessMonitorManager.Listen exception");
                _logManager.WriteError(ex);
            }
            finally
            {
                // Set runs even on failure, so StopListening's wait is not held up by a request
                // that threw.
                _resetEvent.Set();

                if (hDriver != IntPtr.Zero)
                    CloseHandle(hDriver);
                if (pClientInfo != IntPtr.Zero)
                    Marshal.FreeHGlobal(pClientInfo);
                if (pIndexData != IntPtr.Zero)
                    Marshal.FreeHGlobal(pIndexData);
                if (pOverlap != IntPtr.Zero)
                    Marshal.FreeHGlobal(pOverlap);
                if (overlapped.hEvent != IntPtr.Zero)
                    CloseHandle(overlapped.hEvent);
            }
        }

        /// <summary>
        /// Turns a proces full name into a short name
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <returns></returns>
        private static string ToProcessShortName(string processName)
        {
            // Splits on backslashes and drops empty pieces, so C:\Apps\tool.exe gives tool.exe and
            // a trailing backslash does not leave an empty last part. Leftover '\0' characters are
            // then trimmed.
            var parts = processName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return parts[parts.Length - 1].Trim('\0');
        }

        /// <summary>
        /// Stops the monitoring from happening.
        /// </summary>
        private void StopListening()
        {
            var hDriver = IntPtr.Zero;
            var pIndexData = IntPtr.Zero;
            try
            {
                // we need to stop the worker thread, before we stop the driver monitoring.
                if (_stopMonitoringEvent != IntPtr.Zero)
                {
                    _logManager.WriteDebug("ProcessMonitorManager.StopListening Stopping the process notification thread.");
                    // Setting the manual-reset stop event ends the monitor thread's loop. The wait
                    // of up to 10000 ms gives running activity threads time to finish before the
                    // stop handle is closed.
                    SetEvent(_stopMonitoringEvent);
                    _resetEvent.WaitAll(10000);
                    CloseHandle(_stopMonitoringEvent);
                    _stopMonitoringEvent = IntPtr.Zero;
                }

                // Unregister this client from the driver using its client index.
                _logManager.WriteDebug("ProcessMonitorManager.StopListening GetDriveHandle");
                hDriver = GetDriverHandle();

                if (hDriver == IntPtr.Zero)
                    throw new Exception("Failed to get driver handle. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                _logManager.WriteDebug("ProcessMonitorManager.StopListening DeviceIoControl");
                pIndexData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt32)));
                // The index stored by Listen tells the device which registration to remove.
                Marshal.WriteInt32(pIndexData, (Int32)_clientIndex);
                _logManager.WriteDebug("ProcessMonitorManager.StopListening _clientIndex: " + _clientIndex);
                uint bytesReturned = 0;

                if (!DeviceIoControl(hDriver, IOCTL_PROCOBSRV_REM_CLIENT, pIndexData, Marshal.SizeOf(typeof(UInt32)), IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
                    throw new Exception("Failed to remote client. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            catch (Exception ex)
            {
                _logManager.WriteDebug("ProcessMonitorManager.StopListening exception");
                _logManager.WriteError(ex);
                throw;
            }
            finally
            {
                if (hDriver != IntPtr.Zero)
                    CloseHandle(hDriver);
                if (pIndexData != IntPtr.Zero)
                    Marshal.FreeHGlobal(pIndexData);
                // The activity event is closed here even when unregistering fails, and the field
                // is cleared so the next Listen starts from a new event.
                if (_activityEvent != IntPtr.Zero)
                    CloseHandle(_activityEvent);
                _activityEvent = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Gets a handle from the driver
        /// </summary>
        /// <returns>a handle from the driver</returns>
        private IntPtr GetDriverHandle()
        {
            // Opened with the overlapped flag, which the pending request in ActivityThreadDoWork
            // relies on. Every caller closes the handle it gets.
            return CreateFile(DriverFile,
                              FileAccess.GenericRead | FileAccess.GenericWrite,
                              FileShare.Read | FileShare.Write, IntPtr.Zero, FileMode.OpenExisting, FileAttributes.Overlapped, IntPtr.Zero);
        }

        /// <summary>
        /// Formulates a driver IOCTL code
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="Function"></param>
        /// <param name="Method"></param>
        /// <param name="Access"></param>
        /// <returns></returns>
        private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
        {
            // Packs the device type into bits 16 and up, access into bits 14-15, function into
            // bits 2-13 and method into bits 0-1. Example: device 0x22, access 3, function 0x800
            // and method 0 give 0x220000 | 0xC000 | 0x2000 = 0x22E000.
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }

        #endregion private methods

        #region DLL imports

        // Opens process for debugging
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool DebugActiveProcess(int dwProcessId);

        // Stops debugging session on specified process
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool DebugActiveProcessStop(int dwProcessId);

        /// <summary>
        /// Opens the driver for communication
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="access"></param>
        /// <param name="share"></param>
        /// <param name="securityAttributes"></param>
        /// <param name="creationDisposition"></param>
        /// <param name="flagsAndAttributes"></param>
        /// <param name="templateFile"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPStr)] string filename,
                                                [MarshalAs(UnmanagedType.U4)] FileAccess access,
                                                [MarshalAs(UnmanagedType.U4)] FileShare share,
                                                IntPtr securityAttributes,
                                                [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
                                                [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes,
                                                IntPtr templateFile);


        /// <summary>
        /// Opens an event
        /// </summary>
        /// <param name="lpEventAttributes"></param>
        /// <param name="bManualReset"></param>
        /// <param name="bInitialState"></param>
        /// <param name="lpName"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,
                                                 bool bInitialState, string lpName);

        /// <summary>
        /// Sets the state of an event
        /// </summary>
        /// <param name="hEvent"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// Causes waiting until events are set
        /// </summary>
        /// <param name="nCount"></param>
        /// <param name="lpHandles"></param>
        /// <param name="bWaitAll"></param>
        /// <param name="dwMilliseconds"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles,
                                                          bool bWaitAll, uint dwMilliseconds);

        /// <summary>
        /// Closes a handle
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Does device IOCTL
        /// </summary>
        /// <param name="hDevice"></param>
        /// <param name="IoControlCode"></param>
        /// <param name="InBuffer"></param>
        /// <param name="nInBufferSize"></param>
        /// <param name="OutBuffer"></param>
        /// <param name="nOutBufferSize"></param>
        /// <param name="pBytesReturned"></param>
        /// <param name="Overlapped"></param>
        /// <returns></returns>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint IoControlCode,
            IntPtr InBuffer, int nInBufferSize,
            IntPtr OutBuffer, int nOutBufferSize,
            ref uint pBytesReturned, [In] IntPtr Overlapped);

        /// <summary>
        /// Gets the result of an overlapped operation
        /// </summary>
        /// <param name="hFile"></param>
        /// <param name="Overlapped"></param>
        /// <param name="lpNumberOfBytesTransferred"></param>
        /// <param name="bWait"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetOverlappedResult([In] IntPtr hFile, [In] IntPtr Overlapped,
                                                       ref uint lpNumberOfBytesTransferred, bool bWait);

        /// <summary>
        /// kernel32 - Get session id
        /// </summary>
        /// <param name="dwProcessId"></param>
        /// <param name="pSessionId"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        public static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
        #endregion DLL imports

        #region IOCTL codes

        /// <summary>
        /// Read and write access, matching the GenericRead and GenericWrite used in
        /// GetDriverHandle.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_ACTIVATE_MONITORING = CTL_CODE(IOCTL_UNKNOWN_BASE, 0x800, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        /// <summary>
        /// The four codes differ only in function number, 0x800 to 0x803, so CTL_CODE turns them
        /// into 0x22E000, 0x22E004, 0x22E008 and 0x22E00C.
        /// </summary>
        private static readonly uint IOCTL_PROCOBSRV_GET_PROCINFO = CTL_CODE(IOCTL_UNKNOWN_BASE, 0x801, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        private static readonly uint IOCTL_PROCOBSRV_ADD_CLIENT = CTL_CODE(IOCTL_UNKNOWN_BASE, 0x802, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);
        private static readonly uint IOCTL_PROCOBSRV_REM_CLIENT = CTL_CODE(IOCTL_UNKNOWN_BASE, 0x803, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS);

        #endregion IOCTL codes

        #region structures

        /// <summary>
        /// CharSet.Unicode makes char fields two bytes wide, and bool fields marshal as four-byte
        /// Win32 BOOL. These layouts must match what the device reads and writes, byte for byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ActivateInfo
        {
            public bool bActivate;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ClientInfo
        {
            public uint index;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public char[] EventName;

            /// <summary>
            /// The parse loop in ActivityThreadDoWork reads these slots in order and stops at the
            /// first one with a zero id.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_INFO_LENGTH)]
            public ProcessCallbackInfo[] ProcInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProcessCallbackInfo
        {
            /// <summary>
            /// Ids are 64-bit. ActivityThreadDoWork casts hProcessId to int and checks hParentId
            /// only for zero.
            /// </summary>
            public UInt64 hParentId;
            public UInt64 hProcessId;
            public UInt64 ProcessNameLength;
            public UInt64 ParentNameLength;
            /// <summary>
            /// Names are fixed at MAX_PROC characters and read up to the first '\0'; the length
            /// fields before them are not consulted in this class.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ProcessName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PROC)]
            public char[] ParentName;
            /// <summary>
            /// True for a process start, false for an exit; this chooses between the session lookup
            /// paths and the change type.
            /// </summary>
            public bool bCreate;
        }

        /// <summary>
        /// Declared as a class. Marshal.StructureToPtr copies it to unmanaged memory in
        /// ActivityThreadDoWork, and that copy is what the device uses.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class Overlapped
        {
            public IntPtr hEvent;
            public IntPtr Internal;
            public IntPtr InternalHigh;
            public Int32 Offset;
            public Int32 OffsetHigh;
        }

        #endregion structures

        #region file enums

        /// <summary>
        /// Access mask for CreateFile; only GenericRead and GenericWrite are used here. Aliases
        /// such as FILE_READ_DATA and FILE_LIST_DIRECTORY share one value, which C# enums allow.
        /// </summary>
        [Flags]
        private enum FileAccess : uint
        {
            AccessSystemSecurity = 0x1000000,   // AccessSystemAcl access type
            MaximumAllowed = 0x2000000,     // MaximumAllowed access type

            Delete = 0x10000,
            ReadControl = 0x20000,
            WriteDAC = 0x40000,
            WriteOwner = 0x80000,
            Synchronize = 0x100000,

            StandardRightsRequired = 0xF0000,
            StandardRightsRead = ReadControl,
            StandardRightsWrite = ReadControl,
            StandardRightsExecute = ReadControl,
            StandardRightsAll = 0x1F0000,
            SpecificRightsAll = 0xFFFF,

            FILE_READ_DATA = 0x0001,        // file & pipe
            FILE_LIST_DIRECTORY = 0x0001,       // directory

            FILE_WRITE_DATA = 0x0002,       // file & pipe
            FILE_ADD_FILE = 0x0002,         // directory

            FILE_APPEND_DATA = 0x0004,      // file
            FILE_ADD_SUBDIRECTORY = 0x0004,     // directory
            FILE_CREATE_PIPE_INSTANCE = 0x0004, // named pipe


            FILE_READ_EA = 0x0008,          // file & directory

            FILE_WRITE_EA = 0x0010,         // file & directory

            FILE_EXECUTE = 0x0020,          // file
            FILE_TRAVERSE = 0x0020,         // directory

            FILE_DELETE_CHILD = 0x0040,     // directory

            FILE_READ_ATTRIBUTES = 0x0080,      // all

            FILE_WRITE_ATTRIBUTES = 0x0100,     // all


            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000,

            SPECIFIC_RIGHTS_ALL = 0x00FFFF,
            FILE_ALL_ACCESS =
            StandardRightsRequired |
            Synchronize |
            0x1FF,

            FILE_GENERIC_READ =
            StandardRightsRead |
            FILE_READ_DATA |
            FILE_READ_ATTRIBUTES |
            FILE_READ_EA |
            Synchronize,

            FILE_GENERIC_WRITE =
            StandardRightsWrite |
            FILE_WRITE_DATA |
            FILE_WRITE_ATTRIBUTES |
            FILE_WRITE_EA |
            FILE_APPEND_DATA |
            Synchronize,

            FILE_GENERIC_EXECUTE =
            StandardRightsExecute |
              FILE_READ_ATTRIBUTES |
              FILE_EXECUTE |
              Synchronize
        }

        /// <summary>
        /// Share mode for CreateFile. Read | Write lets several handles to the device be open at
        /// once, as concurrent activity threads and the start and stop paths need.
        /// </summary>
        [Flags]
        private enum FileShare : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        /// <summary>
        /// CreateFile creation disposition; OpenExisting makes the open fail if the device does not
        /// exist rather than creating anything.
        /// </summary>
        private enum FileMode : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        /// <summary>
        /// Flags for CreateFile; only Overlapped is used, which lets device requests on the handle
        /// complete asynchronously.
        /// </summary>
        [Flags]
        private enum FileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        #endregion file enums

        #region private classes

        /// <summary>
        /// Every operation takes a lock because concurrent activity threads add, read and remove
        /// entries.
        /// </summary>
        private class ProcessSessionCache
        {
            private readonly Dictionary<int, int> _data = new Dictionary<int, int>();

            public void Add(int processId, int sessionId)
            {
                lock (this)
                {
                    // A duplicate id replaces the earlier entry instead of making Dictionary.Add
                    // throw.
                    if (_data.ContainsKey(processId))
                        _data.Remove(processId);

                    _data.Add(processId, sessionId);
                }
            }

            public void Remove(int processId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                        _data.Remove(processId);
                }
            }

            /// <summary>
            /// Returns null for an unknown id, which sends exit handling back to querying the
            /// process directly.
            /// </summary>
            public int? Get(int processId)
            {
                lock (this)
                {
                    if (_data.ContainsKey(processId))
                        return _data[processId];
                }

                return null;
            }
        }

        #endregion private classes
    }
}
