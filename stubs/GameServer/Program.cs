// Stand-in for the game's server, which can't be had. It lets the client's code run against 127.0.0.1:
// the WebSocket at /ws (one JSON object per text frame, see Game.cs) and the update files the launcher and
// the client fetch: /state?lv=2, /patch/<v> and /download. Start it with --urls http://127.0.0.1:<port>;
// --patches <dir> names a folder of <version>.zip patches (none by default); --start <file> is what a new
// account starts with (start.json beside it by default), --seed <n> makes the draws repeat, --admin <password>
// is the operator password (none by default: no one is operator), --away-speed <n> counts time away n times (1 by
// default). Everything lives in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalleNo.GameServer
{
    public static class Program
    {
        // The version the client and launcher were built as; every patch chain starts here.
        public const string BaseVersion = "2.0.306";

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var patches = builder.Configuration["patches"] ?? "";
            // A relative folder is taken from the working directory (the project folder under dotnet run).
            if (patches.Length > 0) patches = Path.GetFullPath(patches);
            if (patches.Length > 0 && !Directory.Exists(patches)) Console.Error.WriteLine("patches folder not found: " + patches);
            Console.Error.WriteLine("version chain: " + string.Join(" → ", Chain(patches)));
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var cfg = builder.Configuration;
            var set = new Settings
            {
                Dir = AppContext.BaseDirectory, Admin = cfg["admin"],
                Start = string.IsNullOrEmpty(cfg["start"]) ? null : Path.GetFullPath(cfg["start"]),
                Seed = int.TryParse(cfg["seed"], out var seed) ? seed : (int?)null,
                AwaySpeed = double.TryParse(cfg["away-speed"], out var speed) && speed > 0 ? speed : 1,
            };
            var game = new Game(set, () => Chain(patches));

            // Compact on purpose: the launcher looks for "version":" and "chain":[ without spaces.
            app.MapGet("/state", () => Results.Text(
                JsonSerializer.Serialize(new { version = Chain(patches).Last(), chain = Chain(patches) }), "application/json"));
            app.MapGet("/patch/{v}", (string v) =>
                v != BaseVersion && Chain(patches).Contains(v)
                    ? Results.File(Path.Combine(patches, v + ".zip"), "application/zip", v + ".zip")
                    : Results.NotFound());
            app.MapGet("/download", () => Results.Content(DownloadPage(Chain(patches)), "text/html; charset=utf-8"));

            app.UseWebSockets();
            app.Map("/ws", async (HttpContext ctx) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                var s = new Session(ws);
                var pump = s.Pump();
                try { await Receive(ws, text => game.Handle(s, text), ctx.RequestAborted); }
                catch (Exception) { }     // a dropped socket ends the session like a close
                finally { game.Leave(s); s.Close(); await pump; }
            });
            app.Run();
        }

        // Reassembles frames into whole text messages until the client closes.
        static async System.Threading.Tasks.Task Receive(WebSocket ws, Action<string> onText, CancellationToken tok)
        {
            var buf = new byte[8192];
            var msg = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, tok);
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buf, 0, r.Count);
                if (msg.Length > 1 << 16) return;     // nothing the client sends is this big
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text)
                    onText(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
                msg.SetLength(0);
            }
        }

        /// <summary>
        /// "2.0.306" followed by the versions of the &lt;version&gt;.zip files in the patches folder that
        /// come after it, in ascending order; the last one is the server's version.
        /// </summary>
        public static List<string> Chain(string dir)
        {
            var found = new List<(Version v, string name)>();
            var baseV = Version.Parse(BaseVersion);
            if (dir.Length > 0 && Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "*.zip"))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    if (Version.TryParse(name, out var v) && v > baseV) found.Add((v, name));
                }
            var chain = new List<string> { BaseVersion };
            chain.AddRange(found.OrderBy(x => x.v).Select(x => x.name));
            return chain;
        }

        static string DownloadPage(List<string> chain)
        {
            var sb = new StringBuilder("<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>TalleNo 내려받기</title></head><body>");
            sb.Append("<h1>TalleNo</h1><p>최신 버전 ").Append(WebUtility.HtmlEncode(chain.Last())).Append("</p>");
            if (chain.Count == 1) sb.Append("<p>받을 업데이트가 없습니다. 지금 설치본이 최신입니다.</p>");
            else
            {
                sb.Append("<p>업데이트 조각 (런처가 차례로 받습니다):</p><ul>");
                foreach (var v in chain.Skip(1))
                    sb.Append("<li><a href=\"/patch/").Append(WebUtility.HtmlEncode(v)).Append("\">").Append(WebUtility.HtmlEncode(v)).Append(".zip</a></li>");
                sb.Append("</ul>");
            }
            return sb.Append("</body></html>").ToString();
        }
    }
}
