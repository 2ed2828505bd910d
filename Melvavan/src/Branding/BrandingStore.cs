/*
 * Keeps a branding payload on disk and hands back only the parts that still check out. Save
 * decodes the icon and logo from a response, keeps each only if its SHA-256 matches and it passes
 * its format check, writes the image files, then writes a JSON record with the version, name,
 * colour, image hashes and support data. Current rereads that record and hashes each image file
 * again before exposing its path, so a file changed or removed after saving is dropped.
 * UpdateAsync fetches and saves only when the announced version differs from the stored one and
 * stored credentials exist.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Melvavan.Api;
using Melvavan.Licensing;

namespace Melvavan.Branding;

/// <summary>Personnalisation enregistrée localement pour le poste actif.</summary>
public sealed class BrandingStore {
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private const string DataFile = "personnalisation.json";
    private const string IconFile = "icone.ico";
    private const string LogoFile = "logo.png";

    /// <summary>Dossier optionnel à côté directement du dossier <c>licence</c>.</summary>
    public static string DefaultFolder => Path.Combine(
        Path.GetDirectoryName(LicenceManager.DefaultPath), "personnalisation");

    /// <summary>
    /// Not created here; Save creates it on first write, and reads before then simply find no
    /// record.
    /// </summary>
    private readonly string _folder;

    /// <summary>Crée un magasin dans le dossier indiqué.</summary>
    public BrandingStore(string folder) { _folder = folder; }

    /// <summary>Numéro annoncé localement par la personnalisation enregistrée, le cas échéant.</summary>
    public string? Version => Read()?.Version;

    /// <summary>Actifs réellement applicables après validation des chemins et des fichiers.</summary>
    public AppliedBranding Current() {
        var stored = Read();
        // A missing, unreadable or malformed record yields an AppliedBranding with every property
        // left at its default.
        if (stored is null) return new AppliedBranding();
        var icon = Path.Combine(_folder, IconFile);
        var logo = Path.Combine(_folder, LogoFile);
        // Each property is checked on its own, so an invalid colour does not discard a valid name
        // or icon.
        return new AppliedBranding {
            Name = BrandingRules.IsValidName(stored.Name) ? stored.Name : null,
            Colour = BrandingRules.IsValidColour(stored.Colour) ? stored.Colour : null,
            IconPath = stored.IconSha256 is not null && Matches(icon, stored.IconSha256, BrandingRules.IsValidIcon) ? icon : null,
            LogoPath = stored.LogoSha256 is not null && Matches(logo, stored.LogoSha256, BrandingRules.IsValidLogo) ? logo : null,
            Support = BrandingRules.Support(stored.Support)
        };
    }

    /// <summary>Enregistre atomiquement une personnalisation validée.</summary>
    public void Save(BrandingResponse response) {
        Directory.CreateDirectory(_folder);
        var icon = Image(response.Icon, BrandingRules.IsValidIcon);
        var logo = Image(response.Logo, BrandingRules.IsValidLogo);
        // Images go down before the record, so if a later write throws, the old record's hashes no
        // longer match the new files and Current drops those images. A null image deletes the
        // existing file.
        Write(IconFile, icon);
        Write(LogoFile, logo);
        var stored = new Stored {
            Version = response.Version,
            Name = BrandingRules.IsValidName(response.Name) ? response.Name : null,
            Colour = BrandingRules.IsValidColour(response.Colour) ? response.Colour : null,
            IconSha256 = icon is null ? null : BrandingRules.Sha256(icon),
            LogoSha256 = logo is null ? null : BrandingRules.Sha256(logo),
            Support = BrandingRules.Support(response.Support)
        };
        Write(DataFile, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
    }

    /// <summary>Lit puis applique une nouvelle version seulement si elle change réellement.</summary>
    public async Task<bool> UpdateAsync(string? announced, LicenceManager licences,
        Func<MelvavanApi> api, CancellationToken cancellation = default) {
        // For example, announced "3" with stored "3" returns false with no network call; a null or
        // empty announcement does the same.
        if (string.IsNullOrEmpty(announced) || announced == Version) return false;
        var credential = licences.StoredCredentials();
        if (credential is null) return false;
        BrandingResponse response;
        // The factory gives a fresh client for each update, disposed as soon as the branding call
        // finishes.
        using (var client = api()) response = await client.GetBrandingAsync(credential, cancellation).ConfigureAwait(false);
        // Errors from the request or from Save propagate, so true means the new branding was fully
        // written.
        Save(response);
        return true;
    }

    /// <summary>Décode seulement une réponse signée non vide dont le hachage concorde.</summary>
    private static byte[]? Image(BrandingImage? image, Func<byte[], bool> valid) {
        if (image is null || string.IsNullOrEmpty(image.Data)) return null;
        try {
            // Invalid base64 throws FormatException, which the catch below turns into null.
            var data = Convert.FromBase64String(image.Data);
            return string.Equals(BrandingRules.Sha256(data), image.Sha256, StringComparison.OrdinalIgnoreCase) && valid(data) ? data : null;
        } catch (FormatException) { return null; }
    }

    private static bool Matches(string path, string sha256, Func<byte[], bool> valid) {
        try {
            var data = File.ReadAllBytes(path);
            // A missing file raises FileNotFoundException, an IOException, so it yields false
            // rather than an error.
            return string.Equals(BrandingRules.Sha256(data), sha256, StringComparison.OrdinalIgnoreCase) && valid(data);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private Stored? Read() {
        var path = Path.Combine(_folder, DataFile);
        // A file holding JSON null also deserializes to null, which callers treat like no record.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Write(string name, byte[]? data) {
        var path = Path.Combine(_folder, name);
        if (data is null) { if (File.Exists(path)) File.Delete(path); return; }
        // Writing to a side file and then swapping it in means readers see either the old or the
        // new whole file; File.Move would fail if the target existed, hence File.Replace in that
        // case.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, data);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    private sealed record Stored {
        [System.Text.Json.Serialization.JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("nom")] public string? Name { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("couleur")] public string? Colour { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("iconeSha256")] public string? IconSha256 { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("logoSha256")] public string? LogoSha256 { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("support")] public BrandingSupport? Support { get; init; }
    }
}
