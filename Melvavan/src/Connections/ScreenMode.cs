namespace Melvavan.Connections;

/// <summary>Écrans utilisés par la connexion Bureau distant.</summary>
public enum ScreenMode
{
    AllScreens,
    ChosenScreens,
    Window,
}
