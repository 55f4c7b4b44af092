/*
 * Two byte-rate helpers built on Stopwatch timestamps. TokenBucket refills lazily inside each
 * TakeAsync call from the time elapsed since the previous call, so it needs no timer. RateMeter
 * counts bytes and reports a smoothed bytes-per-second value.
 */
using System.Diagnostics;

namespace Ralmetor.Core.Net;

/// <summary>
/// Thread-safe token bucket for byte-rate limiting. Callers wait until up to one burst
/// of tokens is available; larger requests leave the bucket in debt.
/// </summary>
public sealed class TokenBucket
{
    private readonly object _lock = new();
    private double _tokens;
    private long _last = Stopwatch.GetTimestamp();
    private double _ratePerSec;
    private double _burst;

    public TokenBucket(long bytesPerSecond) => SetRate(bytesPerSecond);

    public void SetRate(long bytesPerSecond)
    {
        lock (_lock)
        {
            // For example, 2048 kbit/s = 256 000 B/s gives a burst of 64 000 tokens.
            _ratePerSec = Math.Max(1024, bytesPerSecond);
            _burst = Math.Max(_ratePerSec / 4.0, 32 * 1024);
            // Clamping only lowers a surplus, so existing debt carries over.
            _tokens = Math.Min(_tokens, _burst);
        }
    }

    public static long KbpsToBytes(int kbps) => ((long)kbps * 1000) / 8;

    /// <summary>Consumes <paramref name="bytes"/> tokens, waiting for capacity.</summary>
    public async ValueTask TakeAsync(int bytes, CancellationToken ct)
    {
        while (true)
        {
            TimeSpan wait;
            lock (_lock)
            {
                var now = Stopwatch.GetTimestamp();
                _tokens = Math.Min(_burst, _tokens + Stopwatch.GetElapsedTime(_last, now).TotalSeconds * _ratePerSec);
                _last = now;
                // With a 64 000 burst, taking 100 000 waits for 64 000 tokens, then leaves -36 000
                // for later callers to wait out.
                var need = Math.Min(bytes, _burst);
                if (_tokens >= need)
                {
                    _tokens -= bytes;
                    return;
                }
                // The delay happens outside the lock, and the loop re-checks because another
                // caller may take the refilled tokens first.
                wait = TimeSpan.FromSeconds((need - _tokens) / _ratePerSec);
            }
            var minWait = TimeSpan.FromMilliseconds(1);
            await Task.Delay(wait < minWait ? minWait : wait, ct).ConfigureAwait(false);
        }
    }
}

/// <summary>Exponentially smoothed byte-rate meter for display.</summary>
public sealed class RateMeter
{
    private long _total;
    private long _lastTotal;
    private long _lastTs = Stopwatch.GetTimestamp();
    private double _rate;

    public long Total => Interlocked.Read(ref _total);
    public void Add(long n) => Interlocked.Add(ref _total, n);

    public double Sample()
    {
        var now = Stopwatch.GetTimestamp();
        var t = Total;
        var dt = Stopwatch.GetElapsedTime(_lastTs, now).TotalSeconds;
        // Samples less than 0.2 s apart return the previous rate, which avoids dividing by tiny
        // intervals.
        if (dt > 0.2)
        {
            var inst = (t - _lastTotal) / dt;
            // A steady 1000 B/s starting from 0 reads 600, then 840.
            _rate = (_rate * 0.4) + (inst * 0.6);
            _lastTotal = t;
            _lastTs = now;
        }
        return _rate;
    }
}
