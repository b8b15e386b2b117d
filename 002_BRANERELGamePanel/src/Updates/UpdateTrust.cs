/*
 * Embeds a fixed PEM public key for update signing and exposes a fingerprint derived from it
 * through UpdateSigning.
 */
using BRANEREL.Update;

namespace BRANEREL.GamePanel.Updates;

public static class UpdateTrust
{
    /// <summary>
    /// Expression-bodied, so the fingerprint is recomputed from the PEM text on every read rather
    /// than cached.
    /// </summary>
    public static string Fingerprint => UpdateSigning.Fingerprint(PublicKeyPem);

    /// <summary>
    /// As a const, its false value is compiled directly into any referencing code.
    /// </summary>
    public const bool IsDevelopmentKey = false;
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzOIzEoV42Rh+2HE28fvT\nmXOgZUYQ4gR9TU+thE1ziIVfiYiD7gc4NZ9Pe7Dz+6+E6b7WGBYSs+toiHmHp81/\neh6OgCWo43ICUesO0QJPM3coqijoKUsIhFsMNK09TKNwg0j/+sW2ykWHjUfrvPUX\ncDb9VMONFws/kODNQrJ30jeOBHhg5C8yaenZlABPGw1U02tpt6qwX7V4ZJYQWhgR\nBdWL9gfsXYQVqCHzuk2/Fjkmdoesw9Ljx77CZtF9Nzj2lZ1uBvVPnuc1Ypggmcse\nu8AHcRfVZUv9BqifKtNUKSXTR3IH43zJGcoUFyvQbMz1t9mjkWHdtlZCdHZIodVn\njT3C9rFPUy8mavTgo+Ju5s/n0zqZQ9UoPxaQeys/EMFVwkTwZn9uvT3OZksgN5TG\n6yD36QQy4RuBVJo3x6kfWYdxYGnacACQVhO3wfHjzULXK3L1upiXeg0zFP5u1TlF\nlN4xQLe4G/RW7TUbS4yo/mnfluGI+VVRnvSKvNV1nRYBAgMBAAE=\n-----END PUBLIC KEY-----";
}
