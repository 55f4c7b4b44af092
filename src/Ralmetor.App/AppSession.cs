/*
 * Holds the signed-in account: the API address and e-mail are loaded from a JSON settings file
 * when the object is built and written back on each change, while the token and its expiry live
 * only in fields. LoginAsync fills both, EnsureTokenAsync hands the token out until shortly before
 * expiry, and Logout drops it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Ralmetor.Core.Api;

namespace Ralmetor.App;

/// <summary>
/// The signed-in account: API address and e-mail (kept across starts in LocalApplicationData/Ralmetor/BriraTro.json),
/// and the access token (in memory only, while valid).
/// </summary>
public sealed class AppSession
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "BriraTro";
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmetor", "BriraTro.json");

    private readonly Settings _settings = Load();
    private string? _token;
    private DateTimeOffset _tokenExpires;

    public string ApiUrl
    {
        get => _settings.ApiUrl;
        set { _settings.ApiUrl = value; Save(); }
    }

    public string? Email => _settings.Email;

    /// <summary>The Ralmetor website: the API's host without its <c>api.</c> label.</summary>
    public string PortalUrl
    {
        get
        {
            var uri = new Uri(ApiUrl);
            var host = uri.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
            // A host starting with "api." loses those four characters; a non-default port such as
            // 8443 is kept, a default one is left out (-1), and UriBuilder's trailing slash is
            // trimmed.
            return new UriBuilder(uri.Scheme, host, uri.IsDefaultPort ? -1 : uri.Port).Uri.ToString().TrimEnd('/');
        }
    }

    /// <summary>
    /// A new HttpClient per call, so a changed ApiUrl takes effect on the next request.
    /// </summary>
    public ApiClient Api() => new(ApiClient.CreateHttp(ApiUrl));

    public async Task<LoginResult> LoginAsync(string email, string password, string? otp)
    {
        // API errors propagate from here, so the e-mail is saved only after the API answered the
        // login.
        var result = await Api().LoginAsync(email, password, otp);
        _settings.Email = email;
        Save();
        // An unverified login returns its result without storing a token.
        if (result.EmailVerified)
        {
            _token = result.AccessToken;
            _tokenExpires = result.ExpiresAt;
        }
        return result;
    }

    public Task<string?> EnsureTokenAsync() =>
        Task.FromResult(_token is not null && _tokenExpires > DateTimeOffset.UtcNow.AddMinutes(1) ? _token : null);

    public void Logout() => _token = null;

    /// <summary>The current user's Windows Run entry for the app.</summary>
    public static bool AutostartEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted against spaces, and --embedded is added in embedded mode so
            // autostart starts the same mode; deleting passes false so a missing value is no
            // error.
            if (value) key.SetValue(RunValue, $"\"{Environment.ProcessPath}\"" + (App.Embedded ? " --embedded" : ""));
            else key.DeleteValue(RunValue, false);
        }
    }

    private static Settings Load()
    {
        try
        {
            // A missing file, a literal null or malformed JSON give default settings; other read
            // errors propagate.
            return File.Exists(SettingsPath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings));
    }

    private sealed class Settings
    {
        [JsonPropertyName("api_url")] public string ApiUrl { get; set; } = "https://api.nodegateway.example";
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
