/*
 * Builds the encrypted identification that a connector uses to sign a user in. The password,
 * trimmed user name, connector id, activation value, the caller's timestamp and a random nonce are
 * serialized to UTF-8 JSON. That JSON is passed with the connector's base64-decoded key to
 * AdEnvelope.Encrypt. The result is returned as an AdIdentification that carries the base64
 * envelope alongside the clear user, connector and optional code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvavan.Api;

namespace Melvavan.Ad;

public static class AdCredentials
{
    private static readonly JsonSerializerOptions Json = new();

    private sealed class Content
    {
        [JsonPropertyName("motDePasse")] public string Password { get; set; } = string.Empty;
        [JsonPropertyName("utilisateur")] public string User { get; set; } = string.Empty;
        [JsonPropertyName("connecteur")] public string Connector { get; set; } = string.Empty;
        [JsonPropertyName("activation")] public string Activation { get; set; } = string.Empty;
        [JsonPropertyName("horodatage")] public DateTimeOffset Timestamp { get; set; }
        [JsonPropertyName("nonce")] public string Nonce { get; set; } = string.Empty;
    }

    public static AdIdentification Create(ConnectorKey connector, string user, string password, string activation, string? code, DateTimeOffset now)
    {
        // Sixteen random bytes become a 32-character lowercase hex string once the BitConverter
        // dashes are removed.
        var nonce = new byte[16];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(nonce);
        }

        var inner = JsonSerializer.SerializeToUtf8Bytes(new Content
        {
            Password = password,
            User = user.Trim(),
            Connector = connector.Connector,
            Activation = activation,
            Timestamp = now,
            Nonce = BitConverter.ToString(nonce).Replace("-", string.Empty).ToLowerInvariant()
        }, Json);

        try
        {
            // An invalid base64 EncryptionKey throws FormatException here, and the finally block
            // still runs.
            var encrypted = AdEnvelope.Encrypt(Convert.FromBase64String(connector.EncryptionKey), inner);
            return new AdIdentification
            {
                User = user.Trim(),
                Envelope = Convert.ToBase64String(encrypted),
                Connector = connector.Connector,
                Code = code
            };
        }
        finally
        {
            // Zeroes the plaintext JSON, which holds the password, whether encryption succeeds or
            // throws.
            Array.Clear(inner, 0, inner.Length);
        }
    }
}
