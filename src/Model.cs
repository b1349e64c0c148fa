/*
 * Builds the checklists a battery swap walks through, as lists of TickItem: what to compare before
 * ordering, what Windows reports right now, what to prepare, the swap steps for a removable or
 * internal pack, and what to do afterwards. Order reads the plan's typed fields first and falls
 * back to what the battery reports, through Volts and Wh, which share that rule. LiveChecks turns
 * collected system data into toned items, one per topic. ApplyTicks restores the user's ticks from
 * the plan by item id and Progress counts them, so item ids must stay the same between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Replace
{
    /// <summary>
    /// Read-only result line: the setters are private, so every value is fixed once the constructor
    /// has run.
    /// </summary>
    internal sealed class Finding
    {
        /// <summary>
        /// Stores each argument as given. Nothing is checked, trimmed or defaulted, so a null title
        /// or detail passes straight through.
        /// </summary>
        public Finding(LanmeLio.Kit.Tone tone, string title, string detail, string value)
        {
            Tone = tone;
            Title = title;
            Detail = detail;
            Value = value;
        }
        public LanmeLio.Kit.Tone Tone { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// Holds the fixed advice texts and the list builders. Each builder creates a new list on every
    /// call, so setting Done or Number on one result doesn't carry over to the next call.
    /// </summary>
    internal static class Guidance
    {
        public const string Emergency =
            "Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: move everyone away, " +
            "don't touch it and call the emergency services.";

        public const string WindowsBlind =
            "Windows can't see swelling. No app can: there is no sensor for it. This check is only as good as " +
            "your look at the laptop, so take two minutes in good light.";

        /// <summary>Shown under an all-clear: an internal pack can swell where nothing shows.</summary>
        public const string NoSignsMeaning =
            "No signs were reported. That doesn't prove anything about the inside: an internal pack can begin " +
            "to swell where you can't see it. Repeat the check every month or so, and at once when something " +
            "about the case, the touchpad or the smell changes.";

        // --- ordering list ---

        public static List<TickItem> Order(Pack p, LanmeLio.Kit.MachineInfo m, Plan plan)
        {
            // Always returns seven items in the same order. Only the part number, voltage,
            // capacity and model texts depend on p, m and plan. p and m may be null; plan may not,
            // because Field is called on it.
            var list = new List<TickItem>();
            string typed = plan.Field("pn");
            string reported = p == null ? null : p.Name;
            string labelled = p == null ? null : Spec.PartNumber(p.Name);

            // Sources are tried in order: what the user typed, then the part number Spec finds in
            // the reported name, then the raw name if Spec.IsGeneric doesn't reject it. Only the
            // typed value is trimmed before it is quoted.
            string pnWhy;
            if (!string.IsNullOrWhiteSpace(typed))
                pnWhy = "You typed \"" + typed.Trim() + "\". ";
            else if (labelled != null)
                pnWhy = "Your battery reports \"" + labelled + "\". ";
            else if (!Spec.IsGeneric(reported))
                pnWhy = "Your battery calls itself \"" + reported + "\", which may be a maker's code and " +
                        "not the part number. ";
            else pnWhy = "Your battery doesn't report one. ";

            // The object initializer attaches the "Where to find it" action to this item only.
            list.Add(new TickItem("order.pn", "Part number",
                pnWhy + "Check it against the label on the pack or the maker's parts list. One battery " +
                "often has several numbers, and any of them can match.")
                { ActionKey = "guide-pn", ActionText = "Where to find it" });

            // Volts already drops a reported voltage that Spec.Cells rejects, but a typed voltage
            // comes back unchecked. Cells is therefore asked again here, and its plausible flag
            // decides whether the class sentence is shown.
            double? v = Volts(p, plan);
            bool plausible;
            int? cells = Spec.Cells(v, out plausible);
            // The class sentence needs a voltage, a cell count and the plausible flag together. If
            // any one is missing, the text tells the user to read the voltage from the label.
            string sameClass = v != null && cells != null && plausible
                ? "Yours is " + Spec.Volts(v.Value) + ", the " + Spec.ClassName(cells.Value) + ". "
                : "Windows doesn't report a reliable design voltage for yours, so read it from the label. ";
            list.Add(new TickItem("order.volts", "Voltage class",
                sameClass + "The new one has to be in the same class. Never mix classes, even if the plug fits."));

            list.Add(new TickItem("order.connector", "Connector and cable",
                "Same number of contacts, same width, same cable length and side. Compare the seller's " +
                "photos with the old pack, not with another photo."));

            list.Add(new TickItem("order.shape", "Shape, thickness and screw holes",
                "Length, width, thickness and every screw hole or latch have to match. One model can come " +
                "with two different packs, such as 3-cell and 4-cell."));

            // Without a design capacity the text gives the conversion instead. For example, 4000
            // mAh at 11.4 V is 4000 / 1000 x 11.4 = 45.6 Wh.
            double? wh = Wh(p, plan);
            list.Add(new TickItem("order.capacity", "Capacity",
                (wh != null ? "Your original pack was built for " + LanmeLio.Kit.Fmt.WattHours(wh.Value) + ". "
                            : "Compare Wh, not mAh: Wh = mAh / 1000 x volts. ") +
                "About the same is right. Be careful with packs of the same size that promise far more."));

            // A model name is offered only for a real laptop that has a friendly model. Virtual
            // machines, desktops and a null m all get no name. The null test comes first, so m is
            // never dereferenced when it is null.
            string named = m == null || m.IsVirtualMachine || !m.IsLaptop || m.FriendlyModel == null
                ? null : m.DisplayName;
            // The product code is added in brackets only when the display name doesn't already
            // contain it, ignoring case. For example, a name ending in "ABC123" with code "abc123"
            // gets no brackets.
            list.Add(new TickItem("order.model", "Listed for your exact laptop",
                (named != null
                    ? "Windows calls this laptop " + named
                      + (m.ProductCode != null
                         && named.IndexOf(m.ProductCode, StringComparison.OrdinalIgnoreCase) < 0
                            ? " (" + m.ProductCode + ")" : "") + ". "
                    : "") +
                "Use the full model code from the bottom label. Similar names can use different batteries."));

            // The last item is fixed text and doesn't depend on any input.
            list.Add(new TickItem("order.seller", "Seller, age and returns",
                "Ask when it was made and if you can return it. Some business laptops warn about or don't " +
                "charge a pack they don't recognise, so check that before you buy a compatible one."));
            return list;
        }

        /// <summary>What you typed decides; otherwise what Windows reports, but only if it sits in a known class.</summary>
        public static double? Volts(Pack p, Plan plan)
        {
            // A voltage the user typed wins and is returned without any class check.
            double? typed = Spec.ParseVolts(plan.Field("volts"));
            if (typed != null) return typed;
            // Returns null when there is no pack or the pack reports no design voltage.
            if (p == null || p.DesignVoltageMV == null) return null;
            // The design voltage comes in millivolts. Dividing by 1000.0 keeps the fraction: 11400
            // mV gives 11.4 V, where integer division would give 11.
            double reported = p.DesignVoltageMV.Value / 1000.0;
            bool ok;
            // Only the out flag is used here; the cell count that is returned is discarded.
            Spec.Cells(reported, out ok);
            return ok ? (double?)reported : null;
        }

        public static double? Wh(Pack p, Plan plan)
        {
            // ParseWh gets the same voltage that Volts picks, so a typed voltage also takes part
            // in parsing a typed capacity. Volts is computed again on each call.
            double? typed = Spec.ParseWh(plan.Field("wh"), Volts(p, plan));
            if (typed != null) return typed;
            // Falls back to the pack's design capacity, which can itself be null.
            return p == null ? null : p.DesignWh;
        }

        // --- live ---

        public static List<TickItem> LiveChecks(Collected d, SwapTrack track, bool snapshotSaved)
        {
            // Always adds the charge, charger, BitLocker, restart and Fast Startup items, and adds
            // the snapshot item only when a pack is present. d, d.Power and d.System must not be
            // null; d.Machine may be.
            var list = new List<TickItem>();
            bool haveBattery = d.Packs.Count > 0;
            var pwr = d.Power;

            // Cases are tested in order. No battery or no percent gives unknown. A removable pack
            // is Good at any level. Above 30% is Warn. 10–30% is Good. Below 10% is Good with a
            // warning. For example, 31% is Warn, 30% is Good and 9% is "Nearly empty".
            if (!haveBattery || pwr.Percent == null)
                list.Add(TickItem.FromWindows("live.charge", LanmeLio.Kit.Tone.Neutral, "Charge level", "unknown",
                    haveBattery ? "Windows doesn't report the charge level right now."
                                : "Windows reports no battery, so there is no charge level."));
            else if (track == SwapTrack.Removable)
                list.Add(TickItem.FromWindows("live.charge", LanmeLio.Kit.Tone.Good, "Charge level",
                    pwr.Percent + "%", "A removable pack doesn't have to be run down first."));
            else if (pwr.Percent.Value > 30)
                list.Add(TickItem.FromWindows("live.charge", LanmeLio.Kit.Tone.Warn, "Charge level",
                    pwr.Percent + "%",
                    "For an internal pack, run it down to about 25% before you open the laptop: less energy " +
                    "is in it if something slips. Some makers ask for a full discharge, so follow your manual."));
            else if (pwr.Percent.Value >= 10)
                list.Add(TickItem.FromWindows("live.charge", LanmeLio.Kit.Tone.Good, "Charge level",
                    pwr.Percent + "%", "Low enough for the general advice of about 25%. Follow your manual if it asks for less."));
            else
                list.Add(TickItem.FromWindows("live.charge", LanmeLio.Kit.Tone.Good, "Charge level",
                    pwr.Percent + "%", "Nearly empty. Save your work now: Windows may hibernate or shut down soon."));

            // The "not a laptop" text needs all three: no battery, a known machine, and that
            // machine not a laptop. A null Machine falls through to the charger tests.
            if (!haveBattery && d.Machine != null && !d.Machine.IsLaptop)
                list.Add(TickItem.FromWindows("live.ac", LanmeLio.Kit.Tone.Neutral, "Charger", "not a laptop",
                    "On the laptop, unplug it before you open anything, also from a dock or a USB-C monitor."));
            else if (pwr.OnAc == true)
                list.Add(TickItem.FromWindows("live.ac", haveBattery ? LanmeLio.Kit.Tone.Warn : LanmeLio.Kit.Tone.Neutral,
                    "Charger", "connected",
                    haveBattery ? "Unplug it before you open anything, also from a dock or a USB-C monitor."
                                : "With the battery missing or dead the laptop needs it to run. Shut down first, " +
                                  "then unplug it."));
            else if (pwr.OnAc == false)
                list.Add(TickItem.FromWindows("live.ac", LanmeLio.Kit.Tone.Good, "Charger", "unplugged",
                    "Keep it unplugged until the cover is back on."));
            else
                list.Add(TickItem.FromWindows("live.ac", LanmeLio.Kit.Tone.Neutral, "Charger", "unknown",
                    "Windows doesn't report it. Make sure it is unplugged before you open anything."));

            // BitLocker on the Windows drive, named because BIOS work and removing power can ask for the key.
            string drv = "the Windows drive";
            // Off, On and Unknown have their own texts. Encrypting, Decrypting, Suspended, Locked,
            // WaitingForActivation and any other value fall to default.
            switch (d.System.BitLocker)
            {
                case BitLockerState.Off:
                    list.Add(TickItem.FromWindows("live.bitlocker", LanmeLio.Kit.Tone.Good,
                        "BitLocker / device encryption", "off",
                        "Windows shows no encryption on " + drv + ", so no recovery key should be needed.")); break;
                case BitLockerState.On:
                    list.Add(TickItem.FromWindows("live.bitlocker", LanmeLio.Kit.Tone.Warn,
                        "BitLocker / device encryption", "on",
                        "Have your recovery key ready on paper or on your phone. Changed BIOS settings can make " +
                        "Windows ask for it at the next start.")); break;
                case BitLockerState.Unknown:
                    list.Add(TickItem.FromWindows("live.bitlocker", LanmeLio.Kit.Tone.Neutral,
                        "BitLocker / device encryption", "unknown",
                        "Windows doesn't tell. To be ready, look in Settings for \"BitLocker\" or " +
                        "\"Device encryption\" and find your recovery key if it is on.")); break;
                default:
                    // Every state that reaches default is treated as encryption being set up: it
                    // gets Warn, and BitLockerWord supplies the shown value.
                    list.Add(TickItem.FromWindows("live.bitlocker", LanmeLio.Kit.Tone.Warn,
                        "BitLocker / device encryption", BitLockerWord(d.System.BitLocker),
                        "Encryption is set up on " + drv + ". Have your recovery key ready on paper or on " +
                        "your phone before you start.")); break;
            }

            // RestartPending is nullable. True is a warning, false is good, and null gets the
            // neutral "unknown" item.
            if (d.System.RestartPending == true)
                list.Add(TickItem.FromWindows("live.restart", LanmeLio.Kit.Tone.Warn, "Windows update",
                    "restart pending", "Restart and let it finish first, with the charger connected. An update " +
                    "that runs out of power half-way is trouble."));
            else if (d.System.RestartPending == false)
                list.Add(TickItem.FromWindows("live.restart", LanmeLio.Kit.Tone.Good, "Windows update", "nothing pending",
                    "No update is waiting for a restart."));
            else
                list.Add(TickItem.FromWindows("live.restart", LanmeLio.Kit.Tone.Neutral, "Windows update", "unknown",
                    "Check the Start menu for \"Update and shut down\" and let it finish first."));

            // When Fast Startup is on, the tone is Info, not Warn: the text only explains how to
            // get a full shutdown.
            if (d.System.FastStartup == true)
                list.Add(TickItem.FromWindows("live.fast", LanmeLio.Kit.Tone.Info, "Fast Startup", "on",
                    "A normal shutdown then saves part of Windows to disk. For a full one, hold Shift while you " +
                    "click Shut down. Some makers ask you to turn it off before you disable the battery in the BIOS."));
            else if (d.System.FastStartup == false)
                list.Add(TickItem.FromWindows("live.fast", LanmeLio.Kit.Tone.Good, "Fast Startup", "off",
                    "Shut down really shuts down."));
            else
                list.Add(TickItem.FromWindows("live.fast", LanmeLio.Kit.Tone.Neutral, "Fast Startup", "unknown",
                    "Hold Shift while you click Shut down for a full shutdown."));

            // The snapshot item appears only with a battery, since without one there is nothing to
            // save.
            if (haveBattery)
            {
                var snap = TickItem.FromWindows("live.snapshot",
                    snapshotSaved ? LanmeLio.Kit.Tone.Good : LanmeLio.Kit.Tone.Warn,
                    "Snapshot of the old battery", snapshotSaved ? "saved" : "not saved",
                    snapshotSaved
                        ? "After the swap, this app compares the new battery with it."
                        : "Save it now. Once the old pack is out, its numbers are gone.");
                // The save action is attached only while no snapshot exists. Once it is saved, the
                // item carries no action.
                if (!snapshotSaved) { snap.ActionKey = "snapshot"; snap.ActionText = "Save it"; }
                list.Add(snap);
            }
            return list;
        }

        /// <summary>
        /// Turns a BitLocker state into the short word shown as the item's value. Unknown and any
        /// value not listed give "unknown".
        /// </summary>
        public static string BitLockerWord(BitLockerState s)
        {
            switch (s)
            {
                case BitLockerState.On: return "on";
                case BitLockerState.Off: return "off";
                case BitLockerState.Encrypting: return "encrypting";
                case BitLockerState.Decrypting: return "decrypting";
                case BitLockerState.Suspended: return "suspended";
                case BitLockerState.Locked: return "locked";
                case BitLockerState.WaitingForActivation: return "waiting for activation";
                default: return "unknown";
            }
        }

        // --- prepare / do / after ---

        public static List<TickItem> Prepare(SwapTrack track, BitLockerState bl)
        {
            // Backup, warranty, place and plan are always added. The recovery key item is added
            // for every state except Off. The four opening items are added for every track except
            // Removable.
            var list = new List<TickItem>();
            list.Add(new TickItem("prep.backup", "Backup made",
                "Copy what you can't lose to another drive or a cloud folder. The swap doesn't touch the " +
                "drive, but accidents happen."));
            // Unknown counts as possibly encrypted here, so the key item also appears when Windows
            // can't tell.
            if (bl != BitLockerState.Off)
                list.Add(new TickItem("prep.key", "Recovery key at hand, if the drive is encrypted",
                    "Not stored only on this laptop. Work laptops: ask your IT department."));
            list.Add(new TickItem("prep.warranty", "Warranty checked",
                "With warranty or a service plan left, ask the maker first. Opening the laptop yourself can " +
                "matter for it."));
            // Any track value other than Removable is treated as an internal pack.
            if (track != SwapTrack.Removable)
            {
                list.Add(new TickItem("prep.manual", "Service manual or video for your exact model found",
                    "It shows the screws, the clips and the connector type. If the battery is glued or sits " +
                    "under the mainboard, a repair shop is the better choice."));
                list.Add(new TickItem("prep.tools", "Tools ready",
                    "The right screwdriver (often Phillips #0 or #00, or Torx T5), a plastic pry tool and a box " +
                    "for the screws. No metal tools near the battery."));
                list.Add(new TickItem("prep.bios", "BIOS option \"Disable Built-in Battery\" looked for",
                    "Many business laptops have one, on many Lenovo models under Config > Power. It cuts the battery " +
                    "off until you connect the charger again. No such option? Skip this."));
                list.Add(new TickItem("prep.photo", "Phone ready for photos",
                    "Take one of the bottom before you start, one of the open laptop and one of every screw group. " +
                    "Screws often differ in length."));
            }
            list.Add(new TickItem("prep.place", "Good place to work",
                "A clean, dry, hard table with good light, away from things that burn. No carpet, no rings or " +
                "bracelets, no children or pets around."));
            // Only this item carries the "Save plan" action.
            list.Add(new TickItem("prep.plan", "Plan printed or on your phone",
                "The laptop is off during the swap, so you can't read this app then.")
                { ActionKey = "save", ActionText = "Save plan" });
            return list;
        }

        public static List<TickItem> Steps(SwapTrack track)
        {
            var list = new List<TickItem>();
            // The removable track has eight steps. Any other track gets the thirteen internal
            // steps below. Both lists are numbered by Number in the order they are added.
            if (track == SwapTrack.Removable)
            {
                list.Add(new TickItem("rem.off", "Save your work and shut down",
                    "Shut down, not sleep or hibernate. Hold Shift while you click Shut down for a full shutdown."));
                list.Add(new TickItem("rem.unplug", "Unplug the charger and everything else", "Also docks, USB devices and monitors."));
                list.Add(new TickItem("rem.flip", "Close the lid and turn the laptop over on something soft",
                    "A folded cloth keeps the lid from being scratched."));
                list.Add(new TickItem("rem.out", "Slide the latches and lift the pack out",
                    "Some laptops have two latches, and one has to be held. If the pack doesn't move freely, stop: a swollen pack can jam.")
                    { Safety = true });
                list.Add(new TickItem("rem.compare", "Compare the old and the new pack side by side",
                    "Volts, shape, contacts and latches. If anything differs, put the old one back or leave it out, and ask the seller."));
                list.Add(new TickItem("rem.clean", "Look at the contacts", "They should be clean, dry and straight. Remove protective tape from the new pack."));
                list.Add(new TickItem("rem.in", "Slide the new pack in until it clicks", "Lock the latch. It should sit flush without force."));
                list.Add(new TickItem("rem.on", "Connect the charger and switch on",
                    "Windows should show the battery and start charging. Then open this app again and go to After."));
                // Numbering runs only after the list is complete, so the position in the list is
                // the step number.
                return Number(list);
            }

            // The order of these steps is the order the user must follow. The numbers come from
            // the position, so moving an item changes what the user sees.
            list.Add(new TickItem("int.off", "Shut down fully", "Use the BIOS battery option if you have one, or hold Shift while you click Shut down. Sleep is not enough."));
            list.Add(new TickItem("int.unplug", "Unplug the charger and everything else",
                "Also docks, USB devices, memory cards and SIM trays, which can block the cover."));
            list.Add(new TickItem("int.screws", "Undo the bottom screws",
                "Put them down in the same pattern. Some hide under rubber feet or a label. Wait a few minutes " +
                "if the laptop is warm."));
            list.Add(new TickItem("int.cover", "Lift the cover with a plastic tool",
                "Work around the edge and let the clips go one by one. If it doesn't come off, look for a missed " +
                "screw. Cables can be attached to it."));
            list.Add(new TickItem("int.look", "Look at the battery before you touch it",
                "Puffy, dented, leaking or smelling? Stop here, don't press on it, and let a professional take over.")
                { Safety = true });
            // Safety marks the steps where a mistake can damage the battery. In this list those
            // are looking, disconnecting and taking the pack out.
            list.Add(new TickItem("int.static", "Touch bare metal, then disconnect the battery first",
                "Before any other part. Pull the plug by its sides, not by the wires. Some have a small metal " +
                "or plastic lock to open first.") { Safety = true });
            list.Add(new TickItem("int.drain", "Press the power button for about 10 seconds",
                "With the battery unplugged this empties what is left in the mainboard."));
            list.Add(new TickItem("int.out", "Take the old pack out without bending it",
                "Undo its screws. Glued pack: use the pull tabs, slowly and flat, and no metal tools. If it needs " +
                "force, stop and let a repair shop do it.") { Safety = true });
            list.Add(new TickItem("int.compare", "Compare the old and the new pack side by side",
                "Volts, connector, cable length, thickness and screw holes. Don't fit a pack that differs."));
            list.Add(new TickItem("int.in", "Fit the new pack", "It has to lie flat, with no cable or loose screw under it. Tighten its screws gently."));
            list.Add(new TickItem("int.connect", "Connect the battery last", "Push the plug straight in until it is fully seated, and close its lock."));
            list.Add(new TickItem("int.close", "Count the screws and close the cover", "None may be left over inside. Every screw goes back to where it came from."));
            list.Add(new TickItem("int.on", "Connect the charger and switch on",
                "After a BIOS battery cut-off many laptops start only with the charger. Set the clock if it is " +
                "wrong, and have the recovery key ready. Then open this app again and go to After."));
            return Number(list);
        }

        /// <summary>
        /// Sets Number from 1 in list order on the items themselves and returns the same list. For
        /// example, the third item gets 3.
        /// </summary>
        static List<TickItem> Number(List<TickItem> list)
        {
            for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
            return list;
        }

        /// <summary>
        /// Six fixed items that aren't passed through Number, so their Number stays unset.
        /// </summary>
        public static List<TickItem> After()
        {
            return new List<TickItem>
                {
                    new TickItem("after.full", "Charged to 100% once without a break",
                        "Stay near the laptop during the first charges. If it gets very hot, smells or bulges, unplug it " +
                        "and shut it down.") { Safety = true },
                    new TickItem("after.cycle", "One full use: down to about 10%, then back to 100%",
                        "It helps the battery gauge learn the new pack. Click Refresh afterwards, because the capacity " +
                        "can settle."),
                    new TickItem("after.limit", "Charge limit set, if your maker offers one",
                        "Around 80% is easier on a pack that is plugged in most of the time. The setting is in the " +
                        "maker's app or the BIOS."),
                    new TickItem("after.check", "Swelling check repeated after a few weeks",
                        "New packs can fail too. The seven questions take two minutes."),
                    new TickItem("after.recycle", "Old battery taken to a battery collection point",
                        "Tape over its contacts and keep it away from metal and things that burn until then. Never in " +
                        "household waste or recycling bins."),
                    new TickItem("after.receipt", "Receipt and comparison kept", "Useful if the new battery wears out early.")
                };
        }

        /// <summary>
        /// Items with Live set are skipped. All others get Done set from whether plan.Ticks
        /// contains their Id, true or false, so an id that was removed from the plan also clears
        /// the tick.
        /// </summary>
        public static void ApplyTicks(IEnumerable<TickItem> items, Plan plan)
        {
            foreach (var it in items) if (!it.Live) it.Done = plan.Ticks.Contains(it.Id);
        }

        /// <summary>
        /// For example, ten items with two live ones and three ticked others give "3 of 8 ticked".
        /// The invariant culture keeps the digits the same on every system.
        /// </summary>
        public static string Progress(IList<TickItem> items)
        {
            int ticked = items.Count(i => i.Done && !i.Live);
            // Live items are left out of both counts because they reflect what Windows reports, not
            // a user's tick.
            return ticked.ToString(C) + " of " + items.Count(i => !i.Live).ToString(C) + " ticked";
        }

        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The steps to take when the swelling check finds a sign, in the order they should be
        /// done.
        /// </summary>
        public static readonly string[] SwollenDo = new string[]
        {
            "Unplug the charger now and don't charge it again.",
            "Shut the laptop down completely. Leave it off.",
            "Put it on something that doesn't burn, such as stone, tile or concrete, away from paper, fabric, heat and sunlight.",
            "Have the battery removed by a professional: the maker's service or a repair shop. Tell them it may be swollen.",
            "Take the battery to a battery recycling or hazardous waste point. Call first and ask if they accept damaged ones."
        };

        /// <summary>
        /// What must not be done with a swollen pack. It is a separate array from SwollenDo, so the
        /// two can be shown as two lists.
        /// </summary>
        public static readonly string[] SwollenDont = new string[]
        {
            "Press, bend, puncture or cut it, or force the lid or cover shut.",
            "Pull at a battery that is stuck.",
            "Keep using the laptop \"until the new battery arrives\".",
            "Put it in household waste or recycling bins, or send it by post.",
            "Leave it in a car, in a bag or next to your bed."
        };
    }
}
