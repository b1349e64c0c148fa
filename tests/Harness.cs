using System;
using System.IO;
using System.Reflection;
using Xunit;

// The window tests share one UI thread and the stand-ins' environment, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Replace.Tests
{
    /// <summary>What the tests share: temporary folders and the program's own entry point.</summary>
    internal static class Harness
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "replace-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Delete(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Program.Main with these arguments, as the command line would start it.</summary>
        public static int Main(params string[] args)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }
    }
}
