namespace TalleNo.Tests;

/// <summary>The gear jobs through the game against the server stand-in: enhancing, the bag's actions, chests and pick-3, refining.</summary>
public sealed class GearTests : IDisposable
{
    readonly List<GameRun> _runs = new();

    public void Dispose() { foreach (var r in _runs) r.Dispose(); }

    /// <summary>A server with the start file and seed, and a new account logged in to it.</summary>
    GameRun.Game Start(string startFile, int seed, string who = "miner")
    {
        var run = new GameRun("--start " + GameRun.DataFile(startFile) + " --seed " + seed);
        _runs.Add(run);
        var g = run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See("notice-line", "채굴 중");
        return g;
    }

    [Fact]
    public void EnhanceSucceedsAndFailsAtTheChancesSent()
    {
        // Seed 1 draws 0.249 (glove: success at 100%), then 0.467 for the pickaxe at +18 (5%: fails) and 0.772 (no break at 30%).
        var g = Start("gear-enhance.json", 1);
        g.Do("click btn-plus", "click .enh-slot 1", "click 랜덤 강화", "click .step-btn 1");
        g.See(".enh-legend 0", "성공 100% (스크롤 1)");
        g.Do("click .enh-go 0");
        g.See(".enh-hero-plus 0", "+1");
        g.Do("click .enh-slot 0");
        g.See(".enh-legend 0", "성공 5%");
        g.Do("click .enh-go 0");
        g.See(".enh-stamp-box 0", "실패 · 단계 유지 · 파괴 30% 는 피함");
        g.See(".enh-hero-plus 0", "+18");
    }

    [Fact]
    public void AGuardBurnsInsteadOfThePiece()
    {
        // Seed 1 draws 0.249 (the +18 pickaxe fails at 5%), then 0.111: it breaks at 30%, and the guard takes it.
        var g = Start("gear-enhance.json", 1);
        g.Do("click btn-plus", "click 랜덤 강화", "click .sw 0");
        g.See(".enh-guard 0", "sw-on");
        g.Do("click .enh-go 0");
        g.See(".enh-stamp-box 0", "파괴 방지권이 막았습니다 · 남은 0장");
        g.See(".enh-hero 0", "낡은 곡괭이");
        g.See(".enh-hero-plus 0", "+18");
    }

    [Fact]
    public void AnEnhanceWithTooLittleGoldIsRefused()
    {
        // 150 gold pays one random enhance at +0 (or none, after the tutorial's free one); a quick third press finds none left.
        var g = Start("gear-poor.json", 1);
        g.Do("click btn-menu", "click .sw 0");
        g.See(".menu-row 0", "sw-on");
        g.Do("click btn-plus", "click 랜덤 강화", "click .enh-go 0", "click .enh-go 0", "click .enh-go 0");
        g.See("log", "골드가 부족합니다.");
    }
}
