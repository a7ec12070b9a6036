/*
 * Tracks RDP, SSH and SMB traffic as running byte totals and turns them into per-second rates over
 * a sliding time window. Callers either push increments through Report or pass absolute counters
 * to ObserveCumulative, which converts them into increments per source. Capture reads all six
 * totals, records them as a timestamped sample, and compares them with an older sample to produce
 * per-category and combined rates. The counters are updated with Interlocked operations, while the
 * sample queue and the per-source counter table are guarded by one lock.
 */
using RemoteAccessManager.Core.Models;
using System.Threading;

namespace RemoteAccessManager.Core.Services;

public sealed class NetworkTrafficMeter
{
    /// <summary>
    /// Used when no positive window is passed to the constructor.
    /// </summary>
    private static readonly TimeSpan DefaultRateWindow = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _rateWindow;
    /// <summary>
    /// The six totals only grow from construction onward, and they are read and written only
    /// through Interlocked calls, not under _gate.
    /// </summary>
    private long _rdpReceived;
    private long _rdpTransmitted;
    private long _sshReceived;
    private long _sshTransmitted;
    private long _smbReceived;
    private long _smbTransmitted;
    /// <summary>
    /// Guards _samples and _cumulativeSources, which Capture and ObserveCumulative may touch from
    /// different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<TrafficSample> _samples = [];
    /// <summary>
    /// Holds the last absolute counters seen for each source, keyed by exact, case-sensitive id.
    /// </summary>
    private readonly Dictionary<string, CumulativeSource> _cumulativeSources = new(StringComparer.Ordinal);

    public NetworkTrafficMeter(TimeProvider? timeProvider = null, TimeSpan? rateWindow = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        // A null window fails the lifted comparison, so both null and non-positive values fall
        // back to the 2 second default.
        _rateWindow = rateWindow > TimeSpan.Zero ? rateWindow.Value : DefaultRateWindow;
    }

    /// <summary>
    /// Negative amounts are rejected before any counter is touched, so a failed call leaves the
    /// totals unchanged.
    /// </summary>
    public void Report(NetworkTrafficCategory category, long receivedBytes = 0, long transmittedBytes = 0)
    {
        if (receivedBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(receivedBytes));
        if (transmittedBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(transmittedBytes));

        switch (category)
        {
            case NetworkTrafficCategory.RdpTransport:
                Interlocked.Add(ref _rdpReceived, receivedBytes);
                Interlocked.Add(ref _rdpTransmitted, transmittedBytes);
                break;
            case NetworkTrafficCategory.SshPayload:
                Interlocked.Add(ref _sshReceived, receivedBytes);
                Interlocked.Add(ref _sshTransmitted, transmittedBytes);
                break;
            case NetworkTrafficCategory.SmbPayload:
                Interlocked.Add(ref _smbReceived, receivedBytes);
                Interlocked.Add(ref _smbTransmitted, transmittedBytes);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(category));
        }
    }

    public void ObserveCumulative(
        string sourceId,
        NetworkTrafficCategory category,
        ulong receivedBytes,
        ulong transmittedBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);

        long receivedDelta;
        long transmittedDelta;
        lock (_gate)
        {
            // A source's first observation, or one after its category changed, only sets the
            // baseline and reports zero, so a counter that started long ago is not counted as one
            // burst.
            if (_cumulativeSources.TryGetValue(sourceId, out var previous) &&
                previous.Category == category)
            {
                // With a stored value of 1000 and a new reading of 1500, 500 bytes are reported.
                receivedDelta = ToDelta(receivedBytes, previous.ReceivedBytes);
                transmittedDelta = ToDelta(transmittedBytes, previous.TransmittedBytes);
            }
            else
            {
                receivedDelta = 0;
                transmittedDelta = 0;
            }

            // The new reading always replaces the stored one, even when the delta was zero, so the
            // next call measures from here.
            _cumulativeSources[sourceId] = new CumulativeSource(category, receivedBytes, transmittedBytes);
        }

        // Called outside the lock because Report relies on Interlocked and does not need _gate.
        Report(category, receivedDelta, transmittedDelta);
    }

    /// <summary>
    /// Calling this with a blank or unknown id does nothing, and the next observation for that id
    /// again starts from a zero delta.
    /// </summary>
    public void ForgetCumulative(string sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId)) return;

        lock (_gate)
        {
            _cumulativeSources.Remove(sourceId);
        }
    }

    public NetworkTrafficSnapshot Capture()
    {
        var now = ReadCurrentSample(_timeProvider.GetTimestamp());
        lock (_gate)
        {
            _samples.Enqueue(now);
            // Samples are dropped while the second oldest is still at or before the window start,
            // which keeps one sample at or before that point when one exists. With a 2 s window
            // and samples at 0, 1 and 2.5 s, the cutoff is 0.5 s, nothing is dropped, and the rate
            // spans 2.5 s.
            var minimumTimestamp = now.Timestamp - ToTimestampTicks(_rateWindow);
            while (_samples.Count > 1 && _samples.ElementAt(1).Timestamp <= minimumTimestamp)
                _samples.Dequeue();

            var baseline = _samples.Peek();
            // On the first call the baseline is the new sample itself, so elapsed time is zero and
            // every rate is zero.
            var elapsedSeconds = _timeProvider.GetElapsedTime(baseline.Timestamp, now.Timestamp).TotalSeconds;
            return BuildSnapshot(baseline, now, elapsedSeconds);
        }
    }

    private TrafficSample ReadCurrentSample(long timestamp)
        => new(
            Timestamp: timestamp,
            RdpReceived: Interlocked.Read(ref _rdpReceived),
            RdpTransmitted: Interlocked.Read(ref _rdpTransmitted),
            SshReceived: Interlocked.Read(ref _sshReceived),
            SshTransmitted: Interlocked.Read(ref _sshTransmitted),
            SmbReceived: Interlocked.Read(ref _smbReceived),
            SmbTransmitted: Interlocked.Read(ref _smbTransmitted));

    private NetworkTrafficSnapshot BuildSnapshot(TrafficSample baseline, TrafficSample current, double elapsedSeconds)
    {
        var rdp = BuildRate(
            baseline.RdpReceived,
            baseline.RdpTransmitted,
            current.RdpReceived,
            current.RdpTransmitted,
            elapsedSeconds);
        var ssh = BuildRate(
            baseline.SshReceived,
            baseline.SshTransmitted,
            current.SshReceived,
            current.SshTransmitted,
            elapsedSeconds);
        var smb = BuildRate(
            baseline.SmbReceived,
            baseline.SmbTransmitted,
            current.SmbReceived,
            current.SmbTransmitted,
            elapsedSeconds);

        return new NetworkTrafficSnapshot(
            Combine(rdp, ssh, smb),
            rdp,
            ssh,
            smb);
    }

    private static NetworkTrafficRate BuildRate(
        long baselineReceived,
        long baselineTransmitted,
        long currentReceived,
        long currentTransmitted,
        double elapsedSeconds)
    {
        // Negative differences are clamped to zero so a rate never goes below zero.
        var receivedDelta = Math.Max(0, currentReceived - baselineReceived);
        var transmittedDelta = Math.Max(0, currentTransmitted - baselineTransmitted);
        // Rates are deltas over elapsed time, while the totals are the current running counts, not
        // window deltas.
        return new NetworkTrafficRate(
            elapsedSeconds > 0 ? receivedDelta / elapsedSeconds : 0,
            elapsedSeconds > 0 ? transmittedDelta / elapsedSeconds : 0,
            currentReceived,
            currentTransmitted);
    }

    private static NetworkTrafficRate Combine(params NetworkTrafficRate[] rates)
        => new(
            rates.Sum(rate => rate.ReceivedBytesPerSecond),
            rates.Sum(rate => rate.TransmittedBytesPerSecond),
            rates.Sum(rate => rate.TotalReceivedBytes),
            rates.Sum(rate => rate.TotalTransmittedBytes));

    private long ToTimestampTicks(TimeSpan duration)
        => checked((long)(duration.TotalSeconds * _timeProvider.TimestampFrequency));

    private static long ToDelta(ulong current, ulong previous)
    {
        // A reading below the stored one, as after a counter reset, counts as zero rather than a
        // negative amount.
        if (current < previous)
            return 0;

        var delta = current - previous;
        // Differences larger than long.MaxValue are capped so they fit the signed counters.
        return delta > long.MaxValue ? long.MaxValue : (long)delta;
    }

    private readonly record struct CumulativeSource(
        NetworkTrafficCategory Category,
        ulong ReceivedBytes,
        ulong TransmittedBytes);

    private readonly record struct TrafficSample(
        long Timestamp,
        long RdpReceived,
        long RdpTransmitted,
        long SshReceived,
        long SshTransmitted,
        long SmbReceived,
        long SmbTransmitted);
}
