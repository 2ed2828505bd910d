using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Melvavan;

/// <summary>
/// One small diagnostic log. Every line carries its own time and is appended
/// on its own rather than held in memory, so that even a crash leaves a trace.
/// </summary>
public static class Journal
{
    private const long MaxSize = 1048576; // one mebibyte is kept, then halved

    /// <summary>
    /// Under <c>%LOCALAPPDATA%\Melvavan</c>, on purpose and not under the
    /// installation folder, which a standard user may not be able to write to.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melvavan", "journal.txt");

    public static string FilePath { get; set; } = DefaultPath;

    // Keeps two writers of this process from interleaving a line.
    private static readonly object Lock = new();

    public static void Write(string message)
    {
        // Logging must never take the caller down, so only file-system failures are swallowed
        // here; anything else still propagates.
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Trimming before the append keeps the new line out of the halving, so it is never
                // lost to the cut.
                Trim();
                File.AppendAllText(FilePath,
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "  " + message.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine,
                    Encoding.UTF8);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Keeps the newer half when the file has grown past the cap.</summary>
    private static void Trim()
    {
        var info = new FileInfo(FilePath);
        // Below the cap nothing is rewritten, so appending stays cheap; a missing file is simply
        // created by the append that follows.
        if (!info.Exists || info.Length < MaxSize) return;
        var lines = File.ReadAllLines(FilePath, Encoding.UTF8);
        // Dropping the older half by line count, not bytes, so no line is cut; an odd count keeps
        // the extra line, e.g. 7 lines keep the last 4.
        File.WriteAllLines(FilePath, lines.Skip(lines.Length / 2), Encoding.UTF8);
    }
}
