/*
 * Request bodies for setup and login; nullable fields leave missing-value checks to the handlers.
 */
namespace BRANEREL.GamePanel.Api;

public sealed record SetupRequest(string? Token, string? Username, string? Password);
public sealed record LoginRequest(string? Username, string? Password, bool Remember);
public sealed record TwoFactorLoginRequest(string? Challenge, string? Code);
