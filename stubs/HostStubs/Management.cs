// Stands in for System.Management (WMI), which throws NotImplementedException under Mono. It answers
// WQL "SELECT columns FROM Win32_PnPEntity WHERE column LIKE 'text'" over the machine file's "pnp"
// lines (every key=value of a line is a property). Only the members called by src/ exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HostStubs;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+Win32_PnPEntity\s+WHERE\s+(\w+)\s+LIKE\s+'([^']*)'\s*$", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Query.Match(_query ?? "");
            if (!query.Success) throw new ArgumentException("Invalid query: " + _query);
            // WQL compares without case; LIKE takes % for any run and _ for one character.
            string pattern = "^" + Regex.Escape(query.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$";
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (MachineItem entity in Machine.Items("pnp"))
            {
                if (!Regex.IsMatch(entity.Get(query.Groups[2].Value) ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)) continue;
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string column in query.Groups[1].Value.Split(',')) properties[column.Trim()] = entity.Get(column.Trim());
                found.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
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

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>A property that the query did not select is "Not found", as in WMI.</summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_properties.TryGetValue(propertyName, out value)) throw new ArgumentException("Not found", "propertyName");
                return value;
            }
        }

        public void Dispose()
        {
        }
    }
}
