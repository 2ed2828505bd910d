using System;
using System.Collections.Generic;

namespace Melvavan.Connections;

/// <summary>Les réglages, tels qu'ils seront utilisés après l'application de la politique.</summary>
/// <param name="Screens">Quels écrans utiliser.</param>
/// <param name="ChosenMonitors">Les écrans choisis (indexés à partir de zéro), dans <c>/multimon</c>.</param>
/// <param name="WindowWidth">Largeur de fenêtre, en mode <see cref="ScreenMode.Window"/>.</param>
/// <param name="WindowHeight">Hauteur de fenêtre, en mode <see cref="ScreenMode.Window"/>.</param>
/// <param name="Mode">Connexion directe ou via la passerelle.</param>
/// <param name="OfferAdmin">Proposer le mode administration.</param>
/// <param name="UserName">Nom d'utilisateur pré-rempli, ou <c>null</c> pour ne pas l'imposer.</param>
public sealed record ConnectionSettings
{
    /// <summary>
    /// Defaults match AppSettings, so a record built without policy behaves like fresh preferences.
    /// </summary>
    public ScreenMode Screens { get; init; } = ScreenMode.AllScreens;
    /// <summary>
    /// Zero-based indices; only read in ChosenScreens mode, and an empty list produces an empty
    /// selectedmonitors value.
    /// </summary>
    public IReadOnlyList<int> ChosenMonitors { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Width and height are only used in Window mode and are raised to at least 640 by 480 when the
    /// command is built.
    /// </summary>
    public int WindowWidth { get; init; } = 1600;
    public int WindowHeight { get; init; } = 900;
    public ConnectionMode Mode { get; init; } = ConnectionMode.Auto;
    public bool OfferAdmin { get; init; }
    public string? UserName { get; init; }
}
