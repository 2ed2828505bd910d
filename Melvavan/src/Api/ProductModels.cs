using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>Réponse à la relève d'une activation. Le secret n'apparaît qu'ici.</summary>
public sealed record ActivationResponse
{
    /// <summary>
    /// Never null after construction: a missing "licence" field leaves a default SignedLicence.
    /// </summary>
    [JsonPropertyName("licence")] public SignedLicence Licence { get; init; } = new();
    [JsonPropertyName("activation")] public string Activation { get; init; } = string.Empty;
    [JsonPropertyName("jeton")] public string Token { get; init; } = string.Empty;
    /// <summary>
    /// Null when the reply has no "personnalisation" field, unlike the string fields above.
    /// </summary>
    [JsonPropertyName("personnalisation")] public string? Branding { get; init; }
}

/// <summary>Réponse au renouvellement : la nouvelle licence et, le cas échéant, la personnalisation.</summary>
public sealed record RenewalResponse
{
    [JsonPropertyName("licence")] public SignedLicence Licence { get; init; } = new();
    [JsonPropertyName("personnalisation")] public string? Branding { get; init; }
}

/// <summary>Image de l'écran d'accueil, telle que le serveur la remet.</summary>
public sealed record BrandingImage
{
    /// <summary>
    /// Defaults to empty when the reply omits the field.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = string.Empty;
    [JsonPropertyName("donnees")] public string Data { get; init; } = string.Empty;
}

/// <summary>Coordonnées de support inscrites par le vendeur, affichables en erreur.</summary>
public sealed record BrandingSupport
{
    /// <summary>
    /// Each contact field is nullable and stays null when the seller left it out.
    /// </summary>
    [JsonPropertyName("nom")] public string? Name { get; init; }
    [JsonPropertyName("telephone")] public string? Phone { get; init; }
    [JsonPropertyName("courriel")] public string? Email { get; init; }
    [JsonPropertyName("site")] public string? Site { get; init; }
    [JsonPropertyName("heures")] public string? Hours { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
}
