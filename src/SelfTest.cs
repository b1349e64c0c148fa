/*
 * Runs a fixed series of in-process checks on the battery reader, need verdicts, swelling
 * questions, label parsing, candidate and before/after comparison, live swap checks, plan storage,
 * export and finally a real read of this machine. Run calls Section for each group in order. Each
 * group asserts through Check or Eq, which append a PASS or FAIL line to one shared static log and
 * bump static counters. Fixtures come from the small helpers Row, Rows, P and Snap, and every
 * time-dependent call gets the fixed T0, so results repeat. At the end the log and a totals line
 * are written to the given path, and the failure count becomes the return value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Results live in static fields, so every section run in one process adds to the same log and
    /// counters.
    /// </summary>
    internal static class SelfTest
    {
        private static readonly StringBuilder Log = new StringBuilder();
        /// <summary>
        /// Only Check changes these; failed also becomes Run's return value.
        /// </summary>
        private static int passed, failed;
        /// <summary>
        /// Fixed reference "now" passed to verdicts, staleness, comparisons and exports, so their
        /// results don't depend on the clock.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 12, 3, 12, 0, 0);

        /// <summary>
        /// Returns the number of failed checks, so 0 means every check passed; if the log can't be
        /// written it returns at least 1, so an unwritten report never yields 0.
        /// </summary>
        public static int Run(string path)
        {
            // Each group runs inside Section, so a group that throws is logged as one failure and
            // the later groups still run.
            Section("Battery rows", BatteryRows);
            Section("Rates", Rates);
            Section("BitLocker", BitLocker);
            Section("powercfg report", Report);
            Section("Verdict", Verdict);
            Section("Swelling", SwellingCheck);
            Section("Labels", Labels);
            Section("Candidate", Candidate);
            Section("Comparison", Compare);
            Section("Live checks", Live);
            Section("Save and load", SaveLoad);
            Section("Export", Export);
            // ThisPc goes last and is the only group that reads the real machine; every group
            // above works on hand-built fixtures.
            Section("This PC", ThisPc);

            Log.AppendLine();
            Log.AppendLine("RESULT: " + passed + " passed, " + failed + " failed");
            // UTF8Encoding(true) writes a byte order mark. Only I/O and permission errors are
            // caught, and the counts are already final before this write.
            try { File.WriteAllText(path, Log.ToString(), new UTF8Encoding(true)); }
            catch (IOException) { return Math.Max(1, failed); }
            catch (UnauthorizedAccessException) { return Math.Max(1, failed); }
            return failed;
        }

        /// <summary>
        /// Writes a heading, then runs the group; any exception escaping it becomes a single FAIL
        /// with its type and message, and the rest of that group's checks are skipped.
        /// </summary>
        private static void Section(string name, Action body)
        {
            Log.AppendLine("== " + name);
            try { body(); }
            catch (Exception x) { Check(name + " threw " + x.GetType().Name + ": " + x.Message, false); }
        }

        /// <summary>
        /// Every assertion in this class ends here, one log line and one counter step per call.
        /// </summary>
        private static void Check(string what, bool ok)
        {
            Log.AppendLine((ok ? "PASS " : "FAIL ") + what);
            if (ok) passed++; else failed++;
        }

        /// <summary>
        /// Uses object.Equals on the boxed values, so type must match as well as value: an int 0
        /// never equals a long 0. That is why expected values carry L or .0 where the result is
        /// long or double. On failure both sides are printed, with null spelled out.
        /// </summary>
        private static void Eq(string what, object want, object got)
        {
            var ok = Equals(want, got);
            Check(what + (ok ? "" : " (want " + (want ?? "null") + ", got " + (got ?? "null") + ")"), ok);
        }

        /// <summary>
        /// Builds a fake WMI row from alternating name/value arguments. Names match
        /// case-insensitively, a repeated name keeps its last value, and an unpaired trailing name
        /// is dropped, so Row("A", 1, "B") holds only A.
        /// </summary>
        private static Dictionary<string, object> Row(params object[] kv)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static List<Dictionary<string, object>> Rows(params Dictionary<string, object>[] r)
        {
            return r.ToList();
        }

        /// <summary>
        /// Shorthand pack: design and full charge in mWh plus a cycle count, where null stands for
        /// a value that was not reported.
        /// </summary>
        private static Pack P(string name, long? design, long? full, int? cycles)
        {
            return new Pack { Name = name, DesignMWh = design, FullMWh = full, Cycles = cycles };
        }

        /// <summary>
        /// Wraps packs in a snapshot taken at t, used as the "before" side of comparisons.
        /// </summary>
        private static Snapshot Snap(DateTime t, params Pack[] packs)
        {
            var s = new Snapshot { Taken = t };
            s.Packs.AddRange(packs);
            return s;
        }

        /// <summary>
        /// Feeds BuildPacks hand-made rows in the shape of the WMI battery classes and checks how
        /// they are joined by InstanceName and cleaned. The fourth list carries Voltage, the fifth
        /// is Win32_Battery-style, and the last flag is false in the desktop cases.
        /// </summary>
        private static void BatteryRows()
        {
            // Nothing usable has to be recorded as nothing.
            var empty = Rows();
            // With no rows and the flag false, no pack is invented.
            Eq("no rows, no battery: no packs", 0, Reader.BuildPacks(empty, empty, empty, empty, empty, false).Count);

            // One internal battery, reported in every WMI class.
            var cells = (uint)0x4E4F494C; // "LION"
            // DeviceName ends in a NUL and ManufactureName is padded with spaces; both must come
            // back trimmed. Chemistry is a number holding four characters that must come back as
            // text.
            var st = Rows(Row("InstanceName", "A_0", "DeviceName", "HT03XL\0", "ManufactureName", " HP ",
                              "Chemistry", cells, "DesignedCapacity", 41040u));
            var fcc = Rows(Row("InstanceName", "A_0", "FullChargedCapacity", 21340u));
            var cycles = Rows(Row("InstanceName", "A_0", "CycleCount", 687u));
            var volts = Rows(Row("InstanceName", "A_0", "Voltage", 11120u));
            // DesignVoltage exists only in the Win32_Battery row (11400 as ulong), and that is
            // where DesignVoltageMV has to come from.
            var p = Reader.BuildPacks(st, fcc, cycles, volts, Rows(Row("DesignVoltage", 11400ul)), true);
            Eq("one pack", 1, p.Count);
            Eq("name is trimmed", "HT03XL", p[0].Name);
            Eq("maker is trimmed", "HP", p[0].Maker);
            Eq("chemistry code", "LION", p[0].Chemistry);
            Eq("cycles", 687, p[0].Cycles);
            Eq("design voltage", 11400L, p[0].DesignVoltageMV);
            // 21340 / 41040 = 0.5200, checked to within 0.001.
            Check("health 52%", Math.Abs(p[0].Health.Value - 0.52) < 0.001);

            // Two packs, rows in another order and not all of them.
            var st2 = Rows(Row("InstanceName", "A_0", "DesignedCapacity", 24000u),
                           Row("InstanceName", "B_0", "DesignedCapacity", 72000u));
            // Full-charge rows are listed B before A. Output follows the static rows, so p2[0] is
            // A with 22000 and p2[1] is B with 36000.
            var fcc2 = Rows(Row("InstanceName", "B_0", "FullChargedCapacity", 36000u),
                            Row("InstanceName", "A_0", "FullChargedCapacity", 22000u));
            var p2 = Reader.BuildPacks(st2, fcc2, empty, empty, empty, true);
            Eq("two packs", 2, p2.Count);
            Eq("rows in another order are matched by instance (1)", 22000L, p2[0].FullMWh);
            Eq("rows in another order are matched by instance (2)", 36000L, p2[1].FullMWh);
            Eq("missing cycle rows stay unknown", null, p2[0].Cycles);

            // Only B has a full-charge row here, so A must stay null instead of taking B's 36000
            // by position.
            var p3 = Reader.BuildPacks(st2, Rows(Row("InstanceName", "B_0", "FullChargedCapacity", 36000u)),
                                       empty, empty, empty, true);
            Eq("a pack without its own row does not take the other one's", null, p3[0].FullMWh);

            var st4 = Rows(Row("InstanceName", "A", "DesignedCapacity", 41040u));
            var fcc4 = Rows(Row("InstanceName", "A", "FullChargedCapacity", 0u));
            var cyc0 = Rows(Row("InstanceName", "A", "CycleCount", 0u));
            // A full charge of 0 sets FullIsZero and stays out of FullMWh and Health, while a
            // cycle count of 0 is kept as 0, so zero means something different for the two fields.
            var z = Reader.BuildPacks(st4, fcc4, cyc0, empty, empty, true)[0];
            Check("full charge 0 is marked, not used", z.FullIsZero && z.FullMWh == null && z.Health == null);
            Eq("cycle count 0 is kept", 0, z.Cycles);

            // 0xFFFFFFFF in either capacity means unknown: both become null, and it is not treated
            // like the zero case.
            var unknownRow = Rows(Row("InstanceName", "A", "DesignedCapacity", 0xFFFFFFFFu));
            var ffff = Reader.BuildPacks(unknownRow, Rows(Row("InstanceName", "A", "FullChargedCapacity", 0xFFFFFFFFu)),
                                         empty, empty, empty, true)[0];
            Check("0xFFFFFFFF capacity is unknown", ffff.DesignMWh == null && ffff.FullMWh == null && !ffff.FullIsZero);

            // Relative capacity: a percentage, not milliwatt hours.
            var rel = Rows(Row("InstanceName", "A", "DesignedCapacity", 100u, "Capabilities", 0xC0000000u));
            // Capabilities 0xC0000000 marks the capacities as relative, so 70 / 100 gives health
            // 0.7 but no watt-hour values.
            var r1 = Reader.BuildPacks(rel, Rows(Row("InstanceName", "A", "FullChargedCapacity", 70u)), empty, empty, empty, true)[0];
            Check("relative capacity: percent yes, Wh no", r1.Relative && Math.Abs(r1.Health.Value - 0.7) < 0.001 && r1.FullWh == null && r1.DesignWh == null);

            // A UPS reports as a battery on desktops: the short-term flag must always drop it.
            var ups = Rows(Row("InstanceName", "U", "DesignedCapacity", 100u, "Capabilities", 0xA0000000u));
            // Capabilities 0xA0000000 is the short-term case; the pack is dropped even though its
            // capacity is valid.
            Eq("a UPS (short-term battery) is skipped", 0, Reader.BuildPacks(ups, empty, empty, empty, empty, false).Count);

            // No rows at all: Win32_Battery is the last resort and supplies the missing voltage.
            var w = Rows(Row("DesignVoltage", 7600ul, "DesignCapacity", null, "Chemistry", (ushort)8));
            // With only a Win32_Battery row one pack is still built. Chemistry code 8 is expected
            // as LiP, and health stays null because DesignCapacity is null.
            var onlyWmi = Reader.BuildPacks(empty, empty, empty, empty, w, true);
            Check("Win32_Battery only: voltage and chemistry", onlyWmi.Count == 1 && onlyWmi[0].DesignVoltageMV == 7600 && onlyWmi[0].Chemistry == "LiP" && onlyWmi[0].Health == null);
            // The same kind of last-resort row yields nothing when the flag is false.
            Eq("Win32_Battery of a UPS on a desktop is not used", 0, Reader.BuildPacks(empty, empty, empty, empty, Rows(Row("DesignVoltage", 12000ul)), false).Count);

            // Health from a bust estimate is dropped rather than shown.
            Check("impossible health (full 10x design) is dropped", P("X", 4000, 41000, 1).Health == null);
            // 41910 over a design of 41040 is above 100%, and wear is expected to clamp to 0, not
            // go negative or null. The check above it, 41000 against 4000, is over ten times
            // design and drops Health entirely.
            Check("full above design means 0% wear", P("X", 41040, 41910, 2).Wear == 0 && P("X", 41040, 41910, 2).Wear != null);
            Eq("non-text chemistry code is dropped", null, Reader.DecodeChemistry(2));
        }

        /// <summary>
        /// DrawMW is expected to add DischargeRate only over rows that are off mains power and
        /// discharging. Zero, negative, missing and 0x80000000 rates must give null.
        /// </summary>
        private static void Rates()
        {
            Eq("no rows", null, Reader.DrawMW(Rows()));
            Eq("rate 0", null, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", 0))));
            // 0x80000000 can arrive as a uint or as int.MinValue depending on the row's type, and
            // both spellings must be rejected.
            Eq("rate 0x80000000 as uint", null, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", 0x80000000u))));
            Eq("rate 0x80000000 as int", null, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", int.MinValue))));
            Eq("rate -1", null, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", -1))));
            Eq("rate missing", null, Reader.DrawMW(Rows(Row("PowerOnline", false))));
            Eq("plugged in", null, Reader.DrawMW(Rows(Row("PowerOnline", true, "Discharging", true, "DischargeRate", 9000))));
            // 9000 + 5000 mW = 14000.0, written as a double so that Eq's boxed comparison matches.
            Eq("two packs are added", 14000.0, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", 9000),
                                                                  Row("PowerOnline", false, "Discharging", true, "DischargeRate", 5000))));
            // The second row is not discharging, so its 0x80000000 rate must not affect the 9000
            // total.
            Eq("a resting second pack is ignored", 9000.0, Reader.DrawMW(Rows(Row("PowerOnline", false, "Discharging", true, "DischargeRate", 9000),
                                                                              Row("PowerOnline", false, "Discharging", false, "DischargeRate", 0x80000000u))));
            // 500000 mW is 500 W, which ValidRate must reject as out of range.
            Eq("500 W is not believed", null, Reader.ValidRate(500000));

            var m = new DrawMeter();
            // The null reading is expected not to count, so after these five inputs only four
            // values are held and MedianW is still null.
            foreach (double? v in new double?[] { 9000, null, 10000, 60000, 9500 }) m.Add(v);
            Eq("meter needs " + 5 + " readings", null, m.MedianW);
            m.Add(9700);
            // Held values sorted are 9000, 9500, 9700, 10000 and 60000; the middle one, 9700 mW,
            // is 9.7 W, so the 60000 spike has no effect.
            Eq("meter uses the median, so a spike doesn't count", 9.7, m.MedianW);
        }

        /// <summary>
        /// Numeric protection-status codes map to states, and 0, null and any unlisted code all
        /// fall to Unknown.
        /// </summary>
        private static void BitLocker()
        {
            Eq("1 = on", BitLockerState.On, Reader.DecodeBitLocker(1));
            Eq("2 = off", BitLockerState.Off, Reader.DecodeBitLocker(2));
            Eq("5 = suspended", BitLockerState.Suspended, Reader.DecodeBitLocker(5));
            Eq("8 = waiting for activation", BitLockerState.WaitingForActivation, Reader.DecodeBitLocker(8));
            Eq("0 = unknown", BitLockerState.Unknown, Reader.DecodeBitLocker(0));
            Eq("null = unknown", BitLockerState.Unknown, Reader.DecodeBitLocker((int?)null));
            Eq("99 = unknown", BitLockerState.Unknown, Reader.DecodeBitLocker(99));
        }

        private static void Report()
        {
            // Wraps battery elements in the report's XML namespace, so ApplyReport has to match
            // namespaced element names.
            Func<string, XDocument> doc = s => XDocument.Parse("<BatteryReport xmlns=\"http://schemas.microsoft.com/battery/2012\"><Batteries>" + s + "</Batteries></BatteryReport>");
            var x = "<Battery><Id>HT03XL</Id><SerialNumber>SECRET</SerialNumber><DesignCapacity>41040</DesignCapacity><FullChargeCapacity>21340</FullChargeCapacity><CycleCount>687</CycleCount></Battery>";
            var list = new List<Pack> { P("HT03XL", 41040, null, 0) };
            // The pack starts with a cycle count of 0 and no full charge, and both are expected to
            // be filled from the report: 687 and 21340.
            Reader.ApplyReport(doc(x), list);
            Check("cycles and missing capacity are taken", list[0].Cycles == 687 && list[0].FullMWh == 21340);

            list = new List<Pack> { P("A", 24000, 22000, null), P("B", 72000, 36000, null) };
            // The report lists one battery but there are two packs, so nothing may be applied.
            Reader.ApplyReport(doc(x), list);
            Check("another number of batteries: nothing is guessed", list[0].Cycles == null && list[1].Cycles == null);
            // Two batteries this time, but their design capacities come in the opposite order to
            // the packs (72000 before 24000), so again nothing is applied.
            Reader.ApplyReport(doc("<Battery><DesignCapacity>72000</DesignCapacity><CycleCount>300</CycleCount></Battery>"
                                   + "<Battery><DesignCapacity>24000</DesignCapacity><CycleCount>90</CycleCount></Battery>"), list);
            Check("another order: nothing is guessed", list[0].Cycles == null && list[1].Cycles == null);

            // A document without the expected elements must not throw or change the list.
            Reader.ApplyReport(XDocument.Parse("<x/>"), list);
            Check("empty report does no harm", list.Count == 2);
        }

        private static void Verdict()
        {
            // Assesses a single pack together with a swelling result, at T0.
            Func<Pack, SwellResult, Need> a = (p, s) => Need.Assess(new List<Pack> { p }, s, T0);
            // Thresholds as exercised: a ratio below 0.60 is Now, 0.60 up to below 0.80 is Plan,
            // and 0.80 or more is None. 21340 / 41040 = 0.52 falls in Now.
            Eq("52% = replace now", NeedLevel.Now, a(P("A", 41040, 21340, 687), SwellResult.NoSigns).Level);
            Eq("59.9% = replace now", NeedLevel.Now, a(P("A", 100000, 59900, 100), SwellResult.NoSigns).Level);
            Eq("60% = plan", NeedLevel.Plan, a(P("A", 100000, 60000, 100), SwellResult.NoSigns).Level);
            Eq("79.9% = plan", NeedLevel.Plan, a(P("A", 100000, 79900, 100), SwellResult.NoSigns).Level);
            Eq("80% = no need yet", NeedLevel.None, a(P("A", 100000, 80000, 100), SwellResult.NoSigns).Level);
            // The cycle count alone can raise the level: 1200 cycles gives Plan at 90% capacity
            // and also with no capacity data at all.
            Eq("90% but 1,200 cycles = plan", NeedLevel.Plan, a(P("A", 100000, 90000, 1200), SwellResult.NoSigns).Level);
            Eq("no capacity = unknown", NeedLevel.Unknown, a(P("A", null, null, null), SwellResult.NoSigns).Level);
            Eq("no capacity, 1,200 cycles = plan", NeedLevel.Plan, a(P("A", null, null, 1200), SwellResult.NoSigns).Level);

            // FullIsZero is set by hand here, the way BuildPacks marks a reported full charge of
            // 0.
            var z = P("A", 41040, null, null); z.FullIsZero = true;
            var cz = a(z, SwellResult.NoSigns);
            Check("full charge 0 = unknown with a warning", cz.Level == NeedLevel.Unknown &&
                  cz.Reasons.Any(r => r.Tone == Tone.Warn && r.Title.Contains("full charge of 0")));

            Eq("no battery = unknown", "No battery data", Need.Assess(new List<Pack>(), SwellResult.NotStarted, T0).Headline);

            // Pack B is 36000 / 72000 = 50% and pack A is 22000 / 24000 ≈ 92%. B decides,
            // WorstPack is its zero-based index 1, and the summary calls it Pack 2.
            var two = Need.Assess(new List<Pack> { P("A", 24000, 22000, 50), P("B", 72000, 36000, 600) }, SwellResult.NoSigns, T0);
            Check("two packs: the worse one decides", two.Level == NeedLevel.Now && two.WorstPack == 1 && two.Summary.Contains("Pack 2") && two.Summary.Contains("other pack can stay"));
            // Pack A has no data at all, so B alone, 70000 / 72000 ≈ 97%, gives None.
            var partial = Need.Assess(new List<Pack> { P("A", null, null, null), P("B", 72000, 70000, 10) }, SwellResult.NoSigns, T0);
            Check("two packs, one without data: judged by the other", partial.Level == NeedLevel.None && partial.WorstPack == 1);

            // Danger outranks a near-new pack (41000 / 41040) and also decides when the pack list
            // is empty.
            Check("a swelling sign beats a healthy capacity", a(P("A", 41040, 41000, 1), SwellResult.Danger).Level == NeedLevel.Now &&
                  a(P("A", 41040, 41000, 1), SwellResult.Danger).Headline.StartsWith("Stop using it"));
            Check("a swelling sign works without any battery data", Need.Assess(new List<Pack>(), SwellResult.Danger, T0).Level == NeedLevel.Now);
            // NotSure raises None to Plan but not to Now.
            Eq("not sure lifts \"no need\" to \"plan\"", NeedLevel.Plan, a(P("A", 41040, 41000, 1), SwellResult.NotSure).Level);
            Check("an unfinished swelling check is mentioned", a(P("A", 41040, 41000, 1), SwellResult.Incomplete)
                  .Reasons.Any(r => r.Title.Contains("not finished")));
        }

        private static void SwellingCheck()
        {
            // Answers are keyed by question id, and a missing key counts as unanswered.
            var a = new Dictionary<string, Answer>();
            Eq("nothing answered", SwellResult.NotStarted, Swell.Evaluate(a));
            a["touchpad"] = Answer.No;
            // A single No moves the result from NotStarted to Incomplete, and Left counts the
            // questions still open.
            Eq("one no", SwellResult.Incomplete, Swell.Evaluate(a));
            Eq("six left", 6, Swell.Left(a));
            // Tries each question on its own: one Yes, with every other question unanswered, is
            // already Danger.
            foreach (var q in Swell.Questions)
            {
                var one = new Dictionary<string, Answer> { { q.Id, Answer.Yes } };
                Eq("a single yes is enough: " + q.Id, SwellResult.Danger, Swell.Evaluate(one));
            }
            foreach (var q in Swell.Questions) a[q.Id] = Answer.No;
            Eq("all no", SwellResult.NoSigns, Swell.Evaluate(a));
            a["heat"] = Answer.NotSure;
            // Precedence as tested: Yes beats NotSure, NotSure beats No, and unanswered questions
            // give Incomplete.
            Eq("one not sure", SwellResult.NotSure, Swell.Evaluate(a));
            a["smell"] = Answer.Yes;
            Eq("yes beats not sure", SwellResult.Danger, Swell.Evaluate(a));

            // Staleness boundary: 31 days before T0 is stale, exactly 30 is not, and a check that
            // never happened is not stale.
            Check("stale after 31 days", Swell.IsStale(T0.AddDays(-31), T0) && !Swell.IsStale(T0.AddDays(-30), T0) && !Swell.IsStale(null, T0));

            // Rebuilds the text shown after a check with no signs, plus the do and don't guidance,
            // so its wording can be scanned.
            var done = "No signs were reported. That doesn't prove anything about the inside: an internal pack can begin to swell where you can't see it. Repeat the check every month or so, and at once when something about the case, the touchpad or the smell changes. Windows can't see swelling. No app can: there is no sensor for it. This check is only as good as your look at the laptop, so take two minutes in good light. " + string.Join(" ", Guidance.SwollenDo) + " " + string.Join(" ", Guidance.SwollenDont);
            Check("the swelling texts never call a battery safe", done.IndexOf("is safe", StringComparison.OrdinalIgnoreCase) < 0 && done.IndexOf("battery safe", StringComparison.OrdinalIgnoreCase) < 0);
        }

        private static void Labels()
        {
            // Cells reports through u whether the cell count is a confident match.
            bool u;
            // Nominal voltages that must map to 3 cells with confidence; the next two lists do the
            // same for 4 and 2 cells.
            foreach (var v in new[] { 10.8, 11.1, 11.25, 11.4, 11.55, 11.58 })
            {
                string what = v.ToString(CultureInfo.InvariantCulture) + " V = 3 cells";
                var c = Spec.Cells(v, out u);
                Check(what, c == 3 && u);
            }
            foreach (var v in new[] { 14.4, 14.8, 15.2, 15.4 })
            {
                string what = v.ToString(CultureInfo.InvariantCulture) + " V = 4 cells";
                var c = Spec.Cells(v, out u);
                Check(what, c == 4 && u);
            }
            foreach (var v in new[] { 7.2, 7.4, 7.6, 7.7 })
            {
                string what = v.ToString(CultureInfo.InvariantCulture) + " V = 2 cells";
                var c = Spec.Cells(v, out u);
                Check(what, c == 2 && u);
            }
            {
                string want = "3.8 V = 1 cell";
                var c = Spec.Cells(3.8, out u);
                Check(want, c == 1 && u);
            }
            {
                // 12.6 V must give no count and no confidence, while 16.8 V below still gives 4
                // cells but without confidence.
                string want = "12.6 V is ambiguous";
                var c = Spec.Cells(12.6, out u);
                Check(want, c == null && !u);
            }
            {
                string want = "16.8 V = 4 cells, not sure";
                var c = Spec.Cells(16.8, out u);
                Check(want, c == 4 && !u);
            }
            Eq("no voltage", null, Spec.Cells(null, out u));

            // ParseVolts accepts a comma as the decimal mark and a trailing V, and rejects text
            // and out-of-range values such as 240.
            Eq("11,4 with a comma", 11.4, Spec.ParseVolts("11,4 V"));
            Eq("volts: text", null, Spec.ParseVolts("abc"));
            Eq("volts: 240 is a wall socket", null, Spec.ParseVolts("240"));

            // ParseWh takes Wh as it is written; mAh and Ah need the second argument in volts to
            // convert.
            Eq("41 Wh", 41.0, Spec.ParseWh("41 Wh", null));
            {
                string want = "3600 mAh at 11.4 V";
                object wantV = 41.04;
                // 3600 mAh × 11.4 V = 41040 mWh = 41.04 Wh, rounded to two places so
                // floating-point noise can't fail the boxed-double Eq.
                var got = Spec.ParseWh("3600mAh", 11.4);
                Eq(want, wantV, Math.Round(got.Value, 2));
            }
            {
                string want = "4,400 mAh at 10.8 V";
                object wantV = 47.52;
                // Here the comma is a thousands separator: 4400 × 10.8 = 47520 mWh = 47.52 Wh. In
                // "4,4 Ah" below the comma is a decimal mark, and 4.4 × 10.8 gives the same 47.52.
                var got = Spec.ParseWh("4,400 mAh", 10.8);
                Eq(want, wantV, Math.Round(got.Value, 2));
            }
            {
                string want = "4,4 Ah at 10.8 V";
                object wantV = 47.52;
                var got = Spec.ParseWh("4,4 Ah", 10.8);
                Eq(want, wantV, Math.Round(got.Value, 2));
            }
            // NeedsVolts is true for mAh and for a bare number, and false for Wh and for empty
            // text.
            Eq("mAh without volts", null, Spec.ParseWh("3600 mAh", null));
            Check("mAh without volts is recognised", Spec.NeedsVolts("3600 mAh") && Spec.NeedsVolts("3600") && !Spec.NeedsVolts("41 Wh") && !Spec.NeedsVolts(""));
            // A bare 41 is read as Wh, but a bare 500 is rejected even when volts are given.
            Eq("bare 41 = Wh", 41.0, Spec.ParseWh("41", null));
            Eq("500 alone is neither", null, Spec.ParseWh("500", 11.4));

            // PartNumber must find a part-number-like token, also when a maker word comes first,
            // and return null for generic names and null input.
            Eq("part number", "HT03XL", Spec.PartNumber("HT03XL"));
            Eq("part number after the maker", "GJKNX86", Spec.PartNumber("DELL GJKNX86"));
            Eq("\"Primary\" is no part number", null, Spec.PartNumber("Primary"));
            Eq("\"SR Real Battery\" is no part number", null, Spec.PartNumber("SR Real Battery"));
            Eq("null name", null, Spec.PartNumber(null));

            // 12600 mV is the ambiguous 12.6 V case from above, so Volts gives null for the order
            // list.
            var odd = P("X", 41040, 41040, 1); odd.DesignVoltageMV = 12600;
            Eq("an odd design voltage is not used for the order list", null, Guidance.Volts(odd, new Plan()));
        }

        private static void Candidate()
        {
            // The old pack is fixed at 11.4 V and 41.04 Wh; v and w are the candidate's typed
            // voltage and capacity.
            Func<string, string, List<Finding>> a = (v, w) => Spec.CheckCandidate(11.4, 41.04, v, w);
            Eq("nothing typed, nothing said", 0, a(null, "").Count);
            // 14.8 V is the 4-cell class against the old 3-cell one, so Bad; 11.1 V below is still
            // 3 cells, so only Info.
            Eq("other class", Tone.Bad, a("14.8 V", null)[0].Tone);
            Eq("same volts", Tone.Good, a("11.4", null)[0].Tone);
            Eq("same class, other volts", Tone.Info, a("11.1 V", null)[0].Tone);
            Eq("ambiguous volts", Tone.Warn, a("12.6 V", null)[0].Tone);
            Eq("capacity fits", Tone.Good, a(null, "41.9 Wh")[0].Tone);
            // 30 / 41.04 ≈ 73% of the old capacity gives Warn, while 41.9 Wh counts as a fit.
            Eq("much smaller", Tone.Warn, a(null, "30 Wh")[0].Tone);
            // 7800 mAh × 11.4 V = 88.92 Wh, over double the old capacity. The voltage finding
            // comes first, so the capacity one is at index 1.
            Eq("much bigger", Tone.Warn, a("11.4 V", "7800 mAh")[1].Tone);
            Eq("nonsense capacity", "Capacity not understood", a(null, "big")[0].Title);
            // With no old voltage and none typed, mAh can't be converted.
            Eq("mAh without any volts", "Volts needed for mAh", Spec.CheckCandidate(null, null, null, "3600 mAh")[0].Title);
            // Without old pack data the candidate finding stays Neutral.
            Eq("old pack unknown", Tone.Neutral, Spec.CheckCandidate(null, null, "11.4 V", null)[0].Tone);
        }

        private static void Compare()
        {
            // The snapshot is taken ten days before T0.
            var t = T0.AddDays(-10);
            // old is the worn pack at 52% with 687 cycles; old2 has the same id and looks near
            // new, with 41910 mWh and 2 cycles.
            var old = P("HT03XL", 41040, 21340, 687); old.DesignVoltageMV = 11400;
            var old2 = P("HT03XL", 41040, 41910, 2); old2.DesignVoltageMV = 11400;
            // The last argument is true here and false in same0 below, which turns a Same result from Warn
            // into Info.
            Func<Pack, Comparison> cmp = n => Comparison.Make(Snap(t, old), new List<Pack> { n }, T0, true);

            Eq("no snapshot", CompareKind.NoBefore, Comparison.Make(null, new List<Pack> { old }, T0, true).Kind);
            Eq("no battery now", CompareKind.NoBatteryNow, Comparison.Make(Snap(t, old), new List<Pack>(), T0, true).Kind);

            // Same id and design, with cycles going from 687 to 692, is Same.
            Eq("same battery, 5 cycles later", CompareKind.Same, cmp(P("HT03XL", 41040, 21100, 692)).Kind);
            // 23050 / 21340 ≈ 1.080, an 8% rise after one more cycle, still counts as Same.
            Eq("same battery after a recalibration (+8%)", CompareKind.Same, cmp(P("HT03XL", 41040, 23050, 688)).Kind);
            // With the last argument true, finding the same pack gives Warn.
            Eq("same battery is a warning", Tone.Warn, cmp(P("HT03XL", 41040, 21100, 692)).Tone);

            var same0 = Comparison.Make(Snap(t, old), new List<Pack> { P("HT03XL", 41040, 21100, 692) }, T0, false);
            Check("the same battery before any swap step is no warning", same0.Kind == CompareKind.Same && same0.Tone == Tone.Info);

            var swapped = cmp(old2);
            Check("good new battery", swapped.Kind == CompareKind.Swapped && swapped.Tone == Tone.Good);
            // 41910 / 21340 ≈ 1.964, the ratio of full charges and so of runtime at the same draw.
            Check("runtime ratio 1.96", Math.Abs(swapped.RuntimeRatio.Value - 1.964) < 0.01);

            // Cycles falling from 687 to 120 can't happen on one pack, so the result is Swapped
            // although the capacity barely changed.
            Check("cycle counter went down = another battery", cmp(P("HT03XL", 41040, 21000, 120)).Kind == CompareKind.Swapped);
            var many = cmp(P("HT03XL", 41040, 38000, 240));
            // 240 cycles on the replacement is expected to give Bad.
            Check("many cycles on a new battery are flagged", many.Tone == Tone.Bad && many.Findings.Any(f => f.Title.StartsWith("Many cycles")));
            var below = cmp(P("HT03XL-C", 31000, 30500, 1));
            // A 31000 mWh design against the old 41040 (≈ 76%) must give both findings.
            Check("lower than the old design value is flagged", below.Findings.Any(f => f.Tone == Tone.Bad && f.Title.StartsWith("Far below")) && below.Findings.Any(f => f.Title.StartsWith("A smaller type")));
            var small = cmp(P("HT03XL", 41040, 37500, 3));
            // 37500 / 41040 ≈ 0.914 is expected to be only a Warn note.
            Check("91% of the old design value is a note", small.Tone == Tone.Warn && small.Findings.Any(f => f.Title.StartsWith("Below the original")));

            var other = P("OTHER4", 41000, 41000, 1); other.DesignVoltageMV = 14800;
            // 14800 mV is the 4-cell class against the old 11400 mV.
            Check("another voltage class is flagged", cmp(other).Findings.Any(f => f.Tone == Tone.Bad && f.Title == "Different voltage class"));
            var noVolts = P("OTHER4", 41000, 41000, 1); noVolts.DesignVoltageMV = 16800;
            // 16800 mV maps to a cell count without confidence, so the voltage difference is only
            // a Warn note.
            Check("an unreliable voltage is only a note", cmp(noVolts).Findings.Any(f => f.Tone == Tone.Warn && f.Title.StartsWith("Compare the volts")));

            Eq("new pack without capacity", true, cmp(P("NEW", null, null, null)).Findings.Any(f => f.Title == "Capacity not reported"));

            // With no name, capacity or cycles on either side, the result is Unclear.
            Eq("nothing reported on both sides", CompareKind.Unclear,
               Comparison.Make(Snap(t, P(null, null, null, null)), new List<Pack> { P(null, null, null, null) }, T0, true).Kind);

            // Two packs, swapped one at a time.
            var oldA = P("01AV489", 24000, 20000, 400);
            // A keeps its id and values (cycles 400 to 403) while B's id now shows 48200 mWh and 1
            // cycle, so only B is the swap and Old is the original B object.
            var oldB = P("01AV424", 48000, 25000, 500);
            var snap2 = Snap(t, oldA, oldB);
            var two = Comparison.Make(snap2, new List<Pack> { P("01AV489", 24000, 19900, 403), P("01AV424", 48000, 48200, 1) }, T0, true);
            Check("two packs: only the replaced one is compared",
                  two.Kind == CompareKind.Swapped && two.Old == oldB && two.New.Cycles == 1);
            // Totals add up full charges: before, 20000 + 25000 = 45 Wh; after, 19900 + 48200 =
            // 68.1 Wh.
            Check("two packs: totals", Math.Abs(two.TotalBeforeWh.Value - 45) < 0.01 && Math.Abs(two.TotalAfterWh.Value - 68.1) < 0.01);

            var snap2b = Snap(t, oldA, oldB);
            // Packs are matched by content, not by list position, so the reversed order is still
            // Same.
            Eq("two packs in another order are still the same", CompareKind.Same,
               Comparison.Make(snap2b, new List<Pack> { P("01AV424", 48000, 24900, 501), P("01AV489", 24000, 19900, 403) }, T0, true).Kind);
            var snap2c = Snap(t, oldA, oldB);
            // Losing B while A is unchanged gives Same plus a finding for the missing pack.
            var lost = Comparison.Make(snap2c, new List<Pack> { P("01AV489", 24000, 19900, 403) }, T0, true);
            Check("a missing second pack is mentioned", lost.Kind == CompareKind.Same &&
                  lost.Findings.Any(f => f.Title == "One pack is missing"));
            var snap2d = Snap(t, oldA);
            // A second pack that has no earlier match gives Swapped, with no Old and its own
            // headline.
            var added = Comparison.Make(snap2d, new List<Pack> { P("01AV489", 24000, 19900, 403), P("01AV424", 48000, 48200, 1) }, T0, true);
            Check("an added pack is found", added.Kind == CompareKind.Swapped && added.Old == null && added.Headline == "A pack was added");

            // 41.04 Wh / 9.6 W = 4.275 h, formatted as hours and minutes.
            Eq("9.6 W on 41.04 Wh", "4 h 16 min", Fmt.Duration(Comparison.Runtime(41.04, 9.6)));
        }

        private static void Live()
        {
            // A charging laptop at 80% with one pack. The later steps change this same object, so
            // the order of the checks below matters.
            var c = new Collected();
            c.Packs.Add(P("A", 41040, 30000, 100));
            c.Power.OnAc = true; c.Power.Percent = 80;
            // Looks up one live check by id for a given track, using the current state of c.
            Func<SwapTrack, string, TickItem> item = (t, id) =>
                Guidance.LiveChecks(c, t, false).First(x => x.Id == id);
            // The same 80% is Warn on the internal track but Good on the removable one.
            Eq("80% before an internal swap: run it down", Tone.Warn, item(SwapTrack.Internal, "live.charge").Tone);
            Eq("80% before a removable swap: fine", Tone.Good, item(SwapTrack.Removable, "live.charge").Tone);
            Eq("charger connected", Tone.Warn, item(SwapTrack.Internal, "live.ac").Tone);
            // BitLocker state and pending restart are not set yet, so both read Neutral.
            Eq("BitLocker unknown is neutral", Tone.Neutral, item(SwapTrack.Internal, "live.bitlocker").Tone);
            Eq("restart unknown is neutral", Tone.Neutral, item(SwapTrack.Internal, "live.restart").Tone);

            // Now at 24%, on battery, with BitLocker suspended and a restart pending.
            c.Power.Percent = 24; c.Power.OnAc = false; c.System.BitLocker = BitLockerState.Suspended; c.System.RestartPending = true;
            Eq("24% is low enough", Tone.Good, item(SwapTrack.Internal, "live.charge").Tone);
            Eq("charger unplugged", Tone.Good, item(SwapTrack.Internal, "live.ac").Tone);
            // Suspended still gives Warn, not Good.
            Eq("suspended BitLocker still needs the key", Tone.Warn, item(SwapTrack.Internal, "live.bitlocker").Tone);
            Eq("pending restart", Tone.Warn, item(SwapTrack.Internal, "live.restart").Tone);

            c.Packs.Clear(); c.Power.Percent = null;
            // With no packs there is no snapshot row, and an unknown percentage makes the charge
            // check Neutral.
            Check("no battery: no snapshot row, charge unknown", Guidance.LiveChecks(c, SwapTrack.None, false).All(x => x.Id != "live.snapshot") && item(SwapTrack.None, "live.charge").Tone == Tone.Neutral);

            // This machine info is expected to be treated as a desktop, so the charger check
            // reports "not a laptop".
            c.Machine = new MachineInfo { Manufacturer = "ASUS", Model = "System Product Name" };
            Eq("desktop: no charger advice for this PC", "not a laptop", item(SwapTrack.Internal, "live.ac").Value);
            Check("desktop: the order list doesn't call it a laptop", Guidance.Order(null, c.Machine, new Plan()).All(x => !x.Detail.Contains("Windows calls this laptop")));

            // Gathers ids from every step list and checks that no id repeats, since ticks are
            // stored by id.
            var ids = Guidance.Steps(SwapTrack.Internal).Concat(Guidance.Steps(SwapTrack.Removable)).Concat(Guidance.After()).Concat(Guidance.Prepare(SwapTrack.Internal, BitLockerState.On)).Concat(Guidance.Order(null, null, new Plan())).Select(x => x.Id).ToList();
            Eq("tick ids are unique", ids.Count, ids.Distinct().Count());
            // Order rules on the internal steps: look before static, static before out, and
            // connect before close.
            Check("internal track: battery is disconnected before the pack comes out", Index("int.static") < Index("int.out") && Index("int.look") < Index("int.static") && Index("int.connect") < Index("int.close"));
        }

        private static int Index(string id)
        {
            // FindIndex gives -1 for an id that is not in the list.
            return Guidance.Steps(SwapTrack.Internal).FindIndex(t => t.Id == id);
        }

        private static void SaveLoad()
        {
            // A fresh, GUID-named folder under the temp path, removed again in finally.
            string dir = Path.Combine(Path.GetTempPath(), "lanmelio-replace-selftest-" + Guid.NewGuid().ToString("N"));
            try
            {
                var s = new Store(dir);
                // A missing file loads as an empty plan, not as an error.
                Check("no file = empty plan", s.Load().IsEmpty);

                var p = Demo.SamplePlan(false, true);
                // Non-ASCII text and quotes exercise escaping through save and reload.
                p.Fields["pn"] = "HT03XL ü \"x\"";
                Check("saves", s.Save(p));
                // A second save has to replace the existing file.
                Check("saves again over the old file", s.Save(p));
                // A new Store reads from disk rather than from the first instance's state.
                var q = new Store(dir).Load();
                Eq("track", SwapTrack.Internal, q.Track);
                Check("ticks", q.Ticks.SetEquals(p.Ticks));
                Check("answers", q.Answers.Count == p.Answers.Count && q.Answers.All(kv => p.Answers[kv.Key] == kv.Value));
                Eq("answer date", p.AnsweredOn, q.AnsweredOn);
                Eq("typed text", p.Fields["pn"], q.Field("pn"));
                Check("snapshot", q.Before != null && q.Before.Taken == p.Before.Taken && q.Before.DrawW == 9.6 && q.Before.Packs[0].FullMWh == 21340 && q.Before.Packs[0].Made == new DateTime(2019, 5, 14));

                // The saved file must not contain "serial" in any letter case.
                Check("no serial number in the file", File.ReadAllText(s.FileName).IndexOf("serial", StringComparison.OrdinalIgnoreCase) < 0);

                // Malformed JSON must load as empty and leave the bad file beside it with a
                // .damaged suffix.
                File.WriteAllText(s.FileName, "{ broken");
                Check("damaged file = empty plan, copy kept", new Store(dir).Load().IsEmpty && File.Exists(s.FileName + ".damaged"));
                // Every field has the wrong kind of value: an unknown track, answers that aren't
                // answer names, non-string ticks and an unreadable date. Only the string tick is
                // kept.
                File.WriteAllText(s.FileName, "{\"track\":\"Nonsense\",\"answers\":{\"touchpad\":\"Maybe\",\"heat\":\"7\"},\"ticks\":[1,null,\"order.pn\"],\"before\":{\"taken\":\"x\"}}");
                var loose = new Store(dir).Load();
                Check("unknown values are ignored", loose.Track == SwapTrack.None && loose.Answers.Count == 0 && loose.Ticks.Count == 1 && loose.Before == null);
            }
            finally
            {
                // Cleanup errors are swallowed, so they can't turn into a failed check.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static void Export()
        {
            // Demo data with a sample plan; markup typed into a field is used to test escaping.
            var c = Demo.Data(false);
            var plan = Demo.SamplePlan(false, false);
            plan.Fields["pn"] = "<b>X&Y</b>";
            var html = PlanExport.Html(c, plan, T0);
            var text = PlanExport.Text(c, plan, T0);
            // The HTML must hold the escaped form and never the raw tag.
            Check("typed text is escaped in the HTML", html.Contains("&lt;b&gt;X&amp;Y&lt;/b&gt;") && !html.Contains("<b>X&Y"));
            Check("text has the steps", text.Contains("[ ] 1. Shut down fully") && text.Contains("[x] Backup made"));
            // User names under four characters are skipped, since a string that short could occur
            // by chance in ordinary text.
            Check("no serial number, user or computer name", new[] { html, text }.All(s => s.IndexOf("serial", StringComparison.OrdinalIgnoreCase) < 0 && (Environment.UserName.Length < 4 || s.IndexOf(Environment.UserName, StringComparison.OrdinalIgnoreCase) < 0) && s.IndexOf(Environment.MachineName, StringComparison.OrdinalIgnoreCase) < 0));
            // The sample plan with swelling answers must put the STOP block before the
            // current-battery section and leave out the swap steps.
            var swelling = Demo.SamplePlan(false, true);
            var danger = PlanExport.Text(c, swelling, T0);
            Check("a swelling sign puts the safety steps first and drops the swap steps",
                  danger.IndexOf("STOP", StringComparison.Ordinal) < danger.IndexOf("YOUR BATTERY NOW", StringComparison.Ordinal) &&
                  !danger.Contains("Shut down fully") && danger.Contains("Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: move everyone away, don't touch it and call the emergency services."));
            // An empty Collected and an empty Plan still export, with the no-battery text.
            Check("no battery, empty plan", PlanExport.Text(new Collected(), new Plan(), T0).Contains("Windows reported no laptop battery"));
            // Demo.Data(true) with SamplePlan(true, false) at Demo.After must show the new-battery
            // result.
            Check("every demo case exports", PlanExport.Html(Demo.Data(true), Demo.SamplePlan(true, false), Demo.After).Contains("New battery found"));
        }

        private static void ThisPc()
        {
            // Reads the real machine, so only the absence of an error is asserted; the values are
            // logged as INFO, not checked.
            var c = Reader.Collect();
            Check("reads this PC without an error", c.Machine != null);
            // Unknown nullable values print as ?, and the percentage uses invariant culture.
            Log.AppendLine("INFO packs=" + c.Packs.Count + " laptop=" + c.Machine.IsLaptop + " ac=" + (c.Power.OnAc?.ToString() ?? "?") + " percent=" + (c.Power.Percent?.ToString(CultureInfo.InvariantCulture) ?? "?") + " bitlocker=" + c.System.BitLocker + " restartPending=" + (c.System.RestartPending?.ToString() ?? "?") + " fastStartup=" + (c.System.FastStartup?.ToString() ?? "?"));
        }
    }
}
