/*
 * Stores each signed connection file sent by the server in a folder. A file is kept only if the
 * publisher certificate in its signature matches the fingerprints the server announced. Save
 * writes the decoded bytes, reads them back through RdpFile, and deletes the file whenever a check
 * fails. Accepted files become Connection entries, and each refusal is reported through refused as
 * "name : reason".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvavan.Api;

namespace Melvavan.Connections;

public static class ReceivedConnections
{
    /// <summary>Dossier dans lequel les fichiers signés reçus sont conservés pour Windows.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvavan", "recues");

    /// <summary>Ecrit les fichiers en refusant ceux dont l'éditeur n'est pas celui annoncé par le serveur.</summary>
    public static IReadOnlyList<Connection> Write(IEnumerable<ServerConnection> connections, string folder, out IReadOnlyList<string> refused)
    {
        Directory.CreateDirectory(folder);
        var accepted = new List<Connection>();
        var rejected = new List<string>();

        foreach (var connection in connections)
        {
            // Keeps only letters, digits, '-' and '_' so the id cannot leave the folder; for
            // example, "../a b" becomes "ab".
            var id = SafeName(connection.Id);
            string? rdp = null;
            try
            {
                rdp = Save(connection, connection.Rdp, Path.Combine(folder, id + ".rdp"));
                var direct = connection.DirectRdp is { Length: > 0 }
                    ? Save(connection, connection.DirectRdp, Path.Combine(folder, id + "-direct-source.rdp"))
                    : null;
                accepted.Add(new Connection { Id = id, Name = connection.Name, GatewayRdp = rdp,
                    DirectRdp = direct, DirectAddress = connection.DirectAddress, AllowsAdmin = connection.Admin });
            }
            catch (InvalidOperationException exception)
            {
                // If the direct file fails, the gateway file already written is removed, so a
                // connection is kept whole or not at all. Other exception types are not caught and
                // end the whole call.
                if (rdp is not null) { File.Delete(rdp); }
                rejected.Add($"{connection.Name} : {exception.Message}");
            }
        }

        refused = rejected;
        return accepted;
    }

    private static string Save(ServerConnection connection, string base64, string path)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { throw new InvalidOperationException("fichier de connexion illisible."); }

        File.WriteAllBytes(path, bytes);
        using var publisher = RdpSignature.Publisher(RdpFile.Read(path));
        if (publisher is null) { File.Delete(path); throw new InvalidOperationException("connexion non signée."); }

        // A SHA-1 match is always required, so a missing announced SHA-1 refuses the file. SHA-256
        // is compared only when the server sent one.
        var sha1 = string.Equals(RdpSignature.Sha1(publisher), connection.PublisherSha1, StringComparison.OrdinalIgnoreCase);
        var sha256 = connection.PublisherSha256 is null ||
                     string.Equals(RdpSignature.Sha256(publisher), connection.PublisherSha256, StringComparison.OrdinalIgnoreCase);
        if (!sha1 || !sha256) { File.Delete(path); throw new InvalidOperationException("l'éditeur de la connexion n'est pas celui annoncé par le serveur."); }
        return path;
    }

    private static string SafeName(string id)
    {
        var safe = new string(id.Where(static character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        return safe.Length > 0 ? safe : "connexion";
    }
}
