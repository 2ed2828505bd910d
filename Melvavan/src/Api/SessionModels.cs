using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>Contrat : Demande de session d'un poste activé, avec son identification.</summary>
public sealed record SessionRequest
{
    [JsonPropertyName("activation")] public string Activation { get; init; } = string.Empty;
    [JsonPropertyName("jeton")] public string Token { get; init; } = string.Empty;
    /// <summary>
    /// Typed object so that each kind of identification goes out with its own fields, serialized
    /// as its runtime type; null when the licence needs no sign-in.
    /// </summary>
    [JsonPropertyName("identification")] public object? Identification { get; init; }
}

/// <summary>Contrat : Identification par mot de passe, avec le code du deuxième facteur.</summary>
public sealed record PasswordIdentification
{
    [JsonPropertyName("utilisateur")] public string User { get; init; } = string.Empty;
    [JsonPropertyName("motDePasse")] public string Password { get; init; } = string.Empty;
    [JsonPropertyName("code")] public string? Code { get; init; }
}

/// <summary>Contrat : Identification par l'annuaire de l'entreprise, le mot de passe scellé pour le connecteur.</summary>
public sealed record AdIdentification
{
    [JsonPropertyName("utilisateur")] public string User { get; init; } = string.Empty;
    [JsonPropertyName("enveloppe")] public string Envelope { get; init; } = string.Empty;
    [JsonPropertyName("connecteur")] public string Connector { get; init; } = string.Empty;
    [JsonPropertyName("code")] public string? Code { get; init; }
}

/// <summary>Contrat : Identification par Microsoft Entra, avec le code du deuxième facteur.</summary>
public sealed record EntraIdentification
{
    [JsonPropertyName("jetonId")] public string IdToken { get; init; } = string.Empty;
    [JsonPropertyName("code")] public string? Code { get; init; }
}

/// <summary>Contrat : Connecteur d'annuaire de l'entreprise et sa clé publique de chiffrement.</summary>
public sealed record ConnectorKey
{
    [JsonPropertyName("connecteur")] public string Connector { get; init; } = string.Empty;
    /// <summary>
    /// Base64 of a P-256 SubjectPublicKeyInfo, like the keys in TrustedKeys.
    /// </summary>
    [JsonPropertyName("cleChiffrement")] public string EncryptionKey { get; init; } = string.Empty;
}

/// <summary>Contrat : Application et locataire Microsoft Entra de la licence.</summary>
public sealed record EntraConfiguration
{
    [JsonPropertyName("application")] public string ClientId { get; init; } = string.Empty;
    [JsonPropertyName("locataire")] public string Tenant { get; init; } = string.Empty;
}
