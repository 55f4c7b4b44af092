// Stand-in (not the real Ralmetor service): accounts, tokens, nodes and live tunnel sessions of the stub.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Grpc.Core;
using Ralmetor.Core.Model;
using Ralmetor.Core.Protocol;

namespace Ralmetor.Stubs;

public sealed class StubSettings
{
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int ApiPort { get; set; } = 5080;
    public int GatewayPort { get; set; } = 5443;
    public int ProxyPort { get; set; } = 5380;
    public string TunnelHost { get; set; } = "localhost";
    public double CertLifetimeDays { get; set; } = 365;
    public int PingSeconds { get; set; } = 15;
    public int TokenMinutes { get; set; } = 60;
    public string Country { get; set; } = "DE";
    public string TermsVersion { get; set; } = "";
    public string DataDir { get; set; } = "stub-data";
    public string AccountsFile { get; set; } = "accounts.json";
    public string ConsentFile { get; set; } = "consent.de.txt";
}

public sealed class StubAccount
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("password")] public string Password { get; set; } = "";
    [JsonPropertyName("email_verified")] public bool EmailVerified { get; set; }
    [JsonPropertyName("totp_secret")] public string? TotpSecret { get; set; }
}

public sealed class StubNode
{
    [JsonPropertyName("node_id")] public string NodeId { get; set; } = "";
    [JsonPropertyName("display_id")] public string DisplayId { get; set; } = "";
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = "";
    [JsonPropertyName("limits")] public NodeLimits Limits { get; set; } = new();
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; }
    [JsonPropertyName("revoked")] public bool Revoked { get; set; }
    [JsonPropertyName("month")] public string Month { get; set; } = "";
    [JsonPropertyName("month_bytes")] public long MonthBytes { get; set; }
}

/// <summary>A node's open Control stream; writes are serialised.</summary>
public sealed class NodeSession(StubNode node, string peerIp, IServerStreamWriter<GatewayMessage> writer, CancellationTokenSource cts)
{
    private readonly SemaphoreSlim _write = new(1, 1);

    public StubNode Node => node;
    public string PeerIp => peerIp;
    public CancellationTokenSource Cancel => cts;
    public Heartbeat? LastHeartbeat { get; set; }
    /// <summary>The last Pong's round trip; -1 while a Ping is unanswered.</summary>
    public long RoundTripNanos { get; set; }

    public async Task SendAsync(GatewayMessage m)
    {
        await _write.WaitAsync(cts.Token);
        try { await writer.WriteAsync(m, cts.Token); }
        finally { _write.Release(); }
    }
}

/// <summary>The node's Connect stream once its first frame answered an OpenRequest.</summary>
public sealed record Relay(OpenResult Result, IAsyncStreamReader<Frame> FromNode, IServerStreamWriter<Frame> ToNode)
{
    public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class StubState
{
    private readonly object _lock = new();
    private readonly string _nodesPath;
    private readonly Dictionary<string, StubNode> _nodes;
    private readonly List<StubAccount> _accounts;
    private readonly ConcurrentDictionary<string, (string Email, DateTimeOffset Expires)> _tokens = new();

    public StubSettings Settings { get; }
    public StubCa Ca { get; }
    public string ConsentText { get; }
    public string ConsentSha256 { get; }
    public ConcurrentDictionary<string, NodeSession> Sessions { get; } = new();
    public ConcurrentDictionary<string, TaskCompletionSource<Relay>> Pending { get; } = new();

    public StubState(StubSettings settings, string contentRoot)
    {
        Settings = settings;
        Directory.CreateDirectory(settings.DataDir);
        Ca = new StubCa(settings.DataDir);
        _nodesPath = Path.Combine(settings.DataDir, "nodes.json");
        _nodes = File.Exists(_nodesPath)
            ? JsonSerializer.Deserialize<List<StubNode>>(File.ReadAllText(_nodesPath))!.ToDictionary(n => n.NodeId)
            : new Dictionary<string, StubNode>();
        _accounts = JsonSerializer.Deserialize<List<StubAccount>>(File.ReadAllText(Path.Combine(contentRoot, settings.AccountsFile)),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!;
        ConsentText = File.ReadAllText(Path.Combine(contentRoot, settings.ConsentFile));
        ConsentSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ConsentText)));
    }

    /// <summary>Checks e-mail, password and, where the account has one, the TOTP code; returns the error code or null.</summary>
    public string? CheckLogin(string email, string password, string? otp, out StubAccount? account)
    {
        account = _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        if (account is null || account.Password != password) return "invalid_credentials";
        if (account.TotpSecret is null) return null;
        if (string.IsNullOrEmpty(otp)) return "otp_required";
        return TotpValid(account.TotpSecret, otp) ? null : "otp_invalid";
    }

    private static bool TotpValid(string base32Secret, string code)
    {
        var key = Base32(base32Secret);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (var s = step - 1; s <= step + 1; s++)
        {
            var counter = BitConverter.GetBytes(s);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var hash = HMACSHA1.HashData(key, counter);
            var offset = hash[^1] & 0x0F;
            var value = ((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1_000_000;
            if (value.ToString("D6") == code) return true;
        }
        return false;
    }

    private static byte[] Base32(string s)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in s.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return bytes.ToArray();
    }

    public (string Token, DateTimeOffset Expires) IssueToken(string email)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.AddMinutes(Settings.TokenMinutes);
        _tokens[token] = (email, expires);
        return (token, expires);
    }

    /// <summary>The e-mail of a valid bearer token, else null.</summary>
    public string? Owner(string? authorization)
    {
        var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..] : null;
        return token is not null && _tokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow ? t.Email : null;
    }

    public StubNode? Node(string id)
    {
        lock (_lock) return _nodes.GetValueOrDefault(id);
    }

    public void Save(StubNode node)
    {
        lock (_lock)
        {
            _nodes[node.NodeId] = node;
            Write();
        }
    }

    /// <summary>Keeps a change to a node that still exists: a deleted node stays deleted.</summary>
    public void Update(StubNode node)
    {
        lock (_lock)
        {
            if (_nodes.ContainsKey(node.NodeId)) Write();
        }
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            _nodes.Remove(id);
            Write();
        }
    }

    /// <summary>Counts bytes relayed through the node; returns the current month's count (a new month starts at 0).</summary>
    public long CountMonthBytes(StubNode node, long relayed)
    {
        var month = DateTimeOffset.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            if (node.Month != month) (node.Month, node.MonthBytes) = (month, 0);
            node.MonthBytes += relayed;
            return node.MonthBytes;
        }
    }

    private void Write()
    {
        File.WriteAllText(_nodesPath + ".tmp", JsonSerializer.Serialize(_nodes.Values));
        File.Move(_nodesPath + ".tmp", _nodesPath, overwrite: true);
    }
}
