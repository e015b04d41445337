/*
 * An HttpMessageHandler for tests that answers every request through the supplied function,
 * passing it the request and its body text, and records each request as method plus path and
 * query.
 */
using System.Net;
using System.Text;

namespace BraroRia.Tests;

/// <summary>An HttpMessageHandler that answers each request through a function, and records them.</summary>
public sealed class Fake(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        // The lock keeps concurrent sends from appending to the list at the same time.
        lock (Requests) Requests.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
        return answer(request, body);
    }
    public static HttpResponseMessage Reply(string text, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(text, Encoding.UTF8) };
}
