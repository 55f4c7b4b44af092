/*
 * Holds the node's own limits and time schedule, checks them, and converts them to and from the
 * protocol message type. Validate collects every range violation as a German user message instead
 * of stopping at the first one. ToProto and FromProto copy the values field by field.
 * NodeSchedule.IsActive decides from a timestamp whether any window is open. Schedule times are
 * "H:MM" strings that TryParseHm turns into minutes since midnight, and both Validate and IsActive
 * use it.
 */
using System.Text.Json.Serialization;

namespace Ralmetor.Core.Model;

/// <summary>
/// Local policy choices of the node: bandwidth, monthly volume, connections and schedule.
/// </summary>
public sealed class NodeLimits
{
    [JsonPropertyName("max_upload_kbps")]
    public int MaxUploadKbps { get; set; } = 2048;

    [JsonPropertyName("max_download_kbps")]
    public int MaxDownloadKbps { get; set; } = 4096;

    [JsonPropertyName("monthly_limit_bytes")]
    public long MonthlyLimitBytes { get; set; }

    [JsonPropertyName("max_concurrent_conns")]
    public int MaxConcurrentConns { get; set; } = 8;

    [JsonPropertyName("max_conn_duration_sec")]
    public int MaxConnDurationSec { get; set; } = 900;

    [JsonPropertyName("schedule")]
    public NodeSchedule Schedule { get; set; } = new();

    [JsonPropertyName("pause_on_system_load")]
    public bool PauseOnSystemLoad { get; set; } = true;

    /// <summary>
    /// Returns an empty list when every value is in range. All bounds are inclusive, so 64 and 1
    /// 000 000 kbit/s both pass.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errs = new List<string>();
        if (MaxUploadKbps is < 64 or > 1_000_000)
        {
            errs.Add("Upload-Limit muss zwischen 64 und 1 000 000 kbit/s liegen.");
        }
        if (MaxDownloadKbps is < 64 or > 1_000_000)
        {
            errs.Add("Download-Limit muss zwischen 64 und 1 000 000 kbit/s liegen.");
        }
        if (MonthlyLimitBytes < 0)
        {
            errs.Add("Monatslimit ungültig.");
        }
        if (MaxConcurrentConns is < 1 or > 256)
        {
            errs.Add("Parallele Verbindungen: 1–256.");
        }
        if (MaxConnDurationSec is < 30 or > 86400)
        {
            errs.Add("Verbindungsdauer: 30 s – 24 h.");
        }
        // Each malformed window adds its own message, so two bad windows yield the same text
        // twice.
        foreach (var w in Schedule.Windows)
        {
            if (!NodeSchedule.TryParseHm(w.Start, out _) || !NodeSchedule.TryParseHm(w.End, out _))
            {
                errs.Add("Ungültige Uhrzeit im Zeitplan.");
            }
        }
        return errs;
    }

    public Protocol.Limits ToProto()
    {
        // Timezone is coalesced to an empty string, and FromProto copies it back unchanged. A null
        // timezone therefore becomes "" after a round trip, which IsActive treats like null and
        // falls back to local time.
        var p = new Protocol.Limits
        {
            MaxUploadKbps = MaxUploadKbps,
            MaxDownloadKbps = MaxDownloadKbps,
            MonthlyLimitBytes = MonthlyLimitBytes,
            MaxConcurrentConns = MaxConcurrentConns,
            MaxConnDurationSec = MaxConnDurationSec,
            Schedule = new Protocol.Schedule
            {
                Enabled = Schedule.Enabled,
                Timezone = Schedule.Timezone ?? "",
            },
            PauseOnSystemLoad = PauseOnSystemLoad,
        };
        // Windows are copied into new protocol objects, so later edits to this model do not change
        // the returned message.
        foreach (var w in Schedule.Windows)
        {
            var sw = new Protocol.ScheduleWindow { Start = w.Start, End = w.End };
            sw.Weekdays.AddRange(w.Weekdays);
            p.Schedule.Windows.Add(sw);
        }
        return p;
    }

    public static NodeLimits FromProto(Protocol.Limits p)
    {
        // A null message yields the defaults (2048/4096 kbit/s, 8 connections, 900 s) instead of
        // throwing.
        if (p is null)
        {
            return new NodeLimits();
        }
        // A missing Schedule leaves the schedule disabled with no windows, which IsActive reports
        // as always active.
        var s = new NodeLimits
        {
            MaxUploadKbps = p.MaxUploadKbps,
            MaxDownloadKbps = p.MaxDownloadKbps,
            MonthlyLimitBytes = p.MonthlyLimitBytes,
            MaxConcurrentConns = p.MaxConcurrentConns,
            MaxConnDurationSec = p.MaxConnDurationSec,
            PauseOnSystemLoad = p.PauseOnSystemLoad,
            Schedule = new NodeSchedule { Enabled = p.Schedule?.Enabled ?? false, Timezone = p.Schedule?.Timezone },
        };
        if (p.Schedule is not null)
        {
            foreach (var w in p.Schedule.Windows)
            {
                s.Schedule.Windows.Add(new ScheduleWindowModel
                {
                    Weekdays = w.Weekdays.ToList(),
                    Start = w.Start,
                    End = w.End,
                });
            }
        }
        return s;
    }
}

public sealed class NodeSchedule
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("timezone")]
    public string? Timezone { get; set; }

    [JsonPropertyName("windows")]
    public List<ScheduleWindowModel> Windows { get; set; } = new();

    /// <summary>
    /// Accepts hours 0–24 and minutes 0–59, and allows hour 24 only as "24:00" (1440) so a window
    /// can end at midnight. For example, "22:30" gives 22*60+30 = 1350, and "7:5" gives 425 because
    /// digit counts are not checked. On failure, minutes stays 0.
    /// </summary>
    public static bool TryParseHm(string s, out int minutes)
    {
        minutes = 0;
        var parts = s.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)
            || h is < 0 or > 24 || m is < 0 or > 59 || (h == 24 && m != 0))
        {
            return false;
        }
        minutes = (h * 60) + m;
        return true;
    }

    /// <summary>
    /// A disabled schedule means no restriction, so it returns true. An enabled schedule with no
    /// windows returns false.
    /// </summary>
    public bool IsActive(DateTimeOffset now)
    {
        if (!Enabled)
        {
            return true;
        }
        // An empty or unknown timezone id falls back to the machine's local zone. Only
        // TimeZoneNotFoundException is caught, so other lookup errors propagate.
        var tz = TimeZoneInfo.Local;
        if (!string.IsNullOrEmpty(Timezone))
        {
            try
            {
                tz = TimeZoneInfo.FindSystemTimeZoneById(Timezone);
            }
            catch (TimeZoneNotFoundException)
            {
            }
        }
        var local = TimeZoneInfo.ConvertTime(now, tz);
        var minute = (local.Hour * 60) + local.Minute;
        var day = (int)local.DayOfWeek; // Sunday = 0
        // Adding 6 instead of subtracting 1 keeps the result non-negative, so Sunday (0) gives
        // Saturday (6).
        var prevDay = (day + 6) % 7;
        foreach (var w in Windows)
        {
            // An empty Weekdays list matches every day.
            bool Day(int d) => w.Weekdays.Count == 0 || w.Weekdays.Contains(d);
            // A window with an unparseable time is skipped rather than failing the whole check.
            if (!TryParseHm(w.Start, out var start) || !TryParseHm(w.End, out var end))
            {
                continue;
            }
            // Same-day window with an exclusive end: 08:00–22:00 covers minutes 480 through 1319.
            if (start < end && Day(day) && minute >= start && minute < end)
            {
                return true;
            }
            // Overnight window, e.g. 22:00–06:00 (1320 > 360). It is active from 22:00 on a listed
            // day, or before 06:00 on the day after a listed day, hence the check on prevDay. A
            // window whose start equals its end matches neither branch and is never active.
            if (start > end && ((Day(day) && minute >= start) || (Day(prevDay) && minute < end)))
            {
                return true;
            }
        }
        return false;
    }
}

public sealed class ScheduleWindowModel
{
    [JsonPropertyName("weekdays")]
    public List<int> Weekdays { get; set; } = new();

    [JsonPropertyName("start")]
    public string Start { get; set; } = "08:00";

    [JsonPropertyName("end")]
    public string End { get; set; } = "22:00";
}
