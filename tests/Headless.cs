/*
 * Runs the command-line modes through Harness.Main, as a user starts them, and checks the exit
 * code and the files written: the self-test log, and plan.html and plan.txt exported either from
 * the demo plan or from a plan.json in a --data folder. Each test works in its own temporary
 * folder, which Dispose removes.
 */
using System;
using System.IO;
using Xunit;

namespace LanmeLio.Replace.Tests
{
    /// <summary>The headless options, run through Program.Main as a user starts them.</summary>
    public sealed class Headless : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test and disposes it afterwards, so every test gets
        /// a fresh folder.
        /// </summary>
        private readonly string dir = Harness.TempDir();

        public void Dispose() { Harness.Delete(dir); }

        [Fact]
        public void SelfTestWritesItsLogAndPassesWhole()
        {
            string log = Path.Combine(dir, "selftest.log");
            // The return value is treated as the count of failed checks. The log text is the
            // message of the next assert, so a failure shows the whole log.
            int failed = Harness.Main("--selftest", log);
            string text = File.ReadAllText(log);
            Assert.Contains("RESULT: ", text);
            Assert.True(failed == 0, text);
            Assert.EndsWith(" 0 failed", text.TrimEnd());
        }

        [Fact]
        public void ExportWritesTheDemoPlanAsHtmlAndText()
        {
            string outDir = Path.Combine(dir, "out");
            Assert.Equal(0, Harness.Main("--export", outDir, "--demo", "--demo-case", "after"));
            Assert.Contains("New battery found", File.ReadAllText(Path.Combine(outDir, "plan.html")));
            Assert.StartsWith("Battery replacement plan for HP Laptop 15-da0xxx", File.ReadAllText(Path.Combine(outDir, "plan.txt")));
        }

        [Fact]
        public void ExportReadsThisLaptopAndItsSavedPlan()
        {
            string data = Path.Combine(dir, "data"), outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(data);
            // A saved plan with the removable track and one tick, rem.off, which the export must
            // show as the ticked first step.
            File.WriteAllText(Path.Combine(data, "plan.json"), "{\"track\":\"Removable\",\"ticks\":[\"rem.off\"]}");
            Assert.Equal(0, Harness.Main("--export", outDir, "--data", data));
            string text = File.ReadAllText(Path.Combine(outDir, "plan.txt"));
            Assert.Contains("SWAP: REMOVABLE PACK", text);
            Assert.Contains("[x] 1. Save your work and shut down", text);
            Assert.DoesNotContain("demo data", text);
        }

        [Fact]
        public void ExportIntoAFileFailsWithExitCodeOne()
        {
            string file = Path.Combine(dir, "taken");
            File.WriteAllText(file, "");
            // The target is an existing file, so no output folder can be made there, and the run
            // must end with exit code 1.
            Assert.Equal(1, Harness.Main("--export", file, "--demo"));
        }
    }
}
