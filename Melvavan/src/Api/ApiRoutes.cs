using System;
using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>Emplacement courant des routes Melvavan fournies par la plateforme de licences.</summary>
public static class ApiRoutes {
    /// <summary>Adresse de base par défaut de l'API de licences et mises à jour.</summary>
    public const string DefaultBaseAddress = "https://api.licensing-platform.example/v1/melvavan";

    /// <summary>Ancienne base publiée par erreur, remplacée automatiquement si conservée.</summary>
    public const string LegacyBaseAddress = "https://melvavan.vendor.example";

    /// <summary>Produit attendu par la plateforme pour les contrats Melvavan.</summary>
    public const string Product = "Melvavan";

    /// <summary>Route POST pour publier une activation.</summary>
    public const string Activation = "licenses/activation";

    /// <summary>Route POST pour renouveler une activation déjà publiée.</summary>
    public const string Renewal = "licenses/renewal";

    /// <summary>Route POST pour libérer les jetons d'un poste.</summary>
    public const string Release = "licenses/release";

    /// <summary>Route POST pour consulter une personnalisation activée.</summary>
    public const string Branding = "licenses/branding";

    /// <summary>Résout une base configurée en chemin GET/POST, en ignorant une barre finale et l'ancienne base.</summary>
    public static string Resolve(string baseAddress) {
        var configured = baseAddress.Trim().TrimEnd('/');
        // Only the legacy base is redirected; any other address is kept as configured.
        return string.Equals(configured, LegacyBaseAddress, StringComparison.OrdinalIgnoreCase)
            ? DefaultBaseAddress : configured;
    }
}

/// <summary>Contrat : Identification du poste.</summary>
public sealed record LicenceComputer {
    /// <summary>
    /// These JSON names form the wire contract; renaming a property does not change what is sent as
    /// long as the attribute stays the same.
    /// </summary>
    [JsonPropertyName("identifiant")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("nom")] public string? Name { get; init; }
}

/// <summary>Contrat : Demande d'activation ou de renouvellement.</summary>
public sealed record ActivationRequest {
    [JsonPropertyName("cle")] public string Key { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the product expected by the platform, so callers rarely set it.
    /// </summary>
    [JsonPropertyName("produit")] public string Product { get; init; } = ApiRoutes.Product;
    [JsonPropertyName("poste")] public LicenceComputer Computer { get; init; } = new();
    [JsonPropertyName("versionClient")] public string? ClientVersion { get; init; }
}

/// <summary>Contrat : Identifiants de jetons renvoyés après une activation.</summary>
public sealed record ActivationCredentials {
    [JsonPropertyName("activation")] public string Activation { get; init; } = string.Empty;
    [JsonPropertyName("jeton")] public string Token { get; init; } = string.Empty;
    [JsonPropertyName("versionClient")] public string? ClientVersion { get; init; }
}

/// <summary>Contrat : Licence signée reçue de la plateforme.</summary>
public sealed record SignedLicence {
    [JsonPropertyName("donnees")] public string Data { get; init; } = string.Empty;
    [JsonPropertyName("signature")] public string Signature { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to ES256 when the platform omits the algorithm field.
    /// </summary>
    [JsonPropertyName("algorithme")] public string Algorithm { get; init; } = "ES256";
    [JsonPropertyName("cle")] public string KeyId { get; init; } = string.Empty;
}
