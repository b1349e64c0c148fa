// Stands in for the WMI service and its providers: the rows of each class come from a JSON file
// named by the environment variable STUB_WMI, read again on every query so that a changed file
// shows at the next reading. The file is one object whose keys are class names, each with an
// array of rows; a row is an object of property names and values. Numbers come back as int, or
// long when they don't fit, and arrays as object[].
//
//   { "Win32_Battery": [ { "DesignVoltage": 11400, "EstimatedChargeRemaining": 80 } ] }
//
// No variable, no file or no such class gives no rows, as WMI gives none for a class the
// machine doesn't fill. A file that isn't JSON throws, as a failing provider does.

using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace System.Management
{
    internal static class WmiData
    {
        public const string Variable = "STUB_WMI";

        public static List<Dictionary<string, object>> Rows(string className)
        {
            var rows = new List<Dictionary<string, object>>();
            string file = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return rows;

            var classes = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
            if (classes == null) throw new FormatException(file + " is not a JSON object of classes.");
            foreach (KeyValuePair<string, object> c in classes)
            {
                // WMI class names ignore case, and so do the keys here.
                if (!string.Equals(c.Key, className, StringComparison.OrdinalIgnoreCase)) continue;
                var list = c.Value as object[];
                if (list == null) throw new FormatException(file + ": " + c.Key + " is not an array of rows.");
                foreach (object row in list)
                {
                    var properties = row as Dictionary<string, object>;
                    if (properties == null) throw new FormatException(file + ": a row of " + c.Key + " is not an object.");
                    rows.Add(new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase));
                }
            }
            return rows;
        }
    }
}
