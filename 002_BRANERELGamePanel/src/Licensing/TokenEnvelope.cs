using System.Text.Json.Serialization;

namespace BRANEREL.GamePanel.Licensing;

/// <summary>Format des jetons de licence : { "payload":"&lt;base64&gt;", "signature":"&lt;base64&gt;" }.</summary>
public sealed record TokenEnvelope(
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);
