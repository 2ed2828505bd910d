using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Melvavan.Connections;

/// <summary>Analyse de la signature d'un fichier .rdp.</summary>
public static class RdpSignature
{
    // En-tête (8 octets) + longueur (4) = 12 ; le DER débute après.
    private const int HeaderLength = 12;

    /// <summary>Certificat de l'éditeur du fichier, ou null s'il n'est pas signé.</summary>
    /// <remarks>La signature n'est PAS vérifiée : le client vérifie ce que l'éditeur annonce par HTTPS.</remarks>
    public static X509Certificate2? Publisher(RdpFile rdp)
    {
        // Only the certificate is extracted here; the CMS signature over the file is not checked
        // by this method.
        var value = rdp.Value("signature:s");
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var blob = Convert.FromBase64String(value.Trim());
            // Version byte must be 1 and the DER must open with a SEQUENCE tag (0x30) right after
            // the 12-byte header.
            if (blob.Length <= HeaderLength || blob[0] != 1 || blob[HeaderLength] != 0x30) return null;
            // The length is read little-endian from bytes 8–11; e.g. a 1000-byte blob allows at
            // most 988.
            var length = BitConverter.ToInt32(blob, 8);
            if (length <= 0 || HeaderLength + length > blob.Length) return null;
            var signedData = new byte[length];
            Buffer.BlockCopy(blob, HeaderLength, signedData, 0, length);
            var cms = new SignedCms();
            cms.Decode(signedData);
            // Several signers are treated as unsigned so there is exactly one publisher to
            // compare.
            return cms.SignerInfos.Count == 1 ? cms.SignerInfos[0].Certificate : null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException) { return null; }
    }

    /// <summary>Empreinte SHA-1 affichée par le Gestionnaire des licences.</summary>
    public static string Sha1(X509Certificate2 certificate) => certificate.Thumbprint.ToUpperInvariant();

    public static string Sha256(X509Certificate2 certificate)
    {
        using var sha = SHA256.Create();
        // Hash of the whole DER certificate, as uppercase hex without separators, e.g. 64
        // characters.
        return BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", string.Empty);
    }
}
