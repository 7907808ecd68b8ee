/*
 * Queries and starts Windows services through advapi32, each public call connecting to the local
 * service control manager, opening one service with only the access right it needs, and closing
 * both handles in a finally block. GetServiceStatus turns a service that cannot be opened into
 * ServiceState.NotInstalled, while StartService throws instead. Both share OpenServiceManager,
 * which throws when the manager is unreachable.
 */
using System;
using System.Runtime.InteropServices;

namespace ReLauncher
{
    /// <summary>
    /// Reads and starts services through the service control manager. Each call opens its own
    /// handles and closes them before it returns.
    /// </summary>
    internal static class ServiceInstaller
    {
        /// <summary>
        /// Access rights: connect to the manager, read a service's status, start a service.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_STATUS = 0x0004;
        private const uint SERVICE_START = 0x0010;

        /// <summary>
        /// Gives the service's current state, or NotInstalled when the service cannot be opened.
        /// Throws when the service control manager cannot be reached.
        /// </summary>
        public static ServiceState GetServiceStatus(string serviceName)
        {
            // Called before the try, so if it throws there is no handle to close yet.
            var hManager = OpenServiceManager();
            var hService = IntPtr.Zero;
            try
            {
                hService = OpenService(hManager, serviceName, SERVICE_QUERY_STATUS);
                // Any failure to open, not only a missing service, reads as NotInstalled here.
                if (hService == IntPtr.Zero)
                    return ServiceState.NotInstalled;

                var status = new ServiceStatus();
                // Marshal.GetLastWin32Error gives the failing call's code only because the import
                // sets SetLastError = true.
                if (!QueryServiceStatus(hService, ref status))
                    throw new Exception("Failed to query service " + serviceName + ". Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // The manager's state codes line up with ServiceState: 4 gives Running and 1 gives
                // Stop.
                return (ServiceState)status.dwCurrentState;
            }
            finally
            {
                if (hService != IntPtr.Zero)
                    CloseServiceHandle(hService);
                // The manager handle is always valid here, since OpenServiceManager throws on
                // zero.
                CloseServiceHandle(hManager);
            }
        }

        /// <summary>
        /// Starts the service; throws when it cannot be opened or started.
        /// </summary>
        public static void StartService(string serviceName)
        {
            var hManager = OpenServiceManager();
            var hService = IntPtr.Zero;
            try
            {
                hService = OpenService(hManager, serviceName, SERVICE_START);
                if (hService == IntPtr.Zero)
                    throw new Exception("Failed to open service " + serviceName + ". Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

                // Resolves to the extern overload by its argument types and passes no arguments to
                // the service; a service that is already running makes the call fail and so throw.
                if (!StartService(hService, 0, null))
                    throw new Exception("Failed to start service " + serviceName + ". Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            finally
            {
                if (hService != IntPtr.Zero)
                    CloseServiceHandle(hService);
                CloseServiceHandle(hManager);
            }
        }

        /// <summary>
        /// Connects to the service control manager of this machine.
        /// </summary>
        private static IntPtr OpenServiceManager()
        {
            // Null machine and database names mean the local machine and its default database.
            var hManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);

            if (hManager == IntPtr.Zero)
                throw new Exception("Failed to open the service control manager. Error: " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);

            return hManager;
        }

        #region DLL imports

        /// <summary>
        /// CharSet.Ansi marshals the names as ANSI strings and binds the ANSI entry points.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, ref ServiceStatus lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        #endregion DLL imports

        #region structures

        /// <summary>
        /// Sequential layout of seven 32-bit fields mirrors SERVICE_STATUS, which
        /// QueryServiceStatus fills in place through ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        #endregion structures
    }
}
