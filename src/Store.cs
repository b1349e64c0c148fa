using System;
using System.IO;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Replace {
    /// <summary>One JSON file in LocalAppData. Save to a temporary and swap, so a crash while writing cannot leave an almost-empty file.</summary>
    internal sealed class Store {
        private readonly string dir;
        public Store(string dataDir) {
            // A null dataDir falls back to LocalAppData\LanmeLio\BatteryReplacement.
            dir = dataDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "BatteryReplacement");
        }
        public string FileName { get { return Path.Combine(dir, "plan.json"); } }
        public string LastError { get; private set; }

        /// <summary>Load; if nothing is there or the file is damaged, start empty and keep the damaged copy.</summary>
        public Plan Load() {
            string f = FileName;
            try {
                // No file yet is a normal first run, not an error.
                if (!File.Exists(f)) return new Plan();
                return Plan.FromJson(Json.Parse(File.ReadAllText(f)));
            } catch (FormatException e) {
                KitProgram.LogError(e);
                // Keep the damaged copy, overwriting an earlier one; if even the copy fails, still
                // start empty.
                try { File.Copy(f, f + ".damaged", true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            } catch (IOException e) { KitProgram.LogError(e); }
                catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
            return new Plan();
        }
        public bool Save(Plan p) {
            // Cleared first so it only describes this call.
            LastError = null;
            string f = FileName;
            try {
                Directory.CreateDirectory(dir);
                // The temporary sits beside the target, so Replace or Move stays within one
                // folder.
                File.WriteAllText(f + ".tmp", Json.Serialize(p.ToJson(), true), Encoding.ASCII);
                // Replace needs the target file to exist.
                if (File.Exists(f)) { File.Replace(f + ".tmp", f, null); }
                else { File.Move(f + ".tmp", f); }
                return true;
            } catch (IOException e) { LastError = e.Message; KitProgram.LogError(e); }
                catch (UnauthorizedAccessException e) { LastError = e.Message; KitProgram.LogError(e); }
            return false;
        }
    }
}
