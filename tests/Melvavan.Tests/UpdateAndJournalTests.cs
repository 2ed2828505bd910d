/*
 * Tests the update check's URL and reply mapping, hash checking of downloads, and journal writing
 * and trimming, each in a temporary folder with a recording TestServer.
 */
using System.Net;
using System.Security.Cryptography;
using Melvavan.Updates;

namespace Melvavan.Tests;

public class UpdateAndJournalTests : InFolder
{
    [Fact]
    public async Task Update_check_sends_the_version_and_channel_and_a_404_means_none()
    {
        // Only a query with canal=beta gets an update; any other query gets a 404.
        var server = new TestServer(request => request.RequestUri!.Query.Contains("canal=beta")
            ? TestServer.Reply(HttpStatusCode.OK, """{"miseAJourDisponible":true,"obligatoire":true,"version":{"version":"2.6.0","url":"https://maj.test/m.msi","sha256":"00"}}""")
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        using var updates = new UpdateService("https://maj.test/", server);

        var check = await updates.CheckAsync(new Version(2, 5), "beta");

        // Version 2.5 is sent as 2.5.0, and the base URL's trailing slash is not doubled.
        Assert.Equal("https://maj.test/api/logiciels/Melvavan/mise-a-jour?version=2.5.0&canal=beta", server.Received[0].Request.RequestUri!.ToString());
        Assert.Equal((true, true, "2.6.0"), (check!.Available, check.Mandatory, check.Version!.Version));
        // The stable channel hits the 404, which CheckAsync turns into null rather than an
        // exception.
        Assert.Null(await updates.CheckAsync(new Version(2, 5, 1, 9), "stable"));
    }

    [Fact]
    public async Task Download_with_another_hash_is_refused_and_removed()
    {
        byte[] package = [1, 2, 3, 4];
        var server = new TestServer(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) });
        using var updates = new UpdateService("https://maj.test", server);

        // The expected hash is that of the single byte 9, not of the four bytes served, so the
        // download must throw.
        await Assert.ThrowsAsync<UpdateVerificationException>(() => updates.DownloadAsync(
            new PublishedVersion { Version = "2.6.0", Url = "https://maj.test/m.msi", Sha256 = Convert.ToHexString(SHA256.HashData([9])) }, Folder));

        Assert.Equal("https://maj.test/m.msi", server.Received[0].Request.RequestUri!.ToString());
        Assert.Empty(Directory.GetFiles(Folder));
    }

    [Fact]
    public void Journal_appends_dated_lines_and_halves_past_one_mebibyte()
    {
        // Journal is static, so the path is set per test; the journal subfolder does not exist yet
        // and the write creates it.
        Journal.FilePath = Path.Combine(Folder, "journal", "journal.txt");
        // The newline becomes a space, and two spaces follow the timestamp.
        Journal.Write("premier\névénement");
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}  premier événement\r?\n$", File.ReadAllText(Journal.FilePath));

        // 1100 lines of about 1005 bytes each make roughly 1.1 MB, past one mebibyte.
        File.WriteAllLines(Journal.FilePath, Enumerable.Range(0, 1100).Select(line => line.ToString("D4") + new string('x', 1000)));
        Journal.Write("dernier");

        var lines = File.ReadAllLines(Journal.FilePath);
        Assert.Equal(551, lines.Length);
        Assert.StartsWith("0550", lines[0]);
        Assert.EndsWith("  dernier", lines[^1]);
    }
}
