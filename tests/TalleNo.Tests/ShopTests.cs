using System.Text.RegularExpressions;

namespace TalleNo.Tests;

/// <summary>
/// The shop through the game against the server stand-in: buying and swapping, selling and buying back, the bulk
/// sale, ore trading at the pushed prices, and the exchange between two players. shop-start.json gives 5,000 gold,
/// 12 shards, 20 iron ore and pieces in the bag: a glove, a locked helmet, boots (고급) and a necklace (희귀).
/// </summary>
public sealed class ShopTests : IDisposable
{
    readonly GameRun _run = new("--start " + GameRun.DataFile("shop-start.json") + " --seed 1");

    public void Dispose() => _run.Dispose();

    // A new account in its own copy of the game, past the tutorial's start (which closes any open sheet).
    GameRun.Game Player(string who)
    {
        var g = _run.Play(who);
        g.LogIn(who, "secret1", true);
        g.See(".tut-card", "채굴 현황");
        return g;
    }

    // The line in the alert history (알림 기록), where the game writes each result.
    static void SeeAlert(GameRun.Game g, string text)
    {
        for (var i = 0; i < 20; i++)
        {
            g.Do("click btn-menu", "click 알림 기록");
            if (g.Dump("sheet-body").Contains(text)) return;
            Thread.Sleep(500);
        }
        g.See("sheet-body", text);
    }

    static string Num(string dump, string pattern) => Regex.Match(dump, pattern).Groups[1].Value;

    [Fact]
    public void BuysTwoChestsForGoldAndSwapsShardsForScrollChests()
    {
        var g = Player("buyer");
        g.Do("click btn-market", "click .shop-card 0", "click +");
        g.See(".confirm", "사고 나면 1,000 골드 남습니다");
        g.Do("click .confirm-ok");
        g.See(".shop-card 0", "\"2개 보유\"");

        g.Do("click 교환소", "click .shop-card 0", "click 최대");          // 12 shards: two chests of 5
        g.See(".confirm", "바꾸고 나면 강화 부스러기 2개 남습니다");
        g.Do("click .confirm-ok");
        g.See(".shop-card 0", "\"2개 보유\"");
        SeeAlert(g, "보물상자 2개를 개당 2,000 골드에 샀습니다 (4,000 골드)");
        g.See("sheet-body", "강화 부스러기 10개를 스크롤 상자 2개와 바꿨습니다.");
    }

    [Fact]
    public void SellsAPieceFromItsPopAndBuysItBackAtItsPrice()
    {
        var g = Player("seller");
        g.Do("click btn-market", "click .bag-cell2 1");                      // the glove: 400 less the 10 % fee
        g.See(".item-pop", "360 골드");
        g.Do("click 판매");
        g.See(".shop-bb-grid", ".cell");
        g.Do("click .bag-cell2 21");                                         // the buyback grid follows the 21 sell cells
        g.Do("click 재구매 360 골드");
        g.See(".notify-box", "가죽 장갑을 다시 샀습니다 (-360 골드)");
        Assert.DoesNotContain(".cell ", g.Dump(".shop-bb-grid"));
        SeeAlert(g, "1개를 팔아 360 골드 (수수료 40)");
    }

    [Fact]
    public void TheBulkSaleBelowAGradeAndTheExchangeRefuseTheLockedPiece()
    {
        var g = Player("bulk");
        g.Do("click btn-market", "click 일괄 판매", "click 고급 이하  3");  // the helmet is locked: glove and boots sell
        g.See(".confirm", "3개 · 총 1,080 골드");
        g.Do("click 확인");
        g.See(".toast", "2개 팔았습니다");
        g.See(".shop-grid-scroll", ".cell-lock");                            // the helmet stays
        g.Do("click .bag-cell2 1");
        g.See(".item-pop", "잠근 장비라 팔 수 없습니다.");

        g.Do("click 거래소", "click 내 등록");
        g.See("sheet-body", "0 / 5");
        g.Do("click .bag-cell2 1", "click 올리기");
        g.See("log", "잠근 물건은 올릴 수 없습니다. 잠금을 풀어 주세요.");
        SeeAlert(g, "2개를 팔아 720 골드 (수수료 80)");
    }

    [Fact]
    public void OreIsSoldAndBoughtAtThePushedPrice()
    {
        var g = Player("trader");
        g.Do("click btn-market", "click 광석 거래");
        // The prices move every 20 s (shop.json); the open tab is redrawn with the pushed prices.
        for (var i = 0; i < 50 && !Regex.IsMatch(g.Dump("sheet-body"), "tk-(up|down)"); i++) Thread.Sleep(1000);
        Assert.Matches("tk-(up|down)", g.Dump("sheet-body"));

        g.Do("click .ore-act 3");                                            // 철광석 판매: all 20
        var sell = Num(g.See(".confirm", "골드"), @"\+([\d,]+) 골드");
        g.Do("click .confirm-ok");
        g.See(".toast", sell + " 골드");
        g.See(".toast", "20개 팔았습니다");

        g.Do("click .ore-act 2");                                            // 철광석 구매: 10
        var cost = Num(g.See(".confirm", "골드"), @"-([\d,]+) 골드");
        g.Do("click .confirm-ok");
        g.See(".toast", "−" + cost + " 골드");
        g.See(".ore-row 1", "· 팔 수 있는 ");                                // bought ore can't be sold again
    }

    [Fact]
    public void AnExchangePostIsBoughtByASecondPlayerAndTheSellerSeesTheSaleThenOneWhileAway()
    {
        var alice = Player("alice");
        var bob = Player("bob");
        bob.Do("click btn-market", "click 거래소");
        bob.See("sheet-body", "아직 올라온 물건이 없습니다.");

        alice.Do("click btn-market", "click 거래소", "click 내 등록");
        alice.See("sheet-body", "0 / 5");
        alice.Do("click .bag-cell2 4", "click 올리기");                      // the necklace at its price, 900
        alice.See(".lst-row", "구리 목걸이");
        bob.See(".lst-row", "구리 목걸이");                                   // mk-changed: bob's open list is fetched again
        bob.Do("click .ore-btn 0", "click .confirm-ok");
        bob.See(".toast", "−900 골드 · alice 님에게서");
        SeeAlert(alice, "bob 님이 구리 목걸이를 900 골드에 사 갔습니다. (수수료 뗀 855 골드)");

        alice.Do("click btn-market", "click 거래소", "click 내 등록");
        alice.See("sheet-body", "0 / 5");
        alice.Do("click .bag-cell2 3", "click 올리기");                      // the boots at 400
        alice.See(".lst-row", "광부 장화");
        alice.Quit();
        bob.See(".lst-row", "광부 장화");
        bob.Do("click .ore-btn 0", "click .confirm-ok");
        bob.See(".toast", "−400 골드 · alice 님에게서");

        var back = _run.Play("alice");                                       // logs in again with its saved token
        SeeAlert(back, "bob 님이 거래소에서 광부 장화를 400 골드에 사 갔습니다. (수수료 뗀 380 골드)");
        bob.Do("click 기록");
        bob.See(".confirm", "alice → bob");
    }

    [Fact]
    public void TooLittleGoldOrTooFewShardsAreRefused()
    {
        using var raw = new Raw(_run.Url);
        raw.Ask("""{"t":"login","user":"poor","pw":"secret1","join":"1"}""", "prog");
        Assert.Equal("골드가 모자랍니다. (6,000 골드 필요)", raw.Ask("""{"t":"buy","id":"chest","count":3}""", "prog"));
        Assert.Equal("강화 부스러기가 모자랍니다. (15개 필요)", raw.Ask("""{"t":"buy","id":"chest_scroll","count":3}""", "prog"));
        Assert.Equal("prog", raw.Ask("""{"t":"buy","id":"chest","count":2}""", "prog"));
        Assert.Equal("골드가 모자랍니다. (2,000 골드 필요)", raw.Ask("""{"t":"buy","id":"chest","count":1}""", "prog"));
    }
}
