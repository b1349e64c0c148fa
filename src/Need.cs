/*
 * Works out whether a laptop battery needs replacing, and checks a candidate replacement pack's
 * volts and capacity against the old pack. Need.Assess passes each pack to OnePack. OnePack
 * appends its findings to the shared Reasons list and returns that pack's level. Assess keeps the
 * most urgent level and the weakest pack at that level, writes the headline and summary from them,
 * and then lets the swelling answer raise the level and add its own finding. Spec turns typed
 * label text into volts, cell classes and watt hours, and CheckCandidate combines these into
 * findings. CompareLine only holds one row of values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.Replace {
    /// <summary>
    /// Decides from capacity, charge cycles, age and the swelling check whether the battery
    /// should be replaced.
    /// </summary>
    internal sealed class Need {
        /// <summary>
        /// Health is compared directly against these fractions of design capacity: for example 0.55
        /// gives Now, 0.70 gives Plan and 0.85 gives None.
        /// </summary>
        public const double NowBelow = 0.60;
        public const double PlanBelow = 0.80;
        /// <summary>
        /// Only VeryManyCycles changes the level, raising it to Plan. ManyCycles only changes the
        /// tone of the cycle finding.
        /// </summary>
        public const int ManyCycles = 500;
        public const int VeryManyCycles = 1000;

        /// <summary>
        /// The constructor is private, so instances come only from Assess. Reasons starts empty and
        /// is filled in pack order.
        /// </summary>
        private Need() { Reasons = new List<Finding>(); }

        public NeedLevel Level { get; private set; }
        public string Headline { get; private set; }
        public string Summary { get; private set; }
        public List<Finding> Reasons { get; private set; }

        /// <summary>The pack that most warrants it:  packs can fail one at a time.</summary>
        public int WorstPack { get; private set; }

        /// <summary>
        /// Comparisons treat a larger NeedLevel as more urgent. With no packs the loop never runs,
        /// Level stays Unknown, worst is null and the default branch reports no battery data, but
        /// the swelling answer still applies afterwards.
        /// </summary>
        public static Need Assess(IList<Pack> packs, SwellResult swell, DateTime now) {
            Need n = new Need();
            n.Level = NeedLevel.Unknown;
            // This starts at MaxValue so that the first pack to reach a new level always wins the
            // tie-break below.
            double weaker = double.MaxValue;
            List<NeedLevel> each = new List<NeedLevel>();
            for (int i = 0; i < packs.Count; i++) {
                Pack p = packs[i];
                string who = packs.Count > 1 ? "Pack " + (i + 1) + ": " : "";
                NeedLevel lv = OnePack(p, who, now, n.Reasons);
                each.Add(lv);
                // An Unknown pack ranks as 2.0, worse than any real health figure, so a pack with
                // a reading wins ties. A pack that reached Plan only through its cycles and has no
                // health counts as 1.0. For example, A (0.75, Plan) then B (no health, 1,200
                // cycles, Plan): 1.0 is not below 0.75, so pack A stays the worst.
                double held = lv == NeedLevel.Unknown ? 2.0 : (p.Health ?? 1.0);
                // This must run before the next line, because it compares against the level held
                // before this pack. A higher level always takes over, while an equal level takes
                // over only with lower held health.
                if (lv > n.Level || (lv == n.Level && held < weaker)) { n.WorstPack = i; weaker = held; }
                if (lv > n.Level) n.Level = lv;
            }
            Pack worst = packs.Count > 0 ? packs[n.WorstPack] : null;
            // Now and None can only come from a health reading, so in those two branches
            // worstHealth is never null.
            string worstHealth = worst != null && worst.Health != null ? Fmt.Percent(worst.Health.Value, 0) : null;
            string subject = packs.Count > 1 ? "Pack " + (n.WorstPack + 1) : "The battery";

            switch (n.Level) {
                case NeedLevel.Now:
                    n.Headline = "Replace it now";
                    n.Summary = subject + " holds only " + worstHealth + " of its capacity when new. Expect short runtimes and sudden shutdowns with charge still showing.";
                    break;
                case NeedLevel.Plan:
                    n.Headline = "Plan a replacement";
                    // Plan comes either from health below 0.80 or from 1,000 or more cycles. The
                    // second text covers the cycle case. For example, health 0.85 with 1,100
                    // cycles reads "has been through 1,100 charge cycles and still holds 85%".
                    n.Summary = worstHealth != null && worst.Health.Value < PlanBelow
                        ? subject + " holds " + worstHealth + " of its capacity when new. It still works, but the wear is noticeable, so find the right part before you need it."
                        : subject + " has been through " + Fmt.Plural(worst == null || worst.Cycles == null ? 0 : worst.Cycles.Value, "charge cycle", "charge cycles")
                            + (worstHealth != null ? " and still holds " + worstHealth : "")
                            + ". Packs rarely last much longer, so find the right part before you need it.";
                    break;
                case NeedLevel.None:
                    n.Headline = "No need yet";
                    n.Summary = (packs.Count > 1 ? "The weakest pack" : "The battery") + " still holds " + worstHealth + " of its capacity when new. Wear is no reason to replace it yet.";
                    break;
                default:
                    n.Headline = packs.Count == 0 ? "No battery data" : "Not enough data";
                    n.Summary = packs.Count == 0
                        ? "Windows reports no laptop battery here, so the app can't judge one. The checklists still work."
                        : "The battery doesn't report a usable capacity, so wear can't be judged. Go by how long the laptop really runs, and do the swelling check.";
                    break;
            }
            // With two packs, one bad pack is not the laptop's problem.
            // Mixed needs say so.
            if (packs.Count > 1 && n.Level >= NeedLevel.Plan
                && each.Count(l => l >= NeedLevel.Plan) == 1)
                n.Summary += " The other pack can stay.";

            // Swelling overrules everything: it is the one worth stopping for.
            if (swell == SwellResult.Danger) {
                // Danger forces Now and replaces the headline and summary, so any "other pack can
                // stay" sentence added above is dropped. Insert(0) puts the swelling finding ahead
                // of every capacity finding.
                n.Level = NeedLevel.Now;
                n.Headline = "Stop using it: possible swelling";
                n.Summary = "You reported a sign of a swollen battery. That matters more than its capacity: stop charging, shut the laptop down and follow the safety card in the swelling check.";
                n.Reasons.Insert(0, new Finding(Tone.Bad, "Swelling sign reported", "From your answers in the swelling check. Windows itself can't see swelling.", null));
            } else if (swell == SwellResult.NotSure) {
                // NotSure only lifts a level below Plan. At Plan or Now, the capacity-based
                // headline and summary stay, and only the finding is added at the front.
                if (n.Level < NeedLevel.Plan) { n.Level = NeedLevel.Plan; n.Headline = "Have the battery looked at"; n.Summary = "You were not sure about at least one swelling sign. Treat it as a possible warning until someone with experience has looked at the laptop."; }
                n.Reasons.Insert(0, new Finding(Tone.Warn, "Not sure about a swelling sign", "Have a repair shop look at it before you charge the laptop unattended.", null));
            } else if (swell == SwellResult.NoSigns) {
                // NoSigns and an unfinished check both append at the end rather than the front,
                // because neither one is alarming.
                n.Reasons.Add(new Finding(Tone.Neutral, "No swelling signs reported", "That is what you saw from the outside. An internal pack can begin to swell where you can't see it.", null));
            } else {
                n.Reasons.Add(new Finding(Tone.Warn, "Swelling check not finished", "Capacity says nothing about swelling, so do the seven questions too.", null));
            }
            return n;
        }

        /// <summary>
        /// Adds up to three findings in order: capacity, cycles, then age. The level comes from
        /// health alone, except that 1,000 or more cycles lift it to Plan even when no capacity is
        /// known. Age never changes the level.
        /// </summary>
        private static NeedLevel OnePack(Pack p, string who, DateTime now, List<Finding> reasons) {
            NeedLevel lv = NeedLevel.Unknown;
            if (p.Health != null) {
                lv = p.Health.Value < NowBelow ? NeedLevel.Now : p.Health.Value < PlanBelow ? NeedLevel.Plan : NeedLevel.None;
                Tone t = lv == NeedLevel.Now ? Tone.Bad : lv == NeedLevel.Plan ? Tone.Warn : Tone.Good;
                // When Relative is false, FullWh and DesignWh are read with .Value, so a pack that
                // has Health set and is not Relative must carry both.
                string how = p.Relative
                    ? "This battery reports its capacity without a unit, so only the percentage is known."
                    : "Full charge " + Fmt.WattHours(p.FullWh.Value) + " of " + Fmt.WattHours(p.DesignWh.Value) + " when new.";
                reasons.Add(new Finding(t, who + "holds " + Fmt.Percent(p.Health.Value, 0) + " of its original capacity", how + " Rule of thumb used here: plan below 80%, replace below 60%.", Fmt.Percent(p.Health.Value, 0)));
            } else if (p.FullIsZero) {
                // FullIsZero is checked only when Health is null. Such a pack stays Unknown unless
                // its cycle count raises it.
                reasons.Add(new Finding(Tone.Warn, who + "reports a full charge of 0", "Either the pack is dead or the reading is faulty. Charge it, restart Windows and click Refresh. If it stays at 0, the battery is the likely cause.", "0 Wh"));
            } else {
                reasons.Add(new Finding(Tone.Neutral, who + "capacity not reported", "Windows got no usable full-charge or design capacity from this battery.", null));
            }

            // A null or zero cycle count adds no finding at all.
            if (p.Cycles != null && p.Cycles.Value > 0) {
                int n = p.Cycles.Value;
                if (n >= VeryManyCycles) { if (lv < NeedLevel.Plan) lv = NeedLevel.Plan; reasons.Add(new Finding(Tone.Warn, who + "very many charge cycles", "Laptop packs are often rated for 300 to 1,000 cycles.", N0(n))); }
                else if (n >= ManyCycles) reasons.Add(new Finding(Tone.Info, who + "many charge cycles", "Laptop packs are often rated for 300 to 1,000 cycles. The measured capacity counts for more.", N0(n)));
                else reasons.Add(new Finding(Tone.Good, who + "charge cycles", "Within the 300 to 1,000 cycles laptop packs are often rated for.", N0(n)));
            }
            if (p.Made != null) {
                // Uses 365.25-day years and floors the result for display. A pack 6.4 years old
                // reads "made about 6 years ago", and one under 5 years old adds nothing.
                double years = (now - p.Made.Value).TotalDays / 365.25;
                if (years >= 5) reasons.Add(new Finding(Tone.Info, who + "made about " + Math.Floor(years).ToString("0", CultureInfo.InvariantCulture) + " years ago", "From the date stored in the battery. Cells age with time too, so repeat the swelling check now and then.", p.Made.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)));
            }
            return lv;
        }

        /// <summary>
        /// Invariant grouping with no decimals, so 1200 becomes "1,200".
        /// </summary>
        private static string N0(long v) { return v.ToString("#,0", CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// What has to match between the pack in the laptop and one you are thinking of:
    /// voltage class and capacity.
    /// </summary>
    internal static class Spec {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Usual laptop pack classes:  cells in series whose nominal total falls in the range.
        /// </summary>
        public static int? Cells(double? volts, out bool sure) {
            // sure stays false on every path except the strict bands.
            sure = false;
            if (volts == null) return null;
            // Rounding to two places first lets a reading like 11.099 count as 11.10 and land in
            // the strict 3-cell band.
            double v = Math.Round(volts.Value, 2);
            // Strict bands hold the nominal voltages for each class. Only these set sure.
            if (v >= 3.60 && v <= 3.90) { sure = true; return 1; }
            if (v >= 7.20 && v <= 7.80) { sure = true; return 2; }
            if (v >= 10.80 && v <= 11.70) { sure = true; return 3; }
            if (v >= 14.40 && v <= 15.60) { sure = true; return 4; }
            // Loose:  a reading off the nominal still maps to its class, but not for sure.
            if (v >= 3.00 && v <= 4.50) return 1;
            // The loose bands leave gaps: 4.50 to 6.00, 12.00 to 13.40, and above 17.90 all return
            // null. So 8.4 V maps to 2 cells without sure, while 12.6 V maps to nothing.
            if (v >= 6.00 && v < 9.00) return 2;
            if (v >= 9.00 && v < 12.00) return 3;
            if (v > 13.40 && v <= 17.90) return 4;
            return null;
        }

        /// <summary>
        /// Cells only returns 1 to 4. Any other count falls to the bare default text.
        /// </summary>
        public static string ClassName(int cells) {
            switch (cells) {
                case 1: return "1-cell class (3.6 to 3.9 V)";
                case 2: return "2-cell class (7.2 to 7.8 V)";
                case 3: return "3-cell class (10.8 to 11.7 V)";
                case 4: return "4-cell class (14.4 to 15.6 V)";
                default: return cells + "-cell class";
            }
        }

        /// <summary>
        /// "0.0#" always shows one decimal and at most two: 11 gives "11.0 V", and 11.25 gives
        /// "11.25 V".
        /// </summary>
        public static string Volts(double v) { return v.ToString("0.0#", C) + " V"; }

        // ---------- what the person types ----------

        private static readonly Regex Number = new Regex(@"\d+(?:[.,]\d+)?", RegexOptions.CultureInvariant);

        /// <summary>
        /// Volts.  Accepts "11.4 V", "11,4V", "10.8" or "11.1 Volts".
        /// </summary>
        public static double? ParseVolts(string s) {
            // Only the first number in the text is used, with a comma taken as the decimal mark,
            // so "11,4V" gives 11.4. Anything outside 3 to 26 V is treated as not understood.
            Match m = Number.Match(s ?? "");
            double v;
            if (!m.Success || !double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, C, out v)) return null;
            return v >= 3 && v <= 26 ? v : (double?)null;
        }

        /// <summary>
        /// Watt hours.  Accepts "41 Wh", "4 000 mAh", "4,000mAh", "3.9 Ah", or a bare number.
        /// A bare number up to 200 is taken as watt hours, one from 1000 up as milliampere hours.
        /// </summary>
        public static double? ParseWh(string s, double? volts) {
            // Removing ordinary and no-break spaces turns "4 000 mAh" into "4000mah" before any
            // matching.
            string t = (s ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("\u00A0", "");
            if (t.Length == 0) return null;
            // A comma is taken as a thousands separator only for one or two digits, a comma and
            // exactly three digits, followed by the end or by mah. So "4,000mah" becomes 4000,
            // while "41,5wh" stays and later parses as 41.5.
            t = Regex.Replace(t, @"^(\d{1,2}),(\d{3})(?=$|mah)", "$1$2");      // "4,000mah"
            double n; Match m = Number.Match(t);
            // Zero or negative amounts are rejected before any unit is looked at.
            if (!m.Success || !double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, C, out n) || n <= 0) return null;

            double? wh = null;
            // Wh is tested first, and "mah" before "ah", because "mah" also contains "ah". For
            // example, "3600mah" at 11.1 V gives 39.96 Wh, "3.9ah" at 11.4 V gives 44.46 Wh, and a
            // bare 4000 at 11.4 V gives 45.6 Wh. Any unit given in amp hours returns null without
            // volts.
            if (t.Contains("wh")) wh = n;
            else if (t.Contains("mah")) wh = volts == null ? (double?)null : n / 1000.0 * volts.Value;
            else if (t.Contains("ah")) wh = volts == null ? (double?)null : n * volts.Value;
            else if (n >= 1000) wh = volts == null ? (double?)null : n / 1000.0 * volts.Value;   // mAh
            else if (n <= 200) wh = n;                                                           // bare Wh
            // else: a bare number between 200 and 1000 is not guessed.

            if (wh == null || wh.Value < 5 || wh.Value > 250) return null;
            // Only results from 5 to 250 Wh reach this line. Anything else, such as a bare 300,
            // returned null above.
            return wh;
        }

        /// <summary>True when the capacity is in mAh and so needs the volts to work out Wh.</summary>
        public static bool NeedsVolts(string s) {
            // Any "wh" means no volts are needed, and any "ah" (which includes mAh) means they
            // are. A bare number needs volts when it parses with a sample 10 V but not without
            // volts: "4000" gives 40 Wh with volts and null without, so it returns true, while
            // "41" parses both ways and returns false.
            string t = (s ?? "").ToLowerInvariant();
            if (t.Contains("wh")) return false;
            if (t.Contains("ah")) return true;
            return ParseWh(s, 10) != null && ParseWh(s, null) == null;
        }

        public static string ChemistryName(string code) {
            // Case and hyphens are ignored when matching the known codes. An unknown code is
            // returned as typed, and a blank one becomes null.
            string c = (code ?? "").ToUpperInvariant().Replace("-", "").Trim();
            switch (c) {
                case "LIP": case "LIPO": case "LIPOLY": return "Li-polymer";
                case "LION": case "LII": case "LIIO": return "Li-ion";
                case "NIMH": return "NiMH";
                case "NICD": return "NiCd";
                default: return string.IsNullOrWhiteSpace(code) ? null : code;
            }
        }

        /// <summary>Names like "Battery" or "BAT0" say nothing; a part number does.</summary>
        public static bool IsGeneric(string s) {
            // Generic means any of these: blank, two characters or fewer, a listed name
            // (case-insensitive), only non-word characters, underscores or zeros such as "000" or
            // "---", or one character repeated, such as "XXXX".
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim();
            return t.Length <= 2 || GenericNames.Contains(t) || Regex.IsMatch(t, @"^[\W_0]+$") || Regex.IsMatch(t, @"^(.)\1+$");
        }

        /// <summary>
        /// The model name, but only when it looks like a part number:  a leading maker name is dropped.
        /// </summary>
        public static string PartNumber(string name) {
            // After dropping one leading maker word, a part number must be 5 to 20 letters, digits
            // or hyphens, with at least one digit and one letter. So "DELL 7FHHV" gives "7FHHV",
            // but "Dell Battery" strips to "Battery", which has no digit, and returns null.
            if (IsGeneric(name)) return null;
            string t = Regex.Replace(name.Trim(), @"^(DELL|HP|LENOVO|ASUS|ACER|MSI|TOSHIBA|FUJITSU|SAMSUNG|SONY)\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (t.Length < 5 || t.Length > 20) return null;
            if (!Regex.IsMatch(t, @"^[A-Za-z0-9\-]+$") || !Regex.IsMatch(t, @"\d") || !Regex.IsMatch(t, @"[A-Za-z]")) return null;
            return t;
        }

        /// <summary>Letters and digits only, upper case, so two writings of one part number match.</summary>
        public static string Normalize(string s) {
            // Null gives an empty string, and "dell-7fhhv" gives "DELL7FHHV".
            StringBuilder b = new StringBuilder();
            string t = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < t.Length; i++) if (char.IsLetterOrDigit(t[i])) b.Append(t[i]);
            return b.ToString();
        }

        /// <summary>
        /// Checks a candidate pack against the old one:  volts and capacity.
        /// </summary>
        public static List<Finding> CheckCandidate(double? oldV, double? oldWh, string newVoltsText, string newCapacityText) {
            // Adds at most one voltage finding and then at most one capacity finding. A blank
            // field adds nothing, while text that cannot be parsed adds a warning.
            List<Finding> r = new List<Finding>();
            double? v = ParseVolts(newVoltsText);
            bool vGiven = !string.IsNullOrWhiteSpace(newVoltsText), wGiven = !string.IsNullOrWhiteSpace(newCapacityText);
            bool oldSure, newSure;

            if (vGiven && v == null) {
                r.Add(new Finding(Tone.Warn, "Voltage not understood", "Type it like 11.4 V.", null));
            } else if (v != null && oldV != null) {
                // A class mismatch is Bad. For example, old 11.1 V is 3 cells and new 14.8 V is 4
                // cells. Old 11.1 V against new 11.4 V is the same class with a 0.3 V gap, so it
                // is Info. Gaps under 0.05 V count as the same voltage.
                int? a = Cells(oldV, out oldSure), b = Cells(v, out newSure);
                if (a != null && b != null && a != b) r.Add(new Finding(Tone.Bad, "Different voltage class: do not buy it", "Your pack is in the " + ClassName(a.Value) + ", the new one in the " + ClassName(b.Value) + ". The wrong class can damage the laptop or the battery.", Volts(v.Value)));
                else if (a == null || b == null) r.Add(new Finding(Tone.Warn, "Voltage class unclear", "Compare the volts printed on the two labels. They have to belong to the same class.", Volts(v.Value)));
                else if (Math.Abs(oldV.Value - v.Value) < 0.05) r.Add(new Finding(Tone.Good, "Same voltage", "Both labels say " + Volts(v.Value) + ".", Volts(v.Value)));
                else r.Add(new Finding(Tone.Info, "Same class, slightly different volts", Volts(oldV.Value) + " and " + Volts(v.Value) + " are both in the " + ClassName(a.Value) + ". Buy it only if it is listed for your exact model or part number, because cells with a higher nominal voltage are charged higher.", Volts(v.Value)));
            } else if (v != null) r.Add(new Finding(Tone.Neutral, "Type the volts of your old pack too", "They are printed on its label.", Volts(v.Value)));

            // The candidate's own volts are preferred for converting mAh or Ah, and the old pack's
            // volts are the fallback.
            double? wh = ParseWh(newCapacityText, v ?? oldV);
            // The "Volts needed" wording appears only when the text is an amp-hour amount or a
            // large bare number and neither voltage is known. Every other failure uses the generic
            // wording.
            if (wGiven && wh == null) r.Add(new Finding(Tone.Warn, NeedsVolts(newCapacityText) && (v ?? oldV) == null ? "Volts needed for mAh" : "Capacity not understood", NeedsVolts(newCapacityText) && (v ?? oldV) == null ? "mAh alone can't be compared. Type the volts too, or the Wh from the label." : "Type it like 41 Wh or 3600 mAh.", null));
            else if (wh != null && oldWh != null) {
                // Against an old 50 Wh pack, 42 Wh (ratio 0.84) is smaller, 60 Wh (1.2) fits, and
                // 66 Wh (1.32) is much bigger.
                double ratio = wh.Value / oldWh.Value; string shown = Fmt.WattHours(wh.Value);
                if (ratio < 0.90) r.Add(new Finding(Tone.Warn, "Smaller than your original battery", "Your pack was built for " + Fmt.WattHours(oldWh.Value) + ". Expect a shorter runtime than the laptop had when new.", shown));
                else if (ratio > 1.25) r.Add(new Finding(Tone.Warn, "Much bigger than your original battery", "Your pack was built for " + Fmt.WattHours(oldWh.Value) + ". A bigger pack needs more room, so it is right only if the maker offers it for your model. In cheap copies a very high number is often not true.", shown));
                else r.Add(new Finding(Tone.Good, "Capacity fits", "Your pack was built for " + Fmt.WattHours(oldWh.Value) + ".", shown));
            } else if (wh != null) r.Add(new Finding(Tone.Neutral, "Type the capacity of your old pack too", "Wh is printed on most labels.", Fmt.WattHours(wh.Value)));

            return r;
        }

        /// <summary>
        /// Matched ignoring case, after IsGeneric trims the name.
        /// </summary>
        private static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "BATTERY", "PRIMARY", "SECONDARY", "BAT", "BAT0", "BAT1", "BAT2", "CMB0", "CMB1",
            "SR REAL BATTERY", "SMART BATTERY", "LAPTOP BATTERY", "INTERNAL BATTERY", "MAIN BATTERY",
            "UNKNOWN", "NONE", "N/A", "OEM", "DEFAULT", "INTEL SR 1", "INTEL SR 2", "ASUS BATTERY", "COMPAL", "SIMPLO"
        };
    }

    /// <summary>A row of the comparison table:  what the old pack has, what the new one has, and how it changes.</summary>
    internal sealed class CompareLine {
        /// <summary>
        /// All values are set once here. The private setters keep each row unchanged afterwards.
        /// </summary>
        public CompareLine(string label, string before, string after, string change, Tone tone) { Label = label; Before = before; After = after; Change = change; Tone = tone; }
        public string Label { get; private set; }
        public string Before { get; private set; }
        public string After { get; private set; }
        public string Change { get; private set; }
        public Tone Tone { get; private set; }
    }
}
