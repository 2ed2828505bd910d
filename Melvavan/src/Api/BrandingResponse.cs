using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>
/// Represents the branding response from the branding endpoint.
/// </summary>
public sealed record BrandingResponse
{
    /// <summary>
    /// The API version.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// The organism name.
    /// </summary>
    [JsonPropertyName("nom")]
    public string? Name { get; init; }

    /// <summary>
    /// The primary brand colour.
    /// </summary>
    [JsonPropertyName("couleur")]
    public string? Colour { get; init; }

    /// <summary>
    /// The icon image information.
    /// </summary>
    [JsonPropertyName("icone")]
    public BrandingImage? Icon { get; init; }

    /// <summary>
    /// The logo image information.
    /// </summary>
    [JsonPropertyName("logo")]
    public BrandingImage? Logo { get; init; }

    /// <summary>
    /// The support contact information.
    /// </summary>
    [JsonPropertyName("support")]
    public BrandingSupport? Support { get; init; }
}
