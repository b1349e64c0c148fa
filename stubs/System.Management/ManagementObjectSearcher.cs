// Stands in for System.Management.ManagementObjectSearcher, which runs a WQL query against WMI.
// This one runs "SELECT columns FROM Class" against the rows of the JSON file that WmiData reads.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>The only form of query the program sends: columns or *, then one class.</summary>
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<class>\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly string query;

        /// <summary>
        /// The scope, a WMI namespace such as root\WMI, is not needed to find a class: the names of
        /// the classes the program asks for are unique across the namespaces it uses.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Select.Match(query ?? "");
            if (!m.Success) throw new NotSupportedException("The WMI stand-in understands only SELECT ... FROM Class, not: " + query);
            string columns = m.Groups["columns"].Value.Trim();
            // With * every property of the row comes back. A named column the row lacks comes back
            // with a null value, as WMI gives a property the class has but the machine doesn't fill.
            List<string> named = columns == "*" ? null
                : columns.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();

            var objects = new List<ManagementBaseObject>();
            foreach (Dictionary<string, object> row in WmiData.Rows(m.Groups["class"].Value))
            {
                var properties = new List<PropertyData>();
                if (named == null)
                {
                    foreach (KeyValuePair<string, object> kv in row) properties.Add(new PropertyData(kv.Key, kv.Value));
                }
                else
                {
                    foreach (string name in named)
                    {
                        object value;
                        row.TryGetValue(name, out value);
                        properties.Add(new PropertyData(name, value));
                    }
                }
                objects.Add(new ManagementBaseObject(new PropertyDataCollection(properties)));
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }
    }
}
