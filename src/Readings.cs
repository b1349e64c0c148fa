/*
 * Models battery readings. Pack holds one battery's raw figures and derives health, wear and
 * watt-hours from them. Snapshot groups packs under a timestamp and a power draw. Both round-trip
 * through JSON, and their FromJson methods return null for non-object input and discard numbers
 * outside set ranges. SystemState, PowerNow and Collected carry what one collection pass gathered
 * about the system as a whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    // One battery, as Windows describes it at a given moment. Every capacity is
    // optional and in milliwatt-hours: some batteries report in milliamp-hours,
    // and those stay unknown rather than guessed.
    sealed class Pack
    {
        public string Name { get; set; }
        public string Maker { get; set; }
        public string Chemistry { get; set; }
        public long? DesignMWh { get; set; }    // as new
        public long? FullMWh { get; set; }      // last full charge
        public bool FullIsZero { get; set; }
        public bool Relative { get; set; }      // mAh units
        public int? Cycles { get; set; }
        public long? DesignVoltageMV { get; set; }
        public long? VoltageMV { get; set; }
        public DateTime? Made { get; set; }

        // Fraction of original capacity left. null whenever the two figures can't be
        // trusted.
        public double? Health
        {
            get
            {
                // Missing, zero or negative figures give no ratio.
                if (DesignMWh == null || FullMWh == null || DesignMWh.Value <= 0 || FullMWh.Value <= 0) return null;
                double h = FullMWh.Value / (double)DesignMWh.Value;
                // Ratios outside 0.01 to 1.5 are treated as untrustworthy: design 50000 with full
                // 42000 gives 0.84, but full 80000 gives 1.6 and therefore null.
                return (h > 1.5 || h < 0.01) ? (double?)null : h;
            }
        }
        /// <summary>
        /// Wear is one minus health, floored at zero: health 0.84 gives 0.16, and health 1.1 gives
        /// 0 rather than a negative value.
        /// </summary>
        public double? Wear { get { double? h = Health; return h == null ? null : (double?)Math.Max(0, 1 - h.Value); } }

        // Watt-hours, both figures; unknown for packs reporting in mAh.
        public double? DesignWh { get { return Relative || DesignMWh == null ? null : (double?)(DesignMWh.Value / 1000d); } }
        /// <summary>
        /// Both watt-hour properties return null when Relative is set, even if the raw figures
        /// exist; otherwise 42000 becomes 42.0.
        /// </summary>
        public double? FullWh { get { return Relative || FullMWh == null ? null : (double?)(FullMWh.Value / 1000d); } }

        public JsonObject ToJson()
        {
            // Null properties are stored as they are, and the made date keeps only its day.
            return new JsonObject {
                { "name", Name }, { "maker", Maker }, { "chemistry", Chemistry },
                { "designMWh", DesignMWh }, { "fullMWh", FullMWh }, { "fullIsZero", FullIsZero }, { "relative", Relative },
                { "cycles", Cycles }, { "designVoltageMV", DesignVoltageMV }, { "voltageMV", VoltageMV },
                { "made", Made == null ? null : Made.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            };
        }

        public static Pack FromJson(object o)
        {
            if (!(o is IDictionary<string, object>)) return null;
            var p = new Pack();
            p.Name = Json.Str(o, "name"); p.Maker = Json.Str(o, "maker"); p.Chemistry = Json.Str(o, "chemistry");
            p.DesignMWh = L(Json.Num(o, "designMWh")); p.FullMWh = L(Json.Num(o, "fullMWh"));
            p.FullIsZero = Json.Bool(o, "fullIsZero"); p.Relative = Json.Bool(o, "relative");
            var c = L(Json.Num(o, "cycles"));
            // L has already rounded the count and rejected negatives; 100000 or more is discarded.
            if (c != null && c.Value < 100000) p.Cycles = (int)c.Value;
            p.DesignVoltageMV = L(Json.Num(o, "designVoltageMV")); p.VoltageMV = L(Json.Num(o, "voltageMV"));
            DateTime d; if (DateTime.TryParseExact(Json.Str(o, "made") ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) p.Made = d;
            return p;
        }

        /// <summary>
        /// Keeps values from 0 up to but not including 1e12 and rounds them to a whole number, so
        /// 41999.6 becomes 42000. Negative, missing or huge values become null.
        /// </summary>
        static long? L(double? v) { return v != null && v.Value >= 0 && v.Value < 1e12 ? (long?)Math.Round(v.Value) : null; }
    }

    // One reading of the machine, timestamped.
    sealed class Snapshot
    {
        public Snapshot() { Packs = new List<Pack>(); }
        public DateTime Taken { get; set; }
        public string Laptop { get; set; }
        public List<Pack> Packs { get; private set; }
        public double? DrawW { get; set; }

        public JsonObject ToJson()
        {
            // The timestamp is stored to the second with no time zone, in the same form FromJson
            // requires.
            return new JsonObject { { "taken", Taken.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) }, { "laptop", Laptop }, { "drawW", DrawW },
                { "packs", Packs.Select(p => (object)p.ToJson()).ToList() } };
        }
        public static Snapshot FromJson(object o)
        {
            if (!(o is IDictionary<string, object>)) return null;
            DateTime t;
            // Without a parsable timestamp the whole snapshot is discarded.
            if (!DateTime.TryParseExact(Json.Str(o, "taken") ?? "", "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            var s = new Snapshot(); s.Taken = t; s.Laptop = Json.Str(o, "laptop");
            // A draw that is not strictly between 0.5 and 500 is left unset.
            var d = Json.Num(o, "drawW"); if (d != null && d.Value > 0.5 && d.Value < 500) s.DrawW = d;
            foreach (var pj in Json.Arr(o, "packs")) { var p = Pack.FromJson(pj); if (p != null) s.Packs.Add(p); }
            // A snapshot with no readable packs counts as absent.
            return s.Packs.Count == 0 ? null : s;
        }
    }

    // The system-wide facts: not per battery.
    sealed class SystemState
    {
        public BitLockerState BitLocker { get; set; }
        public bool? RestartPending { get; set; }
        public bool? FastStartup { get; set; }
    }

    // The whole-system power state: plugged in or not, and what is left in the
    // battery as a whole.
    sealed class PowerNow
    {
        public bool? OnAc { get; set; }
        public int? Percent { get; set; }
    }

    sealed class Collected
    {
        public Collected() { Packs = new List<Pack>(); System = new SystemState(); Power = new PowerNow(); }
        public MachineInfo Machine { get; set; }
        public List<Pack> Packs { get; private set; }
        public SystemState System { get; set; }
        public PowerNow Power { get; set; }
        public double? DrawMW { get; set; }
        public DateTime Taken { get; set; }
        public bool Demo { get; set; }
        /// <summary>
        /// Reports Unknown when no packs were found and Machine says the device is not a laptop; in
        /// every other case, including a null Machine, it passes on System.BitLocker.
        /// </summary>
        public BitLockerState PlanBitLocker { get { return Packs.Count == 0 && Machine != null && !Machine.IsLaptop ? BitLockerState.Unknown : System.BitLocker; } }
    }
}
