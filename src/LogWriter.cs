/*
 * Keeps one shared logger that queues each message and writes queued entries as tab-separated
 * lines appended to files in a folder under the TEMP directory. Every public write method funnels
 * into WriteToLog. WriteToLog enqueues the message under a lock and flushes when the queue has
 * reached queueSize or when maxLogAge seconds have passed since the last periodic flush.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ReLauncher
{
    public class LogWriter
    {
        private static LogWriter instance;
        private static Queue<Log> logQueue;
        private string logDir = string.Format(@"{0}\ProfileUnity\", System.Environment.GetEnvironmentVariable("TEMP"));
        /// <summary>
        /// This is fixed once per run from the UTC start time, so all entries of a run share this
        /// suffix, while each entry's LogDate prefix picks the file.
        /// </summary>
        private static string logFile = string.Format("{0}_Relauncher.txt",
                                                      DateTime.UtcNow.ToString("yyyy_MM_dd_hh_mm_ss"));
        private static int maxLogAge = 10; //seconds
        /// <summary>
        /// With a value of 0, the count test in WriteToLog is always true, so each message is
        /// flushed as soon as it is written.
        /// </summary>
        private static int queueSize = 0;
        private static DateTime LastFlushed = DateTime.Now;

        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogWriter();
                    // The queue is created only here, so Instance must be read before any write
                    // locks on it.
                    logQueue = new Queue<Log>();
                }
                return instance;
            }
        }

        public void Debug(string message)
        {
            WriteToLog(message);
        }

        public void WriteDebug(string message)
        {
            WriteToLog(message);
        }

        public void WriteError(string message)
        {
            WriteToLog(message);
        }

        public void WriteError(Exception e)
        {
            WriteToLog(string.Format("{0}", e));
        }

        public void WriteToLog(string message)
        {
            lock (logQueue)
            {
                Log l = new Log(message);
                logQueue.Enqueue(l);

                // The || short-circuits, so the age check runs only when the count test fails.
                if (logQueue.Count >= queueSize || DoPeriodicFlush())
                {
                    FlushLog();
                }
            }
        }

        private bool DoPeriodicFlush()
        {
            if ((DateTime.Now - LastFlushed).TotalSeconds >= maxLogAge)
            {
                LastFlushed = DateTime.Now;
                return true;
            }
            return false;
        }

        private void FlushLog()
        {
            while (logQueue.Count > 0)
            {
                Log entry = logQueue.Dequeue();
                string file = logDir + entry.LogDate + "_" + logFile;
                // The file is opened and closed once per entry in append mode, which creates it if
                // it is absent.
                using (FileStream fs = File.Open(file, FileMode.Append, FileAccess.Write))
                using (StreamWriter streamWriter = new StreamWriter(fs))
                {
                    streamWriter.WriteLine(string.Format("{0}\t{1}", entry.LogTime, entry.Message));
                }
            }
        }
    }
}
