using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Melvavan.Connections;

/// <summary>Lecture et modification d'un fichier de connexion Bureau distant (.rdp).</summary>
public sealed class RdpFile
{
    /// <summary>Paramètres que le client a le droit de modifier, même sur un fichier signé.</summary>
    private static readonly HashSet<string> Changeable = new(StringComparer.OrdinalIgnoreCase)
    {
        "use multimon:i",
        "screen mode id:i",
        "selectedmonitors:s",
        "desktopwidth:i",
        "desktopheight:i",
        "smart sizing:i",
        "dynamic resolution:i",
        "username:s"
    };

    /// <summary>
    /// Lines are kept verbatim, blank lines dropped, so rewriting preserves every byte of settings
    /// the signature covers.
    /// </summary>
    private readonly List<string> _lines;
    private readonly Encoding _encoding;

    private RdpFile(List<string> lines, Encoding encoding)
    {
        _lines = lines;
        _encoding = encoding;
        // Scope names are trimmed and compared case-insensitively; an absent or empty
        // "signscope:s" gives an empty scope, which makes IsSigned false.
        SignScope = new HashSet<string>(
            (Value("signscope:s") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(static name => name.Trim()), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Paramètres couverts par la signature du fichier.</summary>
    public IReadOnlyCollection<string> SignScope { get; }
    /// <summary>Vrai si le fichier porte une signature associée à des paramètres.</summary>
    public bool IsSigned => SignScope.Count > 0 && Value("signature:s") != null;

    public static RdpFile Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Only a UTF-16 little-endian byte order mark selects Unicode; anything else is read as
        // UTF-8 without a mark, and the two mark bytes are skipped.
        var unicode = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE;
        var encoding = unicode ? Encoding.Unicode : new UTF8Encoding(false);
        return Parse(encoding.GetString(bytes, unicode ? 2 : 0, bytes.Length - (unicode ? 2 : 0)), encoding);
    }

    /// <summary>
    /// Without an encoding the file is later written as UTF-16; trailing CR and NUL characters left
    /// by odd line endings are stripped.
    /// </summary>
    public static RdpFile Parse(string text, Encoding? encoding = null) =>
        new(text.Replace("\r\n", "\n").Split('\n')
            .Select(static line => line.TrimEnd('\r', '\0'))
            .Where(static line => line.Length > 0).ToList(), encoding ?? Encoding.Unicode);

    /// <summary>Vrai si le fichier doit rester en UTF-16, comme Microsoft le produit ordinairement.</summary>
    public bool IsUnicode => _encoding is System.Text.UnicodeEncoding;

    /// <summary>Retourne la valeur d'un paramètre désigné avec son type, par exemple "x" pour "gatewayhostname:s" dans "gatewayhostname:s:x".</summary>
    public string? Value(string setting)
    {
        var prefix = setting + ":";
        // The first matching line wins; the trailing colon in the prefix keeps "desktopwidth:i"
        // from matching a longer setting name.
        return _lines.FirstOrDefault(candidate => candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);
    }

    /// <summary>Vrai si le paramètre est couvert par la signature : il ne doit alors jamais être modifié.</summary>
    private bool IsSignedSetting(string setting)
    {
        // "desktopwidth:i" gives "desktopwidth"; spaces are ignored on both sides, so "use
        // multimon" matches "usemultimon" in the scope. A setting without a colon throws here.
        var name = setting.Substring(0, setting.LastIndexOf(':'));
        return SignScope.Any(signed => string.Equals(signed.Replace(" ", string.Empty),
            name.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Applique des modifications sans altérer les lignes existantes.</summary>
    public RdpFile WithOverrides(IReadOnlyDictionary<string, string> overrides)
    {
        var result = new List<string>(_lines);
        // New settings go just before "signscope:s", or at the end if there is none, so existing
        // signed lines keep their order.
        var insert = result.FindIndex(line => line.StartsWith("signscope:s:", StringComparison.OrdinalIgnoreCase));
        if (insert < 0) insert = result.Count;
        foreach (var (setting, value) in overrides)
        {
            // Both checks run before any line changes, but a later invalid pair still aborts after
            // earlier pairs were applied to the local copy only; the original file is never
            // altered.
            if (!Changeable.Contains(setting))
                throw new InvalidOperationException($"Le paramètre « {setting} » ne peut pas être modifié dans une connexion signée.");
            if (IsSignedSetting(setting))
                throw new InvalidOperationException($"Le paramètre « {setting} » est couvert par la signature.");
            // A line break would inject a separate setting line, so multi-line values are refused.
            if (value.IndexOfAny(['\r', '\n']) >= 0)
                throw new ArgumentException("Valeur sur plusieurs lignes refusée.", nameof(overrides));
            var prefix = setting + ":";
            var current = result.FindIndex(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (current >= 0) result[current] = prefix + value;
            else result.Insert(insert++, prefix + value);
        }
        return new RdpFile(result, _encoding);
    }

    /// <summary>
    /// Lines are always joined with CRLF and end with one, whatever the input used.
    /// </summary>
    public void Write(string path) => File.WriteAllText(path, string.Join("\r\n", _lines) + "\r\n", _encoding);
    public override string ToString() => string.Join("\r\n", _lines) + "\r\n";
}
