namespace TalleNo.Tests;

/// <summary>A server started with a gear start file and seed (the gear draws repeat by it), and a new account logged in.</summary>
public abstract class GearRuns : IDisposable
{
    readonly List<GameRun> _runs = new();

    public void Dispose() { foreach (var r in _runs) r.Dispose(); }

    protected GameRun.Game Start(string startFile, int seed = 1, string who = "miner")
    {
        var run = new GameRun("--start " + GameRun.DataFile(startFile) + " --seed " + seed);
        _runs.Add(run);
        var g = run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See("notice-line", "채굴 중");
        g.See(".tut-card 0", "tut-step");                   // a new account's tutorial has begun (it closes what is open)
        return g;
    }
}

/// <summary>Enhancing (장비 강화): the odds sent, the guard, too little gold.</summary>
public sealed class GearTests : GearRuns
{
    [Fact]
    public void EnhanceSucceedsAndFailsAtTheChancesSent()
    {
        // Seed 1 draws 0.249 (glove: success at 100%), 0.111 (its gain), then 0.467 for the pickaxe at +18 (5%: fails)
        // and 0.772 (no break at 30%).
        var g = Start("gear-enhance.json");
        g.Do("click btn-plus", "click .enh-slot 1", "click .enh-mode 1", "click .step-btn 1");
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
        var g = Start("gear-enhance.json");
        g.Do("click btn-plus", "click .enh-mode 1", "click .sw 0");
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
        var g = Start("gear-poor.json");
        g.Do("click btn-menu", "click .sw 0");
        g.See(".menu-row 0", "sw-on");
        g.Do("click btn-plus", "click .enh-mode 1", "click .enh-go 0", "click .enh-go 0", "click .enh-go 0");
        g.See("log", "골드가 부족합니다.");
    }
}

/// <summary>The bag's actions: equip and take off, appraise, lock, the tickets.</summary>
public sealed class GearBagTests : GearRuns
{
    [Fact]
    public void APieceIsEquippedAndTakenOff()
    {
        var g = Start("gear-bag.json");
        g.Do("click btn-bag", "click .bag-cell2 0");
        g.See(".item-pop 0", "가죽 장갑");
        g.Do("click 장착");
        g.See(".doll2-slot 2", "ItemArt");                 // the glove's place on the doll
        g.See(".inv2-stats 0", "장비 +2%");
        g.Do("click .doll2-slot 2", "click 해제");
        g.See(".doll2-slot 2", "\"장갑\"");
    }

    [Fact]
    public void APieceIsAppraisedAndLocked()
    {
        var g = Start("gear-bag.json");
        g.Do("click btn-bag", "click .bag-cell2 1", "click 감정");
        g.See(".ap-n2 0", "고급 · 감정 완료");
        // Seed 1 draws 0.249: farm 2.75 of 2–5, a quarter up its range, so the bottom quarter of rolls.
        Assert.Contains("\"아쉬워요\"", g.See(".ap-vrow 0", "\"하위 25%\""));
        g.See(".ap-btns 0", "확인");
        g.Do("click 확인", "click btn-bag", "click .bag-cell2 1");
        g.See(".item-pop 0", "기본 옵션\"");                // appraised: no longer 미감정
        g.Do("click 잠금");
        g.See(".bag-cell2 1", "cell-lock");
        g.Do("click .bag-cell2 1");
        g.See(".item-pop 0", "\"해제\"");
        // The fuse panel won't take a locked piece: it stays dimmed and unpicked.
        g.Do("click btn-bag", "click 조합", "click 장비 합성", "click .bag-cell 1");
        g.See(".fuse-picks 0", "같은 등급 0/3");
        g.See(".bag-cell 1", "cell-dim");
    }

    [Fact]
    public void TheTicketsRerollAndResetAPiece()
    {
        // Seed 10 draws 0.950: the glove's crit (1–3 %, moved up 0.3) comes to 3.2 %, in the top 5 % of rolls.
        var g = Start("gear-bag.json", 10);
        g.Do("click btn-bag", "click .bag-cell2 0", "click 재설정 1", "click 재설정");
        g.See(".ap-n2 0", "옵션 재설정 완료");
        Assert.Contains("\"완벽 감정!\"", g.See(".ap-vrow 0", "\"상위 5%\""));
        g.See(".ap-btns 0", "확인");
        g.Do("click 확인", "click btn-bag", "click .doll2-slot 0", "click 강화 초기화 1", "click 초기화");
        g.See(".toast 0", "+3 강화가 초기화됐습니다");
        g.Do("click .toast 0", "click btn-bag", "click .bag-cell2 2", "click 선택 초기화 1", "click .confirm-row-link 0");
        g.See(".toast 0", "+2 → +0");
        g.Do("click btn-menu", "click 알림 기록");
        g.See("sheet-body", "\"가죽 장갑 옵션 재설정 — 크리 2% → 3.2% ▲\"");   // the glove's gold and farm stay 0
    }
}

/// <summary>Chests (plain on the reel, all at once, pick-3, gold) and refining.</summary>
public sealed class GearChestTests : GearRuns
{
    [Fact]
    public void ChestsOpenOnTheReelOneAndAllAtOnce()
    {
        var g = Start("gear-chests.json");
        g.Do("click btn-bag", "click .bag-cell2 1", "click 열기");
        g.See(".gacha 0", "reel-cap-hit");                  // the reel has landed on the reward
        g.Do("wait 600", "click .gacha 0");              // a click in the first 0.35 s after landing is swallowed
        g.See(".toast 0", "· 보물상자");
        g.Do("click .toast 0", "click btn-bag", "click .bag-cell2 1", "click 전부 열기 (20)");
        g.See(".gacha 0", "reel-cap-hit");
        g.Do("wait 600", "click .gacha 0");
        g.See(".toast 0", "보물상자 ×20");     // twenty draws reach every row and rarity of the table
    }

    [Fact]
    public void APick3ChestGivesTheCardTaken()
    {
        var g = Start("gear-chests.json");
        g.Do("click btn-bag", "click .bag-cell2 0", "click 열기");
        g.See(".p3-cap 0", "카드를 눌러 확인하세요");
        g.Do("click .p3-card 0", "wait 1200", "click .p3-card 1", "wait 1200", "click .p3-card 2");
        g.See(".p3-hint 0", "[이걸로!]");
        var picked = g.Dump(".p3-nm 1").Split('"')[1];
        g.Do("click .p3-card 1", "click 이걸로!");
        g.See(".p3-cap 0", "획득!");
        g.Do("click .reel-skip 0", "click btn-bag", "click 장비", "click .bag-cell2 0");
        g.See(".item-pop 0", picked);
    }

    [Fact]
    public void AGoldChestDoublesAndIsTaken()
    {
        // Seed 1 draws the minutes, 0.111 for the ladder (its first step, ×1), then 0.467: the double wins.
        var g = Start("gear-chests.json");
        g.Do("click btn-bag", "click .bag-cell2 2", "click 열기");
        g.See(".gc-btns 0", "더블!");
        g.Do("click .gc-double 0");
        g.See(".goldfx 0", "더블 성공! ×2");
        g.See(".gc-btns 0", "받기");
        g.Do("click .gc-take 0");
        g.See(".toast 0", "골드 상자 ×1 · 더블 1");
    }

    [Fact]
    public void RefiningRaisesTheStarAtTheChanceShown()
    {
        // Six failures before raise the 70% of ★1 to 100%.
        var g = Start("gear-refine.json");
        g.Do("click btn-bag", "click .bag-cell2 0", "click 재련 ★0");
        g.See(".rf-need 0", "성공 100%");
        g.Do("click .rf-go 0");
        g.See(".rfx 0", "★1 각인 성공");
        g.See(".rfx 0", "확인");
        g.Do("click 확인", "click btn-bag", "click .bag-cell2 0");
        g.See(".item-pop 0", "재련 ★1");
    }
}
