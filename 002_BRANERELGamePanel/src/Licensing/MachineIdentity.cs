using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>
/// Empreinte de la machine, transmise au site de licences.
/// </summary>
public static class MachineIdentity
{
    public static string Name => Environment.MachineName;

    private static string Compute()
    {
        string? guid = null;
        try
        {
            using var key = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Sans accès au registre : on retombe sur le nom de machine.
        }

        // The registry value is unreadable or absent? Then the id derives from the machine name
        // and differs from the usual one.
        var raw = $"MideZa|{guid ?? Environment.MachineName}";
        // The 64 hex chars of SHA-256 are cut to the first 32, which is 128 bits, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Computed once per process, on first use of the class.
    /// </summary>
    public static string Id { get; } = Compute();
}
