using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Reads the battery, the machine and the system state from Windows: WMI, the registry, the
    /// powercfg report and the Shell. Any source may fail or be missing. What it would have told
    /// then stays unknown, and the other sources are still read.
    /// </summary>
    internal static class Reader
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private const string Wmi = @"root\WMI", Cim = @"root\cimv2";

        /// <summary>The battery classes report 0xFFFFFFFF for a value the battery doesn't know.</summary>
        private const long Unknown = 0xFFFFFFFF;

        /// <summary>
        /// Flags of BatteryStaticData.Capabilities. A relative battery gives its capacities as
        /// percentages, and a short-term battery is a UPS rather than a laptop's own.
        /// </summary>
        private const long RelativeCapacity = 0x40000000, ShortTerm = 0x20000000;

        /// <summary>
        /// Win32_SystemEnclosure chassis types of a computer that is carried around: portable,
        /// laptop, notebook, hand held, docking station, sub notebook, expansion and peripheral
        /// chassis, tablet, convertible and detachable.
        /// </summary>
        private static readonly HashSet<long> LaptopChassis = new HashSet<long> { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };

        /// <summary>
        /// powercfg writes its report within a few seconds. One that takes longer than this is
        /// stopped and the report is done without.
        /// </summary>
        private const int ReportWaitMs = 30000;

        public static Collected Collect()
        {
            var c = new Collected { Taken = DateTime.Now };
            c.Machine = ReadMachine();

            // The serial numbers in BatteryStaticData and Win32_Battery.DeviceID are never asked
            // for, so they can't reach a plan or an export.
            var staticRows = Query(Wmi, "SELECT InstanceName, DeviceName, ManufactureName, ManufactureDate, Chemistry, DesignedCapacity, Capabilities FROM BatteryStaticData");
            var statusRows = Query(Wmi, "SELECT InstanceName, PowerOnline, Discharging, DischargeRate, Voltage FROM BatteryStatus");
            var batteryRows = Query(Cim, "SELECT Name, Chemistry, DesignVoltage, DesignCapacity, FullChargeCapacity, EstimatedChargeRemaining FROM Win32_Battery");
            c.Packs.AddRange(BuildPacks(staticRows,
                Query(Wmi, "SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity"),
                Query(Wmi, "SELECT InstanceName, CycleCount FROM BatteryCycleCount"),
                statusRows, batteryRows, c.Machine.IsLaptop));
            // The report takes a few seconds, so it is only run when there are packs to fill.
            if (c.Packs.Count > 0)
            {
                XDocument report = RunReport();
                if (report != null) ApplyReport(report, c.Packs);
            }
            c.Machine.HasBattery = c.Packs.Count > 0;
            c.Machine.HasUps = staticRows.Any(IsShortTerm);

            c.System.BitLocker = ReadBitLocker();
            c.System.RestartPending = RestartPending();
            c.System.FastStartup = FastStartup();
            c.Power = Power(statusRows, batteryRows);
            c.DrawMW = DrawMW(statusRows);
            return c;
        }

        /// <summary>The charger and the charge left, read again on every tick of the window's timer.</summary>
        public static PowerNow ReadPower()
        {
            return Power(Query(Wmi, "SELECT PowerOnline FROM BatteryStatus"),
                         Query(Cim, "SELECT EstimatedChargeRemaining FROM Win32_Battery"));
        }

        /// <summary>One reading of the power draw in milliwatts, or null when there is none.</summary>
        public static double? SampleDraw()
        {
            return DrawMW(Query(Wmi, "SELECT PowerOnline, Discharging, DischargeRate FROM BatteryStatus"));
        }

        private static PowerNow Power(List<Dictionary<string, object>> statusRows, List<Dictionary<string, object>> batteryRows)
        {
            var p = new PowerNow();
            // Every pack sees the same charger, so one pack on it is enough.
            foreach (Dictionary<string, object> r in statusRows)
            {
                bool? online = Bool(r, "PowerOnline");
                if (online != null) p.OnAc = p.OnAc == true || online.Value;
            }
            // With two packs Windows lists each one, and the charge of the whole is taken as the
            // mean of theirs.
            List<long> left = batteryRows.Select(r => Int(r, "EstimatedChargeRemaining"))
                .Where(v => v != null && v.Value >= 0 && v.Value <= 100).Select(v => v.Value).ToList();
            if (left.Count > 0) p.Percent = (int)Math.Round(left.Average());
            return p;
        }

        /// <summary>
        /// One pack per battery of BatteryStaticData, in its order, with the other classes' rows
        /// matched by InstanceName. A pack without a row of its own in a class leaves that value
        /// unknown rather than take another pack's row.
        /// </summary>
        public static List<Pack> BuildPacks(List<Dictionary<string, object>> staticRows, List<Dictionary<string, object>> fullRows,
            List<Dictionary<string, object>> cycleRows, List<Dictionary<string, object>> statusRows,
            List<Dictionary<string, object>> batteryRows, bool isLaptop)
        {
            var packs = new List<Pack>();
            foreach (Dictionary<string, object> s in staticRows)
            {
                // A UPS reports as a battery, but it is not the one this program is about.
                if (IsShortTerm(s)) continue;
                string id = Text(s, "InstanceName");
                var p = new Pack
                {
                    Name = Text(s, "DeviceName"),
                    Maker = Text(s, "ManufactureName"),
                    Chemistry = DecodeChemistry(Int(s, "Chemistry")),
                    Relative = (Int(s, "Capabilities") & RelativeCapacity) > 0,
                    DesignMWh = Reported(Int(s, "DesignedCapacity")),
                    VoltageMV = Reported(Int(Match(statusRows, id), "Voltage")),
                    Made = CimDate(Text(s, "ManufactureDate"))
                };
                SetFull(p, Int(Match(fullRows, id), "FullChargedCapacity"));
                // Unlike a capacity, a cycle count of 0 is a real value: a new pack, or one that
                // doesn't count.
                long? cycles = Int(Match(cycleRows, id), "CycleCount");
                if (cycles != null && cycles.Value >= 0 && cycles.Value < 100000) p.Cycles = (int)cycles.Value;
                packs.Add(p);
            }

            // Win32_Battery has no InstanceName to match by. It gives the design voltage only when
            // it lists as many batteries as there are packs. It stands in for the packs only when
            // the battery classes list none at all, and only on a laptop: on a desktop it is a UPS.
            if (staticRows.Count == 0 && isLaptop)
            {
                foreach (Dictionary<string, object> w in batteryRows)
                {
                    var p = new Pack
                    {
                        Name = Text(w, "Name"),
                        Chemistry = Win32Chemistry(Int(w, "Chemistry")),
                        DesignMWh = Reported(Int(w, "DesignCapacity")),
                        DesignVoltageMV = Reported(Int(w, "DesignVoltage"))
                    };
                    SetFull(p, Int(w, "FullChargeCapacity"));
                    packs.Add(p);
                }
            }
            else if (batteryRows.Count == packs.Count)
            {
                for (int i = 0; i < packs.Count; i++) packs[i].DesignVoltageMV = Reported(Int(batteryRows[i], "DesignVoltage"));
            }
            return packs;
        }

        /// <summary>
        /// The four characters packed into BatteryStaticData.Chemistry, first letter in the lowest
        /// byte: 0x4E4F494C is "LION". Padding at the end is dropped, and anything but letters
        /// (with the hyphen of "Li-I") gives null.
        /// </summary>
        public static string DecodeChemistry(long? code)
        {
            if (code == null || code.Value <= 0 || code.Value > uint.MaxValue) return null;
            var chars = new char[4];
            for (int i = 0; i < 4; i++) chars[i] = (char)((code.Value >> (8 * i)) & 0xFF);
            string s = new string(chars).TrimEnd('\0', ' ');
            if (s.Length == 0 || !s.Any(IsLetter)) return null;
            return s.All(ch => IsLetter(ch) || ch == '-') ? s : null;
        }

        /// <summary>
        /// The machine's power draw in milliwatts: the discharge rates of the packs that discharge
        /// while the charger is out, added up. Null on the charger, and when a discharging pack
        /// gives no believable rate, since the sum would then be too low.
        /// </summary>
        public static double? DrawMW(List<Dictionary<string, object>> statusRows)
        {
            double total = 0;
            bool any = false;
            foreach (Dictionary<string, object> r in statusRows)
            {
                // A resting second pack draws nothing, whatever its rate says.
                if (Bool(r, "PowerOnline") != false || Bool(r, "Discharging") != true) continue;
                long? rate = Int(r, "DischargeRate");
                double? mW = rate == null ? null : ValidRate(rate.Value);
                if (mW == null) return null;
                total += mW.Value;
                any = true;
            }
            return any ? ValidRate((long)total) : null;
        }

        /// <summary>
        /// A rate in milliwatts, or null outside 0.5 to 500 W: the same bounds a snapshot keeps a
        /// draw within. 0, -1 and 0x80000000 are what batteries report for no rate.
        /// </summary>
        public static double? ValidRate(long mW)
        {
            return mW > 500 && mW < 500000 ? (double?)mW : null;
        }

        /// <summary>
        /// The codes of the Shell property System.Volume.BitLockerProtection. Any other code, and
        /// none at all, leaves the state unknown.
        /// </summary>
        public static BitLockerState DecodeBitLocker(int? code)
        {
            switch (code ?? 0)
            {
                case 1: return BitLockerState.On;
                case 2: return BitLockerState.Off;
                case 3: return BitLockerState.Encrypting;
                case 4: return BitLockerState.Decrypting;
                case 5: return BitLockerState.Suspended;
                case 6: return BitLockerState.Locked;
                case 8: return BitLockerState.WaitingForActivation;
                default: return BitLockerState.Unknown;
            }
        }

        /// <summary>
        /// Fills what WMI left out from the XML of powercfg's battery report: a missing full
        /// charge, a missing or zero cycle count and a missing manufacture date. The report names
        /// its batteries differently, so its figures are only taken when it lists as many
        /// batteries as there are packs, with the same design capacities in the same order. Its
        /// serial numbers are never read.
        /// </summary>
        public static void ApplyReport(XDocument report, List<Pack> packs)
        {
            if (report.Root == null) return;
            XNamespace ns = report.Root.Name.Namespace;
            XElement batteries = report.Root.Element(ns + "Batteries");
            if (batteries == null) return;
            List<XElement> listed = batteries.Elements(ns + "Battery").ToList();
            if (listed.Count != packs.Count) return;
            for (int i = 0; i < packs.Count; i++)
                if (packs[i].DesignMWh == null || Reported(Number(listed[i], ns + "DesignCapacity")) != packs[i].DesignMWh) return;

            for (int i = 0; i < packs.Count; i++)
            {
                Pack p = packs[i];
                long? full = Reported(Number(listed[i], ns + "FullChargeCapacity"));
                if (p.FullMWh == null && full != null) { p.FullMWh = full; p.FullIsZero = false; }
                long? cycles = Number(listed[i], ns + "CycleCount");
                if ((p.Cycles == null || p.Cycles == 0) && cycles != null && cycles.Value >= 0 && cycles.Value < 100000) p.Cycles = (int)cycles.Value;
                DateTime made;
                if (p.Made == null && DateTime.TryParse((string)listed[i].Element(ns + "ManufactureDate") ?? "", C, DateTimeStyles.None, out made))
                    p.Made = made.Date;
            }
        }

        // ---- Machine ---------------------------------------------------------

        private static MachineInfo ReadMachine()
        {
            var m = new MachineInfo();
            // Win32_ComputerSystem.Name is the computer's name, and IdentifyingNumber of
            // Win32_ComputerSystemProduct its serial number: neither is asked for.
            Dictionary<string, object> system = First(Query(Cim, "SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem"));
            m.Manufacturer = Text(system, "Manufacturer");
            m.Model = Text(system, "Model");
            m.ProductCode = Text(First(Query(Cim, "SELECT Name FROM Win32_ComputerSystemProduct")), "Name");
            // PCSystemType 2 is a mobile computer. Either source is enough to call it a laptop.
            m.IsLaptop = Int(system, "PCSystemType") == 2
                || Query(Cim, "SELECT ChassisTypes FROM Win32_SystemEnclosure").Any(IsLaptopChassis);

            Dictionary<string, object> os = First(Query(Cim, "SELECT Caption, BuildNumber FROM Win32_OperatingSystem"));
            m.OsName = Text(os, "Caption");
            int build;
            if (int.TryParse(Text(os, "BuildNumber") ?? "", NumberStyles.None, C, out build)) m.OsBuild = build;
            m.OsDisplayVersion = RegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") as string;
            return m;
        }

        private static bool IsLaptopChassis(Dictionary<string, object> row)
        {
            object v;
            // ChassisTypes is an array. A string is enumerable too, but not a list of types.
            IEnumerable types = row.TryGetValue("ChassisTypes", out v) && !(v is string) ? v as IEnumerable : null;
            if (types == null) return false;
            foreach (object t in types)
            {
                long? n = Integer(t);
                if (n != null && LaptopChassis.Contains(n.Value)) return true;
            }
            return false;
        }

        // ---- System state ----------------------------------------------------

        /// <summary>
        /// BitLocker as Explorer shows it for the Windows drive. Unlike WMI's encryption classes,
        /// the Shell's property can be read without administrator rights.
        /// </summary>
        private static BitLockerState ReadBitLocker()
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                string drive = Environment.GetEnvironmentVariable("SystemDrive");
                if (shellType == null || string.IsNullOrEmpty(drive)) return BitLockerState.Unknown;
                object shell = Activator.CreateInstance(shellType);
                object folder = Invoke(shell, "NameSpace", BindingFlags.InvokeMethod, drive);
                object self = folder == null ? null : Invoke(folder, "Self", BindingFlags.GetProperty);
                object code = self == null ? null : Invoke(self, "ExtendedProperty", BindingFlags.InvokeMethod, "System.Volume.BitLockerProtection");
                long? n = Integer(code);
                return DecodeBitLocker(n == null || n.Value > int.MaxValue ? null : (int?)n.Value);
            }
            catch (Exception)
            {
                // COM reports its failures with many exception types, and the Shell may be missing
                // altogether. Every one of them leaves the state unknown.
                return BitLockerState.Unknown;
            }
        }

        private static object Invoke(object target, string name, BindingFlags how, params object[] args)
        {
            return target.GetType().InvokeMember(name, how, null, target, args, C);
        }

        /// <summary>
        /// Windows Update sets RebootRequired and servicing sets RebootPending until the restart.
        /// Either key is enough. "No restart" needs both places readable.
        /// </summary>
        private static bool? RestartPending()
        {
            bool? update = HasSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update", "RebootRequired");
            bool? servicing = HasSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing", "RebootPending");
            if (update == true || servicing == true) return true;
            return update == false && servicing == false ? (bool?)false : null;
        }

        private static bool? FastStartup()
        {
            long? on = Integer(RegistryValue(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled"));
            return on == null ? (bool?)null : on.Value != 0;
        }

        /// <summary>Null when the parent key can't be read; otherwise whether the child key is there.</summary>
        private static bool? HasSubKey(string path, string name)
        {
            try
            {
                using (RegistryKey machine = LocalMachine())
                using (RegistryKey key = machine.OpenSubKey(path))
                {
                    if (key == null) return null;
                    using (RegistryKey sub = key.OpenSubKey(name)) return sub != null;
                }
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        private static object RegistryValue(string path, string name)
        {
            try
            {
                using (RegistryKey machine = LocalMachine())
                using (RegistryKey key = machine.OpenSubKey(path))
                    return key == null ? null : key.GetValue(name);
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// The 64-bit view, so a 32-bit build on 64-bit Windows reads the same keys rather than
        /// their WOW6432Node copies, where the restart keys never are.
        /// </summary>
        private static RegistryKey LocalMachine()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        // ---- powercfg report ---------------------------------------------------

        /// <summary>The battery report as XML, or null when powercfg is missing, fails or writes nothing.</summary>
        private static XDocument RunReport()
        {
            string file = Path.Combine(Path.GetTempPath(), "battery-report-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var start = new ProcessStartInfo("powercfg", "/batteryreport /xml /output \"" + file + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(start))
                {
                    if (!p.WaitForExit(ReportWaitMs)) { p.Kill(); return null; }
                    return p.ExitCode == 0 && File.Exists(file) ? XDocument.Load(file) : null;
                }
            }
            catch (Win32Exception) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (XmlException) { return null; }
            finally
            {
                // The report holds serial numbers and the computer's name, so it isn't left behind.
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static long? Number(XElement battery, XName name)
        {
            long n;
            string s = (string)battery.Element(name);
            return s != null && long.TryParse(s.Trim(), NumberStyles.Integer, C, out n) ? (long?)n : null;
        }

        // ---- WMI rows ----------------------------------------------------------

        /// <summary>
        /// Every row of a WMI query as property name to value, or no rows when the query fails.
        /// </summary>
        private static List<Dictionary<string, object>> Query(string scope, string wql)
        {
            var rows = new List<Dictionary<string, object>>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, wql))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject o in found)
                    {
                        using (o)
                        {
                            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData d in o.Properties) row[d.Name] = d.Value;
                            rows.Add(row);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A class the firmware doesn't provide, a failing provider and a stopped WMI
                // service each throw their own exception type. The source then counts as missing,
                // so rows read before the failure are dropped too.
                rows.Clear();
            }
            return rows;
        }

        private static Dictionary<string, object> First(List<Dictionary<string, object>> rows)
        {
            return rows.Count > 0 ? rows[0] : null;
        }

        private static Dictionary<string, object> Match(List<Dictionary<string, object>> rows, string instance)
        {
            if (instance == null) return null;
            return rows.FirstOrDefault(r => string.Equals(Text(r, "InstanceName"), instance, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsShortTerm(Dictionary<string, object> row)
        {
            return (Int(row, "Capabilities") & ShortTerm) > 0;
        }

        /// <summary>Firmware pads its strings with spaces and ends them with \0. Blank is null.</summary>
        private static string Text(Dictionary<string, object> row, string name)
        {
            object v;
            string s = row != null && row.TryGetValue(name, out v) ? v as string : null;
            s = s == null ? null : s.Trim(' ', '\0');
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static long? Int(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) ? Integer(v) : null;
        }

        private static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) && v is bool ? (bool?)(bool)v : null;
        }

        /// <summary>WMI gives each number in its own CIM type, so every integer type is taken.</summary>
        private static long? Integer(object v)
        {
            if (v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long)
                return Convert.ToInt64(v, C);
            if (v is ulong) return (ulong)v <= long.MaxValue ? (long?)(long)(ulong)v : null;
            return null;
        }

        /// <summary>A capacity or a voltage as reported: 0 and 0xFFFFFFFF mean the battery doesn't know it.</summary>
        private static long? Reported(long? v)
        {
            return v != null && v.Value > 0 && v.Value != Unknown ? v : null;
        }

        /// <summary>A full charge of 0 is recorded as such, so it never shows as 0% health.</summary>
        private static void SetFull(Pack p, long? full)
        {
            if (full == 0) p.FullIsZero = true;
            else p.FullMWh = Reported(full);
        }

        /// <summary>Win32_Battery's chemistry codes, as the letters BatteryStaticData would give.</summary>
        private static string Win32Chemistry(long? code)
        {
            switch (code ?? 0)
            {
                case 4: return "NiCd";
                case 5: return "NiMH";
                case 6: return "LION";
                case 8: return "LiP";
                default: return null;
            }
        }

        /// <summary>A CIM datetime such as "20190514000000.000000+000"; only its date is used.</summary>
        private static DateTime? CimDate(string s)
        {
            DateTime d;
            return s != null && s.Length >= 8 && DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", C, DateTimeStyles.None, out d)
                ? (DateTime?)d : null;
        }

        private static bool IsLetter(char ch)
        {
            return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
        }
    }
}
