using System;
using System.Collections.Generic;
using System.Text;

namespace LanmeLio.Kit {
    /// <summary>Addresses of the site's pages, with their query built from named values.</summary>
    internal static class SiteLinks {
        /// <summary>The page's address; each value is URL-encoded, and an empty query adds nothing.</summary>
        public static string Url(string page, IDictionary<string, string> query) {
            StringBuilder b = new StringBuilder(AppInfo.SiteUrl("/" + page));
            char sep = '?';
            foreach (KeyValuePair<string, string> kv in query) {
                b.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                sep = '&';
            }
            return b.ToString();
        }

        /// <summary>A query of one pair.</summary>
        public static Dictionary<string, string> Query(string key, string value) {
            return new Dictionary<string, string> { { key, value } };
        }

        /// <summary>
        /// The query naming the computer, so the site can show parts for it: maker, model and
        /// product code, each only where Windows reported it.
        /// </summary>
        public static Dictionary<string, string> Machine(MachineInfo m) {
            Dictionary<string, string> q = new Dictionary<string, string>();
            if (m == null) return q;
            if (!string.IsNullOrWhiteSpace(m.Manufacturer)) q["maker"] = m.Manufacturer.Trim();
            if (m.FriendlyModel != null) q["model"] = m.FriendlyModel;
            if (!string.IsNullOrWhiteSpace(m.ProductCode)) q["product"] = m.ProductCode.Trim();
            return q;
        }
    }
}
