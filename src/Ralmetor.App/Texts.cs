/*
 * German display texts for the dashboard: node states, country names from region codes, and
 * rounded durations.
 */
using System.Globalization;

namespace Ralmetor.App;

/// <summary>German texts for states, countries and durations shown on the dashboard.</summary>
public static class Texts
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Unknown states are shown as received; null shows a dash.
    /// </summary>
    public static string State(string? state) => state switch
    {
        "AVAILABLE" => "Freigabe aktiv",
        "BUSY" => "Freigabe aktiv – ausgelastet",
        "CONNECTED" => "Verbunden",
        "PAUSED" => "Freigabe pausiert",
        "CONNECTING" => "Verbindung wird hergestellt …",
        "OFFLINE" => "Nicht verbunden",
        "REVOKED" => "Gerät widerrufen",
        "ERROR" => "Fehler",
        _ => state ?? "–",
    };

    public static string Country(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "–";
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            // RegionInfo.DisplayName follows the current UI culture, so German is set for the
            // lookup and the caller's culture is restored in finally, even after a throw.
            CultureInfo.CurrentUICulture = German;
            return new RegionInfo(code).DisplayName;
        }
        catch (ArgumentException)
        {
            // A code RegionInfo rejects is shown as given.
            return code;
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
        }
    }

    public static string Duration(long seconds)
    {
        // Negative input counts as zero. Examples: 90061 gives "1 Tg. 1 Std.", 3700 gives "1 Std.
        // 1 Min.", 59 gives "unter 1 Min.".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} Tg. {t.Hours} Std.";
        if (t.TotalHours >= 1) return $"{t.Hours} Std. {t.Minutes} Min.";
        return t.TotalMinutes >= 1 ? $"{t.Minutes} Min." : "unter 1 Min.";
    }
}
