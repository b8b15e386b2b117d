namespace BRANEREL.GamePanel.Ftp;

/// <summary>Un compte FTP, rattaché à une seule instance.</summary>
/// <param name="PasswordHash">Au format de <see cref="Auth.PasswordHasher"/>.</param>
public sealed record FtpAccount(
    long Id,
    long InstanceId,
    string Username,
    string PasswordHash,
    bool ReadOnly,
    bool Disabled,
    DateTime CreatedAt,
    DateTime? LastLoginAt,
    string? LastLoginIp);
