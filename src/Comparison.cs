/*
 * Compares a saved snapshot of a laptop's battery packs with the packs reported now, to tell
 * whether the battery was swapped and whether the new one looks sound. Make pairs old and new
 * packs with LooksSame, sets the Kind, fills the side-by-side table with BuildLines, and then
 * picks the headline, summary and tone. For a swapped pack, JudgeNew adds findings and raises the
 * overall tone to the worst one. Old, New, the dates and the totals must be set before BuildLines
 * and JudgeNew run, because both read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    internal sealed class Comparison
    {
        /// <summary>
        /// The constructor is private, so Make is the only way in. Both lists start empty, so
        /// callers can read them even for the early NoBefore and NoBatteryNow results.
        /// </summary>
        private Comparison() { Lines = new List<CompareLine>(); Findings = new List<Finding>(); }

        public CompareKind Kind { get; private set; }
        public Tone Tone { get; private set; }
        public string Headline { get; private set; }
        public string Summary { get; private set; }
        public List<CompareLine> Lines { get; private set; }
        public List<Finding> Findings { get; private set; }

        public Pack Old { get; private set; }
        public Pack New { get; private set; }
        public double? TotalBeforeWh { get; private set; }
        public double? TotalAfterWh { get; private set; }
        /// <summary>
        /// Null unless both totals are known and the old one is positive. For example, 40 Wh before
        /// and 60 Wh after gives 1.5.
        /// </summary>
        public double? RuntimeRatio { get { return TotalBeforeWh != null && TotalAfterWh != null && TotalBeforeWh.Value > 0 ? (double?)(TotalAfterWh.Value / TotalBeforeWh.Value) : null; } }

        // True if the packs agree, false if one field tells them apart,
        // null if too little is reported to decide.
        public static bool? LooksSame(Pack a, Pack b, double days)
        {
            // Each field both packs report is a check. A mismatch rejects the pair at once, and a
            // match adds to the score. Maker can only reject, because it adds nothing to the
            // score.
            var score = 0;
            var na = Spec.Normalize(a.Name); var nb = Spec.Normalize(b.Name);
            if (na.Length > 0 && nb.Length > 0)
            {
                // Names are compared only after Spec.Normalize, and only when both are non-empty.
                if (na != nb) return false;
                score++;
            }
            var ma = Spec.Normalize(a.Maker); var mb = Spec.Normalize(b.Maker);
            if (ma.Length > 0 && mb.Length > 0 && ma != mb) return false;
            if (a.Made != null && b.Made != null) { if (a.Made != b.Made) return false; score++; }
            if (a.DesignMWh != null && b.DesignMWh != null)
            {
                // More than 2% apart: a different model.
                var gap = Math.Abs(a.DesignMWh.Value - b.DesignMWh.Value);
                // The 2% is taken of a's design value. For example, 50000 against 51200 mWh is a
                // gap of 1200, which is more than 1000, so the result is false.
                if (gap > a.DesignMWh.Value * 0.02) return false;
                score++;
            }

            // A cycle count only goes up, and not by much more than a few a day.
            // One counter at zero is nothing to go by: laptops that keep no
            // cycle tally report zero.
            if (a.Cycles != null && a.Cycles.Value > 0 && b.Cycles != null) { var added = b.Cycles.Value - a.Cycles.Value; if (added < 0) return false; if (added > 20 + 4.0 * Math.Max(0, days)) return false; score += 2; }

            // A very different full charge is more telling: the same pack in the
            // same laptop does not come back several percent up, and it does not
            // go far down in a few days either.
            if (a.FullMWh != null && b.FullMWh != null)
            {
                // For example, 40000 then 47000 mWh is a ratio of about 1.175, which is over 1.15,
                // so the result is false. A drop below 0.6 counts against the pair only within 180
                // days.
                double ratio = (double)b.FullMWh.Value / a.FullMWh.Value;
                if (ratio > 1.15) return false;
                if (ratio < 0.6 && days < 180) return false;
                score += 2;
            }

            // Three points are needed. A plausible cycle count and full charge together reach 4,
            // but name and date alone reach only 2 and give null.
            if (score < 3) return null;
            return true;
        }

        public static Comparison Make(Snapshot before, IList<Pack> now, DateTime when, bool swapDone = true)
        {
            var c = new Comparison();
            // Tone is left at its default here.
            if (before == null) { c.Kind = CompareKind.NoBefore; c.Headline = "No snapshot saved"; return c; }
            if (now == null || now.Count == 0)
            {
                c.Kind = CompareKind.NoBatteryNow; c.Tone = Tone.Warn; c.Headline = "No battery found now";
                c.Summary = "A snapshot of the old battery is saved, but Windows reports no battery at the moment. Connect the charger, start the laptop and click Refresh. If it stays missing, shut down, unplug and check that the battery connector is fully seated. Some laptops need the charger once after the battery was disconnected.";
                // Only the first saved pack is shown as the old one.
                c.Old = before.Packs[0];
                return c;
            }

            // NowOf is the reference time JudgeNew uses for the age of the new pack.
            c.TakenOf = before.Taken; c.NowOf = when;
            // The gap is clamped at zero, so a clock set back cannot produce a negative day count
            // for the cycle check.
            var days = Math.Max(0, (when - before.Taken).TotalDays);
            // The two working lists start as copies, so removing matches leaves the snapshot and
            // the caller's list unchanged.
            var unused = new List<Pack>(before.Packs); var unseen = new List<Pack>(now);
            foreach (var o in before.Packs)
            {
                // Only a definite true pairs two packs; null counts as no match. Each new pack can
                // be taken by only one old pack.
                var n = unseen.FirstOrDefault(x => LooksSame(o, x, days) == true);
                // The first matched pair is kept as Old and New, for the Same case.
                if (n != null) { unused.Remove(o); unseen.Remove(n); if (c.Old == null) { c.Old = o; c.New = n; } }
            }
            // When packs are left over on both sides, the first of each is paired. The kind is
            // Unclear if LooksSame cannot decide, and Swapped if it returned false. New packs with
            // no leftover old pack mean one was added, so Old is cleared. With no unmatched new
            // pack, the result is Same, even when fewer packs are reported now.
            if (unseen.Count > 0 && unused.Count > 0) { c.Old = unused[0]; c.New = unseen[0]; c.Kind = LooksSame(c.Old, c.New, days) == null ? CompareKind.Unclear : CompareKind.Swapped; }
            else if (unseen.Count > 0) { c.Kind = CompareKind.Swapped; c.New = unseen[0]; c.Old = null; }
            else { c.Kind = CompareKind.Same; }

            // The totals and the table are built before the switch. JudgeNew's summary uses
            // RuntimeRatio, so the totals have to exist first.
            c.TotalBeforeWh = Total(before.Packs); c.TotalAfterWh = Total(now);
            c.BuildLines(before, now);

            switch (c.Kind)
            {
                case CompareKind.Same:
                    // With swapDone false, a matching pack is the expected state, so the tone is
                    // only Info.
                    c.Tone = swapDone ? Tone.Warn : Tone.Info;
                    c.Headline = swapDone ? "This looks like the same battery" : "No new battery yet";
                    c.Summary = swapDone
                        ? "What the battery reports matches the snapshot from " + D(before.Taken) + ". Either the old pack is still inside, or the new one copies its data. Click Refresh after a full charge, and compare the label if you can."
                        : "The battery in the laptop looks like the one from the snapshot of " + D(before.Taken) + ". Open the app again after the swap, and the old and the new battery are compared here.";
                    // Every current pack matched, so more packs in the snapshot means one has
                    // gone.
                    if (before.Packs.Count > now.Count) c.Findings.Add(new Finding(Tone.Warn, "One pack is missing", "The snapshot has " + before.Packs.Count + " packs, Windows reports " + now.Count + " now.", null));
                    break;
                case CompareKind.Unclear:
                    c.Tone = Tone.Info; c.Headline = "Can't tell if it is a new battery";
                    c.Summary = "The battery reports too little to compare it with the snapshot. Go by the numbers below that are there, and by how long the laptop runs.";
                    break;
                case CompareKind.Swapped:
                default:
                    // A pack was added without an old pack to pair with, so it is judged on its
                    // own. JudgeNew then replaces this Good tone with the worst tone among its
                    // findings.
                    if (c.Old == null)
                    {
                        c.Tone = Tone.Good; c.Headline = "A pack was added";
                        c.Summary = "Windows now reports " + now.Count + " packs; the snapshot has " + before.Packs.Count + ".";
                        c.JudgeNew(null);
                    }
                    else
                        c.JudgeNew(c.Old);
                    break;
            }
            return c;
        }

        // ---- judge whatever is in the holder now on its own merits -------------
        private void JudgeNew(Pack old)
        {
            // worst only ever moves up, from Good to Warn to Bad. Every finding goes through note,
            // so the overall tone ends at the worst finding's tone.
            var p = New;
            var worst = Tone.Good;
            Action<Finding> note = f => { Findings.Add(f); if (f.Tone == Tone.Bad) worst = Tone.Bad; else if (f.Tone == Tone.Warn && worst != Tone.Bad) worst = Tone.Warn; };
            // The old pack's design capacity is the yardstick. Without it, the new pack is
            // measured against its own design via Health.
            var haveOld = old != null && old.DesignWh != null;

            if (haveOld && p.FullWh != null)
            {
                // For example, a new full charge of 45 Wh against an old design of 50 Wh is a
                // ratio of 0.9, which gives Warn. Below 0.8 gives Bad, and 0.95 or more gives
                // Good.
                var ratio = p.FullWh.Value / old.DesignWh.Value; var shown = Fmt.WattHours(p.FullWh.Value);
                if (ratio < 0.8) note(new Finding(Tone.Bad, "Far below the original's capacity", "The original was built for " + Fmt.WattHours(old.DesignWh.Value) + ". Charge the new one to 100% once, use it down to about 10%, charge again and click Refresh. If it stays this low, talk to the seller.", shown));
                else if (ratio < 0.95) note(new Finding(Tone.Warn, "Below the original's capacity", "The original was built for " + Fmt.WattHours(old.DesignWh.Value) + ". The reading can settle after the first full cycle. If it doesn't, compare it with what the seller promised.", shown));
                else note(new Finding(Tone.Good, "Capacity matches the original", "The original was built for " + Fmt.WattHours(old.DesignWh.Value) + " when new.", shown));
            }
            else if (p.Health != null)
                note(new Finding(p.Health.Value >= 0.95 ? Tone.Good : p.Health.Value >= 0.85 ? Tone.Warn : Tone.Bad, Fmt.Percent(p.Health.Value, 0) + " of its own design capacity", "A new battery should be close to 100%. The reading can settle after the first full cycle.", Fmt.Percent(p.Health.Value, 0)));
            else
                note(new Finding(Tone.Warn, "Capacity not reported", "The new battery gives Windows no usable capacity. Charge it fully, restart and click Refresh.", null));

            // The type counts as smaller when the new design capacity is more than 5% under the
            // old one. No finding is added when it is equal or larger.
            if (haveOld && p.DesignWh != null)
                if (p.DesignWh.Value < old.DesignWh.Value * 0.95) note(new Finding(Tone.Warn, "A smaller type than the original", "It is built for " + Fmt.WattHours(p.DesignWh.Value) + ", the original for " + Fmt.WattHours(old.DesignWh.Value) + ".", Fmt.WattHours(p.DesignWh.Value)));

            // Over 100 cycles is Bad, 21 to 100 is Warn, and 1 to 20 is Good. An exact zero gets
            // the Neutral note instead, since it may only mean the pack keeps no count.
            if (p.Cycles != null && p.Cycles.Value > 0)
            {
                var n = p.Cycles.Value; var shown = n.ToString("#,0", C);
                if (n > 100) note(new Finding(Tone.Bad, "Many cycles for a new battery", "A new pack should have only a few. This one has been used before.", shown));
                else if (n > 20) note(new Finding(Tone.Warn, "More cycles than expected", "A new battery has only a few from factory tests. Ask the seller if it was sold as new.", shown));
                else note(new Finding(Tone.Good, "Few charge cycles", "A few from factory tests and your first charges are normal.", shown));
            }
            else if (p.Cycles != null)
                note(new Finding(Tone.Neutral, "Cycle count 0", "Either brand new, or this pack has no cycle counter.", "0"));

            if (old != null)
            {
                // Spec.Cells turns each design voltage into a class and reports whether that
                // reading is sure. A differing class is Bad only when both readings are sure, and
                // Warn otherwise. A matching class is noted only when both are sure.
                bool oldSure, newSure; var oc = Spec.Cells(V(old), out oldSure); var nc = Spec.Cells(V(p), out newSure);
                if (oc != null && nc != null && oc.Value != nc.Value)
                {
                    if (oldSure && newSure) note(new Finding(Tone.Bad, "Different voltage class", "The old pack was in the " + Spec.ClassName(oc.Value) + ", the new one reports the " + Spec.ClassName(nc.Value) + ". Shut down, unplug the charger and compare the labels before you use it.", Spec.Volts(V(p).Value)));
                    else note(new Finding(Tone.Warn, "Compare the volts on both labels", "The reported voltages point to different classes, but this reading is not reliable on every laptop.", Spec.Volts(V(p).Value)));
                }
                else if (oc != null && nc != null)
                {
                    if (oldSure && newSure) note(new Finding(Tone.Good, "Same voltage class", "Old and new both report the " + Spec.ClassName(oc.Value) + ".", Spec.Volts(V(p).Value)));
                }
            }

            if (p.Made != null)
            {
                // Age is in years of 365.25 days, counted from the time passed to Make.
                var age = (NowOf - p.Made.Value).TotalDays / 365.25; var on = p.Made.Value.ToString("MMM yyyy", C);
                if (age > 2) note(new Finding(Tone.Warn, "Old stock", "Made more than two years ago, going by the date stored in the battery. Cells age on the shelf too.", on));
                else note(new Finding(Tone.Good, "Recently made", "Going by the date stored in the battery.", on));
            }

            // With no old pack, only the tone is set, so the headline and summary written in Make
            // for an added pack stay.
            if (old == null) { Tone = worst; return; }

            Tone = worst;
            // The runtime sentence is left out when either total is unknown.
            var r = RuntimeRatio; var runtimeNote = r == null ? "" : " At the same power draw the laptop should run about " + Times(r.Value) + " as long as before (an estimate from the capacities).";
            if (worst == Tone.Bad) { Headline = "New battery found, but check it"; Summary = "It is not the pack from the snapshot of " + D(TakenOf) + ", but something doesn't look like a good new battery." + runtimeNote; }
            else if (worst == Tone.Warn) { Headline = "New battery found, with a note"; Summary = "It is not the pack from the snapshot of " + D(TakenOf) + ". Read the notes below." + runtimeNote; }
            else { Headline = "New battery found"; Summary = "It is not the pack from the snapshot of " + D(TakenOf) + ", and the numbers look right." + runtimeNote; }
        }

        /// <summary>
        /// Both dates are set in Make only after packs are found, so they hold their defaults on
        /// the early returns.
        /// </summary>
        private DateTime TakenOf { get; set; }
        private DateTime NowOf { get; set; }

        // ---- the side-by-side table --------------------------------------------
        private void BuildLines(Snapshot before, IList<Pack> now)
        {
            // BuildLines runs only after Make's pairing, so here Old and New are the final pair.
            // Either may be null, and the helpers then show "no pack".
            var o = Old; var n = New;
            if (o != null || n != null)
            {
                Lines.Add(new CompareLine("Name", Text(o, p => p.Name), Text(n, p => p.Name), null, Tone.Neutral));
                Lines.Add(new CompareLine("Maker", Text(o, p => p.Maker), Text(n, p => p.Maker), null, Tone.Neutral));
                Lines.Add(new CompareLine("Chemistry", Text(o, p => Spec.ChemistryName(p.Chemistry)), Text(n, p => Spec.ChemistryName(p.Chemistry)), null, Tone.Neutral));
                Lines.Add(Wh("Design capacity", o, n, p => p.DesignWh));
                Lines.Add(Wh("Full charge", o, n, p => p.FullWh));
                var wo = o == null ? null : o.Wear; var wn = n == null ? null : n.Wear;
                // The difference is in percentage points. For example, wear of 0.30 before and
                // 0.05 after prints −25 points with Tone.Good, because the new wear is more than 2
                // points lower.
                Lines.Add(new CompareLine("Wear", wo == null ? "not reported" : Fmt.Percent(wo.Value, 0), wn == null ? "not reported" : Fmt.Percent(wn.Value, 0), wo != null && wn != null ? Signed((wn.Value - wo.Value) * 100, "0", " points") : null, wo != null && wn != null ? (wn.Value < wo.Value - 0.02 ? Tone.Good : wn.Value > wo.Value + 0.02 ? Tone.Bad : Tone.Neutral) : Tone.Neutral));
                var co = o == null ? null : o.Cycles; var cn = n == null ? null : n.Cycles;
                // A lower cycle count on the new side is marked Good, and any other difference is
                // Neutral.
                Lines.Add(new CompareLine("Charge cycles", co == null ? "not reported" : co.Value.ToString("#,0", C), cn == null ? "not reported" : cn.Value.ToString("#,0", C), co != null && cn != null ? Signed(cn.Value - co.Value, "#,0", "") : null, co != null && cn != null && cn.Value < co.Value ? Tone.Good : Tone.Neutral));
                Lines.Add(new CompareLine("Voltage (design)", Volt(o), Volt(n), null, Tone.Neutral));
            }
            // The row for all packs appears only when either side has more than one pack.
            if (before.Packs.Count > 1 || now.Count > 1)
                Lines.Add(new CompareLine("All packs, full charge", TotalBeforeWh == null ? "not reported" : Fmt.WattHours(TotalBeforeWh.Value), TotalAfterWh == null ? "not reported" : Fmt.WattHours(TotalAfterWh.Value), TotalBeforeWh != null && TotalAfterWh != null ? Signed(TotalAfterWh.Value - TotalBeforeWh.Value, "0.#", " Wh") : null, TotalBeforeWh != null && TotalAfterWh != null && TotalAfterWh.Value > TotalBeforeWh.Value ? Tone.Good : Tone.Neutral));
        }

        /// <summary>
        /// Converts millivolts to volts, for example 11100 to 11.1.
        /// </summary>
        private static double? V(Pack p) { return p == null || p.DesignVoltageMV == null ? (double?)null : p.DesignVoltageMV.Value / 1000.0; }
        private static string Volt(Pack p) { var v = V(p); return v == null ? (p == null ? "no pack" : "not reported") : Spec.Volts(v.Value); }
        private static string Text(Pack p, Func<Pack, string> f) { return p == null ? "no pack" : (f(p) ?? "not reported"); }
        private static CompareLine Wh(string label, Pack o, Pack n, Func<Pack, double?> f)
        {
            // A missing value shows "no pack" when the pack itself is absent, and "not reported"
            // when the pack exists but lacks the field.
            var a = o == null ? null : f(o); var b = n == null ? null : f(n);
            var diff = a != null && b != null ? Signed(b.Value - a.Value, "0.#", " Wh") : null;
            // For example, 40 Wh then 41 Wh is 2.5% up, so Good. 39 Wh is 2.5% down, so Bad.
            // Anything within 2% is Neutral.
            var tone = a != null && b != null ? (b.Value > a.Value * 1.02 ? Tone.Good : b.Value < a.Value * 0.98 ? Tone.Bad : Tone.Neutral) : Tone.Neutral;
            return new CompareLine(label, a == null ? (o == null ? "no pack" : "not reported") : Fmt.WattHours(a.Value), b == null ? (n == null ? "no pack" : "not reported") : Fmt.WattHours(b.Value), diff, tone);
        }
        private static double? Total(IEnumerable<Pack> packs)
        {
            double t = 0;
            // Any pack without a full-charge value makes the whole total unknown instead of
            // undercounting it. A sum of zero is also reported as null.
            foreach (var p in packs) { if (p.FullWh == null) return null; t += p.FullWh.Value; }
            return t > 0 ? (double?)t : null;
        }
        /// <summary>
        /// The check for "same" is on the formatted text, so a gap that rounds to zero in the
        /// chosen format, such as 0.04 Wh with "0.#", reads "same". Negative values get a
        /// typographic minus sign.
        /// </summary>
        private static string Signed(double v, string format, string unit) { var s = Math.Abs(v).ToString(format, C); return s == "0" ? "same" : ((v > 0 ? "+" : "−") + s + unit); }
        /// <summary>
        /// At 9.95 and above the decimal is dropped, since "0.0" would print 10.0.
        /// </summary>
        public static string Times(double ratio) { return ratio >= 9.95 ? ratio.ToString("0", C) + " times" : ratio.ToString("0.0", C) + " times"; }
        private static string D(DateTime d) { return d.ToString("d MMM yyyy", C); }
        /// <summary>
        /// The power is floored at 0.5 W, so a zero or tiny reading cannot blow up the division.
        /// For example, 50 Wh at 10 W gives 5 hours.
        /// </summary>
        public static TimeSpan Runtime(double wh, double watts) { return TimeSpan.FromHours(wh / Math.Max(0.5, watts)); }
        /// <summary>
        /// Invariant culture keeps numbers and month names the same on every system locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    }
}
