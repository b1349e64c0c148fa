using System;
using System.Globalization;

namespace LanmeLio.Kit {
    /// <summary>
    /// Numbers as the cards and the exports show them. The invariant culture keeps a point as the
    /// decimal mark and a comma as the thousands mark on every machine.
    /// </summary>
    internal static class Fmt {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>One decimal at most, and none when it is zero: 41.04 gives "41 Wh", 21.34 "21.3 Wh".</summary>
        public static string WattHours(double wh) { return wh.ToString("0.#", C) + " Wh"; }

        public static string Watts(double w) { return w.ToString("0.#", C) + " W"; }

        /// <summary>A fraction as a percentage: 0.52 with no decimals gives "52%".</summary>
        public static string Percent(double fraction, int decimals) {
            return (fraction * 100).ToString("F" + decimals.ToString(C), C) + "%";
        }

        /// <summary>The count with thousands marks and the fitting word: "1 charge cycle", "1,200 charge cycles".</summary>
        public static string Plural(int count, string one, string many) {
            return count.ToString("#,0", C) + " " + (count == 1 ? one : many);
        }

        /// <summary>
        /// Hours and minutes, the minutes cut rather than rounded, so an estimate never reads longer
        /// than it is: 4.275 hours gives "4 h 16 min".
        /// </summary>
        public static string Duration(TimeSpan t) {
            int hours = (int)Math.Floor(t.TotalHours);
            int minutes = t.Minutes;
            if (hours == 0) return minutes.ToString(C) + " min";
            return hours.ToString(C) + " h" + (minutes == 0 ? "" : " " + minutes.ToString(C) + " min");
        }

        /// <summary>Cut to at most max characters, the last one an ellipsis. Null gives an empty text.</summary>
        public static string Short(string text, int max) {
            if (text == null) return "";
            return text.Length <= max ? text : text.Substring(0, Math.Max(0, max - 1)) + "\u2026";
        }
    }
}
