using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace AlneTia.Agent.Security;

/// <summary>
/// Reads secrets that the installer sealed to this machine: a protected value is
/// <see cref="Marker"/> followed by the base64 of DPAPI LocalMachine ciphertext, since the
/// service runs as SYSTEM rather than as the user who installed it.
/// </summary>
public static class SecretProtector
{
    private const string Marker = "dpapi:";

    public static bool IsProtected(string value) => value.StartsWith(Marker, StringComparison.Ordinal);

    [SupportedOSPlatform("windows")]
    public static string Unprotect(string value)
    {
        var ciphertext = Convert.FromBase64String(value[Marker.Length..]);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.LocalMachine));
    }
}
