using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Melvavan.Updates;

/// <summary>Furnished by ADR.Api: the one file a client may install this run.</summary>
public sealed record PublishedVersion
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("fichier")]
    public string File { get; init; } = string.Empty; // name of the installer e.g. : ADR.Reseau-1.26.283.msi
}

/// <summary>
/// Result of the update check; the names on the wire are French.
/// </summary>
public sealed record UpdateCheck
{
    [JsonPropertyName("miseAJourDisponible")]
    public bool Available { get; init; }       // miseAJourDisponible

    // Obligatoire : the client must not run at all until it has been updated.
    [JsonPropertyName("obligatoire")] public bool Mandatory { get; init; }
    [JsonPropertyName("motif")] public string? Reason { get; init; }
    [JsonPropertyName("versionInstalleeRetiree")] public bool InstalledWithdrawn { get; init; }
    [JsonPropertyName("version")] public PublishedVersion? Version { get; init; }
}

public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>
/// Version checking and verified download of the client.
/// </summary>
public sealed class UpdateService : IDisposable
{
    // Default options: the names on the wire come from the JsonPropertyName attributes.
    private static readonly System.Text.Json.JsonSerializerOptions Json = new();

    public const string DefaultBaseAddress = "https://deploy.vendor.example";
    public const string Product = "Melvavan"; // ADR.Api software id

    // The signer a downloaded package must be signed by before it is run.
    public const string ExpectedSigner = "Editeur Exemple ltée";

    private readonly HttpClient _http;

    public UpdateService(string baseAddress = DefaultBaseAddress, HttpMessageHandler? handler = null)
    {
        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The trailing slash makes the relative "api/..." paths resolve under the base rather than
        // replacing its last segment.
        _http.BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/");
        // Ten minutes leaves room for a large installer on a slow link; the same limit also bounds
        // the check.
        _http.Timeout = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Returns the result of the check, or null when this product has none (404).
    /// </summary>
    public async Task<UpdateCheck?> CheckAsync(Version installed, string channel = "stable",
        CancellationToken cancellation = default)
    {
        // Only three parts are sent, and a Version built from two parts has Build -1, which is
        // clamped to 0: "2.5" goes out as "2.5.0".
        var version = $"{installed.Major}.{installed.Minor}.{Math.Max(0, installed.Build)}";
        using var response = await _http.GetAsync(
            $"api/logiciels/{Product}/mise-a-jour?version={version}&canal={Uri.EscapeDataString(channel)}", cancellation).ConfigureAwait(false);
        // A 404 means no live update for this product, not a failure, so it is told apart before
        // EnsureSuccessStatusCode would throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null; // no published live update

        response.EnsureSuccessStatusCode();
        // A body of "null" deserializes to null, which callers see the same as the 404 case.
        return System.Text.Json.JsonSerializer.Deserialize<UpdateCheck>(
            await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
    }

    /// <summary>
    /// Downloads the package into <paramref name="folder"/> and raises
    /// <see cref="UpdateVerificationException"/> — removing the file — when its
    /// hash or its Authenticode signer does not check out.
    /// </summary>
    public async Task<string> DownloadAsync(PublishedVersion version, string folder,
        CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(folder);
        // The local name comes from Product and the published version only, not from the URL or
        // the File field of the server's reply.
        var path = Path.Combine(folder, $"{Product}-{version.Version}.msi");

        // Headers only are read first so the package streams to disk instead of being buffered
        // whole in memory.
        using (var response = await _http.GetAsync(version.Url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = File.Create(path);
            await source.CopyToAsync(target, 81920, cancellation).ConfigureAwait(false);
        }

        // The file is closed by the block above before hashing, so Verify can reopen it and the
        // delete below can remove it.
        try
        {
            Verify(path, version.Sha256);
            return path;
        }
        catch
        {
            // Any verification failure removes the file, so no unverified package is ever left
            // where it could be run.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Starts the downloaded package through msiexec and returns the started
    /// process; only the launch itself is reported here.
    /// </summary>
    public static Process Install(string msiPath)
    {
        // Through msiexec explicitly: running a downloaded file directly
        // relies on a shell association.
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            $"/i \"{msiPath}\" /passive")
        { UseShellExecute = true };
        return Process.Start(startInfo) ?? throw new InvalidOperationException("msiexec n'a pas démarré.");
    }




    // --- integrity ---------------------------------------------------------

    /// <summary>
    /// A package is run only when its SHA-256 matches the one recorded in the
    /// catalogue AND it carries a valid Authenticode signature from the expected
    /// editor. The second check is not redundant: the catalogue comes over the
    /// same channel as the file, so the hash alone says nothing about who
    /// produced it.
    /// </summary>
    public static void Verify(string path, string expectedSha256)
    {
        using (var algo = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            var actual = BitConverter.ToString(algo.ComputeHash(stream)).Replace("-", string.Empty);
            // A missing expected hash fails the check rather than passing it; comparison ignores
            // case because the hex here is upper case.
            if (expectedSha256 is null || !string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateVerificationException("Le fichier téléchargé ne correspond pas à l'empreinte publiée.");
        }

        // Trust of the chain is checked before the signer name is read, so a self-made certificate
        // bearing the expected name is refused.
        if (!AuthenticodeIsValid(path))
            throw new UpdateVerificationException("La signature du fichier téléchargé n'est pas valide.");

        string signer;
        try
        {
            // CreateFromSignedFile throws CryptographicException on an unsigned file, which
            // becomes the "not signed" error.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            signer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch (CryptographicException)
        {
            throw new UpdateVerificationException("Le fichier téléchargé n'est pas signé.");
        }

        // The name must match exactly, case included, and is compared against the certificate's
        // simple name only.
        if (!string.Equals(signer, ExpectedSigner, StringComparison.Ordinal))
            throw new UpdateVerificationException($"Le fichier téléchargé est signé par « {signer} », pas par {ExpectedSigner}.");
    }

    // Structures for WinVerifyTrust, the Authenticode check of the file itself.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UrlReference;
        public uint ProvFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    private static bool AuthenticodeIsValid(string path)
    {
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        // The file handle and known subject stay zero, so WinVerifyTrust opens the file by its
        // path.
        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };

        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                UIChoice = 2,              // WTD_UI_NONE : no dialogue over an unattended client
                RevocationChecks = 1,      // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1,           // WTD_CHOICE_FILE
                FileInfo = fileInfoPointer,
                StateAction = 0,
                ProvFlags = 0x80           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            // Zero is the only success result; any other code, including a revoked chain, counts
            // as invalid.
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0; // INVALID_HANDLE_VALUE
        }
        finally
        {
            // DestroyStructure frees the marshalled path string before the block itself is
            // released; skipping it would leak that string.
            Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    public void Dispose() => _http.Dispose();
}
