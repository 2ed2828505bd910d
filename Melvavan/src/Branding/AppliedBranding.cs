using System.Linq;
using Melvavan.Api;

namespace Melvavan.Branding;

/// <summary>
/// Identité visuelle appliquée au démarrage du programme du Télébureau.
/// Le programme doit toujours pouvoir démarrer avec les valeurs par défaut.
/// </summary>
public sealed record AppliedBranding
{
    public const string DefaultName = "Télébureau";
    public string? Name { get; init; }
    public string? Colour { get; init; }
    public string? IconPath { get; init; }
    public string? LogoPath { get; init; }
    public BrandingSupport? Support { get; init; }

    /// <summary>
    /// A null name falls back to the default; blank strings are not replaced here.
    /// </summary>
    public string DisplayName => Name ?? DefaultName;
    /// <summary>
    /// Blank parts are omitted; with none left there is no contact line at all.
    /// </summary>
    public string? Contact => new[] { Support?.Name, Support?.Phone, Support?.Email }
        .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!).ToArray() is { Length: > 0 } parts
            ? "Support : " + string.Join(" — ", parts) : null;
}
