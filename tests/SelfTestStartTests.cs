/*
 * Runs the example host as its own dotnet process, with a scratch save folder and with
 * TORRODEX_SELFTEST naming an output folder. It waits up to 60 s and reads the last line of the
 * report. A second test calls SelfTest.TryStart in this process, once with the variable unset and
 * once with it set but no save folder. It expects no SelfTest component and the console message
 * that names -savedir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torrodex.Dev;
using UnityEngine;
using Xunit;

namespace Torrodex.Tests;

/// <summary>The in-game self-test's start and its empty run, as the example starts them.</summary>
public class SelfTestStartTests : GameTest
{
    [Fact]
    public void The_example_runs_the_self_test_to_its_report_and_ends()
    {
        string dir = Path.Combine(Path.GetTempPath(), "torrodex-selftest-" + Guid.NewGuid());
        var start = new ProcessStartInfo("dotnet", new[] { typeof(Host).Assembly.Location, "-savedir", Path.Combine(dir, "saves") })
        {
            RedirectStandardOutput = true, WorkingDirectory = Directory.CreateDirectory(dir).FullName,
        };
        start.Environment["TORRODEX_SELFTEST"] = Path.Combine(dir, "out");
        // These variables are removed so values inherited from the test's environment cannot
        // change the run.
        start.Environment.Remove("TORRODEX_SELFTEST_JOIN");
        start.Environment.Remove("TORRODEX_SELFTEST_WORLD");
        try
        {
            using Process example = Process.Start(start);
            // Standard output is read to its end before waiting, so a full pipe cannot stall the
            // child while WaitForExit waits.
            example.StandardOutput.ReadToEnd();
            Assert.True(example.WaitForExit(60000));
            Assert.True(Directory.Exists(Path.Combine(dir, "saves")));
            Assert.Equal("RESULT pass 0 fail 0", File.ReadLines(Path.Combine(dir, "out", "report.txt")).Last());
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public void Without_a_save_folder_or_an_output_folder_no_self_test_starts()
    {
        var host = new GameObject("host");
        string before = Environment.GetEnvironmentVariable("TORRODEX_SELFTEST");
        TextWriter console = Console.Out;
        var log = new StringWriter();
        try
        {
            Environment.SetEnvironmentVariable("TORRODEX_SELFTEST", null);
            // With the variable unset, nothing starts. The console is captured only around the
            // second call, so only that call's message is checked.
            SelfTest.TryStart(host);
            Environment.SetEnvironmentVariable("TORRODEX_SELFTEST", Path.GetTempPath());
            Console.SetOut(log);
            SelfTest.TryStart(host);
        }
        finally
        {
            // The console and the variable are put back even if TryStart throws, because later
            // tests share both.
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("TORRODEX_SELFTEST", before);
        }
        Assert.Null(host.GetComponent<SelfTest>());
        Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", log.ToString());
        UnityEngine.Object.Destroy(host);
    }
}
