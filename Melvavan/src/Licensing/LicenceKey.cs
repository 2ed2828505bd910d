using System.Text;

namespace Melvavan.Licensing;

/// <summary>
/// Normalizes a typed licence key: spaces and dashes are dropped, O is read as 0
/// and I or L as 1; the result is 16 characters of the key alphabet, or null.
/// </summary>
public static class LicenceKey
{
    /// <summary>
    /// Thirty-two symbols with I, L, O and U left out, which is why I, L and O can be mapped to
    /// digits while U is rejected.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string? Normalize(string? typed)
    {
        // The 40-character cap bounds the input before any work, while still allowing spaces and
        // dashes around 16 key characters.
        if (string.IsNullOrWhiteSpace(typed) || typed.Length > 40) return null;

        var sb = new StringBuilder(16);
        var upper = typed.ToUpperInvariant();
        foreach (var ch in upper)
        {
            if (ch is ' ' or '-') continue;
            char normalized = ch switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                _ => ch
            };
            // Any character outside the alphabet rejects the whole key rather than being skipped.
            if (Alphabet.IndexOf(normalized) < 0) return null;
            sb.Append(normalized);
        }

        return sb.Length == 16 ? sb.ToString() : null;
    }

    /// <summary>
    /// Expects an already normalized 16-character key, e.g. "ABCD1234EFGH5678" becomes
    /// "ABCD-1234-EFGH-5678"; a shorter string throws.
    /// </summary>
    public static string Format(string normalized) =>
        $"{normalized.Substring(0, 4)}-{normalized.Substring(4, 4)}-{normalized.Substring(8, 4)}-{normalized.Substring(12, 4)}";
}
