namespace TalleNo.Tests;

/// <summary>The window and its settings, from the player: the alert history, desktop notices, lupin mode and the
/// old product's settings carried over at start. The desktop is the user32 stand-in's (its prints on stderr).</summary>
public sealed class WindowTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("window-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    /// <summary>Waits until the game's stderr holds the text.</summary>
    static void SeeErr(GameRun.Game g, string text)
    {
        for (var i = 0; i < 80 && !g.Err.Contains(text); i++) Thread.Sleep(250);
        Assert.Contains(text, g.Err);
    }

    GameRun.Game Join(string who)
    {
        var g = _run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See("notice-line", "채굴 중");
        g.Do("wait 1500");                             // past the tutorial's start, which closes open sheets
        return g;
    }

    [Fact]
    public void TheAlertHistoryIsStillThereAfterARestart()
    {
        var g = Join("amy");
        g.Do("click btn-menu", "click 게임 설정", "click .sw", "window");   // 항상 위에 두기, with its notice line
        SeeErr(g, ", on top, in front");
        g.Quit();

        g = _run.Play("amy");                                // logs in by itself with the saved token
        g.See("log", "amy 님으로 들어왔습니다.");
        g.Do("click btn-menu", "click 알림 기록");
        g.See("sheet-body", "항상 위에 둡니다.");
    }

    [Fact]
    public void ADropAtTheMinimumRarityShowsANoticeAndOneBelowItNone()
    {
        // The start file's pickaxe finds every item on each tick, the diamond (전설) among them; none is an 아티팩트.
        var at = Join("bea");
        var below = Join("cai");
        at.Do("click btn-menu", "click 알림 설정", "click 전설", "window back");
        below.Do("click btn-menu", "click 알림 설정", "click 아티팩트", "window back");
        SeeErr(at, "[TalleNoCard] ");
        at.Do("window notice", "wait 200", "window");      // the click brings the window up and opens the bag
        SeeErr(at, "shown, in front");
        at.See("sheet-title", "인벤토리");

        below.Do("click btn-menu", "click 알림 기록");
        below.See("sheet-body", "다이아몬드 원석");
        Assert.DoesNotContain("[TalleNoCard]", below.Err);
    }

    [Fact]
    public void ReducedEffectsShowAnEnhancesResultAtOnce()
    {
        // Seed 1 draws 0.249 first: the plain enhance at +0 (95%) succeeds. With effects on, the hammer swings
        // for over a second before the request goes out.
        var g = Join("fay");
        g.Do("click btn-menu", "click .sw 0");                 // 연출 줄이기
        g.See(".menu-row 0", "sw-on");
        g.Do("click btn-plus", "click 일반 강화", "click .enh-go 0", "wait 500");
        Assert.Contains("\"+1\"", g.See(".enh-hero-plus 0", "enh-hero-plus"));     // half a second after the click
    }

    [Fact]
    public void LupinModeSendsTypedLinesOneAtATimeAndKeepsAtMostFive()
    {
        var g = Join("dot");
        g.Do("click btn-lupin", "window");
        SeeErr(g, "[window] 280x220");
        var start = DateTime.UtcNow;
        for (var i = 1; i <= 7; i++) g.Do("type .lp-input 줄" + i, "key .lp-input Return");
        g.See(".lp-lines", "줄5");
        Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(3), "five lines 0.75 s apart take 3 s");
        Thread.Sleep(1500);
        var feed = g.Dump(".lp-lines");
        Assert.Contains("\"줄1\"", feed);
        Assert.DoesNotContain("줄6", feed);
        Assert.DoesNotContain("줄7", feed);

        g.Do("click .lp-back", "window");
        SeeErr(g, "[window] 380x640");
        g.See("log", "줄5");
    }

    [Fact]
    public void TheOldProductsTokenIsCarriedOverOnceAndLogsInByItself()
    {
        var first = Join("eve");
        first.Quit();
        var token = Path.Combine(_run.Folder("eve"), "prefs/Software/TalleNo/TalleNo/talleno.chat.token");
        var old = Path.Combine(_run.Folder("eve2"), "prefs/Software/TalleNo/광산 채팅방");
        Directory.CreateDirectory(old);
        File.Copy(token, Path.Combine(old, "talleno.chat.token"));

        var g = _run.Play("eve2");
        g.See("log", "eve 님으로 들어왔습니다.");
        Assert.Contains("[PrefsMigrate] 광산 채팅방 → TalleNo 설정 1개를 옮겼습니다", g.Err);
        g.Quit();

        g = _run.Play("eve2");
        g.See("log", "eve 님으로 들어왔습니다.");
        Assert.DoesNotContain("[PrefsMigrate]", g.Err);
    }
}
