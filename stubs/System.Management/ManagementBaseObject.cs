// Stands in for System.Management.ManagementBaseObject, one instance of a WMI class. This one is
// one row of the JSON file, holding the properties the query asked for.

using System;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal ManagementBaseObject(PropertyDataCollection properties)
        {
            Properties = properties;
        }

        public PropertyDataCollection Properties { get; private set; }

        public void Dispose()
        {
        }
    }
}
