using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

// The window tests share one UI thread and the stand-ins' environment, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Replace.Tests
{
    /// <summary>What the tests share: temporary folders, the program's own entry point, and the user's hands on the window.</summary>
    internal static class Harness
    {
        private const int WM_KEYDOWN = 0x0100, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, MK_LBUTTON = 1;
        private const BindingFlags Inside = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Errors the message loop caught while a test pumped it; the next wait reports them.</summary>
        private static readonly List<Exception> Caught = new List<Exception>();

        /// <summary>The tests' own connection to the X display, held until the process ends.</summary>
        private static IntPtr display;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        static Harness()
        {
            // Under Xvfb a new connection fails now and then (EAGAIN while the server resets after
            // its last client has left), and Mono's Windows Forms tries only once per process. So
            // the tests connect first, with retries, and keep that connection, which keeps the
            // server from resetting under the windows.
            if (Environment.OSVersion.Platform == PlatformID.Unix && Environment.GetEnvironmentVariable("DISPLAY") != null)
                for (int i = 0; i < 100 && display == IntPtr.Zero; i++)
                {
                    display = XOpenDisplay(IntPtr.Zero);
                    if (display == IntPtr.Zero) Thread.Sleep(50);
                }
            // Program.Main names the program before anything else. The window tests start at the
            // window, so they name it the same way first.
            AppInfo.Init("LanmeLio Battery Replacement Assistant", "replace", "1.0");
            // Without a handler Mono would show its own error dialog and wait for a click that
            // never comes.
            Application.ThreadException += (s, e) => Caught.Add(e.Exception);
            // The program logs its errors under the user's local application data; the tests keep
            // that log in a folder of their own, emptied at the start of each run.
            string logs = Path.Combine(Path.GetTempPath(), "replace-tests-logs");
            Delete(logs);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", logs);
        }

        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "replace-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Delete(string dir)
        {
            try { if (File.Exists(dir)) File.Delete(dir); else Directory.Delete(dir, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Program.Main with these arguments, as the command line would start it.</summary>
        public static int Main(params string[] args)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Program.Main for an option that opens the window. KitProgram.Run then sets the
        /// capture folder and adds an error handler that shows a message box; Mono keeps such
        /// handlers in a static field, so both are put back afterwards for the tests that follow.
        /// </summary>
        public static int Run(params string[] args)
        {
            FieldInfo handlers = typeof(Application).GetField("ThreadException", BindingFlags.Static | BindingFlags.NonPublic);
            object kept = handlers == null ? null : handlers.GetValue(null);
            bool late = false;
            // A window that never closes would hold the test forever: past this deadline it is
            // closed, and the test fails.
            System.Windows.Forms.Timer deadline = new System.Windows.Forms.Timer { Interval = 20000 };
            deadline.Tick += delegate
            {
                late = true;
                deadline.Stop();
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
            };
            deadline.Start();
            try
            {
                int code = Main(args);
                Assert.False(late, "The window did not close by itself.");
                return code;
            }
            finally
            {
                deadline.Dispose();
                KitProgram.CaptureDir = null;
                if (handlers != null) handlers.SetValue(null, kept);
            }
        }

        /// <summary>The program's error log, where KitProgram.LogError writes.</summary>
        public static string ErrorLog
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "replace", "error.log"); }
        }

        /// <summary>
        /// Points the WMI stand-in at a copy of its example laptop with these edits (pairs of old
        /// and new text), until the result is disposed.
        /// </summary>
        public static IDisposable Wmi(params string[] edits)
        {
            string json = File.ReadAllText(Environment.GetEnvironmentVariable("STUB_WMI"));
            for (int i = 0; i < edits.Length; i += 2)
            {
                Assert.Contains(edits[i], json);
                json = json.Replace(edits[i], edits[i + 1]);
            }
            return WmiRows(json);
        }

        /// <summary>Points the WMI stand-in at these rows, until the result is disposed.</summary>
        public static IDisposable WmiRows(string json)
        {
            string example = Environment.GetEnvironmentVariable("STUB_WMI"), dir = TempDir(), file = Path.Combine(dir, "wmi.json");
            File.WriteAllText(file, json);
            Environment.SetEnvironmentVariable("STUB_WMI", file);
            return new Undo(() => { Environment.SetEnvironmentVariable("STUB_WMI", example); Delete(dir); });
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }

        /// <summary>Every control of this type inside root, at any depth.</summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        /// <summary>Runs the message loop until the condition holds, as the program's own loop would run meanwhile.</summary>
        public static void Until(Func<bool> done, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                Application.DoEvents();
                Rethrow(what);
                if (done()) return;
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for " + what + ".");
                Thread.Sleep(10);
            }
        }

        private static void Rethrow(string what)
        {
            if (Caught.Count == 0) return;
            Exception e = Caught[0];
            Caught.Clear();
            throw new InvalidOperationException("The window failed during " + what + ": " + e.Message, e);
        }

        /// <summary>A press and release of the left button at the middle of the control, as the mouse sends them.</summary>
        public static void Click(Control c) { ClickAt(c, c.Width / 2, c.Height / 2); }

        public static void ClickAt(Control c, int x, int y)
        {
            IntPtr at = (IntPtr)((y << 16) | (x & 0xFFFF));
            Send(c, WM_LBUTTONDOWN, (IntPtr)MK_LBUTTON, at);
            Send(c, WM_LBUTTONUP, IntPtr.Zero, at);
        }

        /// <summary>A click on the segment of a Yes / No / Not sure choice that shows this label.</summary>
        public static void Choose(Segments s, string label)
        {
            string[] options = (string[])typeof(Segments).GetField("options", Inside).GetValue(s);
            MethodInfo width = typeof(Segments).GetMethod("SegWidth", Inside);
            int x = 0;
            for (int i = 0; options[i] != label; i++) x += (int)width.Invoke(s, new object[] { i });
            ClickAt(s, x + 4, s.Height / 2);
        }

        /// <summary>A key pressed while the control has the focus.</summary>
        public static void Press(Control c, Keys key)
        {
            Message m = Message.Create(c.Handle, WM_KEYDOWN, (IntPtr)(int)key, IntPtr.Zero);
            // The message loop offers a key to PreProcessMessage first, where shortcuts and dialog
            // keys are taken; only what is left reaches the control.
            if (!c.PreProcessMessage(ref m)) Send(c, WM_KEYDOWN, (IntPtr)(int)key, IntPtr.Zero);
        }

        /// <summary>Types into a box, which replaces its text, and presses Enter.</summary>
        public static void Type(TextBox box, string text)
        {
            box.Focus();
            box.Text = text;
            Press(box, Keys.Return);
        }

        /// <summary>
        /// A key with modifiers such as Ctrl+3. Synthetic key messages can't carry the modifier
        /// state, so the form's shortcut handling is called with the combination it would get.
        /// </summary>
        public static void Shortcut(Form f, Keys keys)
        {
            Message m = Message.Create(f.Handle, WM_KEYDOWN, (IntPtr)(int)(keys & Keys.KeyCode), IntPtr.Zero);
            Call(f, typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic), m, keys);
        }

        private static void Send(Control c, int msg, IntPtr w, IntPtr l)
        {
            Call(c, typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic), Message.Create(c.Handle, msg, w, l));
        }

        private static void Call(object target, MethodInfo method, params object[] args)
        {
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        /// <summary>
        /// The words a card or another kit control shows: its title and note, and the text in its
        /// own fields and in the items of its lists. The kit keeps them private because it only
        /// paints them.
        /// </summary>
        public static string Shows(Control c)
        {
            StringBuilder b = new StringBuilder();
            for (Type t = c.GetType(); t != typeof(Control); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(Inside))
                {
                    object v = f.GetValue(c);
                    if (v is string) b.AppendLine((string)v);
                    else if (v is IEnumerable) foreach (object o in (IEnumerable)v) if (o != null && !(o is Control)) b.AppendLine(Words(o));
                }
            foreach (Control inner in c.Controls) if (inner.Visible) b.AppendLine(inner is TickRow ? Words(((TickRow)inner).Item) : inner.Text);
            return b.ToString();
        }

        private static string Words(object o)
        {
            if (o is string) return (string)o;
            IEnumerable<object> values = o.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.GetValue(o))
                .Concat(o.GetType().GetFields().Select(f => f.GetValue(o)));
            return string.Join(" | ", values.OfType<string>());
        }

        /// <summary>
        /// Does what the user does and answers the modal dialogs it opens, in turn, the way the
        /// user would click them; a dialog beyond the answers given is cancelled. Returns what
        /// each dialog said.
        /// </summary>
        public static List<string> Answering(Action act, params Action<Form>[] answers)
        {
            List<string> said = new List<string>();
            Dictionary<Form, DateTime> seen = new Dictionary<Form, DateTime>();
            using (System.Windows.Forms.Timer look = new System.Windows.Forms.Timer { Interval = 20 })
            {
                // A dialog runs its own message loop, where only a timer of the test still ticks.
                look.Tick += delegate
                {
                    // Under Mono an error in a timer's tick ends the process, so it is kept for the test.
                    try
                    {
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (!f.Modal) continue;
                            if (seen.ContainsKey(f))
                            {
                                // A dialog that its answer didn't close would hold the test forever.
                                if (DateTime.UtcNow - seen[f] < TimeSpan.FromSeconds(10)) continue;
                                Caught.Add(new TimeoutException("The dialog \"" + f.Text + "\" stayed open."));
                                f.Close();
                                continue;
                            }
                            seen[f] = DateTime.UtcNow;
                            // Mono's message box is a form that keeps its message in this field.
                            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            said.Add(text != null ? (string)text.GetValue(f) : f.Text);
                            if (said.Count <= answers.Length) answers[said.Count - 1](f);
                            else f.DialogResult = DialogResult.Cancel;
                        }
                    }
                    catch (Exception e) { Caught.Add(e); }
                };
                look.Start();
                act();
            }
            Rethrow("the dialogs");
            return said;
        }

        public static readonly Action<Form> Yes = f => f.DialogResult = DialogResult.Yes;
        public static readonly Action<Form> No = f => f.DialogResult = DialogResult.No;
        public static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;

        /// <summary>Types the file's name into a save dialog and clicks Save.</summary>
        public static Action<Form> SaveAs(string file)
        {
            return f =>
            {
                All<ComboBox>(f).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                All<Button>(f).Single(b => b.Text == "Save").PerformClick();
            };
        }
    }

    /// <summary>
    /// The main window as a user opens it: made with the user's arguments and a temporary
    /// folder for its plan, shown, and driven on the test thread.
    /// </summary>
    internal sealed class Win : IDisposable
    {
        public readonly string Data = Harness.TempDir();
        public readonly MainWindow Form;
        private readonly SynchronizationContext before = SynchronizationContext.Current;

        public Win(params string[] args) : this(null, args) { }

        /// <summary>Prepare gets the data folder before the window opens, to put a plan there.</summary>
        public Win(Action<string> prepare, params string[] args)
        {
            if (prepare != null) prepare(Data);
            // Application.Run installs this context for the program; the tests run no loop of
            // their own, so the window's background work needs it installed here to come back.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new MainWindow(new[] { "--data", Data }.Concat(args).ToArray());
            Form.Show();
            try { Loaded("the first stage"); }
            catch (Exception) { Dispose(); throw; }
        }

        public string PlanFile { get { return Path.Combine(Data, "plan.json"); } }

        /// <summary>What plan.json holds, read by a parser other than the program's own.</summary>
        public Dictionary<string, object> Plan
        {
            get { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(PlanFile)); }
        }

        /// <summary>What plan.json holds under a key that keeps a list or an object, as compact JSON.</summary>
        public string Saved(string key) { return new JavaScriptSerializer().Serialize(Plan[key]); }

        /// <summary>The cards on the page, in reading order.</summary>
        public List<CardBase> Cards
        {
            get { return Harness.All<CardBase>(Form).Where(c => c.Visible).OrderBy(c => c.Top).ThenBy(c => c.Left).ToList(); }
        }

        public CardBase Card(string title) { return Cards.Single(c => c.Title == title); }

        public T Card<T>() where T : CardBase { return Cards.OfType<T>().Single(); }

        /// <summary>The one card on the page showing these words.</summary>
        public CardBase CardShowing(string words) { return Cards.Single(c => Harness.Shows(c).Contains(words)); }

        public StageTab Tab(int index) { return Harness.All<StageTab>(Form).Single(t => t.Index == index); }

        public int Stage { get { return Harness.All<StageTab>(Form).Single(t => t.Current).Index; } }

        public FlatButton Button(string text) { return Harness.All<FlatButton>(Form).Single(b => b.Visible && b.Text == text); }

        public TickRow Row(string title) { return Harness.All<TickRow>(Form).Single(r => r.Visible && r.Item.Title == title); }

        public string Subtitle
        {
            get { return (string)typeof(AppHeader).GetField("subtitle", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form.Header); }
        }

        /// <summary>Waits until a reading is done and the stage tabs are on the page again.</summary>
        public void Loaded(string what)
        {
            Harness.Until(() => !Form.UseWaitCursor && Cards.OfType<StageCard>().Any(), what);
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
            SynchronizationContext.SetSynchronizationContext(before);
            Harness.Delete(Data);
        }
    }
}
