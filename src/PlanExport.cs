/*
 * Builds a battery replacement plan as a list of titled sections, then renders that same list
 * either as plain text or as a standalone HTML page. Build turns the swelling answers, the pack
 * readouts, the need assessment, the comparison and the checklists into sections of typed lines.
 * Text and Html both call Build with the same arguments, so their content matches and only the
 * layout differs. Each renderer maps a line kind to its own mark: a checkbox, a bullet, a number
 * or an alert. A Danger swelling result puts a STOP box first and leaves out the Prepare, Swap and
 * "If something goes wrong" sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// The written plan: where the pack is and what it has lost, what the new one needs, the swap
    /// for their track, and what to check afterwards. As HTML and as plain text.
    /// </summary>
    internal static class PlanExport
    {
        /// <summary>
        /// Invariant culture keeps month names and digit grouping the same whatever the machine's
        /// regional settings are.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only the part after the first ". " is shown, in the NoSigns case, so the first sentence
        /// must stay the one that repeats that case's head.
        /// </summary>
        private const string NoSwellNote = "No signs were reported. That doesn't prove anything about the inside: an internal pack can begin to swell where you can't see it. Repeat the check every month or so, and at once when something about the case, the touchpad or the smell changes.";

        /// <summary>
        /// The kind decides the rendering: Tick gets a checkbox, Fact a list entry, Bullet a
        /// bullet, Number a step number, Alert a warning mark, and Text no mark.
        /// </summary>
        private enum LineKind { Text, Fact, Tick, Bullet, Number, Alert }
        /// <summary>
        /// Head is the bold lead-in and Text the detail. Done fills the checkbox, and a Number
        /// above zero adds a step number.
        /// </summary>
        private sealed class Line { public LineKind Kind; public string Head, Text; public bool Done;
                                    public int Number; }
        private sealed class Section
        {
            public Section(string title) { Title = title; Lines = new List<Line>(); }
            public string Title { get; private set; }
            public List<Line> Lines { get; private set; }
            /// <summary>
            /// Returns the section itself so calls can be chained, as the last section in Build
            /// does.
            /// </summary>
            public Section Add(LineKind kind, string head, string text)
            { Lines.Add(new Line { Kind = kind, Head = head, Text = text }); return this; }
            public void Ticks(IEnumerable<TickItem> items)
            {
                // A live item becomes a Fact reading "Title: Value" with no checkbox. Any other
                // item becomes a Tick that keeps its done state and number.
                foreach (TickItem t in items) Lines.Add(new Line {
                    Kind = t.Live ? LineKind.Fact : LineKind.Tick,
                    Head = t.Live ? t.Title + ": " + t.Value : t.Title,
                    Text = t.Detail, Done = t.Done, Number = t.Number });
            }
        }

        /// <summary>What this plan is about.</summary>
        public static string Title(Collected d)
        {
            // The machine is named only when at least one pack was reported. With no machine or no
            // pack the title is just "Battery replacement plan".
            string who = d.Machine != null && d.Packs.Count > 0 ? d.Machine.DisplayName : null;
            return "Battery replacement plan" + (who == null ? "" : " for " + who);
        }

        /// <summary>The shared body for both exports.</summary>
        private static List<Section> Build(Collected d, Plan plan, DateTime when)
        {
            var sections = new List<Section>();
            // Computed once. It decides the STOP box and the swelling check section, and it is
            // passed to Need.Assess.
            SwellResult swell = Swell.Evaluate(plan.Answers);
            bool stop = swell == SwellResult.Danger;

            // A swollen pack comes first.
            if (stop)
            {
                // Added before any other section so it leads both exports. Html picks out this box
                // by the "STOP" prefix of its title, so that prefix must stay.
                var stopBox = new Section("STOP: possible swollen battery");
                stopBox.Add(LineKind.Alert, "Reported: " + string.Join("; ",
                    Swell.Signs(plan.Answers, Answer.Yes).ToArray()) + ".",
                    "Don't do the swap yourself.");
                // The do-steps become Number lines counted from 1, in the order of
                // Guidance.SwollenDo.
                for (int i = 0; i < Guidance.SwollenDo.Length; i++)
                    stopBox.Lines.Add(new Line { Kind = LineKind.Number, Number = i + 1, Text = Guidance.SwollenDo[i] });
                stopBox.Add(LineKind.Text, "Never do this:", null);
                foreach (string s in Guidance.SwollenDont) stopBox.Add(LineKind.Bullet, null, s);
                stopBox.Add(LineKind.Alert, "Emergency:",
                    "Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: "
                    + "move everyone away, don't touch it and call the emergency services.");
                sections.Add(stopBox);
            }

            // --- where it is now, and what it needs -------------------------------------------
            var now = new Section("Your battery now");
            if (d.Packs.Count == 0)
                now.Add(LineKind.Text, null, "Windows reported no laptop battery.");
            // With more than one pack each label gets a pack prefix and is lowercased, so "Wear"
            // for the second pack reads "Pack 2 wear: …".
            for (int i = 0; i < d.Packs.Count; i++)
                foreach (KeyValuePair<string, string> f in Facts(d.Packs[i]))
                    now.Add(LineKind.Fact,
                        (d.Packs.Count > 1 ? "Pack " + (i + 1) + " " + f.Key.ToLowerInvariant() : f.Key)
                        + ": " + f.Value, null);

            // The assessment draws on the packs, the swelling result and the export date.
            Need need = Need.Assess(d.Packs, swell, when);
            now.Add(LineKind.Text, "Verdict: " + need.Headline + ".", need.Summary);
            sections.Add(now);

            var chk = new Section("Swelling check");
            switch (swell)
            {
                case SwellResult.NoSigns:
                    // Skips the first period and the space after it, so only the advice after the
                    // repeated first sentence becomes the detail.
                    chk.Add(LineKind.Text, "No signs were reported.",
                        NoSwellNote.Substring(NoSwellNote.IndexOf('.') + 2));
                    break;
                case SwellResult.Danger:
                    chk.Add(LineKind.Text, "Signs were reported.", "See the box at the top.");
                    break;
                case SwellResult.NotSure:
                    chk.Add(LineKind.Text, "Not sure about: "
                        + string.Join("; ", Swell.Signs(plan.Answers, Answer.NotSure).ToArray()) + ".",
                        "Have someone with experience look at the laptop before you open or charge it.");
                    break;
                // Covers Incomplete and any other result not handled above.
                default:
                    chk.Add(LineKind.Text, "Not finished.", "Answer all seven questions before you open the laptop.");
                    break;
            }
            // The date appears only once the check is complete. It shows the day, a short month
            // name and a four-digit year.
            if (plan.AnsweredOn != null && swell != SwellResult.Incomplete)
                chk.Add(LineKind.Fact, "Answered on: " + plan.AnsweredOn.Value.ToString("d MMM yyyy", C), null);
            sections.Add(chk);

            // Clamps WorstPack to the last pack, so an index past the end falls back to that pack.
            // With no packs, worst is null and the Guidance and Spec calls below get null.
            Pack worst = d.Packs.Count > 0 ? d.Packs[Math.Min(need.WorstPack, d.Packs.Count - 1)] : null;

            // --- before you order -------------------------------------------------------------
            var order = new Section("Before you order");
            // The part number typed by the user. It is trimmed before it is shown, and it is left
            // out when blank.
            string pn = plan.Field("pn");
            if (!string.IsNullOrWhiteSpace(pn))
                order.Add(LineKind.Fact, "Part number on the label: " + pn.Trim(), null);
            // Each checklist is passed to ApplyTicks with the plan before Ticks copies it.
            // Whatever ApplyTicks changes is therefore what the export shows.
            var orderTicks = Guidance.Order(worst, d.Machine, plan);
            Guidance.ApplyTicks(orderTicks, plan);
            order.Ticks(orderTicks);
            // Compares the voltage and capacity of the worst pack with the values entered for the
            // new battery. Each finding becomes a Text line prefixed "New battery:".
            foreach (Finding f in Spec.CheckCandidate(Guidance.Volts(worst, plan), Guidance.Wh(worst, plan),
                plan.Field("newvolts"), plan.Field("newwh")))
                order.Add(LineKind.Text, "New battery: " + f.Title + ".", f.Detail);
            sections.Add(order);

            // Under Danger the preparation and swap steps are left out, because the STOP box tells
            // the user not to do the swap.
            if (!stop)
            {
                var prep = new Section("Prepare");
                // Live checks are skipped only for a machine known not to be a laptop that
                // reported no pack. The last argument tells whether a before-snapshot exists.
                if (d.Packs.Count > 0 || d.Machine == null || d.Machine.IsLaptop)
                    prep.Ticks(Guidance.LiveChecks(d, plan.Track, plan.Before != null));
                var prepTicks = Guidance.Prepare(plan.Track, d.PlanBitLocker);
                Guidance.ApplyTicks(prepTicks, plan);
                prep.Ticks(prepTicks);
                sections.Add(prep);

                // With no track chosen, a hint to pick one stands in for the steps.
                if (plan.Track == SwapTrack.None)
                    sections.Add(new Section("Swap").Add(LineKind.Text, null,
                        "Pick \"Removable pack\" or \"Internal pack\" in the app to add the steps."));
                else
                {
                    var swap = new Section("Swap: " + (plan.Track == SwapTrack.Removable
                        ? "removable pack" : "internal pack"));
                    swap.Add(LineKind.Text, "General steps.",
                        "The service manual for your exact model wins wherever it differs.");
                    var stepTicks = Guidance.Steps(plan.Track);
                    Guidance.ApplyTicks(stepTicks, plan);
                    swap.Ticks(stepTicks);
                    sections.Add(swap);
                }
            }

            // --- after ------------------------------------------------------------------------
            var after = new Section("After the swap");
            // The comparison needs the snapshot saved before the swap. Without one this section
            // holds only the after-checklist.
            if (plan.Before != null)
            {
                Comparison cmp = Comparison.Make(plan.Before, d.Packs, when, plan.SwapDone);
                after.Add(LineKind.Text, cmp.Headline + ".", cmp.Summary);
                // A Same result lists no before/after lines, but its findings are still listed.
                // Each line reads "Label: before > after", with the change in parentheses when one
                // is given.
                if (cmp.Kind != CompareKind.Same)
                    foreach (CompareLine l in cmp.Lines)
                        after.Add(LineKind.Fact, l.Label + ": " + l.Before + " > " + l.After
                            + (string.IsNullOrEmpty(l.Change) ? "" : " (" + l.Change + ")"), null);
                foreach (Finding f in cmp.Findings)
                    after.Add(LineKind.Text, f.Title + ".", f.Detail);
            }
            // The after-checklist is added even under Danger.
            var afterTicks = Guidance.After();
            Guidance.ApplyTicks(afterTicks, plan);
            after.Ticks(afterTicks);
            sections.Add(after);

            // Left out under Danger, where the STOP box already carries the emergency advice.
            if (!stop)
                sections.Add(new Section("If something goes wrong")
                    .Add(LineKind.Alert, "The battery is puffy, dented, leaking or smells:",
                        "stop, don't press on it, and let a professional take over.")
                    .Add(LineKind.Alert, "Emergency:",
                        "Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: "
                        + "move everyone away, don't touch it and call the emergency services."));

            return sections;
        }

        /// <summary>One pack's readouts as label/value pairs, for both exports.</summary>
        public static List<KeyValuePair<string, string>> Facts(Pack p)
        {
            var f = new List<KeyValuePair<string, string>>();
            // A null or empty value shows as "not reported", so every label below except "Made"
            // always appears.
            Action<string, string> add = (k, v) => f.Add(new KeyValuePair<string, string>(k,
                string.IsNullOrEmpty(v) ? "not reported" : v));
            add("Part name", p.Name);
            add("Maker", p.Maker);
            add("Chemistry", Spec.ChemistryName(p.Chemistry));
            // A pack that reports in relative units gets the same wording for both capacities
            // instead of a Wh figure.
            add("Design capacity", p.Relative ? "reported without a unit" : p.DesignWh.HasValue ? Fmt.WattHours(p.DesignWh.Value) : null);
            // FullIsZero separates a real reading of zero, shown as "0 Wh", from a missing one.
            add("Full charge now", p.Relative ? "reported without a unit" : p.FullWh.HasValue ? Fmt.WattHours(p.FullWh.Value)
                : p.FullIsZero ? "0 Wh" : null);
            add("Wear", p.Wear.HasValue ? Fmt.Percent(p.Wear.Value, 0) : null);
            // A count of 0 is marked as possibly uncounted. Other counts use digit grouping, so
            // 1234 shows as "1,234".
            add("Charge cycles", p.Cycles.HasValue ? (p.Cycles.Value == 0 ? "0 (new, or not counted)" : p.Cycles.Value.ToString("#,0", C)) : null);
            // Millivolts become volts, so 11400 mV is passed on as 11.4.
            string volts = p.DesignVoltageMV.HasValue ? Spec.Volts(p.DesignVoltageMV.Value / 1000.0) : null;
            bool sure = false;
            // Cells is called only for its sure flag. When the voltage does not give a sure
            // result, the label text asks the user to check the label.
            if (p.DesignVoltageMV.HasValue) Spec.Cells(p.DesignVoltageMV.Value / 1000.0, out sure);
            add("Design voltage", volts == null ? null : sure ? volts : volts + " (check the label)");
            add("Voltage now", p.VoltageMV.HasValue ? Spec.Volts(p.VoltageMV.Value / 1000.0) : null);
            // Added only when a manufacture date is known, shown as a short month name and year.
            if (p.Made.HasValue) add("Made", p.Made.Value.ToString("MMM yyyy", C));
            return f;
        }

        // Plain text

        public static string Text(Collected d, Plan plan, DateTime when)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Title(d));
            // Marks demo exports in the header line.
            sb.AppendLine(when.ToString("d MMMM yyyy", C) + (d.Demo ? " · demo data" : "")
                + " · " + AppInfo.ProductName + " · lanmelio.com");
            foreach (Section s in Build(d, plan, when))
            {
                sb.AppendLine();
                // A blank line and an uppercase title separate the sections.
                sb.AppendLine(s.Title.ToUpperInvariant());
                foreach (Line l in s.Lines)
                {
                    // Bullet, Number, Alert and Text lines join head and text with a space. Tick
                    // and Fact lines use JoinDot instead.
                    string joined = Join(l.Head, l.Text);
                    switch (l.Kind)
                    {
                        case LineKind.Tick:
                            // A done third step with a detail reads "[x] 3. Head. Detail".
                            // Unnumbered ticks get no number.
                            sb.AppendLine((l.Done ? "[x] " : "[ ] ")
                                + (l.Number > 0 ? l.Number + ". " : "") + JoinDot(l.Head, l.Text));
                            break;
                        case LineKind.Fact: sb.AppendLine("- " + JoinDot(l.Head, l.Text)); break;
                        case LineKind.Bullet: sb.AppendLine("- " + joined); break;
                        case LineKind.Number: sb.AppendLine(l.Number + ". " + joined); break;
                        case LineKind.Alert: sb.AppendLine("! " + joined); break;
                        default: sb.AppendLine(joined); break;
                    }
                }
            }
            sb.AppendLine();
            sb.AppendLine("General advice, not a service manual. Windows can't see swelling. No app can:"
                + " there is no sensor for it. This check is only as good as your look at the laptop, so take"
                + " two minutes in good light.");
            return sb.ToString();
        }

        /// <summary>
        /// Joins with a single space. Without a head it returns the text, or "" when both are
        /// missing. Without a text it returns the head alone.
        /// </summary>
        private static string Join(string head, string text)
        {
            if (string.IsNullOrEmpty(head)) return text ?? "";
            return string.IsNullOrEmpty(text) ? head : head + " " + text;
        }

        /// <summary>"Head. Text", or just the head when there is no text.</summary>
        private static string JoinDot(string head, string text)
        {
            if (string.IsNullOrEmpty(text)) return head ?? "";
            return head + ". " + text;
        }

        // HTML

        public static string Html(Collected d, Plan plan, DateTime when)
        {
            // Every piece of data text goes through this encoder, and null becomes empty. Only the
            // fixed markup is written unencoded.
            Func<string, string> h = s => WebUtility.HtmlEncode(s ?? "");
            var sb = new StringBuilder();
            string title = Title(d);
            // The page is self-contained: inline styles, print rules that shrink the type, and no
            // external resources.
            sb.Append(
"<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n"
+ "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n"
+ "<title>").Append(h(title)).Append("</title>\n<style>\n"
+ "body{font:15px/1.45 \"Segoe UI\",Arial,sans-serif;color:#0c1220;background:#fff;max-width:820px;margin:0 auto;padding:24px}\n"
+ "h1{font-size:24px;margin:0 0 4px}\nh2{font-size:17px;margin:22px 0 8px;padding-bottom:4px;border-bottom:1px solid #e3e7ef;break-after:avoid}\n"
+ ".meta{color:#5b6579;margin:0}\n.row{display:flex;gap:10px;margin:7px 0;break-inside:avoid}\n"
+ ".box{flex:none;width:15px;height:15px;border:1.5px solid #5b6579;border-radius:3px;margin-top:3px;font-size:12px;line-height:14px;text-align:center}\n"
+ ".num{flex:none;min-width:20px;font-weight:600}\n.d{color:#5b6579}\nb{font-weight:600}\n"
+ ".facts{margin:6px 0;padding-left:18px}\n.facts li{margin:2px 0}\n"
+ ".stop{border:2px solid #e5484d;border-radius:10px;padding:4px 16px 12px;margin-top:16px;background:#fdeced}\n.stop h2{border:0;color:#c53030;margin-top:10px}\n"
+ ".alert{color:#c53030;margin:8px 0}\n.foot{margin-top:26px;padding-top:10px;border-top:1px solid #e3e7ef;color:#5b6579;font-size:13px}\n"
+ "@media print{body{padding:0;font-size:12px}h1{font-size:19px}h2{font-size:14px;margin-top:14px}.row{margin:4px 0}}\n"
+ "</style>\n</head>\n<body>\n");

            sb.Append("<h1>").Append(h(title)).Append("</h1>\n<p class=\"meta\">")
              .Append(h(when.ToString("d MMMM yyyy", C)))
              .Append(d.Demo ? " · demo data" : "")
              .Append(" · ").Append(h(AppInfo.ProductName)).Append(" · lanmelio.com</p>\n");

            foreach (Section s in Build(d, plan, when))
            {
                // Recognises the STOP box by its title prefix and gives it the red boxed style.
                bool alert = s.Title.StartsWith("STOP", StringComparison.Ordinal);
                sb.Append(alert ? "<section class=\"stop\">\n" : "<section>\n");
                sb.Append("<h2>").Append(h(s.Title)).Append("</h2>\n");

                // Tracks an open list. Consecutive list lines share one ul, which is opened or
                // closed whenever the line type switches.
                bool inList = false;
                foreach (Line l in s.Lines)
                {
                    // Only Facts with a null text and Bullets are list items. A Fact with text,
                    // even empty text, falls through to the paragraph branch.
                    bool isList = l.Kind == LineKind.Fact && l.Text == null
                        || l.Kind == LineKind.Bullet;
                    if (isList != inList)
                    {
                        sb.Append(isList ? "<ul class=\"facts\">\n" : "</ul>\n");
                        inList = isList;
                    }
                    string head = string.IsNullOrEmpty(l.Head) ? "" : "<b>" + h(l.Head) + "</b> ";
                    string text = string.IsNullOrEmpty(l.Text) ? "" : "<span class=\"d\">" + h(l.Text) + "</span>";
                    if (isList)
                        sb.Append("<li>").Append(l.Kind == LineKind.Bullet ? h(l.Text) : h(l.Head)).Append("</li>\n");
                    else if (l.Kind == LineKind.Tick)
                        sb.Append("<div class=\"row\"><span class=\"box\">").Append(l.Done ? "&#10003;" : "")
                          .Append("</span>").Append(l.Number > 0 ? "<span class=\"num\">" + l.Number + ".</span>" : "")
                          .Append("<div>").Append(head).Append("<br>").Append(text).Append("</div></div>\n");
                    else if (l.Kind == LineKind.Number)
                        sb.Append("<div class=\"row\"><span class=\"num\">").Append(l.Number).Append(".</span><div>")
                          .Append(h(l.Text)).Append("</div></div>\n");
                    else if (l.Kind == LineKind.Alert)
                        sb.Append("<p class=\"alert\">").Append(head).Append(h(l.Text)).Append("</p>\n");
                    else
                        sb.Append("<p>").Append(head).Append(text).Append("</p>\n");
                }
                // Closes a list left open by the last line of the section.
                if (inList) sb.Append("</ul>\n");
                sb.Append("</section>\n");
            }

            // The footer text is encoded because it contains apostrophes. The fixed lead-in needs
            // no encoding.
            sb.Append("<p class=\"foot\">General advice, not a service manual. ")
              .Append(h("Windows can't see swelling. No app can: there is no sensor for it. This check is only as good as your look at the laptop, so take two minutes in good light."))
              .Append("</p>\n</body>\n</html>\n");
            return sb.ToString();
        }
    }
}
