/*
 * Picks one of three modes from the command line: the self-test, a headless export, or the normal
 * window. The options are checked in that order, and the first two switch the process to invariant
 * culture before they run. Export fills a plan from demo data or from live readings plus the saved
 * store. It then writes it as plan.html and plan.txt into the given folder, and returns 0 on
 * success or 1 after logging any exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Battery Replacement Assistant", "replace", "1.0");

            string selftest = KitProgram.Option(args, "--selftest");
            if (selftest != null) { UseInvariantCulture(); return SelfTest.Run(selftest); }

            string export = KitProgram.Option(args, "--export");
            if (export != null) { UseInvariantCulture(); return Export(args, export); }

            return KitProgram.Run(args, a => new MainWindow(a));
        }

        private static void UseInvariantCulture()
        {
            // Sets both the current thread and the default for later threads, so every thread
            // formats the same way.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        }

        private static int Export(string[] args, string dir)
        {
            try
            {
                // "after" and "swollen" are matched without regard to case. Any other value, or
                // none, leaves both false. Both flags only matter with --demo.
                string which = KitProgram.Option(args, "--demo-case") ?? "";
                bool after = string.Equals(which, "after", StringComparison.OrdinalIgnoreCase);
                bool swollen = string.Equals(which, "swollen", StringComparison.OrdinalIgnoreCase);
                bool demo = KitProgram.HasFlag(args, "--demo");
                var data = demo ? Demo.Data(after) : Reader.Collect();
                Plan plan = demo ? Demo.SamplePlan(after, swollen)
                                 : new Store(KitProgram.Option(args, "--data")).Load();

                Directory.CreateDirectory(dir);
                // Both files use the collection time as their date, so they match. The HTML file
                // is written without a byte-order mark, the text file with one.
                File.WriteAllText(Path.Combine(dir, "plan.html"),
                    PlanExport.Html(data, plan, data.Taken), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(dir, "plan.txt"),
                    PlanExport.Text(data, plan, data.Taken), new UTF8Encoding(true));
                return 0;
            }
            catch (Exception ex) { KitProgram.LogError(ex); return 1; }
        }
    }
}
