/*
 * Tests licence activation and storage, licence-key normalization, signature checks and
 * computer-id hashing. Each test gets its own temporary folder from InFolder. Network calls go to
 * a TestServer that records every request, so tests can assert both what was sent and that nothing
 * was sent. The verifier tests sign with a fresh P-256 key of their own, while the manager uses
 * the real trusted keys.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Melvavan.Api;
using Melvavan.Licensing;

namespace Melvavan.Tests;

public class LicensingTests : InFolder
{
    /// <summary>
    /// Fixed clock for every expiry check: a licence valid until 2027-01-02 passes, while one
    /// ending at 2027-01-01T00:00Z, exactly Now, counts as expired.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The licence file sits in the test folder, so each test starts with nothing stored, and the
    /// API factory routes every call through the given server.
    /// </summary>
    private LicenceManager Manager(TestServer server) => new(
        Path.Combine(Folder, "licence.json"), new LicenceVerifier(TrustedKeys.All),
        () => new MelvavanApi("https://serveur.test/v1/melvavan", server), "poste-1", "1.2.3", () => Now);

    [Fact]
    public async Task Activation_refused_by_the_server_writes_no_licence()
    {
        var server = new TestServer(_ => TestServer.Reply(HttpStatusCode.Forbidden, """{"erreur":"Clé épuisée.","code":"cle_epuisee"}"""));
        var licences = Manager(server);

        // The key is typed in lower case with spaces; the body check below shows it reaches the
        // server as sixteen upper-case characters.
        var error = await Assert.ThrowsAsync<MelvavanApiException>(() => licences.ActivateAsync("abcd efgh jkmn pqrs", "PC-1"));
        Assert.Equal(("cle_epuisee", "Clé épuisée."), (error.Code, error.Message));
        Assert.Contains("\"cle\":\"ABCDEFGHJKMNPQRS\"", server.Received[0].Body);
        Assert.False(File.Exists(Path.Combine(Folder, "licence.json")));

        // A nine-character key cannot be normalized, so it fails with cle_invalide before any
        // request: Received still holds only the first call.
        error = await Assert.ThrowsAsync<MelvavanApiException>(() => licences.ActivateAsync("ABCD-EFGH", "PC-1"));
        Assert.Equal("cle_invalide", error.Code);
        Assert.Single(server.Received);
    }

    [Fact]
    public async Task Nothing_stored_needs_activation_and_sends_nothing()
    {
        // Any request at all would throw and fail the test.
        var server = new TestServer(_ => throw new InvalidOperationException("aucune requête attendue"));
        var licences = Manager(server);

        // Even with force: true, an empty store gives NeedsActivation without a network call.
        Assert.True((await licences.GetAsync(force: true)).NeedsActivation);
        await licences.ReleaseAsync();
        Assert.Null(licences.SessionRequest(new PasswordIdentification()));
        Assert.Null(licences.StoredCredentials());
        Assert.Null(licences.CurrentOffline());
        Assert.Empty(server.Received);
    }

    [Theory]
    [InlineData("ABCD-EFGH-JKMN-PQRS", "ABCDEFGHJKMNPQRS")]
    [InlineData(" oil0 1234 5678 9abc ", "0110123456789ABC")]
    [InlineData("ABCD-EFGH-JKMN-PQRU", null)]
    [InlineData("ABCD-EFGH-JKMN-PQR", null)]
    public void Licence_key_is_normalized(string typed, string? expected)
    {
        // Worked row: " oil0 1234 5678 9abc " drops spaces, upper-cases and maps o to 0 and i and
        // l to 1, giving 0110123456789ABC. A key ending in U and a 15-character key both give
        // null.
        Assert.Equal(expected, LicenceKey.Normalize(typed));
        if (expected is not null)
            Assert.Equal($"{expected[..4]}-{expected[4..8]}-{expected[8..12]}-{expected[12..]}", LicenceKey.Format(expected));
    }

    [Theory]
    [InlineData("""{"client":"Cabinet","produit":"Melvavan","poste":"POSTE-1","valideJusquau":"2027-01-02T00:00:00Z"}""", LicenceProblem.None)]
    [InlineData("""{"produit":"Autre","poste":"poste-1","valideJusquau":"2027-01-02T00:00:00Z"}""", LicenceProblem.OtherProduct)]
    [InlineData("""{"produit":"Melvavan","poste":"poste-2","valideJusquau":"2027-01-02T00:00:00Z"}""", LicenceProblem.OtherComputer)]
    [InlineData("""{"produit":"Melvavan","poste":"poste-1","valideJusquau":"2027-01-01T00:00:00Z"}""", LicenceProblem.Expired)]
    [InlineData("""{"produit":"Melvavan","poste":"poste-1","valideJusquau":"2027-01-02T00:00:00Z","expireLe":"2026-12-31T00:00:00Z"}""", LicenceProblem.Expired)]
    [InlineData("""pas du JSON""", LicenceProblem.Unreadable)]
    public void Verifier_checks_the_signed_content(string content, LicenceProblem expected)
    {
        var (verifier, sign) = Signer();

        // Only the content varies here because each row is signed validly. The computer is matched
        // without case (POSTE-1 against poste-1), and an expireLe before Now expires a licence
        // whose valideJusquau is still ahead. Customer comes back only on success.
        Assert.Equal(expected, verifier.Check(sign(content), "poste-1", Now, out var checkedContent));
        Assert.Equal(expected == LicenceProblem.None ? "Cabinet" : null, checkedContent?.Customer);
    }

    [Fact]
    public void Verifier_refuses_unknown_keys_and_bad_signatures()
    {
        var (verifier, sign) = Signer();
        var licence = sign("""{"produit":"Melvavan","poste":"poste-1","valideJusquau":"2027-01-02T00:00:00Z"}""");

        // Both an untrusted key id and an RS256 algorithm give UnknownSigningKey.
        Assert.Equal(LicenceProblem.UnknownSigningKey, verifier.Check(licence with { KeyId = "0000000000000000" }, "poste-1", Now, out _));
        Assert.Equal(LicenceProblem.UnknownSigningKey, verifier.Check(licence with { Algorithm = "RS256" }, "poste-1", Now, out _));
        // New data with a later date but the old signature.
        var altered = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"produit":"Melvavan","poste":"poste-1","valideJusquau":"2099-01-02T00:00:00Z"}"""));
        Assert.Equal(LicenceProblem.BadSignature, verifier.Check(licence with { Data = altered }, "poste-1", Now, out _));
        // A P-256 signature in .NET's default IEEE P1363 form is 64 bytes, so 63 bytes must be
        // refused as BadSignature rather than throw.
        var shortened = Convert.ToBase64String(Convert.FromBase64String(licence.Signature)[..63]);
        Assert.Equal(LicenceProblem.BadSignature, verifier.Check(licence with { Signature = shortened }, "poste-1", Now, out _));
    }

    [Fact]
    public void Computer_id_ignores_case_and_surrounding_spaces()
    {
        // The id is 64 lower-case hex characters. Surrounding spaces and case in the GUID do not
        // change it, but one changed digit does.
        var id = ComputerId.FromMachineGuid("6F1C2A3B-0000-4D5E-8F90-ABCDEF012345");

        Assert.Equal(id, ComputerId.FromMachineGuid("  6f1c2a3b-0000-4d5e-8f90-abcdef012345 "));
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.NotEqual(id, ComputerId.FromMachineGuid("6F1C2A3B-0000-4D5E-8F90-ABCDEF012346"));
    }

    /// <summary>A key pair of the test's own and a verifier that trusts it; TrustedKeys is not touched.</summary>
    private static (LicenceVerifier, Func<string, SignedLicence>) Signer()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = key.ExportSubjectPublicKeyInfo();
        // The verifier looks keys up by this id and reads the base64 SPKI stored under it.
        var keyId = LicenceVerifier.KeyId(spki);
        var verifier = new LicenceVerifier(new Dictionary<string, string> { [keyId] = Convert.ToBase64String(spki) });
        return (verifier, content =>
        {
            var data = Encoding.UTF8.GetBytes(content);
            return new SignedLicence
            {
                Data = Convert.ToBase64String(data),
                Signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256)),
                KeyId = keyId,
            };
        });
    }
}
