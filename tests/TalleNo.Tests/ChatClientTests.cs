/*
 * Tests the network client and the item and particle helpers it feeds, with no game running. The
 * chat tests play the server side through TestServer: they read each line the client sends and
 * push packets back, while WaitFor drains the client's queue until a packet of the wanted type
 * arrives. Packets are decoded into ProgPacket and its item table goes into the static Items
 * table, so later lookups depend on the last SetTable call.
 */
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;

namespace TalleNo.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time, so these client tests and ClientBootTests
/// never overlap on shared statics such as TestServer and Items.
/// </summary>
[Collection("client")]
public class ChatClientTests
{
    /// <summary>
    /// Packets of any other type are read and dropped. The thread sleeps only when the queue is
    /// empty, and the wait gives up after 20 s.
    /// </summary>
    internal static Packet WaitFor(ChatClient c, string t)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until)
        {
            if (c.Poll(out var p)) { if (p.t == t) return p; }
            else Thread.Sleep(10);
        }
        throw new TimeoutException("no " + t);
    }

    [Fact]
    public void LogsInGetsHiAndAProgAndSendsTheSayQueuedBeforeConnecting()
    {
        // Login and Say are both called before the test server accepts, so the client must queue
        // them and send them in call order once connected.
        var c = new ChatClient();
        c.Login("miner", "secret1", "");
        c.Say("안녕 \"광부\"");
        using var s = TestServer.Accept();
        Assert.Equal("{\"t\":\"login\",\"user\":\"miner\",\"pw\":\"secret1\",\"join\":\"\",\"ver\":\"2.0.306\"}", s.Next());
        // The quotes inside the text arrive escaped as \" in the JSON.
        Assert.Equal("{\"t\":\"say\",\"text\":\"안녕 \\\"광부\\\"\"}", s.Next());

        s.Send("{\"t\":\"hi\",\"uid\":\"u7\",\"name\":\"광부\",\"token\":\"tk\",\"version\":\"2.0.306\",\"log\":[{\"uid\":\"u1\",\"name\":\"a\",\"text\":\"hey\"}]}");
        s.Send("{\"t\":\"prog\",\"gold\":1234,\"bag\":[{\"id\":\"ore_iron\",\"count\":5,\"opt\":[1.5,2]}],"
             + "\"equipped\":[{\"slot\":0,\"itemId\":\"eq_pick_1\",\"plus\":3}],"
             + "\"items\":[{\"id\":\"ore_iron\",\"name\":\"철광석\",\"kind\":\"ore\",\"rarity\":2}],"
             + "\"enhance\":{\"attempted\":true,\"ok\":true,\"plus\":4}}");

        // The hi packet fills MyUid and MyName and moves the client to the logged-in state.
        var hi = WaitFor(c, "hi");
        Assert.Equal("u7", c.MyUid);
        Assert.Equal("광부", c.MyName);
        Assert.Equal(ChatClient.State.로그인됨, c.Now);
        Assert.Equal("hey", hi.log[0].text);

        var p = JsonUtility.FromJson<ProgPacket>(WaitFor(c, "prog").raw);
        Assert.Equal(1234, p.gold);
        Assert.Equal("ore_iron", p.bag[0].id);
        Assert.Equal(5, p.bag[0].count);
        // Option values come through as floats: [1.5,2] reads as 1.5f and 2f.
        Assert.Equal(new[] { 1.5f, 2f }, p.bag[0].opt);
        // Slot 0 reads as the pickaxe slot.
        Assert.Equal(EquipSlot.Pickaxe, p.equipped[0].slot);
        Assert.Equal(3, p.equipped[0].plus);
        Assert.True(p.enhance.attempted);
        Assert.Equal(4, p.enhance.plus);
        Assert.False(p.appraise.ok);          // absent results read as empty, not null
        Items.SetTable(p.items);
        Assert.Equal(ItemKind.Ore, Items.Get("ore_iron").Kind);
        // A table rarity of 2 reads as 희귀.
        Assert.Equal(Rarity.희귀, Items.RarityOf("ore_iron"));
        c.Stop();
    }

    [Fact]
    public void APasswordLoginAfterARefusedTokenSendsThePassword()
    {
        var c = new ChatClient();
        c.LoginWithToken("stale");
        using var s = TestServer.Accept();
        // A token login sends only the token and version, with no user or password.
        Assert.Equal("{\"t\":\"login\",\"token\":\"stale\",\"ver\":\"2.0.306\"}", s.Next());
        s.Send("{\"t\":\"loginfail\",\"field\":\"token\",\"text\":\"만료\"}");
        WaitFor(c, "loginfail");
        c.Login("miner", "secret1", "");
        // After the refusal the password login goes out on the same accepted connection; no second
        // Accept is needed.
        Assert.Equal("{\"t\":\"login\",\"user\":\"miner\",\"pw\":\"secret1\",\"join\":\"\",\"ver\":\"2.0.306\"}", s.Next());
        c.Stop();
    }
}

public class ItemTableRulesTests
{
    [Fact]
    public void UnknownIdsRangesAndOptionTexts()
    {
        Items.SetTable(new[] {
            new ItemDef { id = "eq_pick_2", name = "강철 곡괭이", kind = "Equip", rarity = 4, slot = 0, optMin = new[] { 10f, 1f, 0f }, optMax = new[] { 20f, 1f, 0f } },
            new ItemDef { id = "scroll", name = "강화석", kind = "scroll", optMin = new[] { 3f }, optMax = new[] { 3f } },
        });
        Assert.True(Items.Ready);
        // An unknown id has no definition, so its name falls back to the id itself and its rarity
        // to 일반.
        Assert.Null(Items.Get("nope"));
        Assert.Equal("nope", Items.NameOf("nope"));
        Assert.Equal(Rarity.일반, Items.RarityOf("nope"));
        // An id made by Unknown carries its rarity, and its name reads as ???.
        Assert.Equal(Rarity.신화, Items.RarityOf(Items.Unknown(Rarity.신화)));
        Assert.Equal("???", Items.NameOf(Items.Unknown(Rarity.신화)));

        Assert.Equal(ItemKind.Equip, Items.Get("eq_pick_2").Kind);
        Assert.Equal(EquipSlot.Pickaxe, Items.Get("eq_pick_2").Slot);
        Assert.True(Rarity.전설 >= Rarity.Rare);
        // Gold reads index 0 of optMin and optMax, giving 10 to 20. Farm reads index 2, giving 0
        // to 0.
        Items.Range("eq_pick_2", PickOption.Gold, out var min, out var max);
        Assert.Equal((10f, 20f), (min, max));
        Items.Range("eq_pick_2", PickOption.Farm, out min, out max);
        Assert.Equal((0f, 0f), (min, max));
        Assert.Equal(1f, Items.BaseOption("eq_pick_2", PickOption.Crit));
        Assert.Equal(0f, Items.BaseOption("scroll", PickOption.Crit));   // past the end of its table
        Assert.True(Items.CanAppraise("eq_pick_2"));
        // The scroll's min and max are both 3, so there is nothing to appraise.
        Assert.False(Items.CanAppraise("scroll"));   // fixed range
        Assert.False(Items.CanAppraise("nope"));

        // The texts are rounded per option: Crit keeps one decimal (12.34 → 12.3), Gold keeps two
        // (1.254 → 1.25), and Power keeps none (7.4 → 7).
        Assert.Equal("12.3%", PickOptions.Text(PickOption.Crit, 12.34f, "%"));
        Assert.Equal("1.25", PickOptions.Text(PickOption.Gold, 1.254f, ""));
        Assert.Equal("7", PickOptions.Text(PickOption.Power, 7.4f, ""));
        Assert.Equal(new[] { PickOption.Gold, PickOption.Crit, PickOption.Farm }, PickOptions.All);
        Assert.Equal("%", PickOptions.Fallback(PickOption.Farm).unit);

        Items.SetTable(null);
        Assert.False(Items.Ready);
    }
}

public class JosaTests
{
    /// <summary>
    /// For an empty word every particle shows both forms, as in 을(를).
    /// </summary>
    [Theory]
    [InlineData("검", "을", "이", "이", "으로")]        // final consonant
    [InlineData("사과", "를", "가", "", "로")]          // vowel
    [InlineData("칼", "을", "이", "이", "로")]          // ㄹ takes 로
    [InlineData("곡괭이 +3", "을", "이", "이", "으로")] // digits read in Korean (삼)
    [InlineData("[전설]", "을", "이", "이", "로")]      // brackets skipped
    [InlineData("LV", "를", "가", "", "로")]
    [InlineData("", "을(를)", "이(가)", "(이)", "(으)로")]
    public void ChoosesTheParticleByTheLastSyllable(string word, string eul, string ee, string ie, string ro)
    {
        Assert.Equal(eul, Josa.Eul(word));
        Assert.Equal(ee, Josa.Ee(word));
        Assert.Equal(ie, Josa.Ie(word));
        Assert.Equal(ro, Josa.Ro(word));
    }
}
