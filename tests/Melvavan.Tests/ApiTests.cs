/*
 * Drives the HTTP client against TestServer, which records each request with its body and answers
 * through the function it is given. The tests check the paths under the base address, the JSON
 * field names the contracts put on the wire, the session sent as bearer token, and how refusals,
 * server failures and unreachable servers all become MelvavanApiException. The sealing test plays
 * the directory connector and decrypts the envelope itself with its private key, which pins the
 * envelope's byte layout.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melvavan.Ad;
using Melvavan.Api;

namespace Melvavan.Tests;

public class ApiTests
{
    private const string Base = "https://serveur.test/v1/melvavan";

    [Fact]
    public async Task Session_with_a_password_is_posted_and_its_connections_read_back()
    {
        // The reply uses the server's field names, so the assertions below also check that the
        // client maps them onto its own properties.
        var server = new TestServer(_ => TestServer.Reply(HttpStatusCode.OK,
            """{"session":"S1","utilisateur":{"identifiant":"u1","nom":"Alice Martin"},"connexions":[{"id":"c1","nom":"Bureau"}]}"""));
        using var api = new MelvavanApi(Base, server);

        var session = await api.OpenSessionAsync(new SessionRequest
        {
            Activation = "A1", Token = "T1",
            Identification = new PasswordIdentification { User = "alice", Password = "secret", Code = "123456" },
        });

        // Assert.Single also proves that opening a session takes exactly one request.
        var (request, body) = Assert.Single(server.Received);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(Base + "/session", request.RequestUri!.ToString());
        var json = JsonDocument.Parse(body!).RootElement;
        Assert.Equal("A1", json.GetProperty("activation").GetString());
        Assert.Equal("T1", json.GetProperty("jeton").GetString());
        // The identification is held as an object, so it is serialized as its runtime type and its
        // own field names appear under identification.
        var identification = json.GetProperty("identification");
        Assert.Equal("alice", identification.GetProperty("utilisateur").GetString());
        Assert.Equal("secret", identification.GetProperty("motDePasse").GetString());
        Assert.Equal("123456", identification.GetProperty("code").GetString());
        Assert.Equal("S1", session.Session);
        Assert.Equal("Alice Martin", session.User.Name);
        Assert.Equal("Bureau", Assert.Single(session.Connections).Name);
    }

    [Fact]
    public async Task Open_session_is_closed_and_listed_with_the_session_as_bearer()
    {
        // One handler answers both calls: DELETE gets an empty 204, any other method the
        // connection list.
        var server = new TestServer(request => request.Method == HttpMethod.Delete
            ? new HttpResponseMessage(HttpStatusCode.NoContent)
            : TestServer.Reply(HttpStatusCode.OK, """{"connexions":[{"id":"c2","nom":"Compta"}]}"""));
        using var api = new MelvavanApi(Base, server);

        var list = await api.GetConnectionsAsync("S1");
        await api.CloseSessionAsync("S1");

        Assert.Equal("Compta", Assert.Single(list.Connections).Name);
        // Every recorded request, listing and closing alike, carries the session as a bearer
        // token.
        Assert.All(server.Received, sent => Assert.Equal("Bearer S1", sent.Request.Headers.Authorization!.ToString()));
        Assert.Equal(Base + "/connections", server.Received[0].Request.RequestUri!.ToString());
        Assert.Equal(HttpMethod.Delete, server.Received[1].Request.Method);
        // Closing the session sends no body.
        Assert.Null(server.Received[1].Body);
    }

    [Fact]
    public async Task Errors_become_MelvavanApiException()
    {
        var refused = new TestServer(_ =>
        {
            // A 403 with a JSON error: message, code and otpauth link come from the body and the
            // delay from Retry-After; such a refusal is not transient.
            var reply = TestServer.Reply(HttpStatusCode.Forbidden,
                """{"erreur":"Code requis.","code":"deuxieme_facteur_a_configurer","otpauth":"otpauth://totp/x"}""");
            reply.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
            return reply;
        });
        var error = await Assert.ThrowsAsync<MelvavanApiException>(() => new MelvavanApi(Base, refused).OpenSessionAsync(new SessionRequest()));
        Assert.Equal(HttpStatusCode.Forbidden, error.Status);
        Assert.Equal("deuxieme_facteur_a_configurer", error.Code);
        Assert.Equal("Code requis.", error.Message);
        Assert.Equal("otpauth://totp/x", error.Otpauth);
        Assert.Equal(TimeSpan.FromSeconds(120), error.RetryAfter);
        Assert.False(error.IsTransient);

        // A 503 with an HTML body gives no code, a message quoting the status, and an error that
        // counts as transient.
        var unavailable = new TestServer(_ => TestServer.Reply(HttpStatusCode.ServiceUnavailable, "<html>panne</html>", "text/html"));
        error = await Assert.ThrowsAsync<MelvavanApiException>(() => new MelvavanApi(Base, unavailable).OpenSessionAsync(new SessionRequest()));
        Assert.Contains("a répondu 503", error.Message);
        Assert.Null(error.Code);
        Assert.True(error.IsTransient);

        // A transport failure has no HTTP status, so it surfaces as status 0, also transient.
        var unreachable = new TestServer(_ => throw new HttpRequestException("refusé"));
        error = await Assert.ThrowsAsync<MelvavanApiException>(() => new MelvavanApi(Base, unreachable).OpenSessionAsync(new SessionRequest()));
        Assert.Equal((HttpStatusCode)0, error.Status);
        Assert.True(error.IsTransient);
    }

    [Fact]
    public async Task Directory_password_is_sealed_for_the_connector()
    {
        // The test acts as the connector: it keeps the private key and hands the client only its
        // SubjectPublicKeyInfo in base64.
        using var connector = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(connector.ExportSubjectPublicKeyInfo());
        var server = new TestServer(_ => TestServer.Reply(HttpStatusCode.OK,
            $$"""{"connecteur":"annuaire-1","cleChiffrement":"{{publicKey}}"}"""));
        using var api = new MelvavanApi(Base, server);
        var key = await api.GetConnectorAsync(new ActivationCredentials { Activation = "A1", Token = "T1" });

        // The user name is padded with spaces so the result can show it trimmed.
        var identification = AdCredentials.Create(key, "  alice  ", "mot de passe", "A1", "654321", DateTimeOffset.UtcNow);

        Assert.Equal(Base + "/session/connector", server.Received[0].Request.RequestUri!.ToString());
        Assert.Equal(("alice", "annuaire-1", "654321"), (identification.User, identification.Connector, identification.Code));
        var envelope = Convert.FromBase64String(identification.Envelope);
        // Rebuilds the sender's fresh public key from the first 64 bytes, X then Y, so that both
        // sides derive the same SHA-256 key.
        using var sender = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = envelope[..32], Y = envelope[32..64] },
        });
        var secret = connector.DeriveKeyFromHash(sender.PublicKey, HashAlgorithmName.SHA256);
        // Layout traced: point in bytes 0..64, nonce 64..76, tag 76..92, ciphertext from 92, so
        // the plaintext is 92 bytes shorter than the envelope.
        var plaintext = new byte[envelope.Length - 92];
        using (var aes = new AesGcm(secret, 16))
            aes.Decrypt(envelope[64..76], envelope[92..], envelope[76..92], plaintext);
        var content = JsonDocument.Parse(plaintext).RootElement;
        Assert.Equal("mot de passe", content.GetProperty("motDePasse").GetString());
        Assert.Equal("alice", content.GetProperty("utilisateur").GetString());
        Assert.Equal("annuaire-1", content.GetProperty("connecteur").GetString());
        Assert.Equal("A1", content.GetProperty("activation").GetString());
        // The sealed content also carries a nonce of 32 lowercase hex digits.
        Assert.Matches("^[0-9a-f]{32}$", content.GetProperty("nonce").GetString());
        // A key that does not import as a P-256 public key makes Encrypt throw ArgumentException.
        Assert.Throws<ArgumentException>(() => AdEnvelope.Encrypt(new byte[65], Encoding.UTF8.GetBytes("x")));
    }

    [Fact]
    public async Task Entra_configuration_is_read_for_the_activation()
    {
        var server = new TestServer(_ => TestServer.Reply(HttpStatusCode.OK, """{"application":"app-1","locataire":"tenant-1"}"""));
        using var api = new MelvavanApi(Base, server);

        var configuration = await api.GetEntraConfigurationAsync(new ActivationCredentials { Activation = "A1", Token = "T1" });

        Assert.Equal(Base + "/session/entra", server.Received[0].Request.RequestUri!.ToString());
        // The activation credentials travel in the request body.
        Assert.Contains("\"activation\":\"A1\"", server.Received[0].Body);
        Assert.Equal(("app-1", "tenant-1"), (configuration.ClientId, configuration.Tenant));
    }
}
