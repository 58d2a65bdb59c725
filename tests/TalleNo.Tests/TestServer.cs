using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalleNo.Tests;

/// <summary>
/// A WebSocket endpoint on 127.0.0.1 that the client's server.txt (beside the tests, where the client reads it)
/// points at. It refuses connections unless a test is waiting in Accept, so a client left alone stays "connecting".
/// </summary>
static class TestServer
{
    public static string Url { get; private set; }
    static readonly BlockingCollection<Conn> Conns = new();
    static int _wanted;
    /// <summary>Every request to /ws, answered or refused.</summary>
    public static int Attempts;

    [ModuleInitializer]
    internal static void Start()
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        var app = b.Build();
        app.UseWebSockets();
        app.Map("/ws", async ctx =>
        {
            Interlocked.Increment(ref Attempts);
            if (!ctx.WebSockets.IsWebSocketRequest || Interlocked.Decrement(ref _wanted) < 0)
            {
                Interlocked.Increment(ref _wanted);
                ctx.Response.StatusCode = 503;
                return;
            }
            var c = new Conn(await ctx.WebSockets.AcceptWebSocketAsync());
            Conns.Add(c);
            await c.Closed.Task;
        });
        app.StartAsync().Wait();
        Url = app.Urls.First();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "server.txt"), Url + "\n");
    }

    /// <summary>The next client connection.</summary>
    public static Conn Accept()
    {
        Interlocked.Increment(ref _wanted);
        Assert.True(Conns.TryTake(out var c, 20000), "no client connected");
        return c;
    }

    public sealed class Conn(WebSocket ws) : IDisposable
    {
        public readonly TaskCompletionSource Closed = new();

        public string Receive()
        {
            var buf = new byte[1 << 16];
            var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                var t = ws.ReceiveAsync(buf, CancellationToken.None);
                Assert.True(t.Wait(20000), "nothing received");
                r = t.Result;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>The next frame that isn't a heartbeat ping.</summary>
        public string Next() { string s; while ((s = Receive()) == "{\"t\":\"ping\"}") { } return s; }

        public void Send(string json) => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        public void Dispose() => Closed.TrySetResult();
    }
}
