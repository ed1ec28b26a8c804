/*
 * Measures download and upload speed by polling the cumulative IPv4 byte counters of the chosen
 * adapters and dividing each change by the time since the previous reading. A Windows Forms timer
 * fires Sample, which reads the counters on the thread pool under _gate; the stored totals,
 * baseline flag and stopwatch are shared state guarded by that lock. Start and ApplySettings first
 * record a baseline. A reading that finds no baseline only stores one and raises nothing.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using NetMo.Settings;

namespace NetMo.Network;

public sealed class NetworkMonitor : IDisposable
{
    private readonly object _gate = new();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private long _lastDownloadBytes;
    private long _lastUploadBytes;
    private bool _hasBaseline;
    private AppSettings _settings;
    private System.Windows.Forms.Timer? _timer;

    public NetworkMonitor(AppSettings settings)
    {
        _settings = settings;
    }

    public event EventHandler<SpeedSample>? SpeedUpdated;

    public void ApplySettings(AppSettings settings)
    {
        lock (_gate)
        {
            _settings = settings;
            // Clearing the baseline stops a rate from being computed against totals that were
            // summed over a different adapter set.
            _hasBaseline = false;
            RestartTimer();
        }

        _ = Task.Run(InitializeBaseline);
    }

    public void Start()
    {
        RestartTimer();
        // Raises a zero sample at once, so listeners can show 0 B/s before the first interval
        // elapses.
        SpeedUpdated?.Invoke(this, new SpeedSample(0, 0));
        _ = Task.Run(InitializeBaseline);
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
    }

    private void RestartTimer()
    {
        _timer?.Stop();
        _timer?.Dispose();

        // The interval is clamped to 250..5000 ms: 100 becomes 250, and 10000 becomes 5000.
        var intervalMs = Math.Min(Math.Max(_settings.RefreshIntervalMs, 250), 5000);
        _timer = new System.Windows.Forms.Timer
        {
            Interval = intervalMs
        };
        _timer.Tick += (_, _) => Sample();
        _timer.Start();
    }

    private void InitializeBaseline()
    {
        lock (_gate)
        {
            var (download, upload) = ReadTotals(_settings);
            _lastDownloadBytes = download;
            _lastUploadBytes = upload;
            _hasBaseline = true;
            _stopwatch.Restart();
        }
    }

    private void Sample()
    {
        _ = Task.Run(() =>
        {
            SpeedSample sample;

            lock (_gate)
            {
                var (download, upload) = ReadTotals(_settings);
                var elapsedSeconds = _stopwatch.Elapsed.TotalSeconds;

                if (!_hasBaseline || elapsedSeconds <= 0)
                {
                    _lastDownloadBytes = download;
                    _lastUploadBytes = upload;
                    _hasBaseline = true;
                    _stopwatch.Restart();
                    return;
                }

                // Example: 1,048,576 new bytes over 0.5 s gives 2,097,152 B/s. A total that fell,
                // as when an adapter drops out of the sum, is clamped to zero instead of producing
                // a negative speed.
                var downloadSpeed = Math.Max(0, download - _lastDownloadBytes) / elapsedSeconds;
                var uploadSpeed = Math.Max(0, upload - _lastUploadBytes) / elapsedSeconds;

                _lastDownloadBytes = download;
                _lastUploadBytes = upload;
                _stopwatch.Restart();

                sample = new SpeedSample(downloadSpeed, uploadSpeed);
            }

            // The event is raised outside the lock and on a pool thread, so handlers that touch
            // Windows Forms controls must marshal to the UI thread themselves.
            SpeedUpdated?.Invoke(this, sample);
        });
    }

    private static (long Download, long Upload) ReadTotals(AppSettings settings)
    {
        long downloadTotal = 0;
        long uploadTotal = 0;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!ShouldInclude(nic, settings))
            {
                continue;
            }

            // An adapter whose statistics cannot be read is left out of this reading. The lower
            // total is then absorbed by the zero clamp in Sample.
            try
            {
                var stats = nic.GetIPv4Statistics();
                downloadTotal += stats.BytesReceived;
                uploadTotal += stats.BytesSent;
            }
            catch (NetworkInformationException)
            {
            }
        }

        return (downloadTotal, uploadTotal);
    }

    private static bool ShouldInclude(NetworkInterface nic, AppSettings settings)
    {
        if (!AdapterInfo.IsMonitorCandidate(nic))
        {
            return false;
        }

        if (settings.UseAllActiveAdapters)
        {
            return true;
        }

        // Selection matches on the interface Id using exact string equality. An empty list counts
        // no adapter.
        return settings.SelectedAdapterIds.Contains(nic.Id);
    }

    public void Dispose()
    {
        Stop();
    }
}
