/*
 * Fakes the HTTP layer for tests: the caller's function decides each reply, and helpers build JSON
 * responses, including a success envelope with errcode 0.
 */
using System.Net;

namespace NorveTix.Tests.Core;

/// <summary>
/// Answers each request with the given function and records the requests with their bodies.
/// </summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Requests without content are recorded with an empty body rather than null.
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return respond(request);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(json) };

    /// <summary>
    /// Data is inserted without quotes, so it must already be valid JSON; Ok("[1]") puts [1] under
    /// data.
    /// </summary>
    public static HttpResponseMessage Ok(string data) => Json($$"""{"errcode":0,"msg":"ok","data":{{data}}}""");
}
