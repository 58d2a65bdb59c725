using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace TalleNo.Tests;

/// <summary>
/// The game server stand-in started on a free port with the given settings, and copies of the game itself
/// (the player program TalleNo.exe from the launcher's Game folder, each in its own folder with its own
/// server.txt and prefs) driven through their stdin commands.
/// </summary>
public sealed class GameRun : IDisposable
{
    static string Dir(string key) => typeof(GameRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    /// <summary>A test data file (tests/TalleNo.Tests/data), e.g. a start file for --start.</summary>
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    readonly string _dir = Directory.CreateTempSubdirectory("talleno-game-").FullName;
    readonly List<Process> _procs = new();
    public readonly string Url;

    public GameRun(string serverArgs = "")
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Start(Path.Combine(Dir("GameServerDir"), "GameServer"), "--urls " + Url + " " + serverArgs, null);
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetStringAsync(Url + "/state?lv=2").Result.Contains("\"version\":\"2.0.306\"")) return; } catch { }
            Thread.Sleep(100);
        }
        throw new Exception("the server did not start");
    }

    public void Dispose()
    {
        foreach (var p in _procs) { try { p.Kill(true); } catch { } p.Dispose(); }
        try { Directory.Delete(_dir, true); } catch { }
    }

    Process Start(string exe, string args, string folder)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        if (folder != null) psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "prefs");
        var p = Process.Start(psi);
        _procs.Add(p);
        return p;
    }

    /// <summary>The folder a player's copy of the game runs in (its prefs under prefs/).</summary>
    public string Folder(string who) => Path.Combine(_dir, who);

    /// <summary>A copy of the game in its own folder (its own server.txt and prefs), started; a second call with
    /// the same name starts the same copy again.</summary>
    public Game Play(string who)
    {
        var folder = Folder(who);
        var game = Path.Combine(Dir("LauncherDir"), "Game");
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(folder, Path.GetRelativePath(game, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to, true);
        }
        File.WriteAllText(Path.Combine(folder, "server.txt"), Url + "\n");
        return new Game(Start(Path.Combine(folder, "TalleNo.exe"), "-popupwindow", folder));
    }

    public sealed class Game
    {
        readonly Process _p;
        readonly StringBuilder _out = new(), _err = new();
        public Game(Process p)
        {
            _p = p;
            p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (_err) _err.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
        }

        /// <summary>What the game wrote on stderr so far (its log, the stand-ins' prints).</summary>
        public string Err { get { lock (_err) return _err.ToString(); } }

        public void Do(params string[] lines) { foreach (var l in lines) _p.StandardInput.WriteLine(l); _p.StandardInput.Flush(); }

        /// <summary>Dumps the element until its dump holds the text; returns that dump.</summary>
        public string See(string element, string text)
        {
            for (var i = 0; i < 60; i++)
            {
                lock (_out) _out.Clear();
                Do("dump " + element);
                Thread.Sleep(250);
                lock (_out) if (_out.ToString().Contains(text)) return _out.ToString();
            }
            lock (_out) Assert.Fail("no \"" + text + "\" in " + element + ":\n" + _out);
            return null;
        }

        /// <summary>The element's dump now (after the commands sent so far have run): the output once it has come
        /// and stopped growing, so that a slow dump isn't read as the next one's.</summary>
        public string Dump(string element)
        {
            lock (_out) _out.Clear();
            Do("dump " + element);
            string last = null;
            for (var i = 0; i < 100; i++)
            {
                Thread.Sleep(100);
                string now;
                lock (_out) now = _out.ToString();
                if (now.Length > 0 && now == last) return now;
                last = now;
            }
            return last;
        }

        public void LogIn(string user, string pw, bool join)
        {
            if (join) Do("click login-tab-new", "type login-join 1");
            Do("type login-user " + user, "type login-pw " + pw, "click login-go");
        }

        /// <summary>Makes a new account and waits until its tutorial has begun (it closes whatever sheet is open).</summary>
        public void Join(string user, string pw)
        {
            LogIn(user, pw, true);
            See(".tut-step", "1 / ");
        }

        public void Quit() { Do("quit"); _p.WaitForExit(10000); }

        /// <summary>Whether the game has ended within ms.</summary>
        public bool Exits(int ms) => _p.WaitForExit(ms);
    }
}

/// <summary>A plain connection to the server stand-in, for the requests and refusals the game's screens never send.</summary>
public class Raw : IDisposable
{
    readonly ClientWebSocket _ws = new();

    /// <summary>The last packet Next returned.</summary>
    public JsonObject Last;

    public Raw(string url) => _ws.ConnectAsync(new Uri(url.Replace("http", "ws") + "/ws"), default).Wait();

    /// <summary>Connected as a new account of that name, its first state in Last.</summary>
    public Raw(string url, string user) : this(url) => Ask("{\"t\":\"login\",\"user\":\"" + user + "\",\"pw\":\"secret1\",\"join\":\"1\",\"ver\":\"2.0.306\"}", "prog");

    public void Dispose() => _ws.Dispose();

    public void Send(string json) => _ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default).Wait();

    /// <summary>The next packet that want picks, within 10 s.</summary>
    public JsonObject Next(Func<JsonObject, bool> want)
    {
        var buf = new byte[1 << 16];
        using var cts = new CancellationTokenSource(10000);
        while (true)
        {
            var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do { r = _ws.ReceiveAsync(buf, cts.Token).Result; ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
            var p = JsonNode.Parse(ms.ToArray()).AsObject();
            if (want(p)) return Last = p;
        }
    }

    /// <summary>Sends the request and returns the next refusal (err), or the next packet of type t (a prog: with that act,
    /// when one is given).</summary>
    public JsonObject Answer(string json, string t = "prog", string act = null)
    {
        Send(json);
        return Next(p => (string)p["t"] == "err" || (string)p["t"] == t && (act == null || (string)p["act"] == act));
    }

    /// <summary>Sends the request; returns the refusal's text, or want when a packet of that kind comes.</summary>
    public string Ask(string json, string want)
    {
        var p = Answer(json, want);
        return (string)p["t"] == "err" ? (string)p["text"] : want;
    }
}
