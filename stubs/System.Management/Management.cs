// Stand-in for the part of System.Management (WMI) that the service calls, which Mono does not
// implement. It answers "SELECT * FROM Win32_Process WHERE ProcessId = N" from /proc: one object
// while process N lives, whose "CommandLine" is /proc/N/cmdline with its NUL separators as spaces.
// It holds no handles, so Dispose has nothing to release; the searcher is a Component, as callers
// compiled against the real library call Component.Dispose on it.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : ComponentModel.Component
    {
        public ObjectQuery Query { get; } = new ObjectQuery();

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(Query.QueryString ?? "",
                                    @"^\s*SELECT \* FROM Win32_Process WHERE ProcessId = (\d+)\s*$",
                                    RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException($"Query not supported: {Query.QueryString}");
            }

            var objects = new List<ManagementBaseObject>();
            try
            {
                var cmdline = File.ReadAllBytes($"/proc/{match.Groups[1].Value}/cmdline");
                var commandLine = Encoding.UTF8.GetString(cmdline).Replace('\0', ' ').TrimEnd();
                objects.Add(new ManagementObject(commandLine));
            }
            catch (IOException)
            {
                // The process is gone: nothing matches.
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public abstract class ManagementQuery
    {
        public string QueryString { get; set; }
    }

    public class ObjectQuery : ManagementQuery
    {
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly string commandLine;

        internal ManagementBaseObject(string commandLine)
        {
            this.commandLine = commandLine;
        }

        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "CommandLine")
                {
                    throw new NotSupportedException($"Property not supported: {propertyName}");
                }
                return commandLine;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string commandLine) : base(commandLine)
        {
        }
    }
}
