using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using Ralmetor.Core.Model;
using Ralmetor.Core.Protocol;
using Ralmetor.Core.Security;
using Ralmetor.Core.Storage;
using Xunit;

namespace Ralmetor.Core.Tests;

public sealed class LimitsTests
{
    [Fact]
    public void Validate_accepts_defaults_and_names_each_bad_field()
    {
        Assert.Empty(new NodeLimits().Validate());
        var bad = new NodeLimits
        {
            MaxUploadKbps = 63, MaxDownloadKbps = 1_000_001, MonthlyLimitBytes = -1, MaxConcurrentConns = 0, MaxConnDurationSec = 29,
            Schedule = new NodeSchedule { Windows = { new ScheduleWindowModel { Start = "24:30", End = "8" } } },
        };
        Assert.Equal(6, bad.Validate().Count);
    }

    [Fact]
    public void Limits_survive_the_proto_round_trip()
    {
        var limits = new NodeLimits
        {
            MaxUploadKbps = 1000, MaxDownloadKbps = 5000, MonthlyLimitBytes = 7, MaxConcurrentConns = 3, MaxConnDurationSec = 60,
            PauseOnSystemLoad = false,
            Schedule = new NodeSchedule { Enabled = true, Timezone = "UTC", Windows = { new ScheduleWindowModel { Start = "22:00", End = "06:00", Weekdays = { 1, 5 } } } },
        };
        var wire = UpdateLimits.Parser.ParseFrom(new UpdateLimits { Limits = limits.ToProto() }.ToByteArray()).Limits;
        var back = NodeLimits.FromProto(wire);
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(limits), System.Text.Json.JsonSerializer.Serialize(back));
    }

    private static NodeSchedule Schedule(string start, string end, params int[] days) => new()
    {
        Enabled = true, Timezone = "UTC", Windows = { new ScheduleWindowModel { Start = start, End = end, Weekdays = days.ToList() } },
    };

    private static DateTimeOffset At(DayOfWeek day, int hour) =>
        new DateTimeOffset(2026, 12, 13, hour, 0, 0, TimeSpan.Zero).AddDays((int)day); // 2026-12-13 is a Sunday

    [Fact]
    public void Schedule_is_active_inside_its_windows_only()
    {
        Assert.True(new NodeSchedule { Enabled = false }.IsActive(At(DayOfWeek.Monday, 3)));
        var day = Schedule("08:00", "22:00", 1);
        Assert.True(day.IsActive(At(DayOfWeek.Monday, 8)));
        Assert.False(day.IsActive(At(DayOfWeek.Monday, 22)));
        Assert.False(day.IsActive(At(DayOfWeek.Tuesday, 12)));
        var night = Schedule("22:00", "06:00", 5); // Friday night into Saturday morning
        Assert.True(night.IsActive(At(DayOfWeek.Friday, 23)));
        Assert.True(night.IsActive(At(DayOfWeek.Saturday, 5)));
        Assert.False(night.IsActive(At(DayOfWeek.Saturday, 23)));
        Assert.False(night.IsActive(At(DayOfWeek.Friday, 5)));
    }
}

public sealed class NetGuardTests
{
    [Theory]
    [InlineData("example.com", 22, "port 22 not allowed")]
    [InlineData("2130706433", 80, "invalid host")]
    [InlineData("192.168.1.1", 80, "address not publicly routable")]
    [InlineData("[fe80::1%2]", 80, "scoped addresses not allowed")]
    [InlineData("router.fritz.box", 80, "local network names not allowed")]
    [InlineData("intranet", 80, "single-label names not allowed")]
    [InlineData("a..b.com", 80, "invalid host")]
    public void CheckStatic_rejects(string host, int port, string reason) =>
        Assert.Equal(reason, Assert.Throws<DestinationRejectedException>(() => NetGuard.CheckStatic(host, port)).Message);

    [Fact]
    public async Task Public_destinations_pass_unless_they_are_our_own_address()
    {
        Assert.Equal("example.com", NetGuard.CheckStatic("Example.COM.", 443));
        Assert.Equal("93.184.216.34", NetGuard.CheckStatic("93.184.216.34", 80));
        try
        {
            NetGuard.SetOwnPublicIp("93.184.216.34");
            Assert.False(NetGuard.IsPermitted(IPAddress.Parse("::ffff:93.184.216.34")));
            await Assert.ThrowsAsync<DestinationRejectedException>(() => NetGuard.ResolveSafeAsync("93.184.216.34", default));
        }
        finally { NetGuard.SetOwnPublicIp(null); }
    }

    [Fact]
    public async Task DevAllowed_opens_only_its_own_prefix()
    {
        Assert.False(NetGuard.IsPermitted(IPAddress.Loopback));
        await Assert.ThrowsAsync<DestinationRejectedException>(() => NetGuard.ResolveSafeAsync("127.0.0.9", default));
        NetGuard.DevAllowed = [NetGuard.ParsePrefix("127.0.0.0/8")];
        try
        {
            Assert.Equal([IPAddress.Parse("127.0.0.9")], await NetGuard.ResolveSafeAsync("127.0.0.9", default));
            Assert.False(NetGuard.IsPermitted(IPAddress.Parse("10.0.0.1")));
        }
        finally { NetGuard.DevAllowed = []; }
    }
}

public sealed class StoreAndIdentityTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ralmetor-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private static X509Certificate2 NewCa(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static string Sign(X509Certificate2 ca, string csrPem, string? dnsName = null)
    {
        var csr = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        if (dnsName is not null)
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(dnsName);
            csr.CertificateExtensions.Add(san.Build());
        }
        using var cert = csr.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(90), [1, 2, 3]);
        return cert.ExportCertificatePem();
    }

    [Fact]
    public void Store_keeps_state_key_and_certificates()
    {
        var store = new NodeStore(_dir);
        Assert.Null(store.LoadKey());
        Assert.Null(store.LoadCertificates());
        store.SaveState(new NodeState { NodeId = "n1", Limits = new NodeLimits { MaxUploadKbps = 640 } });
        using var key = Identity.NewKey();
        store.SaveKey(key);
        store.SaveCertificates("CERT", "CA");

        var again = new NodeStore(_dir);
        Assert.True(again.LoadState().IsRegistered);
        Assert.Equal(640, again.LoadState().Limits.MaxUploadKbps);
        using var loaded = again.LoadKey()!;
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), loaded.ExportSubjectPublicKeyInfo());
        Assert.Equal(("CERT", "CA"), again.LoadCertificates());
    }

    [Fact]
    public void Identity_pins_the_gateway_to_the_issuing_ca()
    {
        using var ca = NewCa("Test CA");
        using var other = NewCa("Other CA");
        using var key = Identity.NewKey();
        var certPem = Sign(ca, Identity.CreateCsrPem(key, "Büro-PC, Raum 2"));
        using var client = Identity.LoadClientCertificate(certPem, key);

        using var serverKey = Identity.NewKey();
        using var server = X509Certificate2.CreateFromPem(Sign(ca, Identity.CreateCsrPem(serverKey, "gw"), "gw.example"));
        var pinned = Identity.PinnedValidator(ca.ExportCertificatePem());
        Assert.True(pinned(this, server, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(pinned(this, server, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.False(Identity.PinnedValidator(other.ExportCertificatePem())(this, server, null, SslPolicyErrors.None));
    }
}
