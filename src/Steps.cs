/*
 * Builds a fixed sample reading and plan. Data(after) switches between an old worn pack on battery
 * power and a new pack on AC. SamplePlan answers every swelling question, ticks a set of checklist
 * ids (more of them when after is true), and attaches a before snapshot holding the old pack.
 * TickItem is one checklist entry: either a live fact, judged by its tone, or a manual tick,
 * judged by Done.
 */
using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Sample data for demonstrations and screenshots: a machine reading before and after a swap,
    /// and a plan to go with it.
    /// </summary>
    static class Demo
    {
        public static readonly DateTime Before = new DateTime(2026, 11, 21, 18, 40, 0);
        public static readonly DateTime After = new DateTime(2026, 12, 3, 10, 15, 0);

        /// <summary>
        /// after selects the new pack, AC power, a high charge and no draw reading. Otherwise the
        /// result has the old pack, battery power, a lower charge and a draw value.
        /// </summary>
        public static Collected Data(bool after)
        {
            Collected c = new Collected { Demo = true };
            c.Taken = after ? After : Before;
            c.Machine = new MachineInfo
            {
                Manufacturer = "HP", Model = "HP Laptop 15-da0xxx", IsLaptop = true, HasBattery = true,
                OsName = "Microsoft Windows 11 Home", OsDisplayVersion = "24H2"
            };
            c.Packs.Add(after ? NewPack() : OldPack());
            c.Power.OnAc = after; c.Power.Percent = after ? 96 : 43;
            c.System.BitLocker = BitLockerState.On; c.System.RestartPending = false; c.System.FastStartup = true;
            // A draw reading is present only in the before state; after, it stays null.
            c.DrawMW = after ? (double?)null : 9600;
            return c;
        }

        private static Pack OldPack()
        {
            return new Pack
            {
                Name = "HT03XL", Maker = "Hewlett-Packard", Chemistry = "LION",
                DesignMWh = 41040, FullMWh = 21340, Cycles = 687, DesignVoltageMV = 11400, VoltageMV = 11120,
                Made = new DateTime(2019, 5, 14)
            };
        }

        private static Pack NewPack()
        {
            return new Pack
            {
                Name = "HT03XL", Maker = "Hewlett-Packard", Chemistry = "LION",
                DesignMWh = 41040, FullMWh = 41910, Cycles = 2, DesignVoltageMV = 11400, VoltageMV = 12870,
                Made = new DateTime(2026, 8, 3)
            };
        }

        public static Plan SamplePlan(bool after, bool swollen)
        {
            Plan p = new Plan { Track = SwapTrack.Internal };
            // Every question starts out answered No, so the plan is fully answered unless swollen
            // changes it.
            foreach (SwellQuestion q in Swell.Questions) p.Answers[q.Id] = Answer.No;
            if (swollen)
            {
                p.Answers["touchpad"] = Answer.Yes; p.Answers["seam"] = Answer.Yes; p.Answers["rock"] = Answer.NotSure;
                // Removing these two leaves them unanswered, which is not the same as answering
                // No.
                p.Answers.Remove("smell"); p.Answers.Remove("heat");
            }
            p.AnsweredOn = after ? After.Date : Before.Date;

            // These keys match the newvolts and newwh fields of LabelCard.
            p.Fields["newvolts"] = "11.55 V"; p.Fields["newwh"] = "3630 mAh";

            List<string> keep = new List<string> { "order.pn", "order.volts", "order.connector", "order.capacity",
                "prep.backup", "prep.warranty", "prep.manual", "prep.photo" };
            if (after)
            {
                keep.AddRange(new[] { "order.shape", "order.model", "order.seller", "prep.key", "prep.tools",
                    "prep.bios", "prep.place", "prep.plan", "after.full", "after.receipt" });
                // The after plan also ticks every installation step id of the internal track.
                foreach (TickItem s in Guidance.Steps(SwapTrack.Internal)) keep.Add(s.Id);
            }
            foreach (string k in keep) p.Ticks.Add(k);

            // The record carries the old battery's figures so there is something to compare against.
            p.Before = new Snapshot { Taken = Before, Laptop = "HP Laptop 15-da0xxx", DrawW = 9.6 };
            p.Before.Packs.Add(OldPack());
            return p;
        }
    }

    /// <summary>Either a fact read from the machine or a hand-tick someone gives themselves.</summary>
    sealed class TickItem
    {
        public TickItem(string id, string title, string detail) { Id = id; Title = title; Detail = detail; }

        /// <summary>
        /// A live item takes its tone and value from the reading, so Done has no effect on its Ok.
        /// </summary>
        public static TickItem FromWindows(string id, Tone tone, string title, string value, string detail)
        {
            return new TickItem(id, title, detail) { Live = true, Tone = tone, Value = value };
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        public bool Live { get; private set; }
        public Tone Tone { get; private set; }
        public string Value { get; private set; }
        public bool Done { get; set; }

        // The step number, for items that are installation steps.
        public int Number { get; set; }
        // Marks a step that calls for safety care.
        public bool Safety { get; set; }
        // An optional action shown beside the step.
        public string ActionKey { get; set; }
        public string ActionText { get; set; }

        /// <summary>
        /// A live item counts as Ok only with a Good tone; a manual item counts as Ok when it is
        /// ticked. A live item with another tone is not Ok, even if Done is set.
        /// </summary>
        public bool Ok { get { return Live ? Tone == Tone.Good : Done; } }
    }
}
