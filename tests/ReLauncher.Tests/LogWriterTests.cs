/*
 * Checks that LogWriter.WriteToLog appends a line of time, tab and message to the file named by
 * the entry's date followed by the private logFile name, which is read through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ReLauncher.Tests
{
    public class LogWriterTests
    {
        [Fact]
        public void WriteToLogAppendsTimeTabMessageToTheFileOfItsDate()
        {
            // A Guid keeps the message unique, so lines from an earlier run in the same file
            // cannot match.
            var message = "log test " + Guid.NewGuid();
            var logFile = typeof(LogWriter).GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static);

            LogWriter.Instance.WriteToLog(message);

            var file = Path.Combine(TestLog.Folder, new Log(message).LogDate + "_" + logFile.GetValue(null));
            Assert.Contains(File.ReadAllLines(file), line => Regex.IsMatch(line, @"^\d\d:\d\d:\d\d\.\d{3}\t" + Regex.Escape(message) + "$"));
        }
    }
}
