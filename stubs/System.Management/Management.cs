// Stand-in for the framework's System.Management (WMI), for running ReLauncher under Mono on
// Linux, where Mono's own throws NotImplementedException. It is not WMI: it answers only the
// query that ProcessExtension.GetCommandLine sends, one Win32_Process row's CommandLine, read
// from /proc/<pid>/cmdline. Mono loads it in place of the framework's through MONO_PATH; see
// stubs/run.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex CommandLineQuery =
            new Regex(@"^SELECT CommandLine FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// One row for a running process, none for one that is gone. Arguments are joined by
        /// spaces, one that holds a space in double quotes, as a Windows command line reads.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = CommandLineQuery.Match(_query);
            if (!match.Success)
                throw new NotSupportedException("Query not supported by the stand-in: " + _query);

            var rows = new List<ManagementBaseObject>();
            var file = "/proc/" + match.Groups[1].Value + "/cmdline";
            if (File.Exists(file))
            {
                var args = File.ReadAllText(file).TrimEnd('\0').Split('\0')
                               .Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg);
                var commandLine = string.Join(" ", args);
                rows.Add(new ManagementBaseObject("CommandLine", commandLine.Length > 0 ? commandLine : null));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            _rows = rows;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_rows.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementBaseObject>.Enumerator _rows;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator rows)
            {
                _rows = rows;
            }

            public ManagementBaseObject Current
            {
                get { return _rows.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return _rows.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        private readonly string _property;
        private readonly object _value;

        internal ManagementBaseObject(string property, object value)
        {
            _property = property;
            _value = value;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, _property, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Not found: " + propertyName);
                return _value;
            }
        }
    }
}
