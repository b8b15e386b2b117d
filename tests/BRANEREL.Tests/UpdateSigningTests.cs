/*
 * Checks UpdateSigning's version parsing and its RSA signatures over a version, size and SHA-256
 * hex string. One 2048-bit key is created for the class and signs the fixed tuple 1.2.0, 4096,
 * Hash. Verify receives the public key as PEM and must accept that tuple, even with the hash in
 * upper case. It must refuse any change to the version, size or hash, and report a problem exactly
 * when it refuses.
 */
using System.Security.Cryptography;
using BRANEREL.Update;

namespace BRANEREL.Tests;

public sealed class UpdateSigningTests
{
    private const string Hash = "ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12";
    private static readonly RSA Key = RSA.Create(2048);

    [Theory]
    [InlineData("1.2", true)]
    [InlineData("1.2.3.4", true)]
    [InlineData("1", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("1.-2", false)]
    [InlineData("1..2", false)]
    [InlineData("1.2a", false)]
    [InlineData("1.1234567890", false)]
    [InlineData(" ", false)]
    [InlineData(null, false)]
    public void TryParseVersion_accepts_only_two_to_four_digit_parts(string? text, bool expected)
    {
        Assert.Equal(expected, UpdateSigning.TryParseVersion(text, out var version));
        // On every rejected input the out version is 0.0.
        if (!expected) Assert.Equal(new Version(0, 0), version);
    }

    [Theory]
    [InlineData("1.2.0", 4096, Hash, true)]
    [InlineData("1.2.0", 4096, "AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12", true)]
    [InlineData("1.2.1", 4096, Hash, false)]
    [InlineData("1.2.0", 4097, Hash, false)]
    [InlineData("1.2.0", 4096, "00" + "12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12", false)]
    public void A_signed_package_verifies_and_any_change_is_refused(string version, long size, string hash, bool expected)
    {
        // The signature always covers 1.2.0, 4096 and Hash. Each row changes at most one of them,
        // and only the case change in the hash still verifies.
        var signature = UpdateSigning.Sign(Key, "1.2.0", 4096, Hash);
        Assert.Equal(expected, UpdateSigning.Verify(Key.ExportSubjectPublicKeyInfoPem(), version, size, hash, signature, out var problem));
        Assert.Equal(expected, problem is null);
    }

    [Fact]
    public void A_short_key_is_refused()
    {
        // A 1024-bit key is refused even with a matching signature, and the message names the bit
        // count.
        using var small = RSA.Create(1024);
        Assert.False(UpdateSigning.Verify(small.ExportSubjectPublicKeyInfoPem(), "1.2.0", 4096, Hash,
            UpdateSigning.Sign(small, "1.2.0", 4096, Hash), out var problem));
        Assert.Equal("Clé de signature trop courte (1024 bits).", problem);
    }
}
