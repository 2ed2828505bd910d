using System.Security.Cryptography;
using System.Text.Json;
using Melvavan.Api;

namespace Melvavan.Licensing;

/// <summary>
/// Vérifie la licence signée par le serveur Télébureau : signature ECDSA P-256 sur les octets du contenu
/// EXACTEMENT tels qu'ils ont été signés (pas de re-sérialisation). Aucun secret dans l'application.
/// </summary>
public sealed class LicenceVerifier
{
    // Préfixe du SubjectPublicKeyInfo P-256 non compressé.
    private static readonly byte[] P256SpkiPrefix =
    [
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
        0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
    ];
    /// <summary>
    /// Default options match property names case-sensitively, exactly as LicenceContent declares
    /// them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>
    /// Key identifiers are compared exactly, without case folding.
    /// </summary>
    private readonly Dictionary<string, ECParameters> _keys = new(StringComparer.Ordinal);

    /// <param name="trustedKeys">Identifiant de clé → clé publique en base64 (SubjectPublicKeyInfo P-256).</param>
    public LicenceVerifier(IReadOnlyDictionary<string, string> trustedKeys)
    {
        // A malformed key fails here, at construction, with FormatException or ArgumentException,
        // rather than later during a check.
        foreach (var pair in trustedKeys)
            _keys[pair.Key] = ImportP256(Convert.FromBase64String(pair.Value));
    }

    /// <summary>Vérifie la signature, le produit, le poste et la date d'expiration — dans cet ordre.</summary>
    /// <param name="content">En cas de succès, le contenu signé ; sinon <c>null</c>.</param>
    public LicenceProblem Check(SignedLicence licence, string computerId, DateTimeOffset now,
                                out LicenceContent? content)
    {
        content = null;
        // The key identifier and the algorithm name, which must be exactly "ES256", are both
        // checked before anything is decoded.
        if (!_keys.TryGetValue(licence.KeyId, out var key) || licence.Algorithm != "ES256")
            return LicenceProblem.UnknownSigningKey;

        byte[] data, signature;
        try
        {
            data = Convert.FromBase64String(licence.Data);
            signature = Convert.FromBase64String(licence.Signature);
        }
        catch (FormatException)
        {
            return LicenceProblem.BadSignature;
        }
#pragma warning disable CA1416
        using (var ecdsa = ECDsa.Create(key))
        {
            // 64 bytes is r followed by s, 32 bytes each. This is the fixed-size format VerifyData
            // expects, so DER-encoded signatures are rejected here.
            if (signature.Length != 64 ||
                !ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
            {
                return LicenceProblem.BadSignature;
            }
        }
#pragma warning restore CA1416

        LicenceContent? parsed;
        try
        {
            // The content is parsed only after the signature holds, from the very bytes that were
            // signed.
            parsed = JsonSerializer.Deserialize<LicenceContent>(data, Json);
        }
        catch (JsonException)
        {
            return LicenceProblem.Unreadable;
        }
        if (parsed == null)
            return LicenceProblem.Unreadable;

        if (!string.Equals(parsed.Product, "Melvavan", StringComparison.Ordinal))
            return LicenceProblem.OtherProduct;
        // The computer identifier is compared without regard to case, unlike the product name.
        if (!string.Equals(parsed.Computer, computerId, StringComparison.OrdinalIgnoreCase))
            return LicenceProblem.OtherComputer;
        // Both limits apply, and a limit exactly equal to now already counts as expired.
        if (parsed.ValidUntil <= now
            || parsed.ExpiresAt is { } expiresAt && expiresAt <= now)
        {
            return LicenceProblem.Expired;
        }

        content = parsed;
        return LicenceProblem.None;
    }

    /// <summary>Identifiant de clé : SHA-256 du SubjectPublicKeyInfo, tronqué à 8 octets en hexadécimal minuscule.</summary>
    public static string KeyId(byte[] subjectPublicKeyInfo)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(subjectPublicKeyInfo);
        // The 32-byte hash gives 64 hex characters, and the first 16 are kept, which is 8 bytes.
        return BitConverter.ToString(hash).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();
    }

    internal static ECParameters ImportP256(byte[] spki)
    {
        // The expected length is the fixed prefix plus 64 bytes: X and Y, 32 bytes each. Anything
        // else, including a compressed point, is refused.
        if (spki.Length != P256SpkiPrefix.Length + 64)
            throw new ArgumentException("Clé publique : SubjectPublicKeyInfo P-256 non compressé attendu.", nameof(spki));
        for (var i = 0; i < P256SpkiPrefix.Length; i++)
            if (spki[i] != P256SpkiPrefix[i])
                throw new ArgumentException("Clé publique : SubjectPublicKeyInfo P-256 non compressé attendu.", nameof(spki));

        var point = new byte[32];
        var y = new byte[32];
        System.Buffer.BlockCopy(spki, P256SpkiPrefix.Length, point, 0, 32);
        System.Buffer.BlockCopy(spki, P256SpkiPrefix.Length + 32, y, 0, 32);
#pragma warning disable CA1416
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = point, Y = y },
        };
#pragma warning restore CA1416
    }
}
