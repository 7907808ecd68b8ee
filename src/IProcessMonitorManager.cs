using System;

namespace ReLauncher
{
    /// <summary>
    /// Watches process starts and ends and raises them in batches; can also pause and resume a
    /// process.
    /// </summary>
    internal interface IProcessMonitorManager
    {
        event EventHandler<ProcessChangedEventArgs> ProcessChanged;

        void Start();

        void Stop();

        bool PauseProcess(int processId);

        void ResumeProcess(int processId, bool pausedProcess);
    }
}
