/*
 * Checks that the adapters offered to the user match the system's up, non-loopback interfaces, and
 * that a started monitor keeps raising SpeedUpdated on its interval.
 */
using System.Net.NetworkInformation;
using NetMo.Network;
using NetMo.Settings;
using Xunit;

namespace NetMo.Tests;

public class NetworkTests
{
    [Fact]
    public void GetAvailableAdapters_LeavesOutLoopbackAndInterfacesNotUp()
    {
        var all = NetworkInterface.GetAllNetworkInterfaces();
        // Both sides are sorted by Id, so the comparison ignores enumeration order.
        var expected = all
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.Id)
            .OrderBy(id => id);

        var offered = AdapterInfo.GetAvailableAdapters().Select(a => a.Id).OrderBy(id => id);

        // Requiring a loopback interface makes sure the exclusion is really exercised rather than
        // passing trivially.
        Assert.Contains(all, n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
        Assert.Equal(expected, offered);
    }

    [Fact]
    public void Start_RaisesASampleAfterEachInterval()
    {
        var samples = 0;
        using var monitor = new NetworkMonitor(new AppSettings { RefreshIntervalMs = 250 });
        // Interlocked and Volatile keep the count accurate if the event arrives on another thread.
        monitor.SpeedUpdated += (_, _) => Interlocked.Increment(ref samples);

        monitor.Start();
        // At a 250 ms interval, four samples take about a second, and the default 5 s timeout
        // bounds the wait.
        TestEnvironment.PumpMessagesUntil(() => Volatile.Read(ref samples) >= 4);

        Assert.True(samples >= 4, $"only {samples} samples arrived");
    }
}
