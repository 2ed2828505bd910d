using System;
using System.Security.Cryptography;
using Melvavan.Licensing;

namespace Melvavan.Ad;

/// <summary>
/// Enveloppe scellée pour le connecteur d'annuaire : seul le détenteur de la clé privée du
/// connecteur peut l'ouvrir.
/// </summary>
public static class AdEnvelope
{
    private const int NonceLength = 12;
    private const int TagLength = 16;

    /// <summary>
    /// ECDH with a fresh P-256 key pair, SHA-256 of the shared secret as the AES-GCM key. The result
    /// is the fresh public key's X and Y (64 bytes), then the nonce, the tag and the ciphertext.
    /// </summary>
    /// <param name="key">Clé publique du connecteur (SubjectPublicKeyInfo P-256).</param>
    public static byte[] Encrypt(byte[] key, byte[] plaintext)
    {
        using var connector = ECDiffieHellman.Create(LicenceVerifier.ImportP256(key));
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var secret = ephemeral.DeriveKeyFromHash(connector.PublicKey, HashAlgorithmName.SHA256);
        var point = ephemeral.ExportParameters(false).Q;

        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var tag = new byte[TagLength];
        var ciphertext = new byte[plaintext.Length];
        try
        {
            using var aes = new AesGcm(secret, TagLength);
            aes.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        finally
        {
            Array.Clear(secret, 0, secret.Length);
        }

        var result = new byte[64 + NonceLength + TagLength + ciphertext.Length];
        point.X!.CopyTo(result, 0);
        point.Y!.CopyTo(result, 32);
        nonce.CopyTo(result, 64);
        tag.CopyTo(result, 64 + NonceLength);
        ciphertext.CopyTo(result, 64 + NonceLength + TagLength);
        return result;
    }
}
