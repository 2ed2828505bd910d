using System.Net;
using System.Text;

namespace Melvavan.Tests;

/// <summary>The server of a test: answers each request with the test's function and keeps what was sent.</summary>
internal sealed class TestServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Received { get; } = new();

    public static HttpResponseMessage Reply(HttpStatusCode status, string body, string type = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, type) };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Received.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
        return answer(request);
    }
}

/// <summary>A temporary folder for each test, removed afterwards.</summary>
public abstract class InFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("melvavan-").FullName;

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
