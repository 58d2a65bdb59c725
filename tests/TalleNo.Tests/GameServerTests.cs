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
        dave.LogIn("dave", "secret4", true);
        dave.See("notice-line", "채굴 중");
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
