/*
 * Tests the online text service against a loopback server. Prepare builds the exact JSON body,
 * Confirm turns it into a request SendAsync accepts, and SendAsync posts it and returns the reply
 * text. One service instance is shared by all tests, and each test uses its own server.
 */
using System.Text.Json;
using SnapTray.Intelligence;

namespace Valdenia.Tests;

public class OnlineTests
{
    static readonly OnlineIntelligenceService Service = new();

    [Fact]
    public async Task SendsExactlyThePreviewWithTheBearerKeyAndReturnsTheAnswer()
    {
        using var server = new LoopbackServer(200, "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"Bonjour\"}}]}");
        // The padded model name shows that it is trimmed; the target language goes into the first
        // message and the source text, unchanged, into the second.
        var prepared = Service.Prepare(new OnlineSettings(server.Url + "v1/chat/completions", " m1 ", "k-123"), OnlineOperation.Translate, "你好", "Français");
        var body = JsonDocument.Parse(prepared.Json).RootElement;
        Assert.Equal("m1", body.GetProperty("model").GetString());
        Assert.Contains("Français", body.GetProperty("messages")[0].GetProperty("content").GetString());
        Assert.Equal("你好", body.GetProperty("messages")[1].GetProperty("content").GetString());
        var confirmed = prepared.Confirm();
        Assert.Equal("Bonjour", await Service.SendAsync(confirmed, CancellationToken.None));
        var request = Assert.Single(server.Requests);
        // The server must receive exactly the body Prepare showed, with the key sent as a Bearer
        // token.
        Assert.Equal(("/v1/chat/completions", "Bearer k-123", prepared.Json), request);
        // A confirmed request is good for one send; the second is refused before any request goes
        // out, so the server still holds one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SendAsync(confirmed, CancellationToken.None));
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task NotFoundAndOtherFailuresAreReadable()
    {
        using var missing = new LoopbackServer(404, "{}");
        var prepared = Service.Prepare(new OnlineSettings(missing.Url, "m", ""), OnlineOperation.Translate, "text", "English");
        await Assert.ThrowsAsync<OnlineEndpointNotFoundException>(() => Service.SendAsync(prepared.Confirm(), CancellationToken.None));
        // An empty key sends no Authorization header at all.
        Assert.Null(Assert.Single(missing.Requests).Authorization);
        using var failing = new LoopbackServer(500, "overloaded");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.SendAsync(Service.Prepare(new OnlineSettings(failing.Url, "m", ""), OnlineOperation.Translate, "text", "English").Confirm(), CancellationToken.None));
        // For other failures the message carries the status code and the response body.
        Assert.Contains("500: overloaded", error.Message);
    }

    [Fact]
    public void PrepareRefusesARelativeEndpointBlankModelAndBlankText()
    {
        Assert.Throws<ArgumentException>(() => Service.Prepare(new OnlineSettings("/v1/chat", "m", ""), OnlineOperation.Translate, "text", "English"));
        // Only absolute addresses with an HTTP scheme pass, so both the relative path and the ftp
        // address fail.
        Assert.Throws<ArgumentException>(() => Service.Prepare(new OnlineSettings("ftp://127.0.0.1/x", "m", ""), OnlineOperation.Translate, "text", "English"));
        Assert.Throws<ArgumentException>(() => Service.Prepare(new OnlineSettings("http://127.0.0.1/x", " ", ""), OnlineOperation.Translate, "text", "English"));
        Assert.Throws<ArgumentException>(() => Service.Prepare(new OnlineSettings("http://127.0.0.1/x", "m", ""), OnlineOperation.Translate, "  ", "English"));
    }
}
