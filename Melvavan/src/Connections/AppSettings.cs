/*
 * Holds the workstation preferences that employees may edit, stored as indented JSON under fixed
 * French keys with enums written by name. Load reads the file when it exists and falls back to a
 * fresh default instance when the file is missing, contains JSON null, or is malformed. Save
 * creates the folder and overwrites the file. Effective merges these preferences with a licence:
 * each preference passes through only when the licence allows its key, otherwise a fixed default
 * applies. The result is the ConnectionSettings consumed by ConnectionLauncher and MstscCommand,
 * which carries nothing about updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvavan.Api;

namespace Melvavan.Connections;

/// <summary>Préférences du poste, modifiables par les employés.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// Shared by Load and Save; with the string enum converter an unknown enum name in the file
    /// raises JsonException, which Load turns into defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Keys absent from the file keep these initializer values, so changing a key string makes
    /// older files silently revert that setting.
    /// </summary>
    [JsonPropertyName("adresse")] public string BaseAddress { get; init; } = "https://api.melvavan.example/v1/melvavan";
    [JsonPropertyName("ecrans")] public ScreenMode Screens { get; init; } = ScreenMode.AllScreens;
    [JsonPropertyName("ecransChoisis")] public IReadOnlyList<int> ChosenMonitors { get; init; } = Array.Empty<int>();
    [JsonPropertyName("largeurFenetre")] public int WindowWidth { get; init; } = 1600;
    [JsonPropertyName("hauteurFenetre")] public int WindowHeight { get; init; } = 900;
    [JsonPropertyName("modeConnexion")] public ConnectionMode Mode { get; init; } = ConnectionMode.Auto;
    [JsonPropertyName("proposerAdmin")] public bool OfferAdmin { get; init; }
    [JsonPropertyName("utilisateur")] public string? UserName { get; init; }
    [JsonPropertyName("misesAJour")] public bool Updates { get; init; } = true;
    [JsonPropertyName("canalMisesAJour")] public string UpdateChannel { get; init; } = "stable";

    /// <summary>
    /// CommonApplicationData is shared by every user of the machine, unlike the per-user
    /// connections folder.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Melvavan", "parametres.json");

    public static AppSettings Load(string path)
    {
        try
        {
            // Only JsonException is caught; I/O failures such as a locked or unreadable file still
            // propagate to the caller.
            return File.Exists(path)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(path), Json) ?? new()
                    : new AppSettings();
        }
        catch (JsonException) { return new AppSettings(); }
    }

    public void Save(string path)
    {
        // Creating the folder first lets the very first save succeed; an existing folder is left
        // as is.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(this, Json));
    }

    /// <summary>Les réglages effectivement utilisés : la politique prime sur
    /// les préférences du poste.</summary>
    public ConnectionSettings Effective(LicenceContent licence) => new()
    {
        Screens = licence.Allows("ecrans") ? Screens : ScreenMode.AllScreens,
        ChosenMonitors = ChosenMonitors,
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
        Mode = licence.Allows("modeConnexion") ? Mode : ConnectionMode.Auto,
        OfferAdmin = OfferAdmin && licence.Allows("admin"),
        UserName = licence.Allows("utilisateurPrerempli") ? UserName : null
    };
}
