/*
 * Picks between a connection's direct and gateway .rdp files, copies the chosen signed file into
 * the user's folder with the settings' overrides applied, and returns its path and mstsc arguments
 * as a LaunchPlan without running anything. Connections lists entries from connexions.json, and
 * Prepare resolves .rdp names against that same shared folder. The reachability probe can be
 * injected so tests avoid the network; by default it tries TCP port 3389.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Sockets;

namespace Melvavan.Connections;

/// <summary>Choisit la bonne connexion, construit le <c>.rdp</c> utilisateur et la ligne de
/// commande de <c>mstsc</c> — sans rien exécuter, pour pouvoir être testé.</summary>
public sealed class ConnectionLauncher
{
    private readonly string _connectionsFolder;
    private readonly string _userFolder;
    /// <summary>
    /// Called only when the mode is neither Gateway nor Direct and the connection has a direct
    /// address.
    /// </summary>
    private readonly Func<string, bool> _isReachable;

    public ConnectionLauncher(string connectionsFolder, string userFolder, Func<string, bool>? isReachable = null)
    {
        _connectionsFolder = connectionsFolder;
        _userFolder = userFolder;
        _isReachable = isReachable ?? IsRdpPortOpen;
    }

    /// <summary>Dossier des connexions d'un utilisateur : les <c>.rdp</c> préparés s'y écrivent.</summary>
    public static string DefaultUserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvavan", "connexions");

    public IReadOnlyList<Connection> Connections()
    {
        string path = Path.Combine(_connectionsFolder, "connexions.json");
        // Uses default serializer options, unlike AppSettings: property names match
        // case-sensitively and malformed JSON throws instead of yielding an empty list.
        return File.Exists(path)
                ? JsonSerializer.Deserialize<List<Connection>>(File.ReadAllBytes(path)) ?? new()
                : new List<Connection>();
    }

    /// <summary>Vrai quand le mode administration peut être offert pour cette connexion.</summary>
    public static bool CanOfferAdmin(Connection connection, ConnectionSettings settings) =>
        settings.OfferAdmin && connection.AllowsAdmin;

    public LaunchPlan Prepare(Connection connection, ConnectionSettings settings, bool admin)
    {
        // Rejected before any file is read or written, so a refused admin request leaves no user
        // file behind.
        if (admin && !CanOfferAdmin(connection, settings))
            throw new InvalidOperationException("Le mode administration n'est pas permis pour cette connexion.");

        // Direct needs a DirectRdp, and Gateway mode always forces the gateway. Direct mode skips
        // the probe. Otherwise the probe decides: for example, Auto with a DirectAddress that does
        // not answer yields the gateway file, and Auto without a DirectAddress also yields the
        // gateway.
        bool direct = connection.DirectRdp is not null &&
                      settings.Mode != ConnectionMode.Gateway &&
                      (settings.Mode == ConnectionMode.Direct
                       || (connection.DirectAddress is not null
                           && _isReachable(connection.DirectAddress)));
        var rdp = RdpFile.Read(Path.Combine(_connectionsFolder, direct ? connection.DirectRdp! : connection.GatewayRdp));
        // The signature is checked on the source file before the modified copy is written.
        if (!rdp.IsSigned)
            throw new InvalidOperationException($"La connexion « {connection.Name} » n'est pas signée : elle ne peut pas être ouverte.");

        Directory.CreateDirectory(_userFolder);
        // Distinct names keep both variants side by side: Id "a/b" gives "ab.rdp" or
        // "ab-direct.rdp". A later Prepare of the same variant overwrites it.
        string userFile = Path.Combine(_userFolder, SafeName(connection.Id) + (direct ? "-direct" : string.Empty) + ".rdp");
        rdp.WithOverrides(MstscCommand.RdpOverrides(settings)).Write(userFile);

        return new LaunchPlan(userFile, MstscCommand.Arguments(userFile, settings, admin), direct);
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' only; "../x" becomes "x", and an id with none of these
    /// becomes "connexion".
    /// </summary>
    private static string SafeName(string id) =>
        new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray()) is { Length: > 0 } s ? s : "connexion";

    private static bool IsRdpPortOpen(string host)
    {
        using var client = new TcpClient();
        // Waits up to two seconds; a timeout returns false, and a refused or failed connect
        // surfaces from Wait as AggregateException, also false.
        try { return client.ConnectAsync(host, 3389).Wait(2000) && client.Connected; }
        catch (AggregateException) { return false; }
    }
}
