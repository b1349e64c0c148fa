// Stands in for System.Management.PropertyDataCollection, the properties of one WMI instance, and
// its enumerator.

using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Holds the properties of one instance, in the order they were added, and offers only
    /// enumeration; unlike System.Management's class, it has no indexer by property name and no
    /// Count.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties;

        internal PropertyDataCollection(List<PropertyData> list)
        {
            properties = list;
        }

        public PropertyDataEnumerator GetEnumerator()
        {
            return new PropertyDataEnumerator(properties);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class PropertyDataEnumerator : IEnumerator
        {
            private readonly List<PropertyData> properties;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> list)
            {
                properties = list;
            }

            public PropertyData Current
            {
                get { return properties[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                if (index < properties.Count) index++;
                return index < properties.Count;
            }

            public void Reset()
            {
                index = -1;
            }
        }
    }
}
