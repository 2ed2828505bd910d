/*
 * Describes one saved connection as a record whose init-only properties map to French JSON keys;
 * missing string keys stay empty, while the two direct fields stay null.
 */
using System.Text.Json.Serialization;

namespace Melvavan.Connections;

/// <summary>
/// Une connexion, telle qu'elle est enregistrée en JSON.
/// </summary>
public sealed record Connection
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("nom")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("rdp")]
    public string GatewayRdp { get; init; } = string.Empty;

    [JsonPropertyName("rdpDirect")]
    public string? DirectRdp { get; init; }

    [JsonPropertyName("adresseDirecte")]
    public string? DirectAddress { get; init; }

    /// <summary>
    /// An absent "admin" key leaves this true.
    /// </summary>
    [JsonPropertyName("admin")]
    public bool AllowsAdmin { get; init; } = true;
}
