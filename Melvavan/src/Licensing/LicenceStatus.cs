using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melvavan.Api;

namespace Melvavan.Licensing;

/// <summary>
/// State of the licence on this machine: either it needs activating, or its
/// content is known.
/// </summary>
public sealed record LicenceStatus
{
    public LicenceContent? Content { get; init; }
    /// <summary>
    /// Having no content is what makes activation needed; Message and Offline do not change that.
    /// </summary>
    public bool NeedsActivation => Content is null; // aucune licence active → steps activation
    public string? Message { get; init; }  // raison d'activation
    public bool Offline { get; init; }

    /// <summary>
    /// Heading wording shown when a custom heading is configured; null otherwise.
    /// </summary>
    public string? Branding { get; init; }
}
