/*
 * Tests the main window end to end. Each test opens it through Win with command-line arguments,
 * some first writing a plan.json into the data folder. It then works the controls through Harness
 * clicks, key presses, typing and dialog answers, and reads back the stage, the cards, the tab
 * notes and the plan file. The --stage argument counts from 1 while Stage counts from 0, so
 * --stage 3 opens stage 2. Harness.Answering runs an action and returns the text of each dialog it
 * answered, in order, with the replies given.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Replace.Tests
{
    /// <summary>
    /// One test for each job of the window (shared/JOBS.md), done the way a user does it: the
    /// window opened with the user's arguments, clicks and keys on its controls, and what it then
    /// shows and keeps in plan.json.
    /// </summary>
    public sealed class Window
    {
        /// <summary>
        /// Dates in the plan, answeredOn and a snapshot's taken, are compared against today's date
        /// in this invariant form.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        [Fact]
        public void Job01_StartReadsThisLaptopIntoTheBatteryStage()
        {
            // With no arguments the window reads the laptop it runs on, here a Dell Latitude 5490
            // with 66% health, and opens on stage 0.
            using (Win w = new Win())
            {
                Assert.Equal("Dell Latitude 5490", w.Subtitle);
                Assert.Equal(0, w.Stage);
                Assert.Contains("66%", Harness.Shows(w.Card("Battery health")));
                Assert.Contains("Plan a replacement", Harness.Shows(w.Card("Does it need replacing?")));
                Assert.Contains("Charge cycles | Within the 300 to 1,000 cycles", Harness.Shows(w.Card("Why")));
                Assert.Contains("about 1.5 times as long", Harness.Shows(w.Card("Runtime: now and with a new battery")));
                Assert.Contains("Voltage now | 12.41 V", Harness.Shows(w.Card("What the battery reports")));
                Assert.Contains("Batteries for your Dell Latitude 5490", Harness.Shows(w.Card<CtaCard>()));
                Assert.Equal("66% health", w.Tab(0).Note);
            }
        }

        [Fact]
        public void Job02_DemoSwitchesItsCasesAndSavesNothing()
        {
            // The swollen demo case opens on stage 1 with the safety card. Nothing in this test,
            // ticks or switches, may leave a plan.json behind.
            using (Win w = new Win("--demo", "--demo-case", "swollen"))
            {
                Assert.Equal("HP Laptop 15-da0xxx · demo", w.Subtitle);
                Assert.Equal(1, w.Stage);
                Assert.Single(w.Cards.OfType<SafetyCard>());
                Harness.Click(w.Button("Show after the swap"));
                Assert.Equal(5, w.Stage);
                w.CardShowing("Demo data: the same laptop after the swap");
                // A tick made in the demo, which the last check proves is never written to disk.
                Harness.Click(w.Row("Old battery taken to a battery collection point"));
                Harness.Click(w.Button("Show before the swap"));
                Assert.Equal(0, w.Stage);
                Assert.Contains("52%", Harness.Shows(w.Card("Battery health")));

                Harness.Click(w.Button("My PC"));
                w.Loaded("this laptop after the demo");
                Assert.Equal("Dell Latitude 5490", w.Subtitle);
                Harness.Click(w.Button("Demo"));
                Assert.Equal("HP Laptop 15-da0xxx · demo", w.Subtitle);
                Assert.False(File.Exists(w.PlanFile));
            }
        }

        [Fact]
        public void Job03_StagesFollowTabsButtonsKeysAndTheWindowsWidth()
        {
            // Tabs and the Next and Back buttons move by index. After Tab(4), Next goes to 5 and
            // Back returns to 4.
            using (Win w = new Win("--stage", "3"))
            {
                Assert.Equal(2, w.Stage);
                Assert.Single(w.Cards.OfType<LabelCard>());
                Harness.Click(w.Tab(4));
                Assert.Single(w.Cards.OfType<TrackCard>());
                Harness.Click(w.Button("Next: After"));
                Assert.Equal(5, w.Stage);
                Harness.Click(w.Button("Back: Swap"));
                Assert.Equal(4, w.Stage);
                // A ticked row keeps the focus; once its stage is gone, the keys must reach a control still shown.
                Harness.Choose(Harness.All<Segments>(w.Card<TrackCard>()).Single(), "Internal pack");
                Harness.Click(w.Row("Undo the bottom screws"));
                Assert.True(w.Row("Undo the bottom screws").Focused);
                Harness.Shortcut(w.Form, Keys.Control | Keys.D6);
                Assert.Contains(w.Cards, c => c.ContainsFocus);
                // Ctrl with a digit opens that stage counted from 1, like --stage. Ctrl+2 shows
                // the question card of stage 1, and Ctrl+1 below shows stage 0.
                Harness.Shortcut(w.Form, Keys.Control | Keys.D2);
                Assert.Single(w.Cards.OfType<QuestionCard>());
                // F5 reads the laptop again and stays on the stage shown, stage 1 here.
                Harness.Shortcut(w.Form, Keys.F5);
                w.CardShowing("Capacity, cycles, charger, encryption and pending updates.");
                w.Loaded("the reading after F5");
                Assert.Equal(1, w.Stage);

                Harness.Shortcut(w.Form, Keys.Control | Keys.D1);
                Assert.Equal(3, w.Card("Battery health").Span);
                // Narrowing the window widens the cards from a span of 3 to 6. Until keeps
                // checking, since the new layout is not in place at once.
                w.Form.Width = 800;
                Harness.Until(() => w.Card("Battery health").Span == 6, "the narrow layout");
                Assert.Equal(6, w.Card("Does it need replacing?").Span);
            }
        }

        [Fact]
        public void Job04_SwellingAnswersAreSavedAndAYesOpensTheSafetyCard()
        {
            using (Win w = new Win("--stage", "2"))
            {
                Segments[] questions = Harness.All<Segments>(w.Card<QuestionCard>()).ToArray();
                // A Yes to the first question, saved under the key touchpad, is enough to bring up
                // the safety card and change the tab note.
                Harness.Choose(questions[0], "Yes");
                Assert.Single(w.Cards.OfType<SafetyCard>());
                Assert.Equal("signs reported", w.Tab(1).Note);
                Assert.Equal("{\"touchpad\":\"Yes\"}", w.Saved("answers"));
                // Answering also stamps answeredOn with today's date. Answer again, below, empties
                // the answers and clears it.
                Assert.Equal(Today, w.Plan["answeredOn"]);
                Harness.Click(w.Button("Copy these steps"));
                Assert.StartsWith("Possible swollen laptop battery", Clipboard.GetText());

                foreach (Segments q in questions) Harness.Choose(q, "No");
                Assert.Empty(w.Cards.OfType<SafetyCard>());
                Assert.Equal("no signs reported", w.Tab(1).Note);
                Harness.Click(w.Button("Answer again"));
                Assert.Equal("{}", w.Saved("answers"));
                Assert.Null(w.Plan["answeredOn"]);
                Assert.Equal("not done yet", w.Tab(1).Note);
            }
        }

        [Fact]
        public void Job05_LabelBoxesAreSavedAsTypedAndCheckTheBatteryFound()
        {
            using (Win w = new Win("--stage", "3"))
            {
                Assert.Contains("Old pack: part number | MXV9V", Harness.Shows(w.Card<LabelCard>()));
                TextBox[] boxes = Harness.All<TextBox>(w.Card<LabelCard>()).ToArray();
                // The trailing space typed here is not kept; the saved value is "7FHHV". The saved
                // fields list newvolts before pn, although pn was typed first.
                Harness.Type(boxes.Single(b => b.AccessibleName == "Old pack: part number"), "7FHHV ");
                Harness.Type(boxes.Single(b => b.AccessibleName == "New one: volts"), "7.6 V");
                Assert.Equal("{\"newvolts\":\"7.6 V\",\"pn\":\"7FHHV\"}", w.Saved("fields"));
                // 7.6 V is rejected as a different voltage class from the old pack, and the order
                // check repeats the part number typed.
                Assert.Contains("Different voltage class: do not buy it", Harness.Shows(w.Card("Old pack against the one you found")));
                Assert.Contains("You typed \"7FHHV\"", Harness.Shows(w.Card("Check these before you order")));

                // In a test run the browser cannot be opened, so each link click shows one dialog
                // holding the address, which is checked here; Job14 checks that text in full.
                Assert.Contains("/guide?topic=find-laptop-battery-part-number",
                    Harness.Answering(() => Harness.Click(w.Button("Where to find it")), Harness.Ok).Single());
                // The part link carries this laptop's maker, model and product with spaces as %20,
                // the typed part number, and wh=42.
                Assert.EndsWith("/battery?maker=Dell%20Inc.&model=Latitude%205490&product=Latitude%205490&pn=7FHHV&wh=42",
                    Harness.Answering(() => Harness.Click(w.Button("Find the right battery")), Harness.Ok).Single());
            }
        }

        [Fact]
        public void Job06_PrepareTakesTheTrackTheLiveChecksAndTheSnapshot()
        {
            using (Win w = new Win("--stage", "4"))
            {
                // The chosen track is saved at once as the plan member track: Internal for
                // "Internal pack".
                Harness.Choose(Harness.All<Segments>(w.Card<TrackCard>()).Single(), "Internal pack");
                Assert.Equal("Internal", w.Plan["track"]);
                Assert.Contains("Tools ready", Harness.Shows(w.Card("Get ready")));
                // An 87% charge shows with the warning tone.
                Assert.Equal("87%", w.Row("Charge level").Item.Value);
                Assert.Equal(Tone.Warn, w.Row("Charge level").Item.Tone);
                Assert.Equal("connected", w.Row("Charger").Item.Value);

                // Save it stores the current pack as the plan member before, and the row's value
                // becomes saved.
                Harness.Click(w.Button("Save it"));
                Assert.Contains("\"name\":\"DELL MXV9V\"", w.Saved("before"));
                Assert.Equal("saved", w.Row("Snapshot of the old battery").Item.Value);
                // The clicked button held the focus and is gone with its row's new state; the keys must reach a control still shown.
                Assert.Contains(w.Cards, c => c.ContainsFocus);

                FlatButton save = Harness.All<FlatButton>(w.Card("Get ready")).Single(b => b.Text == "Save plan");
                // Save plan in the Get ready card opens one dialog with this text. Job11 follows a
                // Save plan click through to a written file.
                Assert.Equal(new[] { "Save the battery replacement plan" }, Harness.Answering(() => Harness.Click(save)));
            }
        }

        [Fact]
        public void Job07_SwapShowsTheStepsOfTheChosenKindWithItsWarnings()
        {
            using (Win w = new Win("--stage", "5"))
            {
                // Before a kind is picked, the Swap tab's note asks for one, and a card says the
                // swelling check is unfinished.
                Assert.Equal("pick the kind", w.Tab(4).Note);
                w.CardShowing("Finish the swelling check before you open the laptop.");
                Segments kind = Harness.All<Segments>(w.Card<TrackCard>()).Single();
                Harness.Choose(kind, "Removable pack");
                // Removable pack gives 8 steps and Internal pack 13. The tab note counts the steps
                // of the kind chosen.
                Assert.Equal(8, Harness.All<TickRow>(w.Card("Swap a removable pack")).Count());
                Harness.Choose(kind, "Internal pack");
                Assert.Equal(13, Harness.All<TickRow>(w.Card("Swap an internal pack")).Count());
                Assert.Equal("0 of 13 ticked", w.Tab(4).Note);
                Assert.Contains("/guide?topic=replace-laptop-battery-safely",
                    Harness.Answering(() => Harness.Click(w.Button("Open the guide")), Harness.Ok).Single());
            }
        }

        [Fact]
        public void Job08_AfterComparesTheSnapshotAndStartsOver()
        {
            // A snapshot of another pack, taken ten days ago: the laptop now holds a new battery.
            string taken = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            // The plan holds one tick, after.full, and a snapshot at 21000 of 42000 mWh, half the
            // design capacity, after 800 cycles. The window opens on stage 5 with no --stage
            // given.
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"),
                "{\"ticks\":[\"after.full\"],\"before\":{\"taken\":\"" + taken + "\",\"packs\":[{\"name\":\"DELL 3RNFD\",\"designMWh\":42000,\"fullMWh\":21000,\"cycles\":800}]}}")))
            {
                Assert.Equal(5, w.Stage);
                Assert.Equal("new battery found", w.Tab(5).Note);
                Assert.Contains("DELL 3RNFD", Harness.Shows(w.Card("Old battery against new battery")));
                Assert.Contains("1 of 6 ticked", Harness.Shows(w.Card("After the swap")));
                Assert.Contains("Many cycles", Harness.Shows(w.Card("Is the new battery right?")));
                Assert.EndsWith("/apps/new-battery-verifier",
                    Harness.Answering(() => Harness.Click(w.Button("New Battery Verifier")), Harness.Ok).Single());

                // Start over asks once. Answered Yes, it returns to stage 0, drops the snapshot
                // and empties the ticks.
                Assert.Equal(new[] { "Delete the snapshot, all ticks, answers and notes, and start a new plan?" },
                    Harness.Answering(() => Harness.Click(w.Button("Start over")), Harness.Yes));
                Assert.Equal(0, w.Stage);
                Assert.Null(w.Plan["before"]);
                Assert.Equal("[]", w.Saved("ticks"));
            }
        }

        [Fact]
        public void Job09_SnapshotIsSavedAndReplacedOnlyWhenConfirmed()
        {
            using (Win w = new Win())
            {
                // With no snapshot saved, the button on stage 0 saves one without asking.
                Harness.Click(w.Button("Save snapshot"));
                Assert.Contains("\"name\":\"DELL MXV9V\"", w.Saved("before"));
                w.CardShowing("Snapshot of the old battery saved on");
            }
            // A snapshot of this battery from two days ago is only replaced once the user says yes.
            string taken = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"),
                "{\"before\":{\"taken\":\"" + taken + "\",\"packs\":[{\"name\":\"DELL MXV9V\",\"designMWh\":42000,\"fullMWh\":27720,\"cycles\":410}]}}"), "--stage", "6"))
            {
                Assert.Equal("snapshot saved", w.Tab(5).Note);
                // Answered No, the old snapshot keeps its date. Answered Yes, the new one carries
                // today's date.
                string asked = Harness.Answering(() => Harness.Click(w.Button("Save a new one")), Harness.No).Single();
                Assert.StartsWith("Replace the snapshot from ", asked);
                Assert.Contains(taken, w.Saved("before"));
                Harness.Answering(() => Harness.Click(w.Button("Save a new one")), Harness.Yes);
                Assert.Contains("\"taken\":\"" + Today, w.Saved("before"));
            }
        }

        [Fact]
        public void Job10_TicksByMouseAndKeyboardAreSavedWithTheirProgress()
        {
            using (Win w = new Win("--stage", "6"))
            {
                Harness.Click(w.Row("Charge limit set, if your maker offers one"));
                // A click, Space and Return all toggle a row. Two rows are ticked on, then Return
                // takes after.limit off again.
                Harness.Press(w.Row("Old battery taken to a battery collection point"), Keys.Space);
                Assert.Equal("[\"after.limit\",\"after.recycle\"]", w.Saved("ticks"));
                Assert.Equal("2 of 6 ticked", w.Card("After the swap").TitleNote);
                Harness.Press(w.Row("Charge limit set, if your maker offers one"), Keys.Return);
                Assert.Equal("[\"after.recycle\"]", w.Saved("ticks"));
                Assert.Equal("1 of 6 ticked", w.Card("After the swap").TitleNote);
                // Ticks are counted per stage. The stage at index 2 shows none until Capacity is
                // ticked there.
                Assert.Equal("0 of 7 ticked", w.Tab(2).Note);
                Harness.Shortcut(w.Form, Keys.Control | Keys.D3);
                Harness.Click(w.Row("Capacity"));
                Assert.Equal("1 of 7 ticked", w.Tab(2).Note);
            }
        }

        [Fact]
        public void Job11_PlanIsCopiedAndSavedAsText()
        {
            using (Win w = new Win())
            {
                Harness.Click(w.Button("Copy plan"));
                Assert.StartsWith("Battery replacement plan for Dell Latitude 5490", Clipboard.GetText());
                // After copying, the button reads Copied.
                Assert.NotNull(w.Button("Copied"));

                string file = Path.Combine(w.Data, "plan.txt");
                // The first dialog is answered with the path to save to. The second, which offers
                // to open the file, is answered No, so said[1] is that offer's text.
                var said = Harness.Answering(() => Harness.Click(w.Button("Save plan")), Harness.SaveAs(file), Harness.No);
                Assert.Equal("The plan is saved. Open it now, for example to print it?", said[1]);
                Assert.StartsWith("Battery replacement plan for Dell Latitude 5490", File.ReadAllText(file));
            }
        }

        [Fact]
        public void Job12_LiveRefreshReadsTheChargerAndMeasuresTheDraw()
        {
            string taken = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            // 27720 of 42000 mWh is 66%, the health this laptop shows. The snapshot, taken a day
            // ago under this pack's name, is the one the measured draw must be added to.
            string before = "{\"before\":{\"taken\":\"" + taken + "\",\"packs\":[{\"name\":\"DELL MXV9V\",\"maker\":\"SMP\",\"designMWh\":42000,\"fullMWh\":27720,\"cycles\":412}]}}";
            // Each pair of strings matches a change checked below: charge from 87 to 61, plugged
            // in to unplugged, not discharging to discharging, and a rate from 0 to 12000, which
            // the snapshot holds as a drawW starting with 12.
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), before), "--stage", "4"))
            using (Harness.Wmi("\"PowerOnline\": true", "\"PowerOnline\": false", "\"Discharging\": false", "\"Discharging\": true",
                               "\"DischargeRate\": 0", "\"DischargeRate\": 12000", "\"EstimatedChargeRemaining\": 87", "\"EstimatedChargeRemaining\": 61"))
            {
                // The timer is reached through reflection by its private field name, so renaming
                // liveTimer breaks this test. Its own interval is 4000 ms.
                Timer live = (Timer)typeof(MainWindow).GetField("liveTimer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(w.Form);
                Assert.True(live.Enabled && live.Interval == 4000);
                // The ticks come faster here, so the meter's five readings don't take twenty seconds.
                live.Interval = 50;
                Harness.Until(() => w.Row("Charge level").Item.Value == "61%", "the new charge level");
                Assert.Equal("unplugged", w.Row("Charger").Item.Value);
                Harness.Until(() => w.Saved("before").Contains("\"drawW\":12"), "the measured draw in the snapshot");
            }
        }

        [Fact]
        public void Job13_DamagedPlanFileIsKeptAndAnEmptyPlanStarted()
        {
            // The text ends inside the array, so Json.Parse throws at its end and the window must
            // treat the file as damaged.
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), "{\"ticks\": [\"order.pn\""), "--stage", "3"))
            {
                // The damaged text is kept character for character beside the plan file.
                Assert.Equal("{\"ticks\": [\"order.pn\"", File.ReadAllText(w.PlanFile + ".damaged"));
                Assert.Equal("0 of 7 ticked", w.Tab(2).Note);
                Harness.Click(w.Row("Capacity"));
                Assert.Equal("[\"order.capacity\"]", w.Saved("ticks"));
                // Only the fresh plan.json and the kept copy are in the folder, so no other file
                // is made on the way.
                Assert.Equal(new[] { "plan.json", "plan.json.damaged" }, Directory.GetFiles(w.Data).Select(Path.GetFileName).OrderBy(n => n));
            }
        }

        [Fact]
        public void Job14_HeaderButtonsToolsCardAndLinksThatFailSaySo()
        {
            using (Win w = new Win())
            {
                Assert.Contains("Nothing is uploaded", Harness.Answering(() => Harness.Click(w.Button("Privacy")), Harness.Ok).Single());
                // The log is deleted first, so the Win32Exception found below can only come from
                // this Help click.
                if (File.Exists(Harness.ErrorLog)) File.Delete(Harness.ErrorLog);
                Assert.Equal("The browser could not be opened. The address is:\n\nhttps://lanmelio.com/apps/battery-replacement-assistant",
                    Harness.Answering(() => Harness.Click(w.Button("Help")), Harness.Ok).Single());
                Assert.Contains("Win32Exception", File.ReadAllText(Harness.ErrorLog));
                // On each of the six stages, the tools card is the last card.
                for (int i = 0; i < 6; i++)
                {
                    Harness.Click(w.Tab(i));
                    Assert.IsType<ToolsCard>(w.Cards.Last());
                }
                Assert.EndsWith("https://lanmelio.com/apps",
                    Harness.Answering(() => Harness.Click(w.Button("More free tools")), Harness.Ok).Single());
            }
        }

        [Fact]
        public void Job17_CaptureSavesAPictureOfTheWindowAndCloses()
        {
            string dir = Harness.TempDir();
            try
            {
                Assert.Equal(0, Harness.Run("--capture", dir, "--demo", "--stage", "4"));
                using (Bitmap png = new Bitmap(Path.Combine(dir, "replace.png")))
                {
                    // The picture must be larger than 600 by 400. The next check samples 900
                    // pixels on a 30 by 30 grid, with i % 30 picking the column and i / 30 the
                    // row. For example, i = 31 reads the point one thirtieth across and one
                    // thirtieth down. More than four distinct colours must turn up.
                    Assert.True(png.Width > 600 && png.Height > 400);
                    // A picture of the window has the colours of its cards and text, not one blank fill.
                    Assert.True(Enumerable.Range(0, 900).Select(i => png.GetPixel(png.Width * (i % 30) / 30, png.Height * (i / 30) / 30)).Distinct().Count() > 4);
                }
            }
            finally { Harness.Delete(dir); }
        }
    }
}
