using System.Runtime.InteropServices;

namespace Ralmetor.Core.Agent;

/// <summary>
/// Detects when the machine itself is under pressure so the agent can
/// step back from co-hosting — you use it before we use it.
/// </summary>
public sealed class SystemLoad
{
    private ulong _lastIdle;
    private ulong _lastTotal;
    private int _highSamples;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint Low, High;
        public ulong Value => ((ulong)High << 32) | Low;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    /// <summary>
    /// Returns utilization in 0..1 across all cores. Call on an interval.
    /// </summary>
    public double Sample()
    {
        if (!TryRead(out var idle, out var total)) return 0;
        var deltaIdle = idle - _lastIdle;
        var deltaTotal = total - _lastTotal;
        _lastIdle = idle;
        _lastTotal = total;
        if (deltaTotal == 0) return 0;
        var util = 1.0 - (double)deltaIdle / deltaTotal;
        _highSamples = util > 0.85 ? _highSamples + 1 : 0;
        return Math.Clamp(util, 0, 1);
    }

    /// <summary>True when the machine has been busy for several consecutive samples.</summary>
    public bool Overloaded => _highSamples >= 3;

    private static bool TryRead(out ulong idle, out ulong total)
    {
        idle = total = 0;
        if (OperatingSystem.IsWindows())
        {
            if (!GetSystemTimes(out var i, out var k, out var u)) return false;
            idle = i.Value;
            total = k.Value + u.Value;
            return true;
        }
        if (OperatingSystem.IsLinux())
        {
            try
            {
                var line = File.ReadLines("/proc/stat").First();
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1)
                    .Select(ulong.Parse).ToArray();
                // Columns: user nice system idle iowait irq softirq steal ...
                idle = parts[3] + (parts.Length > 4 ? parts[4] : 0);
                total = parts.Aggregate(0ul, (a, b) => a + b);
                return true;
            }
            catch { return false; }
        }
        return false;
    }
}
