using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The add-in's state is static, as it is in PowerPoint's process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvaTix.Tests
{
    internal static class Scratch
    {
        // The add-in's settings and log go to a folder of the tests' own.
        [ModuleInitializer]
        internal static void KeepSettingsHere() { Connect.SettingsDir = Dir(); }

        internal static string Dir()
        {
            // A new folder per call, so no two tests share settings or a log.
            string d = Path.Combine(Path.GetTempPath(), "zalvatix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static void WaitFor(Func<bool> done)
        {
            // Up to 200 × 50 ms = 10 s; the last check fails the test on timeout.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }
    }
}
