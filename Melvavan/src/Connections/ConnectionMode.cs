namespace Melvavan.Connections;

/// <summary>Chemin de la connexion : choisi selon la joignabilité, par la passerelle ou direct.</summary>
public enum ConnectionMode
{
    Auto,
    Gateway,
    Direct,
}
