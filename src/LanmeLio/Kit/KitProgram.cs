using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    /// <summary>The plumbing every program of the kit shares: its options, its start and its error log.</summary>
    internal static class KitProgram {
        /// <summary>The folder given with --capture, or null. The window saves its picture there once its content is ready.</summary>
        public static string CaptureDir { get; set; }

        /// <summary>
        /// True while no window of the program is shown and restored, so a message put in one
        /// would reach nobody.
        /// </summary>
        public static bool Background {
            get {
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && f.WindowState != FormWindowState.Minimized) return false;
                return true;
            }
        }

        /// <summary>The argument after the option's name, or null when the option or its value is missing.</summary>
        public static string Option(string[] args, string name) {
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        public static bool HasFlag(string[] args, string name) {
            foreach (string a in args) if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Runs the window the factory makes and returns the exit code: 0, or 1 after a fatal error.</summary>
        public static int Run(string[] args, Func<string[], Form> create) {
            CaptureDir = Option(args, "--capture");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Errors on the UI thread reach ThreadException, so the program logs them and goes on;
            // errors on other threads can only be logged before the runtime ends the program.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogError(e.ExceptionObject as Exception);
            try {
                using (Form f = create(args)) Application.Run(f);
                return 0;
            } catch (Exception ex) {
                Report(ex);
                return 1;
            }
        }

        /// <summary>Logs an error and tells the user, unless the window is only capturing itself.</summary>
        private static void Report(Exception ex) {
            LogError(ex);
            if (CaptureDir != null) return;
            MessageBox.Show("Something went wrong: " + ex.Message + "\n\nThe details are in " + LogFile + ".",
                AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static string LogFile {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanmeLio", AppInfo.Id ?? "app", "error.log");
            }
        }

        /// <summary>
        /// Appends the error to the log file and one line to standard error. Logging never throws:
        /// it runs inside error handlers, where a second error would hide the first.
        /// </summary>
        public static void LogError(Exception ex) {
            if (ex == null) return;
            try {
                Console.Error.WriteLine(AppInfo.Id + ": " + ex.GetType().Name + ": " + ex.Message);
                string file = LogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " "
                    + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace + Environment.NewLine + Environment.NewLine);
            } catch (Exception) {
                // Nowhere is left to report a failure to log.
            }
        }
    }
}
