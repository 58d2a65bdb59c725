/*
 * Boots the player client in-process with a fixed frame step and drives its login panel by sending
 * click events. The constructor points prefs at a fresh temp folder and captures stderr, so the
 * client's log can be checked for errors. Dispose quits, steps once and resets the host before
 * restoring stderr and deleting the folder.
 */
using TalleNo.Player;
using UnityEngine.StandIn;
using UnityEngine.UIElements;

namespace TalleNo.Tests;

/// <summary>The client booted as the player boots it (its scene setup, then the frame loop), with input sent as events.</summary>
[Collection("client")]
public sealed class ClientBootTests : IDisposable
{
    readonly StringWriter _log = new();
    readonly TextWriter _stderr = Console.Error;
    readonly string _prefs = Directory.CreateTempSubdirectory("talleno-prefs-").FullName;
    readonly VisualElement _root;

    public ClientBootTests()
    {
        // Prefs land under this temp folder instead of the user's real config.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _prefs);
        // Stderr is captured so the tests can look for [Error] or [Exception] lines from the boot.
        Console.SetError(_log);
        PlayerHost.Reset();
        PlayerHost.FixedStep = true;
        _root = Player.Player.Boot().rootVisualElement;
        // Ten frames give the boot time to build and lay out the panel before any style is read.
        Frames(10);
    }

    public void Dispose()
    {
        UnityEngine.Application.Quit();
        // One more frame lets the quit request run before the host is reset.
        PlayerHost.Step();
        PlayerHost.Reset();
        Console.SetError(_stderr);
        Directory.Delete(_prefs, true);
    }

    static void Frames(int n) { for (var i = 0; i < n; i++) PlayerHost.Step(); }

    static bool Shown(VisualElement e) => e.resolvedStyle.display != DisplayStyle.None;

    /// <summary>
    /// Two frames let the click handler run and the UI update before anything is asserted.
    /// </summary>
    void Click(string name) { _root.Q(name).SendEvent(ClickEvent.GetPooled()); Frames(2); }

    [Fact]
    public void BootsToTheLoginPanelWithoutErrors()
    {
        Assert.True(Shown(_root.Q("login")));
        Assert.True(Shown(_root.Q<TextField>("login-user")));
        Assert.True(Shown(_root.Q<TextField>("login-pw")));
        Assert.False(Shown(_root.Q<TextField>("login-join")));
        Assert.Equal("서버에 연결하는 중…", _root.Q<Label>("notice-line").text);
        Assert.DoesNotContain("[Error]", _log.ToString());
        Assert.DoesNotContain("[Exception]", _log.ToString());
    }

    [Fact]
    public void TheLoginFormChecksItsFieldsAndSendsNothingUntilTheyPass()
    {
        var attempts = TestServer.Attempts;
        _root.Q<TextField>("login-user").value = "a";
        _root.Q<TextField>("login-pw").value = "secret1";
        Click("login-go");
        Assert.Equal("아이디는 2자 이상이어야 합니다.", _root.Q<Label>("login-msg").text);

        _root.Q<TextField>("login-user").value = "miner";
        _root.Q<TextField>("login-pw").value = "12345";
        Click("login-go");
        Assert.Equal("비밀번호는 6자 이상이어야 합니다.", _root.Q<Label>("login-msg").text);
        Thread.Sleep(300);
        // After the 300 ms wait the server's attempt count is unchanged, which shows the failed
        // checks never opened a connection.
        Assert.Equal(attempts, TestServer.Attempts);

        Click("login-tab-new");
        Assert.True(Shown(_root.Q<TextField>("login-join")));
        Assert.Equal("새로 만들기", _root.Q<Button>("login-go").text);
        Click("login-tab-in");
        Assert.False(Shown(_root.Q<TextField>("login-join")));
    }
}
