using System.Diagnostics.CodeAnalysis;

namespace BRANEREL.GamePanel.Auth;

/// <summary>A TOTP secret being enrolled: manual-entry secret, otpauth: URI and QR code.</summary>
public sealed record TwoFactorSetup(string Secret, string OtpAuthUri, string QrCodeDataUri);
