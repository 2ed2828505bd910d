/*
 * Checks the branding store and the rules it applies to what the server sends. The store test
 * saves a full branding and reads it back as applied paths and texts, then saves a version whose
 * icon fails its hash and finds the icon file removed and the name back to its default, and
 * finally shows that an already-held version is skipped without any request. Icon and Logo build
 * the smallest ICO and PNG layouts the rules read, so that sizes can be varied.
 */
using Melvavan.Api;
using Melvavan.Branding;
using Melvavan.Licensing;

namespace Melvavan.Tests;

public class BrandingTests : InFolder
{
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10];

    [Fact]
    public async Task Store_keeps_a_checked_branding_and_skips_the_version_it_has()
    {
        // Three square sizes; an icon with only 16 and 32 is refused further down.
        var icon = Icon(16, 32, 48);
        var logo = Logo(300, 100);
        var store = new BrandingStore(Folder);
        // The email is not an address, so only the phone reaches the contact line.
        store.Save(new BrandingResponse
        {
            Version = "7", Name = "Cabinet Durand", Colour = "#1A2B3C",
            Icon = Image(icon), Logo = Image(logo),
            Support = new BrandingSupport { Phone = "01 23 45 67 89", Email = "pas une adresse" },
        });

        var applied = store.Current();
        Assert.Equal(("Cabinet Durand", "#1A2B3C", Path.Combine(Folder, "icone.ico"), Path.Combine(Folder, "logo.png")),
            (applied.DisplayName, applied.Colour, applied.IconPath, applied.LogoPath));
        Assert.Equal("Support : 01 23 45 67 89", applied.Contact);
        Assert.Equal(icon, File.ReadAllBytes(applied.IconPath!));

        // The icon keeps its data but claims the logo's hash, so it fails its check; with no name
        // given, the default name returns.
        store.Save(new BrandingResponse { Version = "8", Icon = Image(icon) with { Sha256 = BrandingRules.Sha256(logo) }, Logo = Image(logo) });
        applied = store.Current();
        Assert.Equal((AppliedBranding.DefaultName, null, Path.Combine(Folder, "logo.png")), (applied.DisplayName, applied.IconPath, applied.LogoPath));
        Assert.False(File.Exists(Path.Combine(Folder, "icone.ico")));

        // A stored activation whose token only Windows could unprotect: reading it would throw here.
        File.WriteAllText(Path.Combine(Folder, "licence.json"), """{"activation":"A1","jetonProtege":"AAAA"}""");
        // Both factories throw, so any request made during the update would fail the test.
        var licences = new LicenceManager(Path.Combine(Folder, "licence.json"), new LicenceVerifier(TrustedKeys.All),
            () => throw new InvalidOperationException("aucune requête attendue"), "poste-1", "1.2.3");
        // Version 8 is already stored, so UpdateAsync returns false without reading the protected
        // token.
        Assert.False(await store.UpdateAsync("8", licences, () => throw new InvalidOperationException("aucune requête attendue")));
        Assert.Equal("8", store.Version);
    }

    /// <summary>
    /// Two-character names, reserved device names, slashes and a final dot are refused.
    /// </summary>
    [Theory]
    [InlineData("Cabinet Durand", true)]
    [InlineData("AB", false)]
    [InlineData("COM1.txt", false)]
    [InlineData("Nom/avec barre", false)]
    [InlineData("Fin par un point.", false)]
    public void Names_follow_the_windows_file_rules(string name, bool valid) => Assert.Equal(valid, BrandingRules.IsValidName(name));

    [Fact]
    public void Colours_images_and_support_fields_are_checked_one_by_one()
    {
        Assert.True(BrandingRules.IsValidColour("#a1B2c3"));
        Assert.False(BrandingRules.IsValidColour("#a1B2c"));
        Assert.False(BrandingRules.IsValidColour("red"));
        Assert.False(BrandingRules.IsValidIcon(Icon(16, 32)));
        // A logo 601 pixels wide is refused, while the 300 × 100 one in the store test passes.
        Assert.False(BrandingRules.IsValidLogo(Logo(601, 100)));

        var support = BrandingRules.Support(new BrandingSupport
        {
            Name = "  Service informatique ", Phone = "0123\u0007", Email = "aide@cabinet.test",
            Site = "http://cabinet.test", Hours = "   ", Message = "Ligne 1\nLigne 2",
        });
        // The phone with a control character, the blank hours and the plain http site are dropped;
        // the name is trimmed and the message keeps its line break.
        Assert.Equal(new BrandingSupport { Name = "Service informatique", Email = "aide@cabinet.test", Message = "Ligne 1\nLigne 2" }, support);
        Assert.Equal("https://cabinet.test", BrandingRules.Support(new BrandingSupport { Site = "https://cabinet.test" })!.Site);
        // A support whose only field fails becomes null rather than an empty record.
        Assert.Null(BrandingRules.Support(new BrandingSupport { Email = "pas une adresse" }));
    }

    /// <summary>
    /// Each image goes out as base64 with its SHA-256 in upper case.
    /// </summary>
    private static BrandingImage Image(byte[] data) => new() { Sha256 = BrandingRules.Sha256(data).ToUpperInvariant(), Data = Convert.ToBase64String(data) };

    /// <summary>An ICO whose square entries each hold a PNG image.</summary>
    private static byte[] Icon(params byte[] sizes)
    {
        // A 6-byte header, one 16-byte entry per size, then the image data: for sizes 16, 32, 48
        // the directory ends at 54 and the data at 54 + 3 × 8 = 78.
        var directory = 6 + sizes.Length * 16;
        var data = new byte[directory + sizes.Length * Png.Length];
        // Byte 2 holds the image type and byte 4 the number of entries.
        data[2] = 1;
        data[4] = (byte)sizes.Length;
        for (var index = 0; index < sizes.Length; index++)
        {
            var entry = 6 + index * 16;
            // Width and height bytes are equal, which makes each entry square.
            data[entry] = data[entry + 1] = sizes[index];
            BitConverter.GetBytes(Png.Length).CopyTo(data, entry + 8);
            // Each entry points at its own copy of the Png bytes: for the second of three, 54 + 8
            // = 62.
            BitConverter.GetBytes(directory + index * Png.Length).CopyTo(data, entry + 12);
            Png.CopyTo(data, directory + index * Png.Length);
        }
        return data;
    }

    /// <summary>A PNG signature and its IHDR chunk, which is what the rules read.</summary>
    private static byte[] Logo(int width, int height) =>
    [
        .. Png, 0, 0, 0, 13, .. "IHDR"u8,
        (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width,
        (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height,
    ];
}
