/*
 * Sets up the test process: a fresh config folder, no parallel tests, and a helper that pumps
 * WinForms messages until a condition holds or time runs out.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetMo.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test, and points XDG_CONFIG_HOME at a
    /// unique temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseScratchConfigFolder()
    {
        var scratch = Path.Combine(Path.GetTempPath(), "netmo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", scratch);
    }

    /// <summary>
    /// The condition is checked before each pump, so a condition that is already true returns at
    /// once; a timeout returns silently and leaves failure to the caller's assertions.
    /// </summary>
    public static void PumpMessagesUntil(Func<bool> done, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
