// Stands in for System.Management.PropertyData, one property of a WMI instance: its name and value.

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
