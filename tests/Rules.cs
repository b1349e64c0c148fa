/*
 * Exercises the battery window end to end through Harness and the Win wrapper, with WMI data, plan
 * files and the data folder set up per test. Each Win runs in its own data folder, and an optional
 * setup action receives that folder before the window starts, so a plan can be written or the
 * folder broken first. Tests then drive the window with clicks, shortcuts and typed text, and read
 * back subtitles, card text and tab notes. Where a test needs a second run, it closes the first
 * window, carries the saved file across and opens a new Win.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// The rules the jobs rest on that SelfTest doesn't reach, grouped by the part that keeps them.
namespace LanmeLio.Replace.Tests
{
    /// <summary>Reader.Collect through the stand-ins, and what the battery stage makes of it.</summary>
    public sealed class Reading
    {
        /// <summary>
        /// Only the power-state class fails here, so the assertions check that its own readings
        /// come back null while the other classes still fill in.
        /// </summary>
        [Fact]
        public void AClassThatFailsLeavesTheOtherReadingsKnown()
        {
            // A class that isn't a list of rows makes the stand-in throw, as a failing provider does.
            using (Harness.Wmi("\"BatteryStatus\": [", "\"BatteryStatus\": 5, \"Unused\": ["))
            {
                Collected c = Reader.Collect();
                // OnAc and the pack's voltage both come from the broken BatteryStatus rows, so
                // both stay unknown rather than taking a default.
                Assert.Null(c.Power.OnAc);
                Assert.Null(c.Packs.Single().VoltageMV);
                // Health, charge percent and the machine's name come from classes that read
                // normally and keep their values.
                Assert.Equal(0.66, c.Packs[0].Health.Value, 2);
                Assert.Equal(87, c.Power.Percent);
                Assert.Equal("Dell Latitude 5490", c.Machine.DisplayName);
            }
        }

        [Fact]
        public void ThePowercfgReportFillsWhatWmiLeavesOutAndIsNotKept()
        {
            // Report files already in the temp folder are recorded first, so only copies made by
            // this run can change the comparison below.
            string[] before = Directory.GetFiles(Path.GetTempPath(), "battery-report-*");
            // The cycle-count key is renamed in the WMI data, so the 412 cycles and the
            // manufacture date can only come from the powercfg report.
            using (Harness.Wmi("\"BatteryCycleCount\"", "\"NoCycles\""))
            {
                Pack p = Reader.Collect().Packs.Single();
                Assert.Equal(412, p.Cycles);
                Assert.Equal(new DateTime(2019, 3, 12), p.Made);
            }
            // The report holds serial numbers, so none of its copies stays behind.
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "battery-report-*"));
        }

        [Fact]
        public void ADesktopWhoseOnlyBatteryIsAUpsGetsTheNoBatteryPage()
        {
            // A desktop (PCSystemType 1) whose only battery row is a Back-UPS device, which the
            // window must not count as a laptop battery.
            using (Harness.WmiRows("{ \"Win32_ComputerSystem\": [ { \"Manufacturer\": \"Dell Inc.\", \"Model\": \"OptiPlex 7070\", \"PCSystemType\": 1 } ]," +
                " \"Win32_OperatingSystem\": [ { \"BuildNumber\": \"19045\" } ]," +
                " \"BatteryStaticData\": [ { \"InstanceName\": \"U\", \"DeviceName\": \"Back-UPS\", \"DesignedCapacity\": 100, \"Capabilities\": 2684354560 } ] }"))
            using (Win w = new Win())
            {
                Assert.Equal("Dell OptiPlex 7070 · no battery", w.Subtitle);
                Assert.Contains("This looks like a desktop PC.", Harness.Shows(w.CardShowing("No laptop battery found")));
                string facts = Harness.Shows(w.Card("This PC"));
                Assert.Contains("Type | Desktop", facts);
                Assert.Contains("Laptop battery | none (a UPS is connected, which is not a laptop battery)", facts);
                Assert.Contains("Windows | Windows 10, build 19045", facts);
                // The first tab's note agrees with the subtitle rather than showing a health
                // figure.
                Assert.Equal("no battery found", w.Tab(0).Note);
            }
        }

        [Fact]
        public void OfTwoPacksTheWeakerLeadsAndBothAreShown()
        {
            // Adds a second pack "B" (DELL SLICE) designed for 24000 and fully charging to only
            // 12000.
            using (Harness.Wmi("\"Capabilities\": 2147483648",
                    "\"Capabilities\": 2147483648 }, { \"InstanceName\": \"B\", \"DeviceName\": \"DELL SLICE\", \"DesignedCapacity\": 24000, \"Capabilities\": 2147483648",
                "\"FullChargedCapacity\": 27720 }", "\"FullChargedCapacity\": 27720 }, { \"InstanceName\": \"B\", \"FullChargedCapacity\": 12000 }"))
            using (Win w = new Win())
            {
                Assert.Equal("Dell Latitude 5490 · 2 battery packs", w.Subtitle);
                Assert.Contains("Pack 2, the weaker one.", Harness.Shows(w.Card("Battery health")));
                // The headline follows the weaker pack: 12000 / 24000 gives 50%, even though Pack
                // 1 is healthier.
                Assert.Equal("50% health", w.Tab(0).Note);
                Assert.Contains("DELL MXV9V", Harness.Shows(w.Card("Pack 1")));
                Assert.Contains("DELL SLICE", Harness.Shows(w.Card("Pack 2")));
            }
        }
    }

    /// <summary>The plan file (Store) as the window loads and saves it.</summary>
    public sealed class PlanFile
    {
        [Fact]
        public void APlanSavedInOneRunIsLoadedInTheNext()
        {
            string saved;
            using (Win w = new Win("--stage", "4"))
            {
                // The removable-pack choice, the ticked row and the typed capacity are all stored
                // in the plan, and the second run below checks that each one survives.
                Harness.Choose(Harness.All<Segments>(w.Card<TrackCard>()).Single(), "Removable pack");
                Harness.Click(w.Row("Backup made"));
                // The shortcut is sent before the capacity box is looked up, so the box is found
                // on the page the shortcut leaves showing.
                Harness.Shortcut(w.Form, Keys.Control | Keys.D3);
                TextBox wh = Harness.All<TextBox>(w.Card<LabelCard>()).Single(b => b.AccessibleName == "Old pack: capacity");
                // The text is set while the box holds the focus and is never committed, so only
                // the save on close can write it.
                wh.Focus();
                wh.Text = "41 Wh";
                // Closing the window saves what was typed and not yet handed up.
                w.Form.Close();
                // The file is read inside the using block, after Close, so it holds what the close
                // wrote.
                saved = File.ReadAllText(w.PlanFile);
            }
            // The second run starts on another stage with the saved JSON as its plan.file.
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), saved), "--stage", "3"))
            {
                Assert.Equal("41 Wh", Harness.All<TextBox>(w.Card<LabelCard>()).Single(b => b.AccessibleName == "Old pack: capacity").Text);
                Assert.Contains("built for 41 Wh", Harness.Shows(w.Card("Check these before you order")));
                // The one tick is the "Backup made" row from the first run. The fifth tab's eight
                // items start unticked.
                Assert.Equal("1 of 5 ticked", w.Tab(3).Note);
                Assert.Equal("0 of 8 ticked", w.Tab(4).Note);
            }
        }

        [Fact]
        public void TheDemoAndRefreshReturnToThePlanReadAtStartUntouched()
        {
            // The plan holds a single tick, "after.limit", which the last card must still count
            // once the demo and the refresh are over.
            const string plan = "{\"ticks\":[\"after.limit\"]}";
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), plan), "--stage", "6"))
            {
                Harness.Click(w.Button("Demo"));
                Harness.Shortcut(w.Form, Keys.Control | Keys.D6);
                // The demo starts over without asking, and only on its own sample.
                Assert.Empty(Harness.Answering(() => Harness.Click(w.Button("Start over"))));
                Harness.Click(w.Button("My PC"));
                w.Loaded("this laptop after the demo");
                // The file is read once: a refresh keeps the plan in hand, whatever the file now says.
                File.WriteAllText(w.PlanFile, "{}");
                Harness.Click(w.Button("Refresh"));
                w.CardShowing("Capacity, cycles, charger, encryption and pending updates.");
                w.Loaded("the reading after Refresh");
                Harness.Shortcut(w.Form, Keys.Control | Keys.D6);
                // One of six is still ticked: neither the demo's start-over nor the refresh
                // replaced the plan read at start.
                Assert.Equal("1 of 6 ticked", w.Card("After the swap").TitleNote);
                // The file still holds "{}", so going back to My PC and refreshing wrote nothing.
                Assert.Equal("{}", File.ReadAllText(w.PlanFile));
            }
        }
    }

    /// <summary>Failures of the window's own actions are told to the user, not thrown.</summary>
    public sealed class Failures
    {
        [Fact]
        public void AFailedSaveIsShownInTheSubtitle()
        {
            // The data folder's name is taken by a file, so the plan can't be written there.
            using (Win w = new Win(d => { Directory.Delete(d); File.WriteAllText(d, ""); }, "--stage", "6"))
            {
                // Ticking a row triggers a save, and the save fails because the plan path is a
                // file.
                Harness.Click(w.Row("Charge limit set, if your maker offers one"));
                Assert.StartsWith("Could not save your plan: ", w.Subtitle);
                // The tick stays in the window even though it could not be written.
                Assert.Equal("1 of 6 ticked", w.Card("After the swap").TitleNote);
            }
        }

        [Fact]
        public void SavePlanReportsAFileItCannotWrite()
        {
            using (Win w = new Win())
            {
                // A 300-character file name, which the write is expected to reject.
                string file = Path.Combine(w.Data, new string('x', 300) + ".txt");
                // The first answer picks the file in the save dialog and the second dismisses the
                // message, which is why the error text is said[1].
                var said = Harness.Answering(() => Harness.Click(w.Button("Save plan")), Harness.SaveAs(file), Harness.Ok);
                Assert.StartsWith("Could not save the plan: ", said[1]);
                // The window is still usable after the failure.
                Assert.NotNull(w.Button("Save plan"));
            }
        }
    }

    /// <summary>The swelling answers against time and against the battery they were given for.</summary>
    public sealed class SwellingAnswers
    {
        /// <summary>
        /// Builds a plan where all seven swelling questions are answered No on the given date
        /// (yyyy-MM-dd, invariant culture). The before text is inserted as raw JSON, so it can be
        /// "null" or an object.
        /// </summary>
        private static string NoSigns(DateTime answered, string before)
        {
            return "{\"answers\":{\"touchpad\":\"No\",\"lid\":\"No\",\"rock\":\"No\",\"seam\":\"No\",\"bulge\":\"No\",\"smell\":\"No\",\"heat\":\"No\"}," +
                "\"answeredOn\":\"" + answered.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\",\"before\":" + before + "}";
        }

        [Fact]
        public void AnswersOlderThanAMonthAskToBeRepeated()
        {
            // Forty days old is past a month, so the answers count as stale even though none shows
            // a sign.
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), NoSigns(DateTime.Now.AddDays(-40), "null")), "--stage", "2"))
            {
                Assert.Equal("repeat it", w.Tab(1).Note);
                Assert.Equal(Tone.Warn, w.Tab(1).Tone);
                w.CardShowing("Look again before you rely on them.");
                // The warning is repeated on the fifth tab's page, not only on the swelling stage.
                Harness.Click(w.Tab(4));
                w.CardShowing("Your swelling check is more than a month old.");
            }
        }

        [Fact]
        public void AnswersGivenForTheOldPackAskAgainAfterASwap()
        {
            // Three days is well inside a month, so age can't be why these answers are stale.
            DateTime taken = DateTime.Now.AddDays(-3);
            // The old reading records a DELL 3RNFD pack at 21000 of 42000 (50%) with 800 cycles,
            // not the pack the window reads now.
            string old = "{\"taken\":\"" + taken.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) +
                "\",\"packs\":[{\"name\":\"DELL 3RNFD\",\"designMWh\":42000,\"fullMWh\":21000,\"cycles\":800}]}";
            using (Win w = new Win(d => File.WriteAllText(Path.Combine(d, "plan.json"), NoSigns(taken, old)), "--stage", "2"))
            {
                Assert.Equal("repeat it", w.Tab(1).Note);
                w.CardShowing("these answers are about the old one");
                // Answering again clears the earlier answers, so the stage goes back to unanswered
                // rather than warning.
                Harness.Click(w.Button("Answer again"));
                Assert.Equal("not done yet", w.Tab(1).Note);
            }
        }
    }

    /// <summary>The kit's page: cards in twelve columns by their Span, in a wide and a narrow window, and the wheel that scrolls it.</summary>
    public sealed class Layout
    {
        [Fact]
        public void CardsShareRowsBySpanAndWrapBelowTheTallest()
        {
            using (Win w = new Win())
            {
                CardBase stages = w.Card<StageCard>(), health = w.Card("Battery health"), verdict = w.Card("Does it need replacing?");
                CardBase notice = w.CardShowing("Planning a swap?");
                // Wide: 3 and 9 of the 12 columns, side by side across the full width.
                Assert.Equal(health.Top, verdict.Top);
                // The gap between cards is T.S(16), and the same gap separates rows below.
                Assert.Equal(health.Right + health.T.S(16), verdict.Left);
                Assert.Equal(stages.Left, health.Left);
                Assert.Equal(stages.Right, verdict.Right);
                // Nine columns are three times three, plus the two gaps inside them.
                Assert.InRange(verdict.Width - 3 * health.Width - 2 * health.T.S(16), -3, 3);
                // The next row starts under the taller of the two cards, plus one gap.
                Assert.Equal(Math.Max(health.Bottom, verdict.Bottom) + health.T.S(16), notice.Top);
                // The header height is taken at full width so the narrow layout can be compared
                // with it.
                int header = w.Form.Header.Height;

                w.Form.Width = 800;
                // At 800 pixels health takes 6 of the 12 columns, so health and verdict share the
                // row in equal halves, within a pixel.
                Harness.Until(() => health.Span == 6, "the narrow layout");
                Assert.Equal(health.Top, verdict.Top);
                Assert.InRange(verdict.Width - health.Width, -1, 1);
                Assert.Equal(stages.Right, verdict.Right);
                // Two tab heights are the least the tabs can take in two rows.
                Assert.True(stages.Height > 2 * StageTab.HeightFor(stages.T), "The six tabs take two rows.");
                // The header's buttons no longer fit beside the name and go under it.
                Assert.True(w.Form.Header.Height > header);
                // Every header button must lie inside the header once it wraps.
                Assert.All(Harness.All<FlatButton>(w.Form.Header), b => Assert.True(b.Right <= w.Form.Header.Width));
            }
        }

        [Fact]
        public void TheWheelScrollsThePageUnderThePointerWhateverHoldsTheFocus()
        {
            using (Win w = new Win())
            using (Form dialog = new Form())
            {
                CardBase stages = w.Card<StageCard>();
                int top = stages.Top;
                // The window's form is also a message filter, and the test calls it directly.
                IMessageFilter filter = w.Form;
                // One notch down, sent as Mono sends it: to the focused control, here none at all.
                Message m = Message.Create(IntPtr.Zero, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
                Cursor.Position = w.Form.Header.PointToScreen(new Point(10, 10));
                // With the pointer over the header and not the page, the filter lets the wheel
                // message pass.
                Assert.False(filter.PreFilterMessage(ref m));
                Cursor.Position = stages.PointToScreen(new Point(10, 10));
                Message forDialog = Message.Create(dialog.Handle, 0x020A, (IntPtr)(-120 << 16), IntPtr.Zero);
                // A wheel message addressed to another window passes even with the pointer on the
                // page, and the page stays put.
                Assert.False(filter.PreFilterMessage(ref forDialog));
                Assert.Equal(top, stages.Top);
                // The handle-less message with the pointer on the page is taken by the filter,
                // which scrolls the page.
                Assert.True(filter.PreFilterMessage(ref m));
                Assert.True(stages.Top < top, "The page scrolled down.");
            }
        }
    }
}
