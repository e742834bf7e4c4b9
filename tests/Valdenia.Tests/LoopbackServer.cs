/*
 * Finds a free loopback port, then serves on a background loop until disposed. For each request it
 * records the path, the Authorization header and the body, then sends the fixed status and JSON
 * answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valdenia.Tests;

/// <summary>
/// An HTTP listener on 127.0.0.1 that gives every request the same answer and records what came.
/// </summary>
sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();
    public string Url { get; }
    public List<(string Path, string? Authorization, string Body)> Requests { get; } = [];

    public LoopbackServer(int status, string answer)
    {
        // Binding a TCP listener to port 0 lets the system pick a free port; that port is released
        // and then handed to the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url); listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes the pending wait throw, which ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    lock (Requests) Requests.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], reader.ReadToEnd()));
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status; context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes); context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
