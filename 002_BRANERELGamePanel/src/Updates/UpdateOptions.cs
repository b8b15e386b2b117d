/*
 * Settings for the updater: the running version, whether it runs as a Windows service, the PEM
 * public key, the default server URL, the installer launch delay, and an optional function that
 * stands in for the system clock.
 */
namespace BRANEREL.GamePanel.Updates;

public sealed record UpdateOptions(
    string CurrentVersion,
    bool IsWindowsService,
    string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzOIzEoV42Rh+2HE28fvT\n" +
        "mXOgZUYQ4gR9TU+thE1ziIVfiYiD7gc4NZ9Pe7Dz+6+E6b7WGBYSs+toiHmHp81/\n" +
        "eh6OgCWo43ICUesO0QJPM3coqijoKUsIhFsMNK09TKNwg0j/+sW2ykWHjUfrvPUX\n" +
        "cDb9VMONFws/kODNQrJ30jeOBHhg5C8yaenZlABPGw1U02tpt6qwX7V4ZJYQWhgR\n" +
        "BdWL9gfsXYQVqCHzuk2/Fjkmdoesw9Ljx77CZtF9Nzj2lZ1uBvVPnuc1Ypggmcse\n" +
        "u8AHcRfVZUv9BqifKtNUKSXTR3IH43zJGcoUFyvQbMz1t9mjkWHdtlZCdHZIodVn\n" +
        "jT3C9rFPUy8mavTgo+Ju5s/n0zqZQ9UoPxaQeys/EMFVwkTwZn9uvT3OZksgN5TG\n" +
        "6yD36QQy4RuBVJo3x6kfWYdxYGnacACQVhO3wfHjzULXK3L1upiXeg0zFP5u1TlF\n" +
        "lN4xQLe4G/RW7TUbS4yo/mnfluGI+VVRnvSKvNV1nRYBAgMBAAE=\n" +
        "-----END PUBLIC KEY-----",
    Func<DateTimeOffset>? Clock = null,
    string DefaultUrl = "https://updates.example/update.php",
    TimeSpan? LaunchDelayOverride = null)
{
    /// <summary>
    /// Uses four seconds only when no override is set; an override of TimeSpan.Zero is kept,
    /// because only null falls back.
    /// </summary>
    public TimeSpan LaunchDelay => LaunchDelayOverride ?? TimeSpan.FromSeconds(4);
    /// <summary>
    /// Calls the supplied clock on every read, or the local system time if none, so two reads can
    /// return different values.
    /// </summary>
    public DateTimeOffset Now => (Clock ?? (() => DateTimeOffset.Now))();
}
