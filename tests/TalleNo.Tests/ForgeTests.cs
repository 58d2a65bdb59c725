namespace TalleNo.Tests;

/// <summary>The forge and the furnace through the game against the server stand-in (forge-start.json: three 고급 gloves,
/// two 고급 belts, a locked 희귀 necklace, three 신화 pieces, two artifacts, 4 moonstones, 10 prisms, 30 coal, 15 iron ore).</summary>
public sealed class ForgeTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("forge-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    /// <summary>A new smith logged in (the tour has started: it closes any sheet open then), with «연출 줄이기» on
    /// unless the effects are wanted.</summary>
    GameRun.Game Smith(bool effects = false)
    {
        var g = _run.Play("smith");
        g.LogIn("smith", "secret1", true);
        g.See(".tut-step", "1 / ");
        if (!effects) { g.Do("click btn-menu", "click .sw 0"); g.See(".menu-row 0", "sw-on"); }
        return g;
    }

    /// <summary>The alert history (menu 알림 기록), where the forge's result lines are written.</summary>
    static void SeeAlert(GameRun.Game g, string text)
    {
        g.Do("click btn-menu", "click 알림 기록");
        g.See("sheet-body", text);
    }

    [Fact]
    public void FusingThreePiecesRevealsTheNewPieceAfterTheForgeEffect()
    {
        var g = Smith(effects: true);
        g.Do("click btn-forge", "click 장비 합성", "click .bag-cell 0", "click .bag-cell 1", "click .bag-cell 2");
        g.See(".fuse-picks", "고급 3/3");
        g.Do("click 합성");
        g.See(".gacha", "확인");
        g.Do("click 확인");
        SeeAlert(g, "장비 합성 — 가죽 장갑, 가죽 장갑, 가죽 장갑");
    }

    [Fact]
    public void RecombiningTwoPiecesGivesOneOfTheSameTier()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 재조합", "click .bag-cell 3", "click .bag-cell 4");
        g.See(".fuse-picks", "고급 2/2");
        g.Do("click 재조합");
        g.See(".toast", "재조합 · 고급 · 미감정");
    }

    [Fact]
    public void OresFuseOneLotAndThenManyLots()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 광석 조합", "click .forge-row-btn 0");
        g.See(".toast", "toast-big");
        g.Do("click .toast", "click .forge-row-btn 1", "click 조합");
        g.See(".toast", "묶음 중");
        SeeAlert(g, "석탄 5개");
        g.See("sheet-body", "묶음 조합 — ");
    }

    [Fact]
    public void AscendingUsesThreeMythicPieces()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 승급", "click 승급 (3/3)");
        g.See("sheet-body", "승급 (0/3)");
        SeeAlert(g, "아티팩트 승급");
        g.See("sheet-body", "별빛 목걸이, 별빛 목걸이, 용비늘 장갑");
    }

    [Fact]
    public void TaechoUsesTwoArtifactsAndTheMoonstones()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 승급", "click 태초 승급");
        SeeAlert(g, "태초 승급");
        g.See("sheet-body", "잊힌 유물 곡괭이, 고대 유물 곡괭이");
    }

    [Fact]
    public void TenPrismsFuseIntoAnArtifact()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 승급", "click 합성 (10개)");
        g.See(".toast", "프리즘 원석 10개 합성 · 미감정");
        g.See("sheet-body", "0 / 10");
    }

    [Fact]
    public void ChestCraftTriesAsManyAsChosen()
    {
        var g = Smith();
        g.Do("click btn-forge", "click 상자 제작");
        g.See("sheet-body", "철광석 5개 · 보유 15 · 오늘 0/10 · 최대 3개");
        g.Do("click 제작", "type .qty-field 2");
        g.See(".ore-dlg-line", "철광석 10개 → ");                // a typed count shows its cost at once
        g.Do("type .qty-field 3", "click 제작");
        SeeAlert(g, "철광석 15개로 3번 두들겨 보물상자");
    }

    [Fact]
    public void BurningIronLightsTheFurnaceAndRaisesTheRate()
    {
        var g = Smith(effects: true);                      // no sheet open: the furnace shows its new state itself
        g.Do("click notice-fuel", "click 태우기");
        g.See(".fuel-left", "타는 중 · 29분 남음");
        g.See("notice-eff", "효율 225%");
    }

    [Fact]
    public void LockedPiecesAreRefusedAndKept()
    {
        using var c = new Raw(_run.Url, "raw");
        Assert.Contains("잠긴 장비", c.Answer("{\"t\":\"fuseEquip\",\"ats\":[3,4,5]}")["text"].ToString());   // belt, belt, locked necklace
        Assert.Contains("잠긴 장비", c.Answer("{\"t\":\"recomb\",\"ats\":[5,0]}")["text"].ToString());
        Assert.Contains("같은 등급", c.Answer("{\"t\":\"fuseEquip\",\"ats\":[0,1,6]}")["text"].ToString());   // two 고급 and a 신화
        var p = c.Answer("{\"t\":\"fuseEquipAll\"}");                                                            // the two belts make no lot
        Assert.Equal(new[] { "eq_glove_1", "eq_glove_1", "eq_glove_1" }, p["fuseEquipAllDone"]["results"][0]["used"].AsArray().Select(x => x.ToString()));
        Assert.Single(p["fuseEquipAllDone"]["results"].AsArray());
        Assert.Contains(p["bag"].AsArray(), b => b["id"].ToString() == "eq_neck_1" && (bool)b["lock"]);
    }

    [Fact]
    public void TooFewOresOrAFullFurnaceAreRefusedAndNothingIsTaken()
    {
        using var c = new Raw(_run.Url, "raw");
        Assert.Contains("석탄이 모자랍니다. (35개 필요 · 지금 30개)", c.Answer("{\"t\":\"fuse\",\"id\":\"ore_coal\",\"times\":7}")["text"].ToString());
        Assert.Contains("철광석이 모자랍니다", c.Answer("{\"t\":\"chestcraft\",\"id\":\"chest\",\"n\":4}")["text"].ToString());
        Assert.Contains("철광석이 모자랍니다", c.Answer("{\"t\":\"fuel\",\"id\":\"ore_iron\",\"lots\":4}")["text"].ToString());
        Assert.Contains("화로가 가득", c.Answer("{\"t\":\"fuel\",\"id\":\"ore_iron\",\"lots\":3}")["text"].ToString());   // 1.5 hours of 1
        var p = c.Answer("{\"t\":\"fuse\",\"id\":\"ore_coal\",\"times\":6}");
        Assert.Equal(30, (int)p["fuse"]["used"]);
        Assert.Equal(6, (int)p["fuseN"]);
        Assert.DoesNotContain(p["bag"].AsArray(), b => b["id"].ToString() == "ore_coal");
        Assert.Equal(15, (int)p["bag"].AsArray().First(b => b["id"].ToString() == "ore_iron")["count"]);
    }
}
