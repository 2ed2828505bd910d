namespace Melvavan.Connections;

/// <summary>Ce qu'il faut pour ouvrir la connexion : le <c>.rdp</c> utilisateur et ses arguments.</summary>
public sealed record LaunchPlan(string RdpPath, string Arguments, bool Direct);
