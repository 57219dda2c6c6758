// Stands in for System.Management (WMI), which throws NotImplementedException under Mono. It answers
// WQL "SELECT columns FROM class [WHERE column LIKE|= 'text' [AND|OR ...]]" over the machine file's
// "pnp" lines (class Win32_PnPEntity; every key=value of a line is a property). Only the members
// called by src/ exist.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HostStubs;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*(LIKE|=)\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = Select.Match(_query ?? "");
            if (!query.Success) throw new ArgumentException("Invalid query: " + _query);
            List<ManagementObject> found = new List<ManagementObject>();
            if (!string.Equals(query.Groups[2].Value, "Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                return new ManagementObjectCollection(found);
            string[] columns = query.Groups[1].Value.Split(',');
            foreach (MachineItem entity in Machine.Items("pnp"))
            {
                if (query.Groups[3].Success && !Where(query.Groups[3].Value, entity)) continue;
                Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (columns[0].Trim() == "*")
                    foreach (KeyValuePair<string, string> pair in entity.Values) properties[pair.Key] = pair.Value;
                else
                    foreach (string column in columns) properties[column.Trim()] = entity.Get(column.Trim());
                found.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>OR of ANDs of conditions; quoted text may not hold " AND " or " OR ".</summary>
        private static bool Where(string where, MachineItem entity)
        {
            foreach (string any in Regex.Split(where, @"\s+OR\s+", RegexOptions.IgnoreCase))
            {
                bool all = true;
                foreach (string part in Regex.Split(any, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(part);
                    if (!condition.Success) throw new ArgumentException("Invalid query: " + where);
                    string value = entity.Get(condition.Groups[1].Value) ?? "";
                    string text = condition.Groups[3].Value;
                    // WQL compares without case; LIKE takes % for any run and _ for one character.
                    string pattern = condition.Groups[2].Value == "="
                        ? Regex.Escape(text)
                        : Regex.Escape(text).Replace("%", ".*").Replace("_", ".");
                    all &= Regex.IsMatch(value, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }
                if (all) return true;
            }
            return false;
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
