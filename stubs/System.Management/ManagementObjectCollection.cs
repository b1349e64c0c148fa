// Stands in for System.Management.ManagementObjectCollection, the result of a WMI query, and its
// enumerator. This one holds the rows the query found in the JSON file.

using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> found)
        {
            objects = found;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Dispose does nothing in this stub, while in System.Management it releases the WMI
        /// objects the query holds.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> found)
            {
                objects = found;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                if (index < objects.Count) index++;
                return index < objects.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }
}
