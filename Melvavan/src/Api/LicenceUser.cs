using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>
/// Une personne physique détenant une licence, par opposition à la machine. Choisie à
/// l'achat parmi les utilisateurs que portent les besoins du client.
/// </summary>
public sealed record LicenceUser
{
    /// <summary>
    /// Empty rather than null when the JSON omits the field, so Label shows an empty name instead
    /// of failing.
    /// </summary>
    [JsonPropertyName("identifiant")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("nom")] public string Name { get; init; } = string.Empty;
}
