/*
 * Covers how received connections are vetted and written, how the launcher turns one into a user
 * .rdp and mstsc arguments, how installed connections and preferences are read, and how .rdp
 * overrides respect a signature. SignedRdp wraps a detached CMS signature by a fresh self-signed
 * certificate in the header RdpSignature reads; Announced packs such files as the server would,
 * with the expected publisher's hashes, so a file signed by any other certificate is refused. The
 * launcher gets a probe function instead of a real reachability check, and the test records the
 * hosts it is asked about.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Melvavan.Api;
using Melvavan.Connections;

namespace Melvavan.Tests;

public class ConnectionsTests : InFolder
{
    /// <summary>
    /// One certificate for the whole class, so every Announced connection names the publisher that
    /// signs the SignedRdp files.
    /// </summary>
    private static readonly X509Certificate2 Publisher = Certificate("Éditeur annoncé");

    [Fact]
    public void Received_connections_keep_only_the_announced_publisher()
    {
        var received = Path.Combine(Folder, "recues");
        // Four cases: a path-like id with gateway and direct files, an unsigned file, a file
        // signed by another certificate, and base64 that does not decode.
        var accepted = ReceivedConnections.Write(new[]
        {
            Announced("../bureau", SignedRdp(Publisher, "passerelle.test"), SignedRdp(Publisher, "bureau.test")),
            Announced("plain", "full address:s:bureau.test\r\n") with { Name = "Non signée" },
            Announced("other", SignedRdp(Certificate("Autre"), "bureau.test")) with { Name = "Autre éditeur" },
            new ServerConnection { Id = "bad", Name = "Illisible", Rdp = "%%%" },
        }, received, out var refused);

        var kept = Assert.Single(accepted);
        // The path-like id comes back as bureau, so the files land inside the received folder; the
        // direct file gets the -direct-source suffix.
        Assert.Equal(("bureau", Path.Combine(received, "bureau.rdp"), Path.Combine(received, "bureau-direct-source.rdp")),
            (kept.Id, kept.GatewayRdp, kept.DirectRdp));
        // Refusals are listed in input order as the connection's Name, a colon and the reason.
        Assert.Equal(new[]
        {
            "Non signée : connexion non signée.",
            "Autre éditeur : l'éditeur de la connexion n'est pas celui annoncé par le serveur.",
            "Illisible : fichier de connexion illisible.",
        }, refused);
        // Refused connections leave no file behind.
        Assert.False(File.Exists(Path.Combine(received, "other.rdp")));
        Assert.False(File.Exists(Path.Combine(received, "plain.rdp")));
    }

    /// <summary>
    /// Auto goes direct only when the probe reports the direct address reachable; Direct and
    /// Gateway ignore the probe.
    /// </summary>
    [Theory]
    [InlineData(ConnectionMode.Auto, true, true)]
    [InlineData(ConnectionMode.Auto, false, false)]
    [InlineData(ConnectionMode.Direct, false, true)]
    [InlineData(ConnectionMode.Gateway, true, false)]
    public void Launcher_prepares_the_signed_rdp_direct_or_through_the_gateway(ConnectionMode mode, bool reachable, bool direct)
    {
        var connection = Assert.Single(ReceivedConnections.Write(new[]
        {
            Announced("bureau", SignedRdp(Publisher, "passerelle.test"), SignedRdp(Publisher, "bureau.test")),
        }, Path.Combine(Folder, "recues"), out _));
        var probed = new List<string>();
        var launcher = new ConnectionLauncher(Path.Combine(Folder, "connexions"), Path.Combine(Folder, "utilisateur"),
            host => { probed.Add(host); return reachable; });
        // Window mode, a user name padded with spaces and admin allowed, so the user file gets the
        // trimmed name and /admin is appended.
        var settings = new ConnectionSettings { Mode = mode, Screens = ScreenMode.Window, UserName = " alice ", OfferAdmin = true };

        var plan = launcher.Prepare(connection, settings, admin: true);

        var userFile = Path.Combine(Folder, "utilisateur", direct ? "bureau-direct.rdp" : "bureau.rdp");
        // With no size set, window mode gives /w:1600 /h:900; the user file name shows which path
        // was taken.
        Assert.Equal(new LaunchPlan(userFile, $"\"{userFile}\" /w:1600 /h:900 /admin", direct), plan);
        var written = RdpFile.Read(userFile);
        Assert.Equal(direct ? "bureau.test" : "passerelle.test", written.Value("full address:s"));
        // Window mode writes use multimon 0 and screen mode id 1, replacing the 2 in the signed
        // source, which signscope leaves free.
        Assert.Equal(("alice", "0", "1"), (written.Value("username:s"), written.Value("use multimon:i"), written.Value("screen mode id:i")));
        // Only Auto calls the probe, once, with the direct address.
        Assert.Equal(mode == ConnectionMode.Auto ? new[] { "bureau.test" } : Array.Empty<string>(), probed);
    }

    [Fact]
    public void Launcher_refuses_admin_where_not_allowed_and_unsigned_files()
    {
        File.WriteAllText(Path.Combine(Folder, "libre.rdp"), "full address:s:bureau.test\r\n");
        // The probe always answers false and the installed files are looked up in Folder.
        var launcher = new ConnectionLauncher(Folder, Path.Combine(Folder, "utilisateur"), _ => false);
        var unsigned = new Connection { Id = "libre", Name = "Libre", GatewayRdp = "libre.rdp" };

        // Admin is refused when the settings do not offer it, and also when the connection forbids
        // it.
        Assert.Throws<InvalidOperationException>(() => launcher.Prepare(unsigned, new ConnectionSettings { OfferAdmin = false }, admin: true));
        Assert.Throws<InvalidOperationException>(() => launcher.Prepare(unsigned with { AllowsAdmin = false }, new ConnectionSettings { OfferAdmin = true }, admin: true));
        var error = Assert.Throws<InvalidOperationException>(() => launcher.Prepare(unsigned, new ConnectionSettings(), admin: false));
        Assert.Contains("n'est pas signée", error.Message);
        // None of the refusals created the user folder.
        Assert.False(Directory.Exists(Path.Combine(Folder, "utilisateur")));
    }

    [Fact]
    public void Installed_connections_are_read_from_connexions_json()
    {
        var launcher = new ConnectionLauncher(Folder, Folder);
        // With no connexions.json yet, the list is empty rather than an error.
        Assert.Empty(launcher.Connections());

        File.WriteAllText(Path.Combine(Folder, "connexions.json"),
            """[{"id":"c1","nom":"Bureau","rdp":"bureau.rdp","rdpDirect":"direct.rdp","adresseDirecte":"bureau.test"},{"id":"c2","nom":"Compta","rdp":"compta.rdp","admin":false}]""");
        var connections = launcher.Connections();

        Assert.Equal(new Connection { Id = "c1", Name = "Bureau", GatewayRdp = "bureau.rdp", DirectRdp = "direct.rdp", DirectAddress = "bureau.test" }, connections[0]);
        // An absent admin field leaves admin allowed, as the equality with a default Connection
        // shows; admin false clears it.
        Assert.False(connections[1].AllowsAdmin);
    }

    [Fact]
    public void Preferences_load_save_and_yield_to_the_licence_policy()
    {
        var path = Path.Combine(Folder, "parametres", "parametres.json");
        // A missing file gives the defaults, and so does a file that is not JSON.
        Assert.Equal(new AppSettings().BaseAddress, AppSettings.Load(path).BaseAddress);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ pas du JSON");
        Assert.Equal(ScreenMode.AllScreens, AppSettings.Load(path).Screens);

        var settings = new AppSettings
        {
            Screens = ScreenMode.ChosenScreens, ChosenMonitors = new[] { 0, 2 }, Mode = ConnectionMode.Direct,
            OfferAdmin = true, UserName = "alice", UpdateChannel = "beta",
        };
        settings.Save(path);
        var loaded = AppSettings.Load(path);
        // Enums are saved by name, not by number.
        Assert.Contains("\"ChosenScreens\"", File.ReadAllText(path));
        Assert.Equal((ScreenMode.ChosenScreens, ConnectionMode.Direct, "beta"), (loaded.Screens, loaded.Mode, loaded.UpdateChannel));
        Assert.Equal(new[] { 0, 2 }, loaded.ChosenMonitors);

        // Each licence option lets its matching preference through; with none, Effective falls
        // back to all screens, Auto, no admin and no prefilled user.
        var allowed = loaded.Effective(new LicenceContent { Options = new[] { "ecrans", "modeConnexion", "admin", "utilisateurPrerempli" } });
        Assert.Equal((ScreenMode.ChosenScreens, ConnectionMode.Direct, true, "alice"), (allowed.Screens, allowed.Mode, allowed.OfferAdmin, allowed.UserName));
        var policy = loaded.Effective(new LicenceContent());
        Assert.Equal((ScreenMode.AllScreens, ConnectionMode.Auto, false, (string?)null), (policy.Screens, policy.Mode, policy.OfferAdmin, policy.UserName));
    }

    [Fact]
    public void Rdp_overrides_respect_the_signature_and_the_encoding()
    {
        var path = Path.Combine(Folder, "unicode.rdp");
        // Signscope covers Full Address and Use Multimon, so those two may not change; the file is
        // written as UTF-16 little-endian.
        File.WriteAllText(path, "full address:s:bureau.test\r\nuse multimon:i:1\r\nsignscope:s:Full Address,Use Multimon\r\nsignature:s:AAAA\r\n", Encoding.Unicode);
        var rdp = RdpFile.Read(path);

        Assert.Throws<InvalidOperationException>(() => rdp.WithOverrides(new Dictionary<string, string> { ["use multimon:i"] = "0" }));
        Assert.Throws<InvalidOperationException>(() => rdp.WithOverrides(new Dictionary<string, string> { ["full address:s"] = "ailleurs.test" }));
        // A value holding a line break is refused with ArgumentException, since it would add a
        // second setting line.
        Assert.Throws<ArgumentException>(() => rdp.WithOverrides(new Dictionary<string, string> { ["username:s"] = "alice\r\nfull address:s:ailleurs.test" }));

        // New settings go in before signscope and signature, and the saved file keeps UTF-16 with
        // its FF FE byte order mark.
        rdp.WithOverrides(new Dictionary<string, string> { ["username:s"] = "alice", ["screen mode id:i"] = "2" }).Write(path);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes[..2]);
        Assert.Equal("full address:s:bureau.test\r\nuse multimon:i:1\r\nusername:s:alice\r\nscreen mode id:i:2\r\nsignscope:s:Full Address,Use Multimon\r\nsignature:s:AAAA\r\n",
            Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2));
    }

    [Fact]
    public void Mstsc_command_follows_the_screen_settings()
    {
        // A window of 300 × 200 comes out as 640 × 480.
        Assert.Equal("\"a.rdp\" /w:640 /h:480", MstscCommand.Arguments("a.rdp", new ConnectionSettings { Screens = ScreenMode.Window, WindowWidth = 300, WindowHeight = 200 }, false));
        // The double quote inside the path is removed; default settings use all screens, hence
        // /multimon.
        Assert.Equal("\"a.rdp\" /multimon /admin", MstscCommand.Arguments("a\".rdp", new ConnectionSettings(), true));
        var chosen = MstscCommand.RdpOverrides(new ConnectionSettings { Screens = ScreenMode.ChosenScreens, ChosenMonitors = new[] { 0, 2 } });
        // Chosen screens become a comma-separated selectedmonitors list and turn multimon on.
        Assert.Equal(("0,2", "1"), (chosen["selectedmonitors:s"], chosen["use multimon:i"]));
        // A blank user name writes no username line.
        Assert.False(MstscCommand.RdpOverrides(new ConnectionSettings { UserName = "  " }).ContainsKey("username:s"));
    }

    private static ServerConnection Announced(string id, string rdp, string? direct = null) => new()
    {
        Id = id, Name = "Bureau", DirectAddress = "bureau.test", Admin = true,
        Rdp = Convert.ToBase64String(Encoding.UTF8.GetBytes(rdp)),
        DirectRdp = direct is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(direct)),
        PublisherSha1 = RdpSignature.Sha1(Publisher).ToLowerInvariant(),
        PublisherSha256 = RdpSignature.Sha256(Publisher),
    };

    /// <summary>
    /// Valid from a day before to a day after now, so the certificate is current whenever the test
    /// runs.
    /// </summary>
    private static X509Certificate2 Certificate(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>A .rdp signed by the publisher: the CMS blob after the 12-byte header that RdpSignature reads.</summary>
    private static string SignedRdp(X509Certificate2 publisher, string address)
    {
        // The signature is detached and covers only the address bytes.
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(address)), detached: true);
        cms.ComputeSignature(new CmsSigner(publisher) { IncludeOption = X509IncludeOption.EndCertOnly });
        var der = cms.Encode();
        // 12-byte header: first byte 1, the CMS length at offset 8 in BitConverter's byte order,
        // then the DER from offset 12.
        var blob = new byte[12 + der.Length];
        blob[0] = 1;
        BitConverter.GetBytes(der.Length).CopyTo(blob, 8);
        der.CopyTo(blob, 12);
        // Only Full Address is in signscope, which leaves screen mode id free for the launcher to
        // override.
        return $"full address:s:{address}\r\nscreen mode id:i:2\r\nsignscope:s:Full Address\r\nsignature:s:{Convert.ToBase64String(blob)}\r\n";
    }
}
