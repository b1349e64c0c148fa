using System;
using System.Collections.Generic;

namespace LanmeLio.Kit {
    /// <summary>
    /// What the program knows of the computer it runs on. The reader fills it from Windows; every
    /// fact may be missing.
    /// </summary>
    internal sealed class MachineInfo {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        /// <summary>Set when a short-term battery (a UPS) was seen and left out of the packs.</summary>
        public bool HasUps { get; set; }
        public string OsName { get; set; }
        public string OsDisplayVersion { get; set; }
        /// <summary>0 when unknown.</summary>
        public int OsBuild { get; set; }
        /// <summary>The maker's code for the exact model, where Windows reports one.</summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Placeholders that firmware leaves in the model and maker fields. They name no computer,
        /// so they are treated as missing.
        /// </summary>
        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "System Product Name", "System manufacturer", "To be filled by O.E.M.", "Default string", "System Name",
            "Not Applicable", "Not Specified", "None", "O.E.M.", "OEM", "Type1ProductConfigId", "All Series", "Undefined"
        };

        /// <summary>Makers whose registered names are longer than the name people know them by.</summary>
        private static readonly Dictionary<string, string> ShortMakers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "Hewlett-Packard", "HP" }, { "ASUSTeK", "ASUS" }, { "Micro-Star", "MSI" }, { "LENOVO", "Lenovo" },
            { "Dell", "Dell" }, { "Acer", "Acer" }, { "TOSHIBA", "Toshiba" }, { "FUJITSU", "Fujitsu" }, { "SAMSUNG", "Samsung" }
        };

        /// <summary>
        /// A virtual machine is known by the maker and model its hypervisor reports, since it has
        /// no chassis or battery of its own to tell.
        /// </summary>
        public bool IsVirtualMachine {
            get {
                string all = ((Manufacturer ?? "") + " " + (Model ?? "")).ToLowerInvariant();
                foreach (string hint in new[] { "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "parallels", "bochs", "virtual machine" })
                    if (all.Contains(hint)) return true;
                return false;
            }
        }

        /// <summary>The model as reported, or null when it is missing or a firmware placeholder.</summary>
        public string FriendlyModel { get { return Named(Model); } }

        /// <summary>
        /// The computer's name for headings: the maker's short name before the model, unless the
        /// model already starts with it, as in "HP Laptop 15".
        /// </summary>
        public string DisplayName {
            get {
                string maker = Maker, model = FriendlyModel;
                if (model == null) return maker == null ? "This PC" : maker + " computer";
                if (maker == null || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)) return model;
                return maker + " " + model;
            }
        }

        private string Maker {
            get {
                string m = Named(Manufacturer);
                if (m == null) return null;
                // The first word is matched, so "Dell Inc." and "ASUSTeK COMPUTER INC." are known.
                string first = m.Split(' ')[0].TrimEnd('.', ',');
                string known;
                return ShortMakers.TryGetValue(first, out known) ? known : m;
            }
        }

        private static string Named(string s) {
            string t = (s ?? "").Trim();
            return t.Length == 0 || Placeholders.Contains(t) ? null : t;
        }
    }
}
