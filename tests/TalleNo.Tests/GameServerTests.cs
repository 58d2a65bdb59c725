using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace TalleNo.Tests;

/// <summary>
/// The game server stand-in started on a free port, and the game itself (the player program TalleNo.exe from
/// the launcher's Game folder, in its own folder with its own server.txt) driven through its stdin commands.
/// </summary>
public sealed class GameServerTests : IDisposable
{
    static string Dir(string key) => typeof(GameServerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    readonly string _dir = Directory.CreateTempSubdirectory("talleno-game-").FullName;
    readonly List<Process> _procs = new();
    readonly string _url;

    public GameServerTests()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        _url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var server = Start(Path.Combine(Dir("GameServerDir"), "GameServer"), "--urls " + _url, null);
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetStringAsync(_url + "/state?lv=2").Result.Contains("\"version\":\"2.0.306\"")) return; } catch { }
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

    /// <summary>A copy of the game in its own folder (its own server.txt and prefs), started.</summary>
    Game Play(string who)
    {
        var folder = Path.Combine(_dir, who);
        var game = Path.Combine(Dir("LauncherDir"), "Game");
        foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(folder, Path.GetRelativePath(game, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        File.WriteAllText(Path.Combine(folder, "server.txt"), _url + "\n");
        return new Game(Start(Path.Combine(folder, "TalleNo.exe"), "-popupwindow", folder));
    }

    sealed class Game
    {
        readonly Process _p;
        readonly StringBuilder _out = new();
        public Game(Process p)
        {
            _p = p;
            p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
        }
        public void Do(params string[] lines) { foreach (var l in lines) _p.StandardInput.WriteLine(l); _p.StandardInput.Flush(); }

        /// <summary>Dumps the element until its dump holds the text.</summary>
        public void See(string element, string text)
        {
            for (var i = 0; i < 60; i++)
            {
                lock (_out) _out.Clear();
                Do("dump " + element);
                Thread.Sleep(250);
                lock (_out) if (_out.ToString().Contains(text)) return;
            }
            lock (_out) Assert.Fail("no \"" + text + "\" in " + element + ":\n" + _out);
        }

        public void LogIn(string user, string pw, bool join)
        {
            if (join) Do("click login-tab-new", "type login-join 1");
            Do("type login-user " + user, "type login-pw " + pw, "click login-go");
        }
    }

    [Fact]
    public void NewPlayersLogInGetTheirFirstStateAndSeeEachOthersChat()
    {
        var alice = Play("alice");
        alice.LogIn("alice", "secret1", true);
        alice.See("notice-line", "채굴 중");           // the first prog arrived
        var bob = Play("bob");
        bob.LogIn("bob", "secret2", true);
        bob.See("notice-line", "채굴 중");

        alice.Do("type input 첫 줄입니다", "key input Return", "wait 300", "type input 둘째 줄", "key input Return");
        alice.See("log", "둘째 줄");
        alice.See("log", "첫 줄입니다");
        bob.See("log", "첫 줄입니다");
        bob.See("log", "둘째 줄");
    }

    [Fact]
    public void AWrongPasswordShowsTheServersMessage()
    {
        var first = Play("carol");
        first.LogIn("carol", "secret3", true);
        first.See("notice-line", "채굴 중");
        first.Do("quit");

        var again = Play("carol-again");
        again.LogIn("carol", "wrong-pw", false);
        again.See("login-msg", "비밀번호가 틀렸습니다.");
        again.See("login", "TextField #login-user");
    }
}
