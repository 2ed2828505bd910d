using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melvavan.Api;

namespace Melvavan.Licensing;

/// <summary>
/// La licence de ce poste : on l'active auprès du serveur Télébureau, si besoin on la vérifie à nouveau
/// sur place, et on l'enregistre signée pour pouvoir l'utiliser hors ligne.
///
/// Tous les <see cref="RenewalInterval"/>, le poste redemande une licence neuve au serveur avec le jeton
/// reçu à l'activation.
/// </summary>
#pragma warning disable CA1416
public sealed class LicenceManager
{
    /// <summary>
    /// These bytes must never change. Tokens already stored were protected with them, and Unprotect
    /// would throw for every existing installation.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Melvavan.licence");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path;
    private readonly LicenceVerifier _verifier;
    private readonly Func<MelvavanApi> _api;
    private readonly string _computerId;
    private readonly string _clientVersion;
    /// <summary>
    /// The clock can be injected so that expiry and renewal timing can be driven from outside. It
    /// defaults to UTC.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Le poste revérifie la licence auprès du serveur à cet intervalle. Assez long pour le trafic, assez
    /// court pour qu'une licence retirée ne tienne pas jusqu'à son ancienne date d'expiration.
    /// </summary>
    public static readonly TimeSpan RenewalInterval = TimeSpan.FromDays(1);

    public LicenceManager(string path, LicenceVerifier verifier, Func<MelvavanApi> api,
                          string computerId, string clientVersion, Func<DateTimeOffset>? now = null)
    {
        _path = path;
        _verifier = verifier;
        _api = api;
        _computerId = computerId;
        _clientVersion = clientVersion;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>L'endroit où le poste range sa licence.</summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "Melvavan", "licence.json");

    /// <summary>
    /// Active ce poste avec une clé : la licence est vérifiée, enregistrée, puis retournée.
    /// Lève <see cref="MelvavanApiException"/> si la clé n'est pas utilisable ici (non valable, épuisée,
    /// injoignable).
    /// </summary>
    public async Task<LicenceContent> ActivateAsync(string typedKey, string computerName, CancellationToken cancellation = default)
    {
        // A key that does not normalise is rejected before any network call. It raises the same
        // exception type as a server refusal, so callers handle a single type.
        var key = LicenceKey.Normalize(typedKey)
            ?? throw new MelvavanApiException(HttpStatusCode.BadRequest, "cle_invalide",
                "Clé de licence invalide : XXXX-XXXX-XXXX-XXXX attendu.");
        var request = new ActivationRequest
        {
            Key = key,
            Computer = new LicenceComputer { Id = _computerId, Name = computerName },
            ClientVersion = _clientVersion,
        };

        ActivationResponse response;
        // The API client is disposed before Store runs, so verifying and saving the licence never
        // holds a connection open.
        using (var api = _api())
            response = await api.ActivateAsync(request, cancellation).ConfigureAwait(false);

        return Store(response);
    }

    /// <summary>
    /// Vérifie, enregistre et rend la licence d'une réponse d'activation.
    /// </summary>
    /// <exception cref="InvalidOperationException">La licence reçue n'est pas crédible pour ce poste.</exception>
    public LicenceContent Store(ActivationResponse response)
    {
        // The licence is checked before anything is written, so a licence that does not verify
        // never replaces the one already stored.
        var content = Check(response.Licence)
            ?? throw new InvalidOperationException(
                "La licence reçue du serveur Télébureau n'est pas valable pour ce poste (signature, produit ou poste).");

        // The token is written only in protected form. With LocalMachine scope, any account on
        // this machine can unprotect it, but a copy of the file on another machine cannot.
        Save(new StoredActivation
        {
            Licence = response.Licence,
            Activation = response.Activation,
            ProtectedToken = Protect(response.Token),
            CheckedAt = _now(),
            Branding = response.Branding,
        });
        return content;
    }

    /// <summary>
    /// La licence de ce poste, vérifiée hors ligne, sans serveur — là où <see cref="GetAsync"/> revérifierait.
    /// <c>null</c> si la licence est absente, falsifiée ou expirée.
    /// </summary>
    public LicenceContent? CurrentOffline()
    {
        // This makes no network call. Check also rejects an expired licence, so null covers a
        // missing, falsified or expired licence alike.
        var stored = Load();
        return stored == null ? null : Check(stored.Licence);
    }

    /// <summary>
    /// La demande de session de ce poste : l'activation et son jeton, avec l'identification fournie.
    /// </summary>
    /// <returns><c>null</c> si ce poste n'est pas activé.</returns>
    public SessionRequest? SessionRequest(object identification)
    {
        var stored = Load();
        // Unprotect throws if the file was protected on another machine. That exception is not
        // caught here.
        return stored == null ? null : new SessionRequest
        {
            Activation = stored.Activation,
            Token = Unprotect(stored.ProtectedToken),
            Identification = identification,
        };
    }

    /// <summary>
    /// Le secret d'activation de ce poste ; <c>null</c> si ce poste n'est pas activé.
    /// </summary>
    public ActivationCredentials? StoredCredentials()
    {
        var stored = Load();
        return stored == null ? null : Credentials(stored);
    }

    /// <summary>
    /// La demande d'activation de ce poste : la clé, l'identité du poste et la version du client.
    /// </summary>
    public ActivationRequest Request(string normalizedKey, string computerName) => new()
    {
        Key = normalizedKey,
        Computer = new LicenceComputer { Id = _computerId, Name = computerName },
        ClientVersion = _clientVersion,
    };

    /// <summary>
    /// La licence et l'état du poste : une licence encore valable est rendue telle quelle tant que le
    /// serveur a été joint récemment, pour que l'application démarre aussi hors ligne. Passé
    /// l'intervalle, le poste demande une licence neuve, qui n'est enregistrée que si elle est crédible.
    /// Si le serveur est injoignable, l'ancienne licence continue de faire foi tant qu'elle est valable.
    /// Si le serveur refuse le renouvellement, le dossier est effacé, pour qu'on retombe sur l'activation.
    /// </summary>
    /// <param name="force">
    /// Redemande la licence au serveur maintenant, sans attendre l'intervalle. Hors ligne, le poste repart
    /// sur sa licence déjà vérifiée.
    /// </param>
    public async Task<LicenceStatus> GetAsync(bool force = false, CancellationToken cancellation = default)
    {
        var stored = Load();
        if (stored == null)
            return new LicenceStatus();

        var content = Check(stored.Licence);
        // The fast path needs both a licence that still verifies and a recent check. For example,
        // with CheckedAt at 09:00, the stored licence is returned until 08:59 the next day and
        // renewed from 09:00. A licence that no longer verifies always goes to the server.
        if (content != null && !force && _now() - stored.CheckedAt < RenewalInterval)
            return new LicenceStatus { Content = content, Branding = stored.Branding };

        try
        {
            using var api = _api();
            var renewal = await api.RenewAsync(Credentials(stored), cancellation).ConfigureAwait(false);

            var renewed = Check(renewal.Licence);
            // A renewal that does not verify leaves the file untouched. Offline is true only when
            // the old licence is still usable.
            if (renewed == null)
            {
                return new LicenceStatus
                {
                    Content = content, Offline = content != null,
                    Message = "La licence reçue n'est pas valable pour ce poste.",
                    Branding = stored.Branding,
                };
            }

            // The with expression keeps Activation and ProtectedToken. Only the licence, the check
            // time and the branding are replaced.
            Save(stored with
            {
                Licence = renewal.Licence,
                CheckedAt = _now(),
                Branding = renewal.Branding,
            });
            return new LicenceStatus { Content = renewed, Branding = renewal.Branding };
        }
        catch (MelvavanApiException ex) when (ex.IsTransient)
        {
            // A transient failure never deletes the file. Without a valid stored licence, the
            // caller gets a message but no content.
            return content != null
                ? new LicenceStatus
                {
                    Content = content, Offline = true,
                    Message = $"Hors ligne : licence utilisée jusqu'au {content.ValidUntil.ToLocalTime():yyyy-MM-dd HH:mm}.",
                    Branding = stored.Branding,
                }
                : new LicenceStatus { Message = $"Licence à revérifier, mais le serveur Télébureau est injoignable : {ex.Message}" };
        }
        catch (MelvavanApiException ex)
        {
            // Any non-transient API error deletes the file, so the next GetAsync returns an empty
            // status and leads back to activation. Other exception types propagate and leave the
            // file in place.
            Delete();
            return new LicenceStatus { Message = ex.Message };
        }
    }

    /// <summary>
    /// Libère la place du poste côté serveur, s'il a une licence. Le dossier local est effacé dans tous
    /// les cas : un poste resté sans serveur ne doit pas rester verrouillé.
    /// </summary>
    public async Task ReleaseAsync(CancellationToken cancellation = default)
    {
        var stored = Load();
        if (stored == null)
            return;

        try
        {
            using var api = _api();
            await api.ReleaseAsync(Credentials(stored), cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The file is deleted even when the release call fails or is cancelled. The exception
            // still reaches the caller after the delete.
            Delete();
        }
    }

    /// <summary>
    /// The specific LicenceProblem is dropped here, so callers cannot tell which check failed.
    /// </summary>
    private LicenceContent? Check(SignedLicence licence) =>
        _verifier.Check(licence, _computerId, _now(), out var content) == LicenceProblem.None ? content : null;

    private ActivationCredentials Credentials(StoredActivation stored) => new()
    {
        Activation = stored.Activation,
        Token = Unprotect(stored.ProtectedToken),
        ClientVersion = _clientVersion,
    };

    private StoredActivation? Load()
    {
        // A missing file and malformed JSON both count as "not activated". Other I/O errors
        // propagate. A file containing JSON null also yields null.
        if (!File.Exists(_path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<StoredActivation>(File.ReadAllBytes(_path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Save(StoredActivation stored)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Écrit à côté puis permute : l'application perdrait sa licence si elle était lue en pleine écriture.
        var temp = _path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
        // File.Replace requires the destination to exist, which is why the first save uses Move.
        // WriteAllBytes overwrites any temporary file left behind earlier.
        if (File.Exists(_path))
            File.Replace(temp, _path, destinationBackupFileName: null);
        else
            File.Move(temp, _path);
    }

    private void Delete()
    {
        if (File.Exists(_path))
            File.Delete(_path);
    }

    /// <summary>
    /// The result is stored as Base64 so it fits in a JSON string.
    /// </summary>
    private static string Protect(string token) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.LocalMachine));

    private static string Unprotect(string protectedToken) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), Entropy, DataProtectionScope.LocalMachine));
}
#pragma warning restore CA1416
