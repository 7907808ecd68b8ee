namespace ReLauncher
{
    /// <summary>
    /// A service's state as ServiceInstaller.GetServiceStatus reports it. The values past
    /// NotInstalled are the service control manager's own.
    /// </summary>
    internal enum ServiceState
    {
        NotInstalled = 0,
        Stop = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
