using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvavan.Api;

namespace Melvavan.Licensing;

/// <summary>
/// The activation kept on this machine, with its protected token.
/// </summary>
public sealed record StoredActivation
{
    [JsonPropertyName("licence")] public SignedLicence Licence { get; init; } = new();
    [JsonPropertyName("activation")] public string Activation { get; init; } = string.Empty;
    /// <summary>
    /// Holds only the token in its protected form, as its wire name says.
    /// </summary>
    [JsonPropertyName("jetonProtege")] public string ProtectedToken { get; init; } = string.Empty;

    /// <summary>
    /// When the activation was last checked with the server.
    /// </summary>
    [JsonPropertyName("verifieeLe")] public DateTimeOffset CheckedAt { get; init; }

    /// <summary>
    /// Wording of the licence holder's heading, if any.
    /// </summary>
    [JsonPropertyName("personnalisation")] public string? Branding { get; init; }
}
