using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// The tests share the stand-ins' process-wide state (the driver's service, the environment).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReLauncher.Tests
{
    /// <summary>
    /// Reads the logs that LogWriter writes under TEMP, which stubs/run sets and makes the folder
    /// in.
    /// </summary>
    internal static class TestLog
    {
        /// <summary>
        /// The folder that LogWriter.logDir names, as a Linux path.
        /// </summary>
        public static string Folder
        {
            get
            {
                var logDir = typeof(LogWriter).GetField("logDir", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((string)logDir.GetValue(LogWriter.Instance)).Replace('\\', '/');
            }
        }

        public static string Text(string folder)
        {
            return string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText));
        }

        public static bool Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > 20)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
