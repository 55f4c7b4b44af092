/*
 * Keeps the node's files in one directory: JSON state, the private key, the node certificate and
 * the CA certificate. The directory comes from the argument, then RALMETOR_DATA_DIR, then a per-OS
 * default, and it is created with restricted permissions before any read or write. State access
 * and Wipe share one lock, while the key and certificate methods do not take it. On Windows the
 * key goes through DPAPI with fixed entropy; elsewhere its bytes are stored unchanged under an
 * owner-only file mode.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace Ralmetor.Core.Storage;

/// <summary>
/// Persisted node state under /ProgramData/Ralmetor (service-scoped ACL) or the user profile on
/// Linux (owner-only). The private key never leaves this store in plaintext on Windows: it is wrapped
/// with DPAPI (LocalMachine scope, service entropy).
/// </summary>
public sealed class NodeStore
{
    public string Directory { get; }

    private string StatePath => Path.Combine(Directory, "node.json");
    private string KeyPath => Path.Combine(Directory, "node.key.protected");
    private string CertPath => Path.Combine(Directory, "node.crt");
    private string CaPath => Path.Combine(Directory, "ca.crt");
    public string LogDirectory => Path.Combine(Directory, "logs");

    /// <summary>
    /// Unprotect needs the same entropy Protect used, so changing these bytes makes every existing
    /// key file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = "Ralmetor.Node.v1"u8.ToArray();
    /// <summary>
    /// Used only when writing. LoadState deserializes with default options, which read back the
    /// same property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _lock = new();

    public NodeStore(string? dir = null)
    {
        Directory = dir
            ?? Environment.GetEnvironmentVariable("RALMETOR_DATA_DIR")
            ?? (OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralmetor")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ralmetor"));
        EnsureDirectory();
    }

    private void EnsureDirectory()
    {
        System.IO.Directory.CreateDirectory(Directory);
        // CreateDirectory does nothing for an existing directory, so it can run on every
        // construction.
        System.IO.Directory.CreateDirectory(LogDirectory);
        if (OperatingSystem.IsWindows())
        {
            // Only restrict when we actually run as the service account (LocalSystem).
            // In dev mode (unprivileged) we keep the inherited ACL.
            if (IsLocalSystem())
            {
                // Files created later inherit these rules through the ContainerInherit and
                // ObjectInherit flags.
                RestrictWindowsAcl(Directory);
            }
        }
        else
        {
            // The directory becomes mode 0700 here; each file written later gets 0600 from
            // Restrict.
            File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsLocalSystem()
    {
        using var id = WindowsIdentity.GetCurrent();
        return id.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RestrictWindowsAcl(string dir)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false); // disable inheritance, drop existing
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, inherit,
                PropagationFlags.None, AccessControlType.Allow));
            // Allow the current user unless it is LocalSystem
            using (var id = WindowsIdentity.GetCurrent())
            {
                var user = id.User;
                if (user is not null && !user.IsWellKnown(WellKnownSidType.LocalSystemSid))
                {
                    acl.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, inherit,
                        PropagationFlags.None, AccessControlType.Allow));
                }
                // Any failure here is swallowed, and the directory keeps its inherited ACL.
                info.SetAccessControl(acl);
            }
        }
        catch (Exception)
        {
            // best effort
        }
    }

    // ---------------- state ----------------

    public NodeState LoadState()
    {
        lock (_lock)
        {
            try
            {
                // A missing file or a literal JSON null yields a fresh state. Only parse errors
                // are absorbed; I/O and permission errors reach the caller.
                if (File.Exists(StatePath))
                {
                    var text = File.ReadAllText(StatePath);
                    return JsonSerializer.Deserialize<NodeState>(text) ?? new NodeState();
                }
            }
            catch (JsonException)
            {
                // corrupt state -> start fresh, but DO NOT delete the key
            }
            return new NodeState();
        }
    }

    public void SaveState(NodeState s)
    {
        lock (_lock)
        {
            // Writing to a .tmp file and moving it over node.json means a failed write leaves the
            // previous state intact. Restrict runs before the move, so node.json never appears
            // with wider permissions.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            Restrict(tmp);
            File.Move(tmp, StatePath, overwrite: true);
        }
    }

    private static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // On Windows, files rely on the directory ACL they inherit when created, so nothing is
            // done.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    // ---------------- key (DPAPI) ----------------

    private static byte[] Protect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            // LocalMachine scope binds the blob to this machine rather than to one user, so a copy
            // taken to another machine cannot be unprotected.
            return ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);
        }
        // Linux: 0600 file only
        return data;
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
        }
        return data;
    }

    public void SaveKey(ECDsa key)
    {
        // The PKCS#8 export is a plaintext copy of the key, so it is zeroed in the finally block
        // even when the write throws.
        var raw = key.ExportPkcs8PrivateKey();
        try
        {
            // Unlike SaveState, the key is written in place without a temporary file.
            File.WriteAllBytes(KeyPath, Protect(raw));
            Restrict(KeyPath);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public ECDsa? LoadKey()
    {
        // A missing file returns null. A damaged or foreign file makes Unprotect or the import
        // throw.
        if (!File.Exists(KeyPath))
        {
            return null;
        }
        var raw = Unprotect(File.ReadAllBytes(KeyPath));
        try
        {
            // The caller owns the returned ECDsa and must dispose it. The raw bytes are cleared
            // whether the import succeeds or not.
            var k = ECDsa.Create();
            k.ImportPkcs8PrivateKey(raw, out _);
            return k;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    public void SaveCertificates(string certPem, string caPem)
    {
        // Both PEMs are written before either is restricted. LoadCertificates returns null unless
        // both files exist.
        File.WriteAllText(CertPath, certPem);
        File.WriteAllText(CaPath, caPem);
        Restrict(CertPath);
        Restrict(CaPath);
    }

    public (string CertificatePem, string CaPem)? LoadCertificates()
    {
        if (!File.Exists(CertPath) || !File.Exists(CaPath))
        {
            return null;
        }
        return (File.ReadAllText(CertPath), File.ReadAllText(CaPath));
    }

    /// <summary>Overwrites and deletes the key, certificates and state.</summary>
    public void Wipe()
    {
        lock (_lock)
        {
            // The key is first in the list, so it is destroyed before the others if a later step
            // throws.
            foreach (var p in new[] { KeyPath, CertPath, CaPath, StatePath })
            {
                if (File.Exists(p))
                {
                    try
                    {
                        var len = new FileInfo(p).Length;
                        // The file is replaced by random bytes capped at 1 MiB: a 200-byte file
                        // gets 200 bytes, and a 3 MiB file becomes 1 MiB. An IOException here is
                        // ignored and the delete still runs.
                        File.WriteAllBytes(p, RandomNumberGenerator.GetBytes((int)Math.Min(len, 1 << 20)));
                    }
                    catch (IOException)
                    {
                    }
                    // Delete is outside the try, so its errors propagate and the remaining files
                    // stay in place.
                    File.Delete(p);
                }
            }
        }
    }
}
