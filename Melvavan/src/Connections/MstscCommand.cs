/*
 * Turns effective settings into two matching forms: mstsc command-line switches and key/value
 * overrides for the .rdp file, kept consistent for each ScreenMode. Prepare writes the overrides
 * into the user file and pairs these arguments with that file's path. In chosen-screens mode the
 * command line only says /multimon, so the monitor list comes from the file's selectedmonitors
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Melvavan.Connections;

/// <summary>Construit la ligne de commande de <c>mstsc.exe</c> à partir des réglages effectifs.</summary>
public static class MstscCommand
{
    /// <summary>Arguments de la ligne de commande : <c>"fichier.rdp" …</c></summary>
    public static string Arguments(string rdpPath, ConnectionSettings settings, bool admin)
    {
        var args = new List<string> { Quote(rdpPath) };
        switch (settings.Screens)
        {
            case ScreenMode.AllScreens: args.Add("/multimon"); break;
            case ScreenMode.ChosenScreens: args.Add("/multimon"); break; // surchargé dans le .rdp
            case ScreenMode.Window:
                // Sizes are raised to at least 640×480: width 500 gives /w:640, while 1600 stays
                // /w:1600. The invariant culture keeps the digits independent of the machine's
                // locale.
                args.Add("/w:" + Math.Max(640, settings.WindowWidth).ToString(CultureInfo.InvariantCulture));
                args.Add("/h:" + Math.Max(480, settings.WindowHeight).ToString(CultureInfo.InvariantCulture));
                break;
            // Any other ScreenMode value opens full screen on one monitor, matching the default
            // overrides below.
            default: args.Add("/f"); break;
        }
        // No further check here; Prepare has already refused admin when it is not allowed.
        if (admin) args.Add("/admin");
        return string.Join(" ", args);
    }

    /// <summary>Surcharges des options équivalentes dans le <c>.rdp</c>.</summary>
    public static IReadOnlyDictionary<string, string> RdpOverrides(ConnectionSettings settings)
    {
        // Keys compare ignoring case, so differently cased spellings of a key refer to the same
        // entry.
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        switch (settings.Screens)
        {
            case ScreenMode.AllScreens:
                overrides["use multimon:i"] = "1";
                // In the .rdp format, screen mode id 2 is full screen and 1 is windowed.
                overrides["screen mode id:i"] = "2";
                break;
            case ScreenMode.ChosenScreens:
                overrides["use multimon:i"] = "1";
                overrides["screen mode id:i"] = "2";
                // Monitors [0, 2] give "0,2"; an empty list gives an empty value.
                overrides["selectedmonitors:s"] = string.Join(",", settings.ChosenMonitors.Select(m => m.ToString(CultureInfo.InvariantCulture)));
                break;
            case ScreenMode.Window:
                overrides["use multimon:i"] = "0";
                overrides["screen mode id:i"] = "1";
                break;
            default:
                overrides["use multimon:i"] = "0";
                overrides["screen mode id:i"] = "2";
                break;
        }
        // A blank name leaves the file's own username untouched; otherwise it is trimmed, so "
        // bob " gives "bob".
        if (!string.IsNullOrWhiteSpace(settings.UserName))
            overrides["username:s"] = settings.UserName.Trim();
        return overrides;
    }

    /// <summary>
    /// Quotes inside the value are removed rather than escaped, so the result is always a single
    /// quoted token.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", string.Empty) + "\"";
}
