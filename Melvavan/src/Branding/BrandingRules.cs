/*
 * Validates branding data from the server before it is applied. The name, colour, icon and logo
 * checks only answer true or false. Both image formats are capped at MaxImageBytes (256 KiB), and
 * their header fields are read straight from the bytes. Support instead rebuilds the contact
 * record, drops each invalid field and returns null when no field remains.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Melvavan.Api;

namespace Melvavan.Branding;

/// <summary>Validations des informations fournies par le serveur avant toute application.</summary>
public static class BrandingRules
{
    private static readonly Regex ColourPattern = new("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);
    private static readonly Regex Reserved = new("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    public const int MaxImageBytes = 262_144;
    public const int MaxLogoWidth = 600;
    public const int MaxLogoHeight = 200;

    /// <summary>
    /// Accepts 3 to 40 characters with no listed path or wildcard character, no control character
    /// and no trailing dot or space. It also rejects reserved device names such as CON or
    /// "aux.txt".
    /// </summary>
    public static bool IsValidName(string? name) =>
        name is { Length: >= 3 and <= 40 } && name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0 &&
        !name.Any(char.IsControl) && !name.EndsWith(".", StringComparison.Ordinal) &&
        !name.EndsWith(" ", StringComparison.Ordinal) && !Reserved.IsMatch(name);

    public static bool IsValidColour(string? colour) => colour is not null && ColourPattern.IsMatch(colour);

    public static bool IsValidIcon(byte[] data)
    {
        if (data.Length < 6 || data.Length > MaxImageBytes || data[0] != 0 || data[1] != 0 || data[2] != 1 || data[3] != 0)
            return false;
        var count = BitConverter.ToUInt16(data, 4);
        // Each entry takes 16 bytes after the 6-byte header, so 3 entries need at least 54 bytes.
        if (count == 0 || 6 + count * 16 > data.Length) return false;
        var sizes = new[] { false, false, false };
        for (var index = 0; index < count; index++)
        {
            var offset = 6 + index * 16;
            var width = data[offset] == 0 ? 256 : data[offset];
            var height = data[offset + 1] == 0 ? 256 : data[offset + 1];
            var length = BitConverter.ToInt32(data, offset + 8);
            var image = BitConverter.ToInt32(data, offset + 12);
            // The image data must start after the entry table and end inside the array; the long
            // cast stops offset plus length from overflowing.
            if (length <= 0 || image < 6 + count * 16 || (long)image + length > data.Length) return false;
            var png = length >= 8 && data.Skip(image).Take(8).SequenceEqual(PngSignature);
            var dib = length >= 40 && BitConverter.ToInt32(data, image) == 40;
            if (!png && !dib) return false;
            // Square 16, 32 and 48 entries fill slots 0 to 2, and all three must appear, so an
            // icon with only 16 and 32 fails.
            if (width == height && Array.IndexOf(new[] { 16, 32, 48 }, width) is var size && size >= 0)
                sizes[size] = true;
        }
        return sizes.All(present => present);
    }

    public static bool IsValidLogo(byte[] data)
    {
        if (data.Length < 24 || data.Length > MaxImageBytes || !data.Take(8).SequenceEqual(PngSignature) ||
            System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            return false;
        // The dimensions are big-endian values that follow the chunk type, so bytes 00 00 02 58
        // give 600. A value with its top bit set comes back negative and is rejected by the > 0
        // test.
        var width = BigEndian(data, 16);
        var height = BigEndian(data, 20);
        return width > 0 && height > 0 && width <= MaxLogoWidth && height <= MaxLogoHeight;
    }

    /// <summary>Retire les contacts invalides sans rejeter l'ensemble du branding optionnel.</summary>
    public static BrandingSupport? Support(BrandingSupport? support)
    {
        if (support is null) return null;
        var clean = new BrandingSupport
        {
            Name = Text(support.Name, MaxLogoHeight),
            Phone = Text(support.Phone, 40),
            Email = Text(support.Email, MaxLogoHeight) is { } email && IsEmail(email) ? email : null,
            Site = Text(support.Site, MaxLogoHeight) is { } site &&
                   Uri.TryCreate(site, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? site : null,
            Hours = Text(support.Hours, MaxLogoHeight),
            Message = Text(support.Message, 500)
        };
        // Returns null when every cleaned field is null or empty, so a record holding only blank
        // or invalid contacts counts as absent.
        return new[] { clean.Name, clean.Phone, clean.Email, clean.Site, clean.Hours, clean.Message }.All(string.IsNullOrEmpty)
            ? null : clean;
    }

    public static string Sha256(byte[] data) { using var sha = System.Security.Cryptography.SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant(); }
    /// <summary>
    /// Trims the text, then returns null if it is empty, longer than max, or holds any control
    /// character other than CR and LF.
    /// </summary>
    private static string? Text(string? value, int max) => value?.Trim() is { Length: > 0 } clean && clean.Length <= max &&
        !clean.Any(character => char.IsControl(character) && character is not '\n' and not '\r') ? clean : null;
    private static bool IsEmail(string value) { try { return new MailAddress(value).Address == value; } catch (FormatException) { return false; } }
    private static int BigEndian(byte[] data, int offset) =>
        data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
}
