/*
 * Typed JSON client for the Télébureau service, covering activation, renewal, release, branding,
 * session opening and closing, the connector key and connection refresh. Every public call goes
 * through SendAsync, which serializes the body to JSON and adds a bearer header only when a
 * session string is given. It returns null for 204 or untyped calls, and otherwise deserializes
 * the success body. Transport failures, timeouts and non-success statuses all become
 * MelvavanApiException. One HttpClient, configured once in the constructor, is shared by all calls
 * until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Melvavan.Api;

/// <summary>
/// Connexion RDP exposée aux utilisateurs.
/// </summary>
public sealed record ServerConnection
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("nom")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("rdp")]
    public string Rdp { get; init; } = string.Empty;

    [JsonPropertyName("rdpDirect")]
    public string? DirectRdp { get; init; }

    [JsonPropertyName("adresseDirecte")]
    public string? DirectAddress { get; init; }

    [JsonPropertyName("empreinteEditeur")]
    public string PublisherSha1 { get; init; } = string.Empty;

    [JsonPropertyName("empreinteEditeurSha256")]
    public string? PublisherSha256 { get; init; }

    [JsonPropertyName("admin")]
    public bool Admin { get; init; }
}

/// <summary>Réponse à l’ouverture de session.</summary>
public sealed record SessionResponse
{
    [JsonPropertyName("session")]
    public string Session { get; init; } = string.Empty;

    [JsonPropertyName("expireLe")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("utilisateur")]
    public LicenceUser User { get; init; } = new();

    [JsonPropertyName("connexions")]
    public IReadOnlyList<ServerConnection> Connections { get; init; } = Array.Empty<ServerConnection>();
}

/// <summary>Rafraîchissement des connexions.</summary>
public sealed record ConnectionList
{
    [JsonPropertyName("connexions")]
    public IReadOnlyList<ServerConnection> Connections { get; init; } = Array.Empty<ServerConnection>();
}

/// <summary>
/// Erreur renvoyée par le serveur Télébureau.
/// </summary>
public sealed class MelvavanApiException : Exception
{
    public MelvavanApiException(HttpStatusCode status, string? code, string message, TimeSpan? retryAfter = null, string? otpauth = null)
        : base(message)
    {
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
        Otpauth = otpauth;
    }

    /// <summary>
    /// These values are filled by SendAsync: status 0 means no HTTP response was obtained, and
    /// RetryAfter and Otpauth come from the error reply when present.
    /// </summary>
    public HttpStatusCode Status { get; }
    public string? Code { get; }
    public TimeSpan? RetryAfter { get; }
    public string? Otpauth { get; }
    /// <summary>
    /// Transient when the server code asks to slow down or reports unavailability, on any 5xx, or
    /// on status 0. For example a 503 is transient, while a 401 with no code is not.
    /// </summary>
    public bool IsTransient => Code is "trop_de_requetes" or "indisponible" || (int)Status >= 500 || Status == 0;
}

/// <summary>Client minimal du service métier Télébureau.</summary>
public sealed class MelvavanApi : IDisposable
{
    private static readonly JsonSerializerOptions Json = new();
    private readonly HttpClient _http;

    public MelvavanApi(string baseAddress = "https://api.example/v1/melvavan", HttpMessageHandler? handler = null)
    {
        // The OR adds TLS 1.2 to the process-wide setting while keeping protocols already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // With a supplied handler, disposeHandler is false, so the caller still owns the handler
        // and Dispose releases only the HttpClient.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The trailing slash makes relative routes resolve beneath the last path segment instead
        // of replacing it. For example, "session" goes under ".../melvavan/" rather than replacing
        // "melvavan".
        _http.BaseAddress = new Uri(ApiRoutes.Resolve(baseAddress) + "/");
        // When this delay runs out, a TaskCanceledException is raised and SendAsync maps it to a
        // status-0 exception.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// The licence-level calls post their payload without a bearer. Only CloseSessionAsync and
    /// GetConnectionsAsync send the session string as the bearer.
    /// </summary>
    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellation = default)
        => SendAsync<ActivationResponse>(HttpMethod.Post, ApiRoutes.Activation, request, bearer: null, cancellation);
    public Task<RenewalResponse> RenewAsync(ActivationCredentials credentials, CancellationToken cancellation = default)
        => SendAsync<RenewalResponse>(HttpMethod.Post, ApiRoutes.Renewal, credentials, bearer: null, cancellation);
    public Task ReleaseAsync(ActivationCredentials credentials, CancellationToken cancellation = default)
        => SendAsync<object>(HttpMethod.Post, ApiRoutes.Release, credentials, bearer: null, cancellation);
    public Task<BrandingResponse> GetBrandingAsync(ActivationCredentials credentials, CancellationToken cancellation = default)
        => SendAsync<BrandingResponse>(HttpMethod.Post, ApiRoutes.Branding, credentials, bearer: null, cancellation);
    public Task<SessionResponse> OpenSessionAsync(SessionRequest request, CancellationToken cancellation = default)
        => SendAsync<SessionResponse>(HttpMethod.Post, "session", request, bearer: null, cancellation);
    public Task<EntraConfiguration> GetEntraConfigurationAsync(ActivationCredentials credentials, CancellationToken cancellation = default)
        => SendAsync<EntraConfiguration>(HttpMethod.Post, "session/entra", credentials, bearer: null, cancellation);
    public Task<ConnectorKey> GetConnectorAsync(ActivationCredentials credentials, CancellationToken cancellation = default)
        => SendAsync<ConnectorKey>(HttpMethod.Post, "session/connector", credentials, bearer: null, cancellation);

    public Task CloseSessionAsync(string session, CancellationToken cancellation = default)
        => SendAsync<object>(HttpMethod.Delete, "session", null, session, cancellation);

    public Task<ConnectionList> GetConnectionsAsync(string session, CancellationToken cancellation = default)
        => SendAsync<ConnectionList>(HttpMethod.Get, "connections", null, session, cancellation);

    private async Task<TResponse?> SendAsync<TResponse>(HttpMethod method, string route, object? body, string? bearer, CancellationToken cancellation)
        where TResponse : class
    {
        // Leading slashes are stripped because a rooted route would resolve from the host root and
        // drop the base path.
        using var request = new HttpRequestMessage(method, route.TrimStart('/'));
        if (body is not null)
        {
            // Serializing with the runtime type keeps the properties of whatever concrete request
            // object was passed.
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");
        }

        if (bearer is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Status 0 with no code marks a network failure, which IsTransient treats as
            // retryable.
            throw new MelvavanApiException(0, null, "Impossible de joindre le serveur Télébureau : " + exception.Message, null);
        }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new MelvavanApiException(0, null, "Le serveur Télébureau ne répond pas (délai dépassé).", null);
        }

        using (response)
        {
            // The body is read before the status is checked so that error replies can still be
            // parsed below.
            var content = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // Calls typed as object, namely release and close, ignore any body, as does any
                // 204 reply.
                if (response.StatusCode == HttpStatusCode.NoContent || typeof(TResponse) == typeof(object))
                {
                    return null;
                }

                // A body consisting of the JSON literal null yields null and is reported as an
                // empty response.
                return JsonSerializer.Deserialize<TResponse>(content, Json)
                    ?? throw new MelvavanApiException(response.StatusCode, null, "Réponse vide du serveur Télébureau.", null);
            }

            Error? error = null;
            try
            {
                // An empty or non-JSON error body throws JsonException, leaving error null, so the
                // status-only message below is used.
                error = JsonSerializer.Deserialize<Error>(content, Json);
            }
            catch (JsonException)
            {
                // L’exception HTTP reste exploitable quand le serveur répond par une erreur non JSON.
            }

            // With no server message, a 404 gives "Le serveur Télébureau a répondu 404.".
            // Retry-After is kept only in its delta form, so a date value yields null.
            throw new MelvavanApiException(
                response.StatusCode,
                error?.Code,
                string.IsNullOrWhiteSpace(error?.Message) ? $"Le serveur Télébureau a répondu {(int)response.StatusCode}." : error.Message,
                response.Headers.RetryAfter?.Delta,
                error?.Otpauth);
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed class Error
    {
        [JsonPropertyName("erreur")] public string? Message { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("otpauth")] public string? Otpauth { get; set; }
    }
}
