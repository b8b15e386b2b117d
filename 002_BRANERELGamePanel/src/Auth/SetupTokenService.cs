using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using BRANEREL.GamePanel.Infrastructure;

namespace BRANEREL.GamePanel.Auth;

/// <summary>
/// First-start installation token: while no user exists, setup access must present this secret.
/// The token lives in a file (removed after use) whose location is reported in the logs. An existing
/// install (users already there, e.g. after an update) needs none.
/// </summary>
public sealed class SetupTokenService
{
    private readonly PanelPaths paths;
    private readonly UserStore users;
    private readonly ILogger<SetupTokenService> logger;
    private string? _token;

    public SetupTokenService(PanelPaths paths, UserStore users, ILogger<SetupTokenService> logger)
    {
        this.paths = paths;
        this.users = users;
        this.logger = logger;
    }

    /// <summary>True while the first account is being created.</summary>
    public bool IsPending => _token is not null && users.Count() == 0;

    /// <summary>Call at startup: reuses any leftover token, or generates one only when no user exists yet.</summary>
    public void EnsureIfNeeded()
    {
        // With accounts present, any leftover file is removed and _token stays null, so IsPending
        // and Validate are false.
        if (users.Count() > 0) { File.Delete(paths.SetupTokenFile); return; }
        // Reusing the file keeps a token already shown in the logs valid across restarts. An empty
        // or blank file triggers a new token.
        _token = File.Exists(paths.SetupTokenFile) ? File.ReadAllText(paths.SetupTokenFile).Trim() : null;
        if (string.IsNullOrEmpty(_token))
        {
            // 12 bytes give 24 uppercase hex characters.
            _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
            File.WriteAllText(paths.SetupTokenFile, _token);
        }
        // Only the path is logged, never the token.
        logger.LogWarning("Première installation : jeton d'installation dans {File}", paths.SetupTokenFile);
    }

    /// <summary>Constant-time check of a token typed in the form (not consumed, see Consume).</summary>
    public bool Validate(string? candidate)
    {
        if (_token is null || string.IsNullOrWhiteSpace(candidate)) return false;
        // The candidate is upper-cased to match ToHexString output, and surrounding spaces are
        // ignored.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(candidate.Trim().ToUpperInvariant()), Encoding.UTF8.GetBytes(_token));
    }

    /// <summary>Deletes the token: the installation is over (account created).</summary>
    public void Consume()
    {
        // The in-memory token is cleared first, so Validate fails even if deleting the file
        // throws.
        _token = null;
        File.Delete(paths.SetupTokenFile);
    }
}
