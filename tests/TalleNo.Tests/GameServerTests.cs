namespace TalleNo.Tests;

/// <summary>The game server stand-in and the game itself against it: login, the first state, chat.</summary>
public sealed class GameServerTests : IDisposable
{
    readonly GameRun _run = new();

    public void Dispose() => _run.Dispose();

    GameRun.Game Play(string who) => _run.Play(who);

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
    public void LoggingOutThroughTheMenuAndItsConfirmShowsTheLoginForm()
    {
        var dave = Play("dave");
        dave.Join("dave", "secret4");
        dave.Do("click btn-menu", "click 로그아웃", "wait 300", "click 로그아웃");   // the menu's, then the confirm pop's
        var login = dave.See("login", "로그아웃했습니다.");
        Assert.DoesNotContain("(hidden)", login.Split('\n').First(l => l.Contains("#login")));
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

/// <summary>The game's own update, from the sheet that a newer server version opens: it fetches the patch and looks
/// for the launcher beside the game.</summary>
public sealed class UpdateTests : IDisposable
{
    readonly string _patches = Directory.CreateTempSubdirectory("talleno-patches-").FullName;
    readonly GameRun _run;

    public UpdateTests() => _run = new("--patches " + _patches);

    public void Dispose() { _run.Dispose(); Directory.Delete(_patches, true); }

    [Fact]
    public void WithNoLauncherBesideTheGameTheUpdateSaysSoAndTheGameCanBeClosed()
    {
        File.WriteAllText(Path.Combine(_patches, "2.0.307.zip"), "patch");   // the server now names 2.0.307
        var g = _run.Play("ann");
        g.LogIn("ann", "secret1", true);
        g.See("sheet-title", "업데이트가 감지되었습니다");
        g.Do("click 업데이트");
        g.See(".freeze", "런처를 찾지 못했습니다");
        g.Do("click 게임 종료");
        Assert.True(g.Exits(10000));
    }
}
