using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melvavan.Api;

/// <summary>Contenu d'une licence, tel que signé par le serveur.</summary>
public sealed record LicenceContent
{
    /// <summary>
    /// Every string defaults to empty, so a field the JSON omits reads as "" rather than null.
    /// </summary>
    [JsonPropertyName("licence")] public string Licence { get; init; } = string.Empty;
    [JsonPropertyName("client")] public string Customer { get; init; } = string.Empty;
    [JsonPropertyName("produit")] public string Product { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a licence without options makes Allows return false for any
    /// option.
    /// </summary>
    [JsonPropertyName("options")] public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null when the JSON carries no limit; the code here does not give null any meaning of its
    /// own.
    /// </summary>
    [JsonPropertyName("maxUtilisateurs")] public int? MaxUsers { get; init; }
    [JsonPropertyName("maxPostes")] public int? MaxComputers { get; init; }
    /// <summary>
    /// Nullable, unlike IssuedAt and ValidUntil, which fall back to default(DateTimeOffset) when
    /// missing.
    /// </summary>
    [JsonPropertyName("expireLe")] public DateTimeOffset? ExpiresAt { get; init; }
    [JsonPropertyName("identification")] public string Identification { get; init; } = string.Empty;
    [JsonPropertyName("activation")] public string Activation { get; init; } = string.Empty;
    [JsonPropertyName("poste")] public string Computer { get; init; } = string.Empty;
    [JsonPropertyName("emiseLe")] public DateTimeOffset IssuedAt { get; init; }
    [JsonPropertyName("valideJusquau")] public DateTimeOffset ValidUntil { get; init; }

    /// <summary>Titulaire nominatif, choisi à l'achat. Absent pour une licence partagée.</summary>
    [JsonPropertyName("utilisateur")] public LicenceUser? User { get; init; }

    /// <summary>Ce que l'utilisateur voit comme titre de sa licence. Le détail technique reste accessible.</summary>
    public string Label => User is not null ? $"Licence de {User.Name} — {Customer}" : $"Licence : {Customer}";

    /// <summary>
    /// A titre indicatif : le serveur a le dernier mot et décide à Obtenir le secret.
    /// Une licence inconnue n'autorise rien.
    /// </summary>
    public bool Allows(string option)
    {
        // Comparison is ordinal and case-sensitive, so "Export" and "export" are different
        // options.
        foreach (var item in Options)
            if (string.Equals(item, option, StringComparison.Ordinal))
                return true;
        return false;
    }
}
