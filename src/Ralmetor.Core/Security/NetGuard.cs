using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ralmetor.Core.Security;

/// <summary>
/// SSRF protection for the HTTP/HTTPS web proxy: validates a destination (port allowlist,
/// host denylist, non-public and own-network addresses) before the node opens the
/// outbound socket. This module never trusts client intent.
/// </summary>
public static class NetGuard
{
    /// <summary>Ports the relay/web proxy may connect to. HTTP/HTTPS only.</summary>
    public static readonly IReadOnlySet<int> AllowedPorts = new HashSet<int> { 80, 443 };

    private static readonly (IPAddress Addr, int Bits)[] Forbidden = new[]
    {
        // IPv4
        P("0.0.0.0/8"), P("10.0.0.0/8"), P("100.64.0.0/10"), P("127.0.0.0/8"), P("169.254.0.0/16"),
        P("172.16.0.0/12"), P("192.0.0.0/24"), P("192.0.2.0/24"), P("192.31.196.0/24"), P("192.52.193.0/24"),
        P("192.88.99.0/24"), P("192.168.0.0/16"), P("192.175.48.0/24"), P("198.18.0.0/15"),
        P("198.51.100.0/24"), P("203.0.113.0/24"), P("224.0.0.0/4"), P("240.0.0.0/4"), P("255.255.255.255/32"),
        // IPv6
        P("::/128"), P("::1/128"), P("::ffff:0:0/96"), P("100::/64"), P("2001::/23"),
        P("2001:db8::/32"), P("2002::/16"), P("3fff::/20"), P("5f00::/16"), P("fc00::/7"),
        P("fe80::/10"), P("fec0::/10"), P("ff00::/8"),
    };

    /// <summary>Host suffixes that must never be proxied (PNA-style denylist).</summary>
    private static readonly string[] ForbiddenSuffixes =
    {
        "localhost", ".localhost", ".local", ".internal", ".lan", ".home", ".home.arpa", ".intranet", ".corp",
        ".private", ".localdomain", ".in-addr.arpa", ".ip6.arpa", ".fritz.box", ".speedport.ip", ".easy.box",
        ".myfritz.net", ".routerlogin.net", ".routerlogin.com", ".tplinkwifi.net", ".tplinklogin.net",
        ".miwifi.com", ".router.asus.com", ".asusrouter.com", ".mywifiext.net", ".orbilogin.com",
        ".o2.box", ".vodafone.box", ".onion", ".i2p", ".exit",
    };

    /// <summary>CIDRs the operator explicitly allows even though they are non-public (dev/test only).</summary>
    public static (IPAddress Addr, int Bits)[] DevAllowed { get; set; } = Array.Empty<(IPAddress, int)>();

    // The node's own public interface networks, cached for 60 s and denied unconditionally.
    private static (IPAddress Addr, int Bits)[] _ownNets = Array.Empty<(IPAddress, int)>();
    private static long _ownNetsAt = long.MinValue;
    private static readonly object OwnLock = new();

    /// <summary>
    /// The registered WAN address. Behind NAT the egress address is not a local
    /// interface address, so without this the node's own public IP would be
    /// forwardable and reachable on all its ports.
    /// </summary>
    private static volatile IPAddress? _ownPublicIp;
    public static void SetOwnPublicIp(string? ip)
    {
        _ownPublicIp = (ip is not null && IPAddress.TryParse(ip, out var a))
            ? (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
            : null;
    }

    private static (IPAddress, int)[] OwnNetworks()
    {
        var now = Environment.TickCount64;
        lock (OwnLock)
        {
            if (_ownNetsAt != long.MinValue && now - _ownNetsAt < 60_000)
            {
                return _ownNets;
            }
            var list = new List<(IPAddress, int)>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                    {
                        continue;
                    }
                    foreach (var u in nic.GetIPProperties().UnicastAddresses)
                    {
                        var a = u.Address;
                        // Each assigned public address is "ours". Deny its /56 (v6)
                        // or the address itself (v4).
                        if (IsPublic(a)) // link-local/locals already in the static deny set
                        {
                            list.Add(a.AddressFamily == AddressFamily.InterNetworkV6
                                ? (Mask(a, 56), 56)
                                : (a, 32));
                        }
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // Interfaces unenumerable: keep what was collected.
            }
            _ownNets = list.ToArray();
            _ownNetsAt = now;
            return _ownNets;
        }
    }
    private static IPAddress Mask(IPAddress a, int bits)
    {
        var b = a.GetAddressBytes();
        for (var i = 0; i < b.Length; i++)
        {
            var rem = Math.Clamp(bits - (i * 8), 0, 8);
            b[i] &= (byte)(0xFF << (8 - rem));
        }
        return new IPAddress(b);
    }
    public static bool IsOwnNetwork(IPAddress addr)
    {
        if (addr.IsIPv4MappedToIPv6)
        {
            addr = addr.MapToIPv4();
        }
        // Deny the node's own WAN egress even where that address is not a local
        // interface address — otherwise the node could be targeted at its own
        // public IP and would dial itself, exposing all its ports.
        var wan = _ownPublicIp;
        if (wan is not null && wan.Equals(addr))
        {
            return true;
        }
        foreach (var (net, bits) in OwnNetworks())
        {
            if (InPrefix(addr, net, bits))
            {
                return true;
            }
        }
        return false;
    }

    private static (IPAddress, int) P(string cidr)
    {
        var parts = cidr.Split('/');
        return (IPAddress.Parse(parts[0]), int.Parse(parts[1]));
    }

    public static (IPAddress, int) ParsePrefix(string cidr) => P(cidr);

    private static bool InPrefix(IPAddress addr, IPAddress net, int bits)
    {
        if (addr.AddressFamily != net.AddressFamily)
        {
            return false;
        }
        var a = addr.GetAddressBytes();
        var n = net.GetAddressBytes();
        var full = bits / 8;
        var rem = bits % 8;
        for (var i = 0; i < full; i++)
        {
            if (a[i] != n[i])
            {
                return false;
            }
        }
        if (rem == 0)
        {
            return true;
        }
        var mask = (byte)(0xFF << (8 - rem));
        return (a[full] & mask) == (n[full] & mask);
    }

    /// <summary>True when the address is publicly routable (not loopback/private/special).</summary>
    public static bool IsPublic(IPAddress addr)
    {
        if (addr.IsIPv4MappedToIPv6)
        {
            addr = addr.MapToIPv4();
        }
        if (addr.AddressFamily == AddressFamily.InterNetworkV6 && addr.ScopeId != 0)
        {
            return false; // never allow zone/scoped addresses
        }
        if (IPAddress.IsLoopback(addr))
        {
            return false;
        }
        foreach (var (net, bits) in Forbidden)
        {
            if (InPrefix(addr, net, bits))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A destination is forwardable iff it is PUBLIC and NOT one of the node's own
    /// networks. Anything non-public (LAN, loopback, link-local, ULA, CGNAT, reserved...)
    /// is denied; the only exception is an operator-allowed dev/test CIDR.
    /// </summary>
    public static bool IsPermitted(IPAddress addr)
    {
        if (addr.IsIPv4MappedToIPv6)
        {
            addr = addr.MapToIPv4();
        }
        if (IsPublic(addr))
        {
            return !IsOwnNetwork(addr);
        }
        foreach (var (net, bits) in DevAllowed)
        {
            if (InPrefix(addr, net, bits))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Static (non-DNS) validation of a destination: port allowlist + host denylist for
    /// IP-literal hosts. Returns normalised host (lowercased; A-label punycode kept).
    /// Throws for a literal that is not permitted. The caller MAY then resolve
    /// hostnames and revalidate each A/AAAA result before connecting.
    /// </summary>
    public static string CheckStatic(string host, int port)
    {
        if (!AllowedPorts.Contains(port))
        {
            throw new DestinationRejectedException($"port {port} not allowed");
        }
        host = host.Trim().TrimStart('[').TrimEnd(']').TrimEnd('.').ToLowerInvariant();
        if (host.Length > 253 || host.Length == 0)
        {
            throw new DestinationRejectedException("invalid host");
        }
        if (IPAddress.TryParse(host, out var lit))
        {
            // Reject shortened or decimal IPv4 forms (e.g. 2130706433 for 127.0.0.1).
            if (lit.AddressFamily == AddressFamily.InterNetwork && host.Count(c => c == '.') != 3)
            {
                throw new DestinationRejectedException("invalid host");
            }
            if (host.Contains('%')) // zone id
            {
                throw new DestinationRejectedException("scoped addresses not allowed");
            }
            if (!IsPermitted(lit))
            {
                throw new DestinationRejectedException("address not publicly routable");
            }
            return lit.ToString();
        }
        // Label syntax.
        foreach (var lbl in host.Split('.'))
        {
            if (lbl.Length > 63 || lbl.Length == 0 || !lbl.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                throw new DestinationRejectedException("invalid host");
            }
        }
        var tld = host[(host.LastIndexOf('.') + 1)..];
        if (tld.All(char.IsDigit) || tld.StartsWith("0x", StringComparison.Ordinal))
        {
            throw new DestinationRejectedException("invalid host");
        }
        if (!host.Contains('.'))
        {
            throw new DestinationRejectedException("single-label names not allowed");
        }
        foreach (var sfx in ForbiddenSuffixes)
        {
            if (host == sfx.TrimStart('.') || host.EndsWith(sfx, StringComparison.Ordinal))
            {
                throw new DestinationRejectedException("local network names not allowed");
            }
        }
        return host;
    }

    /// <summary>
    /// Resolves a hostname, revalidates every address, and returns the addresses
    /// only if all of them are permitted.
    /// </summary>
    public static async Task<IPAddress[]> ResolveSafeAsync(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var lit))
        {
            if (!IsPermitted(lit))
            {
                throw new DestinationRejectedException("address not publicly routable");
            }
            return new[] { lit.IsIPv4MappedToIPv6 ? lit.MapToIPv4() : lit };
        }
        IPAddress[] addrs;
        try
        {
            addrs = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            throw new DestinationRejectedException("dns lookup failed: " + ex.SocketErrorCode);
        }
        if (addrs.Length == 0)
        {
            throw new DestinationRejectedException("host has no address");
        }
        var result = new List<IPAddress>(addrs.Length);
        foreach (var a in addrs)
        {
            var norm = a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
            if (!IsPermitted(norm))
            {
                throw new DestinationRejectedException("destination resolves to a non-public address");
            }
            result.Add(norm);
        }
        return result.ToArray();
    }
}

public sealed class DestinationRejectedException : Exception
{
    public DestinationRejectedException(string message) : base(message) { }
}
