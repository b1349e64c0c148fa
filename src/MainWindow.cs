/*
 * Runs the main window of a laptop battery replacement helper: it reads battery, charger and
 * machine data (or loads sample data), keeps a saved plan of answers, ticks, typed fields, a
 * chosen swap track and a battery snapshot, and shows the stage numbered by `stage` as a list of
 * cards. Control runs from OnShown to Start, which reads data in the background or loads demo
 * data, then to Loaded, which picks the first stage once, and then to ShowStage, which rebuilds
 * the card list for the current stage. User events change `plan`, save it through SavePlanFile and
 * re-render. A 4-second timer polls the power state and, on battery, samples the power draw. The
 * median draw feeds the runtime estimates and is written once into the snapshot. Export copies the
 * plan to the clipboard or writes it as HTML or text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    /// <summary>
    /// One window serves both real and demo data. The flag `demo` switches the data source, the
    /// plan object and whether anything is written to disk.
    /// </summary>
    internal sealed class MainWindow : AppWindow
    {
        /// <summary>
        /// Invariant culture for every date and number written into UI text, file names and query
        /// strings, so the output does not depend on the user's regional settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Stage indices used by ShowStage, UpdateTabs and the tab strip. The `--stage` option is
        /// 1-based, and Ctrl+1 to Ctrl+6 map onto 0 to 5. Any index that gets past the clamp in
        /// ShowStage and is not 0 to 4 renders the After stage through the switch's default branch.
        /// </summary>
        private const int StageBattery = 0, StageSwell = 1, StageOrder = 2, StagePrepare = 3, StageSwap = 4, StageAfter = 5;
        /// <summary>
        /// The power draw, in watts, used for runtime estimates on real data when nothing has been
        /// measured yet. The UI labels the result as an example.
        /// </summary>
        private const double ExampleDrawW = 10.0;

        private readonly string[] args;
        /// <summary>
        /// Persists the real plan. Calls go through SavePlanFile, which skips demo mode.
        /// </summary>
        private readonly Store store;
        /// <summary>
        /// Collects draw samples. Its MedianW feeds the runtime estimates and the snapshot's DrawW.
        /// </summary>
        private readonly DrawMeter meter = new DrawMeter();
        private readonly FlatButton demoButton, saveButton, copyButton;
        private readonly NoticeCard demoNotice, snapshotNotice, blindNotice, swellNotice, swapNotice, orderNotice;
        private readonly StageCard stages;
        private readonly ScoreCard health;
        private readonly VerdictCard verdict, result;
        private readonly ItemsCard reasons, candidate, findings, planCard;
        private readonly BarsCard runtimeNow, runtimeCompare;
        private readonly KeyValueCard facts1, facts2;
        private readonly MessageCard message;
        private readonly QuestionCard questions;
        private readonly SafetyCard safety;
        private readonly LabelCard labels;
        private readonly TickCard orderTicks, liveTicks, prepTicks, stepTicks, afterTicks;
        private readonly TrackCard track;
        private readonly CompareCard compare;
        private readonly CtaCard batteryCta, guideCta, verifierCta;
        private readonly NavCard nav;
        private readonly ToolsCard tools;
        /// <summary>
        /// `liveTimer` polls power while real data is shown. `relabelTimer` puts back the header
        /// button labels after a "Copied" or "Saved" flash.
        /// </summary>
        private readonly Timer liveTimer, relabelTimer;

        /// <summary>
        /// `demoAfter` and `demoSwollen` choose the demo variant. `sampling` stops a second draw
        /// sample from starting while one is still running. `wide` remembers the layout of the last
        /// render, so OnResize only re-renders when it flips. `firstLoad` limits the automatic
        /// stage choice to the first load.
        /// </summary>
        private bool demo, demoAfter, demoSwollen, sampling, wide = true, firstLoad = true;
        /// <summary>
        /// Cache of the plan read from the store. Refreshes and switching back from demo reuse this
        /// object, so in-memory edits survive and the file is read at most once.
        /// </summary>
        private Plan realPlan;
        /// <summary>
        /// The plan currently shown: either `realPlan` or a fresh sample plan in demo mode. Every
        /// handler edits this object.
        /// </summary>
        private Plan plan = new Plan();
        /// <summary>
        /// Null until the first successful load. ShowStage, CopyPlan, SavePlan, LiveTick and the
        /// Ctrl+number keys do nothing while it is null.
        /// </summary>
        private Collected data;
        private int stage;

        public MainWindow(string[] args)
            : base(AppMark())
        {
            // A null argument array becomes empty, so the later flag and option lookups always get
            // an array.
            this.args = args ?? new string[0];
            demo = KitProgram.HasFlag(this.args, "--demo");
            // The demo case is read even without `--demo`. It only takes effect if demo mode is on
            // or switched on later.
            SetDemoCase(KitProgram.Option(this.args, "--demo-case"));
            // The `--data` option passes an alternative location for the plan file. Without it the
            // store receives null.
            store = new Store(KitProgram.Option(this.args, "--data"));

            InitialSize = new Size(1240, 860);
            PrivacyText = "Battery Replacement Assistant reads the battery details, the laptop model, the charger state, the BitLocker state, pending updates and the Fast Startup setting from Windows. It only reads and never changes a setting. Your answers, ticks, notes and the battery snapshot are saved on this PC only. Nothing is uploaded, and no serial numbers, user names or computer names are read. Links open lanmelio.com in your browser.";

            // Refresh and F5 both run Start, which flushes typed notes and reads everything again.
            AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary, "Read the battery again (F5)", Start);
            // The label and glyph name the mode a click switches to, not the current one.
            // ToggleDemo keeps them in step.
            demoButton = AddHeaderButton(demo ? "My PC" : "Demo", demo ? Glyphs.Computer : Glyphs.Play, ButtonKind.Secondary, "Switch between sample data and this PC", ToggleDemo);
            copyButton = AddHeaderButton("Copy plan", Glyphs.Copy, ButtonKind.Secondary, "Copy the whole plan as text", CopyPlan);
            saveButton = AddHeaderButton("Save plan", Glyphs.Save, ButtonKind.Secondary, "Save the plan as a printable page or text file", SavePlan);
            AddStandardButtons("/apps/battery-replacement-assistant");

            demoNotice = new NoticeCard(T);
            snapshotNotice = new NoticeCard(T);
            blindNotice = new NoticeCard(T);
            swellNotice = new NoticeCard(T);
            swapNotice = new NoticeCard(T);
            orderNotice = new NoticeCard(T);
            stages = new StageCard(T);
            // Picking a tab scrolls to the top, because a new stage replaces the entire card list.
            stages.Picked += i => ShowStage(i, true);
            health = new ScoreCard(T, "Battery health");
            verdict = new VerdictCard(T);
            result = new VerdictCard(T);
            result.Title = "Comparison with your snapshot";
            // The spans set in this class pair up to 12, as in 3+9, 7+5 and 6+6, and a span of 12
            // is used for a card that stands alone.
            result.Span = 12;
            reasons = new ItemsCard(T, "Why");
            reasons.Span = 7;
            runtimeNow = new BarsCard(T, "Runtime: now and with a new battery");
            facts1 = new KeyValueCard(T, "What the battery reports");
            facts2 = new KeyValueCard(T, "Pack 2");
            message = new MessageCard(T);
            questions = new QuestionCard(T);
            // Every answer is saved at once, and the Swell stage is rebuilt through OnAnswered.
            questions.Answered += OnAnswered;
            safety = new SafetyCard(T);
            safety.CopyClicked += CopySafety;
            labels = new LabelCard(T);
            // Edits arrive as a batch of changed fields. Flush, called before stage changes,
            // reloads, exports and closing, pushes pending text through this event.
            labels.Edited += OnEdited;
            candidate = new ItemsCard(T, "Old pack against the one you found");
            orderTicks = NewTicks("Check these before you order");
            liveTicks = NewTicks("What Windows says right now");
            liveTicks.Span = 6;
            prepTicks = NewTicks("Get ready");
            prepTicks.Span = 6;
            stepTicks = NewTicks("Swap steps");
            afterTicks = NewTicks("After the swap");
            afterTicks.Span = 6;
            track = new TrackCard(T);
            track.Picked += OnTrack;
            compare = new CompareCard(T);
            runtimeCompare = new BarsCard(T, "Runtime at the same power draw");
            findings = new ItemsCard(T, "Is the new battery right?");
            findings.Span = 6;
            planCard = new ItemsCard(T, "Your plan");
            batteryCta = new CtaCard(T);
            guideCta = new CtaCard(T);
            guideCta.Accent = Palette.Indigo;
            verifierCta = new CtaCard(T);
            nav = new NavCard(T);
            // Nav passes a relative step such as -1 or +1. ShowStage clamps the result, so
            // pressing next on the last stage is harmless.
            nav.Go += d => ShowStage(stage + d, true);
            tools = new ToolsCard(T, this);

            liveTimer = new Timer();
            // A 4000 ms poll. Loaded starts it only for real data, and Start stops it before every
            // reload.
            liveTimer.Interval = 4000;
            liveTimer.Tick += (_, __) => LiveTick();
            relabelTimer = new Timer();
            relabelTimer.Interval = 1800;
            // A one-shot timer: the first tick stops it and restores both header labels. Flash
            // restarts it, so a second flash within 1.8 s keeps the new label for a full 1.8 s.
            relabelTimer.Tick += (_, __) => { relabelTimer.Stop(); Header.Relabel(copyButton, "Copy plan"); Header.Relabel(saveButton, "Save plan"); };
        }

        /// <summary>
        /// When parsing "replace" yields the very instance MarkStyle.Analyzer, a battery-check mark
        /// with its own two colours is built instead. ReferenceEquals compares instances, not
        /// contents.
        /// </summary>
        private static MarkStyle AppMark()
        {
            MarkStyle m = MarkStyle.Parse("replace");
            if (!object.ReferenceEquals(m, MarkStyle.Analyzer)) return m;
            return new MarkStyle(MarkGlyph.BatteryCheck, Color.FromArgb(190, 18, 60), Color.FromArgb(245, 158, 11));
        }

        /// <summary>
        /// Every tick card gets the same two handlers, so ticks are saved and actions run the same
        /// way on every stage.
        /// </summary>
        private TickCard NewTicks(string title)
        {
            TickCard c = new TickCard(T, title);
            c.Toggled += OnTick;
            c.ActionClicked += OnTickAction;
            return c;
        }

        /// <summary>
        /// Matching ignores case. Any other name, or null, leaves both flags false, which selects
        /// the default worn-battery sample. The two flags are never true together.
        /// </summary>
        private void SetDemoCase(string name)
        {
            demoAfter = String.Equals(name, "after", StringComparison.OrdinalIgnoreCase);
            demoSwollen = String.Equals(name, "swollen", StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reading starts only once the window is visible, so the busy state set by Start can
            // be seen.
            Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Save notes that have been typed but not yet committed.
            labels.Flush();
            // labels.Flush runs before the base call, so notes still in edit boxes reach the plan
            // and its file before the window goes away.
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The usable width is the client width minus the vertical scrollbar and a scaled 44 px
        /// margin. The layout counts as wide when that leaves at least a scaled 1000 px.
        /// </summary>
        private bool IsWide
        {
            get { return ClientSize.Width - Native.ScrollBarWidth(T.Dpi) - T.S(44) >= T.S(1000); }
        }

        /// <summary>
        /// Re-rendering happens only when the layout crosses between wide and narrow, not on every
        /// pixel of a resize. Minimized windows are skipped because their client size collapses and
        /// would flip the layout to narrow. Scroll position is kept.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (data != null && IsWide != wide && WindowState != FormWindowState.Minimized)
                ShowStage(stage, false);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the two timers are disposed here. The cards are passed on to the base window
            // through ShowCards.
            if (disposing) { liveTimer.Dispose(); relabelTimer.Dispose(); }
            base.Dispose(disposing);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F5 works in every state, including the error message before any data was read.
            if (keyData == Keys.F5) { Start(); return true; }
            // Ctrl+1 to Ctrl+6 are the consecutive key codes D1 to D6 combined with the Control
            // flag, so one range check covers them. Other modifier combinations, such as
            // Ctrl+Shift+1, fall outside the range and pass on to the base class.
            if (data != null && (int)keyData >= (int)(Keys.Control | Keys.D1) && (int)keyData <= (int)(Keys.Control | Keys.D6))
            {
                // Subtracting the Ctrl+1 value turns the key into a 0-based stage: Ctrl+3 gives 2,
                // which is StageOrder.
                ShowStage((int)keyData - (int)(Keys.Control | Keys.D1), true);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- Data -----------------------------------------------------------

        private void ToggleDemo()
        {
            demo = !demo;
            // Leaving or entering demo always starts at the default sample and the Battery stage.
            // Because `firstLoad` is already false, Loaded keeps this stage 0.
            demoAfter = demoSwollen = false;
            stage = 0;
            demoButton.Glyph = demo ? Glyphs.Computer : Glyphs.Play;
            Header.Relabel(demoButton, demo ? "My PC" : "Demo");
            Start();
        }

        /// <summary>
        /// Reloads the data. Demo mode loads at once from sample data. Real mode reads in the
        /// background, then reuses the cached plan. A failed read shows a message offering a retry
        /// or the demo.
        /// </summary>
        private void Start()
        {
            // Notes typed into the current plan are committed before `plan` may be replaced below.
            labels.Flush();
            // The poll stays off while a reload runs. For real data, Loaded starts it again.
            liveTimer.Stop();
            if (demo)
            {
                // A fresh sample plan on every demo start, so nothing done in the demo carries
                // over, even between its before and after views.
                plan = Demo.SamplePlan(demoAfter, demoSwollen);
                Loaded(Demo.Data(demoAfter));
                return;
            }
            SetSubtitle("Reading the battery…");
            ShowBusy("Reading the battery", "Capacity, cycles, charger, encryption and pending updates. This takes a few seconds.");
            this.RunAsync(() => Reader.Collect(), d =>
            {
                // The file is read once, on the first successful real read. Later refreshes keep
                // the in-memory plan, including any edits not yet saved successfully.
                if (realPlan == null) realPlan = store.Load();
                plan = realPlan;
                Loaded(d);
            }, ex =>
            {
                KitProgram.LogError(ex);
                SetSubtitle("Something went wrong");
                MessageCard m = ShowMessage(Tone.Bad, "Could not read the battery", ex.Message);
                m.AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
                m.AddAction("Show demo", ButtonKind.Secondary, Glyphs.Play, ToggleDemo);
                // The error path has to lay out and mark content ready itself, because Loaded,
                // which normally does both, is not reached.
                Relayout();
                ContentReady();
            });
        }

        /// <summary>
        /// Stores the collected data, picks the starting stage on the first load only, sets the
        /// subtitle and demo notice, seeds live measuring for real data, and then renders.
        /// </summary>
        private void Loaded(Collected d)
        {
            data = d;
            if (firstLoad)
            {
                firstLoad = false;
                int s;
                // A valid `--stage` wins. For example, `--stage 3` opens index 2 (Order). Values
                // outside 1 to Titles.Length, or non-numbers, fall through to the automatic
                // choice. That choice is the Swell stage when a swelling sign is recorded,
                // otherwise the After stage when real data shows a different pack from the
                // snapshot. In every other case the stage stays as it was.
                if (Int32.TryParse(KitProgram.Option(args, "--stage") ?? "", NumberStyles.Integer, C, out s) && s >= 1 && s <= StageCard.Titles.Length)
                    stage = s - 1;
                else if (Swell.Evaluate(plan.Answers) == SwellResult.Danger)
                    stage = StageSwell;
                else if (!demo && plan.Before != null
                    && Comparison.Make(plan.Before, d.Packs, DateTime.Now, true).Kind == CompareKind.Swapped)
                    stage = StageAfter;
            }
            string who = d.Machine == null ? "This PC" : d.Machine.DisplayName;
            // For example: a real PC with two packs shows "Name · 2 battery packs", one pack shows
            // just the name, and no pack shows "· no battery". Demo data always shows "· demo".
            SetSubtitle(who + (d.Demo ? " · demo" : d.Packs.Count == 0 ? " · no battery" : d.Packs.Count > 1 ? " · " + d.Packs.Count + " battery packs" : ""));

            if (d.Demo)
            {
                string what = demoAfter ? "the same laptop after the swap, with a new battery"
                    : demoSwollen ? "a sample laptop with swelling signs reported"
                    : "a sample laptop with a worn 41 Wh battery at 52% health";
                // The notice button flips between the before and after samples and jumps to the
                // matching stage. Start then loads a new sample plan.
                demoNotice.Set(Tone.Info, "Demo data: " + what + ". Nothing you change here is saved.",
                    demoAfter ? "Show before the swap" : "Show after the swap", () =>
                    {
                        demoAfter = !demoAfter;
                        demoSwollen = false;
                        stage = demoAfter ? StageAfter : StageBattery;
                        Start();
                    });
            }
            else
            {
                // The draw reading taken during collection seeds the meter, so a median may exist
                // before the first live sample.
                meter.Add(d.DrawMW);
                liveTimer.Start();
            }

            ShowStage(stage, true);
            ContentReady();
        }

        /// <summary>
        /// The pack that the stages talk about. Need.Assess is asked with swelling set to
        /// NotStarted, so the choice depends only on pack data, never on the answers.
        /// </summary>
        private Pack MainPack
        {
            get
            {
                if (data == null || data.Packs.Count == 0) return null;
                Need n = Need.Assess(data.Packs, SwellResult.NotStarted, Now);
                // WorstPack is clamped to the last index, so an index beyond the list still
                // selects a pack. Null comes back only when there is no data or no pack.
                return data.Packs[Math.Min(n.WorstPack, data.Packs.Count - 1)];
            }
        }

        /// <summary>
        /// Demo data keeps its capture time as "now", so staleness, snapshot dates and file names
        /// stay consistent with the sample.
        /// </summary>
        private DateTime Now { get { return data != null && data.Demo ? data.Taken : DateTime.Now; } }

        /// <summary>
        /// Re-evaluated on every read, so it always reflects the latest answers.
        /// </summary>
        private SwellResult SwellNow { get { return Swell.Evaluate(plan.Answers); } }

        private bool Swapped
        {
            // Passes true as the last argument, unlike UpdateTabs and RenderAfter, which pass
            // plan.SwapDone. It dereferences `data.Packs`, so it may only run after Loaded.
            get { return Comparison.Make(plan.Before, data.Packs, Now, true).Kind == CompareKind.Swapped; }
        }

        private bool AnsweredForOldPack
        {
            // Answers given on or before the snapshot's day count as answers about the old pack. A
            // snapshot on the 10th with answers on the 10th gives true, and answers on the 11th
            // give false. Only the dates are compared, not the times.
            get { return plan.Before != null && plan.AnsweredOn != null && plan.AnsweredOn.Value.Date <= plan.Before.Taken.Date; }
        }

        private string LaptopName
        {
            // Null for virtual machines, desktops or unknown machines. Callers then fall back to
            // generic wording and send no machine details in the battery link.
            get { return data != null && data.Machine != null && !data.Machine.IsVirtualMachine && data.Machine.IsLaptop ? data.Machine.DisplayName : null; }
        }

        // ---- Live refresh ---------------------------------------------------

        private void LiveTick()
        {
            if (demo || data == null) return;
            bool? oldAc = data.Power.OnAc;
            int? oldPct = data.Power.Percent;
            data.Power = Reader.ReadPower();

            // Sampling needs the charger unplugged and a pack present. The `sampling` flag keeps a
            // slow sample from overlapping the next tick. The flag is cleared on both success and
            // failure.
            if (data.Power.OnAc == false && data.Packs.Count > 0 && !sampling)
            {
                sampling = true;
                this.RunAsync(() => Reader.SampleDraw(), w =>
                {
                    sampling = false;
                    meter.Add(w);
                    // Every successful sample may complete the snapshot's draw value, through
                    // DrawMeasured.
                    DrawMeasured();
                }, ex => { sampling = false; KitProgram.LogError(ex); }, true);
            }

            // Without a change in charger state or percentage nothing is redrawn, which avoids a
            // relayout every 4 s.
            if (oldAc == data.Power.OnAc && oldPct == data.Power.Percent) return;
            UpdateTabs();
            // On the Prepare stage the live checks show the charger state. Under Danger that stage
            // shows the safety card instead, which the next line handles.
            if (stage == StagePrepare && SwellNow != SwellResult.Danger) { RenderLive(); Relayout(); }
            // The safety card's "unplug the charger" line depends on OnAc, so it is refreshed
            // whenever a swelling sign is recorded, whichever stage is shown.
            if (SwellNow == SwellResult.Danger) { RenderSafety(); Relayout(); }
        }

        /// <summary>Records the measured draw once, while the pack is still the pack it was taken from.</summary>
        private void DrawMeasured()
        {
            double? m = meter.MedianW;
            // Four conditions are needed: a median exists, a snapshot exists, that snapshot has no
            // draw yet, and the data is real. Once DrawW is set, this method never overwrites it.
            if (m == null || plan.Before == null || plan.Before.DrawW != null || demo) return;
            // Never put the power draw of a new pack on the old snapshot.
            if (Comparison.Make(plan.Before, data.Packs, DateTime.Now, true).Kind != CompareKind.Same) return;
            // Rounded to 0.1 W, for example 8.47 to 8.5, then saved straight away.
            plan.Before.DrawW = Math.Round(m.Value, 1);
            SavePlanFile();
        }

        /// <summary>
        /// Persists the plan in real mode only. A failed save is reported in the subtitle, with the
        /// store's error shortened by Fmt.Short to 80, except for capture or background runs.
        /// </summary>
        private void SavePlanFile()
        {
            if (demo) return;
            if (!store.Save(plan) && KitProgram.CaptureDir == null && !KitProgram.Background)
                SetSubtitle("Could not save your plan: " + Fmt.Short(store.LastError, 80));
        }

        // ---- Changes --------------------------------------------------------

        private void OnTick(TickItem it)
        {
            if (it.Done) plan.Ticks.Add(it.Id); else plan.Ticks.Remove(it.Id);
            SavePlanFile();
            UpdateTabs();
            UpdateTickNotes();
        }

        private void OnTickAction(TickItem it)
        {
            // Unknown action keys do nothing. "guide-pn" opens the site's guide on finding a
            // battery part number.
            if (it.ActionKey == "snapshot") SaveSnapshot();
            else if (it.ActionKey == "save") SavePlan();
            else if (it.ActionKey == "guide-pn") Links.Open(this, SiteLinks.Url("guide", SiteLinks.Query("topic", "find-laptop-battery-part-number")));
        }

        /// <summary>
        /// Stores the answer and dates it with `Now`, which is the sample date in demo mode.
        /// Rebuilding the Swell stage scrolls to the top only when this answer newly turns the
        /// result into Danger, so the safety card is seen. While the user is answering questions,
        /// the scroll position is kept.
        /// </summary>
        private void OnAnswered(string id, Answer a)
        {
            bool wasDanger = SwellNow == SwellResult.Danger;
            plan.Answers[id] = a;
            plan.AnsweredOn = Now.Date;
            SavePlanFile();
            bool nowDanger = SwellNow == SwellResult.Danger;
            ShowStage(StageSwell, nowDanger && !wasDanger);
        }

        /// <summary>
        /// Clears the answers and their date together, so the staleness and old-pack checks start
        /// from scratch. The Swell stage is then opened from the top.
        /// </summary>
        private void ClearAnswers()
        {
            plan.Answers.Clear();
            plan.AnsweredOn = null;
            SavePlanFile();
            ShowStage(StageSwell, true);
        }

        private void OnTrack(SwapTrack t)
        {
            // Both Prepare and Swap build their lists from the track, so the current stage is
            // redrawn in place.
            plan.Track = t;
            SavePlanFile();
            ShowStage(stage, false);
        }

        private void OnEdited(IDictionary<string, string> changes)
        {
            foreach (KeyValuePair<string, string> kv in changes)
            {
                // An emptied field is removed from the plan rather than stored as an empty string.
                if (kv.Value.Length == 0) plan.Fields.Remove(kv.Key);
                else plan.Fields[kv.Key] = kv.Value;
            }
            SavePlanFile();
            // Only the Order stage shows values that depend on these fields, such as the candidate
            // check and the battery link, so only it is redrawn.
            if (stage == StageOrder) ShowStage(StageOrder, false);
        }

        /// <summary>
        /// Saves the current packs, the laptop name and the measured draw as the "before" snapshot.
        /// In real mode, replacing an existing snapshot needs a Yes, and No is the default button.
        /// The warning is stronger when the pack in the laptop is not the one in the snapshot.
        /// </summary>
        private void SaveSnapshot()
        {
            if (data == null || data.Packs.Count == 0) return;
            // Demo mode replaces the snapshot without asking.
            if (plan.Before != null && !demo)
            {
                bool different = Comparison.Make(plan.Before, data.Packs, Now, true).Kind != CompareKind.Same;
                string body = different
                    ? "The saved snapshot is from another battery than the one in the laptop now. " +
                      "If you replace it, the old battery's numbers are gone.\n\nReplace it?"
                    : "Replace the snapshot from " + plan.Before.Taken.ToString("d MMM yyyy", C) + " with the numbers of today?";
                if (MessageBox.Show(this, body, AppInfo.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }

            Snapshot s = new Snapshot();
            s.Taken = Now;
            s.Laptop = LaptopName;
            s.Packs.AddRange(data.Packs);
            // The meter median is rounded to 0.1 W. In demo mode without a median, 9.6 W is used,
            // the same figure Draw returns for demo data.
            double? m = meter.MedianW;
            if (m != null) s.DrawW = Math.Round(m.Value, 1);
            else if (demo) s.DrawW = 9.6;
            plan.Before = s;
            SavePlanFile();
            ShowStage(stage, false);
        }

        /// <summary>
        /// After confirmation (demo mode skips it), replaces the plan with an empty one and returns
        /// to the Battery stage.
        /// </summary>
        private void StartOver()
        {
            if (!demo && MessageBox.Show(this, "Delete the snapshot, all ticks, answers and notes, and start a new plan?", AppInfo.ProductName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            plan = new Plan();
            // Updating the cache keeps a later refresh from bringing back the deleted plan.
            if (!demo) realPlan = plan;
            SavePlanFile();
            ShowStage(StageBattery, true);
        }

        // ---- Stages ---------------------------------------------------------

        private void ShowStage(int index, bool scrollToTop)
        {
            if (data == null) return;
            // Notes typed on the Order stage are committed before the labels card leaves the page.
            if (stage == StageOrder && index != StageOrder) labels.Flush();
            // Out-of-range requests land on the nearest valid stage. For example, nav +1 from the
            // last stage stays on the last stage.
            stage = Math.Max(0, Math.Min(StageCard.Titles.Length - 1, index));
            wide = IsWide;
            UpdateTabs();
            nav.Set(stage);

            var cards = new List<CardBase>();
            if (data.Demo) cards.Add(demoNotice);
            cards.Add(stages);
            switch (stage)
            {
                case StageBattery: RenderBattery(cards); break;
                case StageSwell: RenderSwell(cards); break;
                case StageOrder: RenderOrder(cards); break;
                case StagePrepare: RenderPrepare(cards); break;
                case StageSwap: RenderSwap(cards); break;
                default: RenderAfter(cards); break;
            }
            cards.Add(nav);
            cards.Add(tools);
            ShowCards(scrollToTop, cards.ToArray());
        }

        /// <summary>
        /// Sets each tab's short status and tone from the current data and plan. Danger replaces
        /// the Prepare and Swap progress with "for a professional".
        /// </summary>
        private void UpdateTabs()
        {
            Need need = Need.Assess(data.Packs, SwellNow, Now);
            Pack pack = MainPack;

            // `pack` is not null whenever at least one pack exists, because MainPack then returns
            // a pack.
            string batterySub = data.Packs.Count == 0 ? "no battery found"
                : pack.Health != null ? Fmt.Percent(pack.Health.Value, 0) + " health" : "no capacity data";
            stages.SetStage(StageBattery, stage == StageBattery, batterySub,
                need.Level == NeedLevel.None ? Tone.Good : need.Level == NeedLevel.Now || need.Level == NeedLevel.Plan ? Tone.Warn : Tone.Neutral);

            switch (SwellNow)
            {
                case SwellResult.Danger: stages.SetStage(StageSwell, stage == StageSwell, "signs reported", Tone.Bad); break;
                case SwellResult.NotSure: stages.SetStage(StageSwell, stage == StageSwell, "not sure", Tone.Warn); break;
                case SwellResult.Incomplete: stages.SetStage(StageSwell, stage == StageSwell, Swell.Left(plan.Answers) + " questions left", Tone.Neutral); break;
                case SwellResult.NoSigns:
                    // "No signs" still asks for a repeat when the answers are stale, or when they
                    // predate the snapshot and a different pack is now fitted.
                    bool stale = Swell.IsStale(plan.AnsweredOn, Now) || (AnsweredForOldPack && Swapped);
                    stages.SetStage(StageSwell, stage == StageSwell, stale ? "repeat it" : "no signs reported", stale ? Tone.Warn : Tone.Neutral); break;
                default: stages.SetStage(StageSwell, stage == StageSwell, "not done yet", Tone.Neutral); break;
            }

            bool danger = SwellNow == SwellResult.Danger;
            SetTickStage(StageOrder, Guidance.Order(pack, data.Machine, plan));
            if (danger)
            {
                stages.SetStage(StagePrepare, stage == StagePrepare, "for a professional", Tone.Warn);
                stages.SetStage(StageSwap, stage == StageSwap, "for a professional", Tone.Warn);
            }
            else
            {
                SetTickStage(StagePrepare, Guidance.Prepare(plan.Track, data.PlanBitLocker));
                if (plan.Track == SwapTrack.None) stages.SetStage(StageSwap, stage == StageSwap, "pick the kind", Tone.Neutral);
                else SetTickStage(StageSwap, Guidance.Steps(plan.Track));
            }

            // Uses plan.SwapDone here, so "same battery?" appears only when the swap was marked
            // done but the pack still matches the snapshot.
            Comparison c = Comparison.Make(plan.Before, data.Packs, Now, plan.SwapDone);
            string afterSub = c.Kind == CompareKind.NoBefore ? "no snapshot yet"
                : c.Kind == CompareKind.Swapped ? "new battery found"
                : c.Kind == CompareKind.Same ? (plan.SwapDone ? "same battery?" : "snapshot saved")
                : c.Kind == CompareKind.NoBatteryNow ? "no battery now" : "unclear";
            stages.SetStage(StageAfter, stage == StageAfter, afterSub,
                c.Kind == CompareKind.Swapped ? (c.Tone == Tone.Good ? Tone.Good : Tone.Warn) : (c.Tone == Tone.Warn ? Tone.Warn : Tone.Neutral));
        }

        /// <summary>
        /// Marks the items ticked in the plan, then shows their progress on the tab. The tone is
        /// Good only when every item is done, which LINQ's All also reports for an empty list.
        /// </summary>
        private void SetTickStage(int index, List<TickItem> items)
        {
            Guidance.ApplyTicks(items, plan);
            stages.SetStage(index, stage == index, Guidance.Progress(items), items.All(i => i.Done) ? Tone.Good : Tone.Neutral);
        }

        /// <summary>
        /// Marks the plan's ticks on a freshly built list and returns that same list, for direct
        /// use in card setup.
        /// </summary>
        private List<TickItem> Ticked(List<TickItem> items) { Guidance.ApplyTicks(items, plan); return items; }

        /// <summary>
        /// Refreshes only the title note of the visible stage's tick card. The lists are rebuilt
        /// from Guidance with the current plan, so they match what the card shows.
        /// </summary>
        private void UpdateTickNotes()
        {
            if (stage == StageOrder) SetNote(orderTicks, Guidance.Order(MainPack, data.Machine, plan));
            if (stage == StagePrepare) SetNote(prepTicks, Guidance.Prepare(plan.Track, data.PlanBitLocker));
            if (stage == StageSwap) SetNote(stepTicks, Guidance.Steps(plan.Track));
            if (stage == StageAfter) SetNote(afterTicks, Guidance.After());
        }

        private void SetNote(TickCard card, List<TickItem> items)
        {
            // Invalidate repaints the title note without a relayout.
            card.TitleNote = Guidance.Progress(Ticked(items));
            card.Invalidate();
        }

        // ---- Cards for each stage -------------------------------------------

        private void RenderBattery(List<CardBase> cards)
        {
            MachineInfo m = data.Machine;
            if (data.Packs.Count == 0) { RenderNoBattery(m, cards); return; }

            SwellResult swell = SwellNow;
            Need n = Need.Assess(data.Packs, swell, Now);
            Pack p = MainPack;
            int idx = data.Packs.IndexOf(p);
            // On machines with more than one pack, the texts say which pack the health refers to,
            // using the 1-based position of MainPack.
            string pack = data.Packs.Count > 1 ? "Pack " + (idx + 1) + ", the weaker one. " : "";

            if (p.Health != null)
            {
                double h = p.Health.Value;
                // Below Need.NowBelow the tone is Bad, below Need.PlanBelow it is Warn, and
                // otherwise it is Good.
                Tone t = h < Need.NowBelow ? Tone.Bad : h < Need.PlanBelow ? Tone.Warn : Tone.Good;
                // The gauge is capped at 100, while the label keeps the reported value. A
                // relative-only pack gets no watt-hour sentence. Otherwise FullWh and DesignWh are
                // read, which requires both whenever Health is known and the pack is not relative.
                health.Set(Math.Min(100, h * 100), Fmt.Percent(h, 0), "of new", t,
                    pack + (p.Relative ? "Capacity reported without a unit." : "Holds " + Fmt.WattHours(p.FullWh.Value) + ", built for " + Fmt.WattHours(p.DesignWh.Value) + "."));
            }
            else
            {
                health.Set(null, "?", "not reported", Tone.Neutral, pack + "This battery doesn't give Windows a usable capacity.");
            }
            verdict.Set(n.Level, n.Headline, n.Summary,
                "Wear comes from the numbers the battery reports. Swelling can't be measured by Windows, only by your own look at the laptop.");

            // Priority: a recorded swelling sign beats the snapshot prompt, which beats the status
            // of an existing snapshot.
            if (swell == SwellResult.Danger)
            {
                snapshotNotice.Set(Tone.Bad, "You reported a swelling sign. Stop charging, shut the laptop down and follow the safety card.",
                    "Open the safety card", () => ShowStage(StageSwell, true));
            }
            else if (plan.Before == null)
            {
                snapshotNotice.Set(Tone.Info, "Planning a swap? Save a snapshot of this battery now, so the app can compare it with the new one afterwards." +
                    (data.Power.OnAc == true ? " If you unplug the charger for a minute first, it also measures the power draw." : ""),
                    "Save snapshot", SaveSnapshot);
            }
            else
            {
                bool swapped = Comparison.Make(plan.Before, data.Packs, Now, true).Kind == CompareKind.Swapped;
                // Good tone and a comparison button when the fitted pack differs from the
                // snapshot. Otherwise the button text passed is null.
                snapshotNotice.Set(swapped ? Tone.Good : Tone.Info,
                    "Snapshot of the old battery saved on " + plan.Before.Taken.ToString("d MMM yyyy", C) + "." +
                    (swapped ? " A different battery is in the laptop now." : " After the swap, open the app again to compare."),
                    swapped ? "See the comparison" : null, () => ShowStage(StageAfter, true));
            }

            health.Span = wide ? 3 : 6;
            verdict.Span = wide ? 9 : 6;
            reasons.SetItems(n.Reasons.Select(ToItem));
            cards.Add(health); cards.Add(verdict); cards.Add(snapshotNotice);

            // Totals over all packs. Any pack without a value, or a total of 0, gives null, and
            // then the runtime card is left out and the reasons take the full width.
            double? full = Sum(data.Packs, x => x.FullWh), design = Sum(data.Packs, x => x.DesignWh);
            bool anyRuntime = full != null && design != null;
            reasons.Span = !anyRuntime ? 12 : (wide ? 7 : 6);
            runtimeNow.Span = wide ? 5 : 6;
            cards.Add(reasons);
            if (anyRuntime)
            {
                bool measured;
                // Passing no snapshot means the estimate uses the live median, the demo 9.6 W or
                // the 10 W example, never the snapshot's draw.
                double draw = Draw(null, out measured);
                // `full` is above 0 here because Sum returns null otherwise. Example: design 41 Wh
                // and full 21.3 Wh give a ratio of about 1.92. That is at least 1.1, so the card
                // promises a longer runtime, and at 1.67 or more the current bar is red. From 1.25
                // it would be amber, which matches about 80% capacity left. Below 1.1 the card
                // says a new one would hardly run longer.
                double ratio = design.Value / full.Value;
                runtimeNow.Set(ratio >= 1.1 ? "A new one could run about " + Comparison.Times(ratio) + " as long" : "A new one would hardly run longer",
                    ratio >= 1.1 ? Tone.Info : Tone.Good, new[]
                    {
                        new Bar("This battery, fully charged", Fmt.Duration(Comparison.Runtime(full.Value, draw)), full.Value,
                            ratio >= 1.67 ? Palette.Red : ratio >= 1.25 ? Palette.Amber : Palette.Green),
                        new Bar("A new one of the original size", Fmt.Duration(Comparison.Runtime(design.Value, draw)), design.Value, Palette.Green)
                    }, "Estimate: capacity divided by a power draw of " + Fmt.Watts(draw) + (measured ? ", measured on battery." : ", an example. Unplug the charger for a minute to measure yours.") + " Real use goes up and down.");
                cards.Add(runtimeNow);
            }

            bool two = data.Packs.Count > 1;
            // The first pack always fills `facts1`. A second pack goes into `facts2`. Further
            // packs are only counted in the second title, for example "Pack 2 of 3".
            FillFacts(facts1, data.Packs[0], two ? "Pack 1" : "What the battery reports", !two);
            facts1.Span = two ? 6 : 12;
            cards.Add(facts1);
            if (two)
            {
                FillFacts(facts2, data.Packs[1], data.Packs.Count > 2 ? "Pack 2 of " + data.Packs.Count : "Pack 2", false);
                facts2.Span = 6;
                cards.Add(facts2);
            }

            // Relies on the order of NeedLevel: Plan and everything above it gets the stronger
            // button text.
            SetBatteryCta(n.Level >= NeedLevel.Plan ? "Find the right battery" : "Batteries for this laptop");
            cards.Add(batteryCta);
        }

        /// <summary>
        /// Explains the missing battery, checked in this order: virtual machine, then laptop, then
        /// anything else, including an unknown machine, which gets the desktop text. It then lists
        /// what is known about this PC in `facts1`.
        /// </summary>
        private void RenderNoBattery(MachineInfo m, List<CardBase> cards)
        {
            string body = m != null && m.IsVirtualMachine
                ? "This looks like a virtual machine, which has no battery of its own. Run the app on the laptop itself, or open the demo to see what it shows."
                : m != null && m.IsLaptop
                    ? "This looks like a laptop, but Windows reports no battery. The pack may be missing, disconnected or completely dead, and a dead pack is a good reason to replace it. The swelling check and the checklists work without battery data."
                    : "This looks like a desktop PC. Run the app on the laptop whose battery you want to replace. You can also use the swelling check and the checklists here and save them as a plan for another laptop, or open the demo to see what the app shows on a laptop.";
            message.Set(Tone.Info, "No laptop battery found", body, false);
            message.AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, ToggleDemo);
            message.AddAction("Swelling check", ButtonKind.Secondary, Glyphs.Shield, () => ShowStage(StageSwell, true));
            message.AddAction("Try again", ButtonKind.Secondary, Glyphs.Refresh, Start);
            cards.Add(message);

            // `facts1` is reused with a different title. FillFacts sets the title again the next
            // time a pack is shown.
            facts1.Title = "This PC";
            facts1.Span = 12;
            facts1.Clear();
            facts1.Add("Computer", m == null ? null : m.DisplayName);
            facts1.Add("Type", m == null ? null : m.IsVirtualMachine ? "Virtual machine" : m.IsLaptop ? "Laptop" : "Desktop");
            facts1.Add("Laptop battery", m != null && m.HasUps ? "none (a UPS is connected, which is not a laptop battery)" : "none reported by Windows");
            // An OsBuild of 0 means unknown and leaves the value empty. Builds from 22000 are
            // named Windows 11, so build 22631 shows "Windows 11, build 22631" plus the display
            // version when there is one.
            facts1.Add("Windows", m == null || m.OsBuild == 0 ? null : (m.OsBuild >= 22000 ? "Windows 11" : "Windows 10") + (m.OsDisplayVersion == null ? "" : " " + m.OsDisplayVersion) + ", build " + m.OsBuild.ToString(C));
            cards.Add(facts1);
        }

        /// <summary>
        /// Fills a facts card from PlanExport.Facts, the same facts the exported plan uses. Only
        /// the "Wear" row gets a tone: over 0.4 is Bad, over 0.2 is Warn, and otherwise Good. For
        /// example, 0.48 is Bad and exactly 0.2 is Good.
        /// </summary>
        private static void FillFacts(KeyValueCard card, Pack p, string title, bool twoColumns)
        {
            card.Title = title;
            card.AllowTwoColumns = twoColumns;
            card.Clear();
            foreach (KeyValuePair<string, string> f in PlanExport.Facts(p))
                card.Add(f.Key, f.Value, f.Key == "Wear" && p.Wear != null ? (p.Wear.Value > 0.4 ? Tone.Bad : p.Wear.Value > 0.2 ? Tone.Warn : Tone.Good) : Tone.Neutral);
        }

        /// <summary>
        /// Turns a finding into a card item, upper-casing only the first character of the title and
        /// keeping its value.
        /// </summary>
        private static Item ToItem(Finding f)
        {
            return new Item(f.Tone, Char.ToUpperInvariant(f.Title[0]) + f.Title.Substring(1), f.Detail) { Value = f.Value };
        }

        /// <summary>
        /// Adds up a per-pack value. Packs of 30 and 20 give 50. Any null gives null, and a total
        /// of 0 also gives null, so callers can divide by the result.
        /// </summary>
        private static double? Sum(IEnumerable<Pack> packs, Func<Pack, double?> f)
        {
            double t = 0;
            foreach (Pack p in packs)
            {
                double? v = f(p);
                if (v == null) return null;
                t += v.Value;
            }
            return t > 0 ? t : (double?)null;
        }

        /// <summary>The draw used for runtime estimates: the snapshot if there is one, else this PC, else the example.</summary>
        private double Draw(Snapshot before, out bool measured)
        {
            // `measured` starts true and becomes false only for the 10 W example. The demo's 9.6 W
            // counts as measured.
            measured = true;
            if (before != null && before.DrawW != null) return before.DrawW.Value;
            double? m = meter.MedianW;
            if (m != null && !demo) return m.Value;
            if (demo) return 9.6;
            measured = false;
            return ExampleDrawW;
        }

        /// <summary>
        /// Configures the battery link card. It sends the typed part number when it normalizes to
        /// at least 4 characters, otherwise the one found in the pack name. It also sends the
        /// capacity rounded to whole Wh (for example 41.04 becomes "41") and the machine details
        /// when the laptop name is known.
        /// </summary>
        private void SetBatteryCta(string button)
        {
            Pack p = MainPack;
            string model = LaptopName;
            string typed = (plan.Field("pn") ?? "").Trim();
            string pn = Spec.Normalize(typed).Length >= 4 ? typed : p == null ? null : Spec.PartNumber(p.Name);
            double? wh = Guidance.Wh(p, plan);
            batteryCta.Set(model == null ? "Find the right battery" : "Batteries for your " + model,
                "Compatible batteries with their part numbers, volts and capacity, so you can check them against your list before you order.",
                button, "Specs explained");
            // The values are captured when the card is rendered, so the link reflects the plan as
            // of the last render of this stage.
            batteryCta.PrimaryAction = () =>
            {
                Dictionary<string, string> q = model == null ? new Dictionary<string, string>() : SiteLinks.Machine(data.Machine);
                if (pn != null) q["pn"] = pn;
                if (wh != null) q["wh"] = Math.Round(wh.Value).ToString("0", C);
                Links.Open(this, SiteLinks.Url("battery", q));
            };
            batteryCta.SecondaryAction = () => Links.Open(this, SiteLinks.Url("guide", SiteLinks.Query("topic", "battery-specs-explained")));
        }

        /// <summary>
        /// Lists every "yes" answer on the safety card. The unplug warning is added only for real
        /// data with a pack while the charger is connected.
        /// </summary>
        private void RenderSafety()
        {
            string signs = "You answered yes to: " + String.Join("; ", Swell.Signs(plan.Answers, Answer.Yes).ToArray()) + ". One sign is enough to stop. A wrong click? Change the answer in the swelling check.";
            safety.Set(signs, data.Packs.Count > 0 && !data.Demo && data.Power.OnAc == true ? "The charger is connected to this laptop right now. Unplug it." : null);
        }

        /// <summary>
        /// Builds the swelling check. Under Danger it shows the safety card and the questions, with
        /// a re-answer offer when a different pack is fitted. Otherwise it shows a note that
        /// Windows cannot detect swelling, at most one status notice, and the questions.
        /// </summary>
        private void RenderSwell(List<CardBase> cards)
        {
            questions.Load(plan.Answers);
            int left = Swell.Left(plan.Answers);
            // For example, 3 open questions show "3 left", and 0 shows "all answered".
            questions.TitleNote = left == 0 ? "all answered" : left + " left";
            SwellResult result = SwellNow;

            if (result == SwellResult.Danger)
            {
                if (Swapped)
                {
                    swellNotice.Set(Tone.Info, "A different battery is in the laptop now. If a professional has replaced the swollen one, look again and answer the questions for the new battery.",
                        "Answer again", ClearAnswers);
                    cards.Add(swellNotice);
                }
                RenderSafety();
                cards.Add(safety);
                cards.Add(questions);
                return;
            }

            blindNotice.Set(Tone.Info, "Windows can't see swelling. No app can: there is no sensor for it. This check is only as good as your look at the laptop, so take two minutes in good light.");
            cards.Add(blindNotice);

            // Notice priority: answers about a replaced pack, then stale answers, then a plain "no
            // signs" caveat, then "not sure". Incomplete and unstarted checks get no notice.
            if (result == SwellResult.NoSigns && Swapped && AnsweredForOldPack)
            {
                swellNotice.Set(Tone.Warn, "A different battery is in the laptop now, and these answers are about the old one. Look again and answer for the new battery.", "Answer again", ClearAnswers);
                cards.Add(swellNotice);
            }
            else if (result == SwellResult.NoSigns && Swell.IsStale(plan.AnsweredOn, Now))
            {
                swellNotice.Set(Tone.Warn, "These answers are from " + plan.AnsweredOn.Value.ToString("d MMM yyyy", C) + ". Look again before you rely on them.", "Answer again", ClearAnswers);
                cards.Add(swellNotice);
            }
            else if (result == SwellResult.NoSigns)
            {
                swellNotice.Set(Tone.Info, "No signs were reported. That doesn't prove anything about the inside: an internal pack can begin to swell where you can't see it. Repeat the check every month or so, and at once when something about the case, the touchpad or the smell changes.", "Answer again", ClearAnswers);
                cards.Add(swellNotice);
            }
            else if (result == SwellResult.NotSure)
            {
                swellNotice.Set(Tone.Warn, "Not sure about: " + String.Join("; ", Swell.Signs(plan.Answers, Answer.NotSure).ToArray()) +
                    ". Treat it as a possible warning: don't charge the laptop unattended and have someone with experience look at it before you open it.",
                    "Answer again", ClearAnswers);
                cards.Add(swellNotice);
            }
            cards.Add(questions);
        }

        /// <summary>
        /// Builds the Order stage: a danger notice when needed, the typed label fields, a
        /// comparison of the old and new volts and capacity, the pre-order checklist and the
        /// battery link.
        /// </summary>
        private void RenderOrder(List<CardBase> cards)
        {
            Pack p = MainPack;
            if (SwellNow == SwellResult.Danger)
            {
                orderNotice.Set(Tone.Bad, "You reported a swelling sign. Keep the laptop off, do this on another device and let a professional fit the new battery.", "Open the safety card", () => ShowStage(StageSwell, true));
                cards.Add(orderNotice);
            }

            // The labels card reads the saved values and the hint texts through these callbacks,
            // so hints come from the current main pack.
            labels.Load(key => plan.Field(key), key => Cue(key, p));
            cards.Add(labels);

            // Compares the old pack's volts and Wh, from typed fields or pack data as Guidance
            // decides, with the new values typed in. The card appears only when the check returns
            // findings.
            List<Finding> checks = Spec.CheckCandidate(Guidance.Volts(p, plan), Guidance.Wh(p, plan), plan.Field("newvolts"), plan.Field("newwh"));
            if (checks.Count > 0)
            {
                List<Item> items = checks.Select(ToItem).ToList();
                items.Add(new Item(Tone.Info, "Volts and capacity are only half of it", "The connector, the shape and the screw holes have to match as well. Go through the list below.") { Glyph = Glyphs.Info });
                candidate.SetItems(items);
                cards.Add(candidate);
            }

            List<TickItem> todo = Ticked(Guidance.Order(p, data.Machine, plan));
            orderTicks.TitleNote = Guidance.Progress(todo);
            orderTicks.SetItems(todo);
            cards.Add(orderTicks);

            SetBatteryCta("Find the right battery");
            cards.Add(batteryCta);
        }

        /// <summary>
        /// Hint text for an empty label field. It prefers values read from the pack and falls back
        /// to generic examples. Volts are looked up with an empty Plan, so the hint ignores typed
        /// values and comes from the pack alone.
        /// </summary>
        private string Cue(string key, Pack p)
        {
            if (key == "pn") return p == null ? "from the label" : (Spec.PartNumber(p.Name) ?? "from the label");
            if (key == "volts")
            {
                double? v = p == null ? null : Guidance.Volts(p, new Plan());
                return v == null ? "e.g. 11.4 V" : Spec.Volts(v.Value);
            }
            if (key == "wh") return p != null && p.DesignWh != null ? Fmt.WattHours(p.DesignWh.Value) : "Wh or mAh";
            // Any key not handled above, other than "newvolts", gets the capacity hint.
            return key == "newvolts" ? "e.g. 11.4 V" : "Wh or mAh";
        }

        /// <summary>
        /// Fills the live Windows checks. Items with Warn tone are counted for the title, so 2
        /// gives the plural "things to do". The intro warns when no pack is found and the machine
        /// is not a laptop.
        /// </summary>
        private void RenderLive()
        {
            List<TickItem> checks = Guidance.LiveChecks(data, plan.Track, plan.Before != null);
            int warn = checks.Count(i => i.Tone == Tone.Warn);
            liveTicks.Intro = data.Packs.Count == 0 && LaptopName == null
                ? "These rows describe this PC, not the laptop you want to repair. Run the app there for its own values." : null;
            liveTicks.TitleNote = warn == 0 ? "nothing to fix" : Fmt.Plural(warn, "thing to do", "things to do");
            liveTicks.SetItems(checks);
        }

        private void RenderPrepare(List<CardBase> cards)
        {
            // Under Danger the preparation steps are replaced by the safety card alone.
            if (SwellNow == SwellResult.Danger) { RenderSafety(); cards.Add(safety); return; }

            track.Load(plan.Track);
            cards.Add(track);
            RenderLive();
            cards.Add(liveTicks);

            List<TickItem> todo = Ticked(Guidance.Prepare(plan.Track, data.PlanBitLocker));
            prepTicks.TitleNote = Guidance.Progress(todo);
            prepTicks.SetItems(todo);
            cards.Add(prepTicks);
        }

        /// <summary>
        /// Builds the Swap stage: the safety card only under Danger. Otherwise it shows a warning
        /// when the swelling check is unfinished, unsure or stale, the track picker, the step list
        /// once a track is chosen, and the guide link.
        /// </summary>
        private void RenderSwap(List<CardBase> cards)
        {
            SwellResult result = SwellNow;
            if (result == SwellResult.Danger) { RenderSafety(); cards.Add(safety); return; }
            // The NoSigns text below is reached only when the answers are stale, because fresh
            // NoSigns answers skip this block.
            if (result != SwellResult.NoSigns || Swell.IsStale(plan.AnsweredOn, Now))
            {
                orderNotice.Set(Tone.Warn,
                    result == SwellResult.NotSure ? "You were not sure about a swelling sign. Have someone with experience look at the laptop before you open it."
                        : result == SwellResult.NoSigns ? "Your swelling check is more than a month old. Repeat it before you open the laptop."
                            : "Finish the swelling check before you open the laptop.",
                    "Swelling check", () => ShowStage(StageSwell, true));
                cards.Add(orderNotice);
            }

            track.Load(plan.Track);
            cards.Add(track);

            // Steps, and the advice to save the plan first, appear only after a track is chosen.
            if (plan.Track != SwapTrack.None)
            {
                swapNotice.Set(Tone.Info, "The laptop is off during the swap, so you can't read this page then. Print the plan or put it on your phone first.", "Save plan", SavePlan);
                cards.Add(swapNotice);
                List<TickItem> steps = Ticked(Guidance.Steps(plan.Track));
                stepTicks.Title = plan.Track == SwapTrack.Removable ? "Swap a removable pack" : "Swap an internal pack";
                stepTicks.Intro = "General steps. The service manual for your exact model wins wherever it differs. Not comfortable with a step? A repair shop can do it.";
                stepTicks.TitleNote = Guidance.Progress(steps);
                stepTicks.SetItems(steps);
                cards.Add(stepTicks);
            }

            guideCta.Set("Guide: replace a laptop battery", "Tools, internal and removable packs and how to recycle the old one, on one page you can open on your phone.", "Open the guide");
            guideCta.PrimaryAction = () => Links.Open(this, SiteLinks.Url("guide", SiteLinks.Query("topic", "replace-laptop-battery-safely")));
            cards.Add(guideCta);
        }

        /// <summary>
        /// Builds the After stage. Without a snapshot it explains why nothing can be compared. With
        /// one, it shows the comparison verdict, the line-by-line table, the runtime card and
        /// findings. The after-swap checklist, the verifier link and the plan actions always
        /// follow.
        /// </summary>
        private void RenderAfter(List<CardBase> cards)
        {
            Comparison c = Comparison.Make(plan.Before, data.Packs, Now, plan.SwapDone);
            if (c.Kind == CompareKind.NoBefore)
            {
                if (data.Packs.Count > 0)
                {
                    message.Set(Tone.Info, "Save a snapshot before the swap", "The app then compares the old and the new battery: capacity, wear, cycles, voltage, name and the change in runtime. Without a snapshot there is nothing to compare with. Already swapped? New Battery Verifier checks the new pack against its label.", false);
                    message.AddAction("Save snapshot now", ButtonKind.Primary, Glyphs.Save, SaveSnapshot);
                    message.AddAction("New Battery Verifier", ButtonKind.Secondary, Glyphs.Globe, OpenVerifier);
                }
                else
                {
                    message.Set(Tone.Info, "Nothing to compare here", "Windows reports no laptop battery on this PC. Run the app on the laptop, save a snapshot before the swap, and it compares the old battery with the new one afterwards.", false);
                    message.AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, ToggleDemo);
                }
                cards.Add(message);
            }
            else
            {
                result.SetPlain(c.Tone, c.Headline, c.Summary, "The app doesn't read serial numbers. It compares the name, the maker, the capacity, the cycles and the dates the battery reports.");
                cards.Add(result);
                if (c.Lines.Count > 0)
                {
                    compare.Title = c.Kind == CompareKind.Same ? "Snapshot against now" : "Old battery against new battery";
                    compare.Set("Snapshot, " + plan.Before.Taken.ToString("d MMM", C), "Now", c.Lines);
                    // RenderRuntime fills the runtime card and reports whether it has anything to
                    // show. The table takes 7 columns next to it when wide, otherwise 12.
                    bool runtime = RenderRuntime(c);
                    compare.Span = runtime && wide ? 7 : 12;
                    runtimeCompare.Span = wide ? 5 : 12;
                    cards.Add(compare);
                    if (runtime) cards.Add(runtimeCompare);
                }
                if (c.Findings.Count > 0)
                {
                    findings.SetItems(c.Findings.Select(ToItem));
                    cards.Add(findings);
                }
            }

            List<TickItem> after = Ticked(Guidance.After());
            afterTicks.TitleNote = Guidance.Progress(after);
            afterTicks.SetItems(after);
            // Half width when the findings card sits beside it as a 6+6 pair, otherwise full
            // width.
            afterTicks.Span = c.Findings.Count > 0 ? 6 : 12;
            cards.Add(afterTicks);

            verifierCta.Set("Is the new battery what the seller promised?", "New Battery Verifier compares the label with what the battery reports. Battery Analyzer keeps an eye on its wear later on. Both are free.", "New Battery Verifier", "Battery Analyzer");
            verifierCta.PrimaryAction = OpenVerifier;
            verifierCta.SecondaryAction = () => Links.Open(this, AppInfo.SiteUrl("/battery-analyzer"));
            cards.Add(verifierCta);

            // The plan actions appear only when the plan holds something. The snapshot row needs
            // both a snapshot and a pack in the laptop.
            if (!plan.IsEmpty)
            {
                List<Item> rows = new List<Item>();
                if (plan.Before != null && data.Packs.Count > 0)
                    rows.Add(new Item(Tone.Info, "Snapshot from " + plan.Before.Taken.ToString("d MMM yyyy", C),
                        (plan.Before.DrawW != null ? "Power draw measured then: " + Fmt.Watts(plan.Before.DrawW.Value) + ". " : "Power draw not measured yet. Use the laptop on battery for a minute with this app open. ") +
                        "Saving a new one replaces it.") { Glyph = Glyphs.Battery }.WithAction("Save a new one", Glyphs.Save, SaveSnapshot));
                rows.Add(new Item(Tone.Info, "Start over", "Deletes the snapshot, ticks, answers and notes, for example for another swap later.") { Glyph = Glyphs.Refresh }.WithAction("Start over", null, StartOver));
                planCard.SetItems(rows);
                cards.Add(planCard);
            }
        }

        private void OpenVerifier() { Links.Open(this, AppInfo.SiteUrl("/apps/new-battery-verifier")); }

        /// <summary>
        /// Fills `runtimeCompare` and returns false when there is nothing to show. Both runtimes
        /// use one draw, preferring the snapshot's measured draw, so the bars differ only by
        /// capacity.
        /// </summary>
        private bool RenderRuntime(Comparison c)
        {
            if (c.TotalBeforeWh == null || c.TotalAfterWh == null) return false;
            bool measured;
            double draw = Draw(plan.Before, out measured);
            string how = "Estimate: full-charge capacity divided by the same power draw, " + Fmt.Watts(draw) + (measured ? ", measured on battery." : ", an example because yours wasn't measured.") + " Real use goes up and down.";
            double oldWh = c.TotalBeforeWh.Value, newWh = c.TotalAfterWh.Value;
            double? design = Sum(plan.Before.Packs, p => p.DesignWh);
            List<Bar> bars = new List<Bar>();
            bars.Add(new Bar("Old battery", Fmt.Duration(Comparison.Runtime(oldWh, draw)), oldWh, Palette.Amber));

            if (c.Kind == CompareKind.Same)
            {
                // When the same pack is still fitted, the only useful comparison is against its
                // design capacity. Without that value the card is skipped.
                if (design == null) return false;
                bars.Add(new Bar("A new one of the original size", Fmt.Duration(Comparison.Runtime(design.Value, draw)), design.Value, Palette.Green));
                runtimeCompare.Set("A new one could run about " + Comparison.Times(design.Value / oldWh) + " as long", Tone.Info, bars, how);
                return true;
            }

            // The new bar is green when it holds at least the old capacity, otherwise red. The
            // faint bar shows the old pack's design capacity when known.
            bars.Add(new Bar("New battery", Fmt.Duration(Comparison.Runtime(newWh, draw)), newWh, newWh >= oldWh ? Palette.Green : Palette.Red));
            if (design != null) bars.Add(new Bar("Old battery when it was new", Fmt.Duration(Comparison.Runtime(design.Value, draw)), design.Value, Palette.Faint));

            TimeSpan delta = Comparison.Runtime(Math.Abs(newWh - oldWh), draw);
            // The headline uses a 3% band. Example: old 40 Wh and new 41 Wh give 41/40 - 1 =
            // 0.025, which reads as "about the same". The tone is Warn, since 41 is neither at
            // least 41.2 (103%) nor below 38.8 (97%).
            runtimeCompare.Set(Math.Abs(newWh / oldWh - 1) < 0.03 ? "About the same runtime"
                : newWh > oldWh ? "About " + Fmt.Duration(delta) + " more per charge"
                : "About " + Fmt.Duration(delta) + " less per charge",
                newWh >= oldWh * 1.03 ? Tone.Good : newWh < oldWh * 0.97 ? Tone.Bad : Tone.Warn, bars, how);
            return true;
        }

        // ---- Export ---------------------------------------------------------

        private void CopyPlan()
        {
            if (data == null) return;
            labels.Flush();
            if (CopyText(PlanExport.Text(data, plan, Now))) Flash(copyButton, "Copied");
        }

        /// <summary>
        /// Builds the swollen-battery advice as plain text: numbered do-steps, then a dash list of
        /// don'ts, then the emergency line. The confirmation flashes on the header Copy button.
        /// </summary>
        private void CopySafety()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Possible swollen laptop battery");
            sb.AppendLine();
            for (int i = 0; i < Guidance.SwollenDo.Length; i++) sb.AppendLine((i + 1) + ". " + Guidance.SwollenDo[i]);
            sb.AppendLine();
            sb.AppendLine("Never do this:");
            foreach (string d in Guidance.SwollenDont) sb.AppendLine("- " + d);
            sb.AppendLine();
            sb.AppendLine("Smoke, hissing, popping, a sudden bulge or a battery too hot to touch: move everyone away, don't touch it and call the emergency services.");
            if (CopyText(sb.ToString())) Flash(copyButton, "Copied");
        }

        private bool CopyText(string text)
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // The user sees a warning and the caller gets false.
            try { Clipboard.SetText(text); return true; }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                MessageBox.Show(this, "The clipboard is busy: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Shows a temporary label. Restarting the timer means the original labels come back 1.8 s
        /// after the last flash.
        /// </summary>
        private void Flash(FlatButton b, string text)
        {
            Header.Relabel(b, text);
            relabelTimer.Stop();
            relabelTimer.Start();
        }

        /// <summary>
        /// Writes the plan as an HTML page (the default) or as text, then offers to open it with
        /// the program associated with its file type.
        /// </summary>
        private void SavePlan()
        {
            if (data == null) return;
            labels.Flush();
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Title = "Save the battery replacement plan";
                d.Filter = "Printable page (*.html)|*.html|Text file (*.txt)|*.txt";
                // The suggested name carries `Now`, so demo files get the sample's date.
                d.FileName = "battery-replacement-plan-" + Now.ToString("yyyy-MM-dd", C);
                d.DefaultExt = "html";
                d.AddExtension = true;
                d.OverwritePrompt = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Text is chosen either by the second filter or by a typed ".txt" name under the
                // HTML filter.
                bool text = d.FilterIndex == 2 || d.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                try
                {
                    // UTF8Encoding(true) writes a byte order mark, so text files start with one
                    // and HTML files do not.
                    File.WriteAllText(d.FileName, text ? PlanExport.Text(data, plan, Now) : PlanExport.Html(data, plan, Now), new UTF8Encoding(text));
                }
                catch (Exception ex)
                {
                    // Only file-system and path errors become a warning. Any other exception is
                    // rethrown.
                    if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)) throw;
                    MessageBox.Show(this, "Could not save the plan: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Flash(saveButton, "Saved");
                if (MessageBox.Show(this, "The plan is saved. Open it now, for example to print it?", AppInfo.ProductName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // UseShellExecute opens the file with its associated program. When Windows has
                    // no such association, the Win32Exception is shown as a warning.
                    ProcessStartInfo open = new ProcessStartInfo(d.FileName);
                    open.UseShellExecute = true;
                    using (Process.Start(open)) { }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    MessageBox.Show(this, "Could not open the file: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
