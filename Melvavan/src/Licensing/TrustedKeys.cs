namespace Melvavan.Licensing;

/// <summary>
/// Les clés publiques avec lesquelles l'application accepte les licences signées par le serveur Télébureau.
/// </summary>
public static class TrustedKeys
{
    /// <summary>Les clés de production, pour vérifier une licence signée pour cette application.</summary>
    public static IReadOnlyDictionary<string, string> All => new Dictionary<string, string>(Production, StringComparer.Ordinal);

    // Identifiant de clé → clé publique en base64 (SubjectPublicKeyInfo P-256).
    private static readonly Dictionary<string, string> Production = new(StringComparer.Ordinal)
    {
        ["a69118f93f2dfdc1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErVqo5hCADJZdINT4mC44P2TnDRGKryIsFIuY1dzFmuvtuO6owcgoNoMtS++YxNy52q2IYsci2OXi2ZFyoRU0cg==",
        ["2591c608eb2ad5d6"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9MFBHqf7ozzTIlALWIVXHbKQPurS2CSac3IR4BWl50PWDLe+ecgHwUphnhPK6KBWruMLORBUu0fu3e9GKpNciw==",
    };
}
