// Stand-in for System.Management on this machine (stubs/WindowsHost): WMI's Win32_Service, as the
// client queries it, answered by the SCM stand-in; only the members the client calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn.WindowsHost;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            // Only Name, PathName, ProcessId and StartMode exist; any other name throws
            // KeyNotFoundException, not ManagementException.
            get { return _properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    /// <summary>SELECT * FROM Win32_Service [WHERE Name='...'].</summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(_query, @"^\s*SELECT\s+\*\s+FROM\s+Win32_Service(?:\s+WHERE\s+Name\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
            // Only SELECT * FROM Win32_Service with an optional Name filter is understood. Any
            // other WQL throws here, though the real searcher would run it.
            if (!m.Success) throw new ManagementException("Invalid query");
            string name = m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : null;
            return new ManagementObjectCollection(ScmConnection.Request("LIST").Select(row => row.Split('\t'))
                .Where(f => name == null || string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase))
                .Select(f => new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", f[0] }, { "PathName", f[1] }, { "ProcessId", uint.Parse(f[2]) }, { "StartMode", f[3] }
                })).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
