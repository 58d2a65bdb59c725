/*
 * Holds the player's game data as public serializable fields: inventory and equipment lists,
 * per-option values, tuning numbers for enhancing, refining, fusing and market trades, and nested
 * view objects for quests, floors, pets, dispatch, dungeons and more. GameState's helper methods
 * only read these fields. They scan lists linearly and answer 0, null or a fallback when a list is
 * null or has no match, so their callers need no null checks of their own. ItemStack and
 * EquipSlotEntry share most per-item fields and index their option arrays by the integer value of
 * PickOption. The remaining classes are plain field holders with no behaviour.
 */
using System;
using System.Collections.Generic;

namespace TalleNo.Core
{
    /// <summary>
    /// 서버 game 블록을 그대로 담는 클래스
    /// </summary>
    [Serializable] public class GameState
    {
        /// <summary>
        /// Stacks are not merged by id: CountItem adds up every entry with a matching id, so one id
        /// may occupy several entries.
        /// </summary>
        public List<ItemStack> bag = new List<ItemStack>();
        /// <summary>
        /// EquippedEntry returns the first entry whose slot matches, so any later entry for the
        /// same slot is never read by these helpers.
        /// </summary>
        public List<EquipSlotEntry> equipped = new List<EquipSlotEntry>();
        /// <summary>
        /// Opt indexes this list by the integer value of a PickOption. When the list is shorter
        /// than the enum, the missing options come from PickOptions.Fallback.
        /// </summary>
        public List<OptionInfo> opts = new List<OptionInfo>();

        public long gold;
        public float critMul;  // 치명타 딜
        public float eff = 1f;  // 능률
        public float fee = 0.1f;  // 판매 수수료율
        /// <summary>
        /// AvgBuyOf takes the first entry with the id and a positive n, and derives a unit price as
        /// gold / n.
        /// </summary>
        public List<AvgBuy> avgBuy = new List<AvgBuy>();
        /// <summary>
        /// BoughtOf reads n from here, and SellableOf subtracts that amount from the bag count.
        /// Quantities recorded here are therefore held back from the sellable amount.
        /// </summary>
        public List<AvgBuy> boughtOre = new List<AvgBuy>();
        public long prism;  // 돌파석
        public int plus;
        public long cost;
        public float chance;
        public float chanceScroll;   // 강화석으로 올렸을 때 확률
        public int scrolls;
        public float rate;
        public float fullLeft;
        public float carry;
        public float goldFrac;
        public MarketView market;

        public float tickSeconds = 10f;   // 1틱(초)
        public float fullDay = 1f;
        public float effFull = 1.5f;
        public float effSpent = 1f;
        public float effOff = 0.3f;
        public float scrollBonus;    // 강화석: 강화확률 보정

        // GEAR_CONFIG 연산용 사본 (강화/승급)
        public int scrollMax = 3;
        public int shoutFrom = 10;
        /// <summary>
        /// This field has no initializer, so it starts null. While it is null or empty, ChanceWith
        /// returns the flat chance field instead of reading this table.
        /// </summary>
        public float[] chanceBy;   // 강화석 개수 0~scrollMax → 확률
        public float costGrowth = 1.25f;
        public long costPlain;        // 강화석 없이 했을 때의 강화 비용

        public int bonusEvery = 10;     // 새 옵션이 나타나느 강화치 간격

        // 신규 옵션 수치 목록
        public float[] gainFixed; // 고정값 옵션의 수치 목록
        public float[] weights;
        public float[] gainMin;
        public float[] gainMax;
        public float[] bonusMin;
        public float[] bonusMax;

        public int prismNeed = 10;
        public float[] rerollShift;

        public float rarityCostMul = 1f;  // 등급별 강화비용 배수
        public float rarityGainMul = 1f;  // 등급별 옵션 강화치 배수

        // 승급 체계
        public int ascendNeed;
        public float ascendChance;
        public int ascendFail;
        public int taechoNeed;
        public int taechoOre;
        public int taechoFail;
        public long renameCost;   // 이름 바꾸기 골드 (첫 설정은 무료)
        public float shopFee;
        public float taechoChance;

        // 강화석으로 바뀌는 조각 — scrollBoxMin~Max개마다 1개
        public int scrollBoxMin = 2;
        public int scrollBoxMax = 4;

        // 숙련공 렌치 - 무기 ±1단계 (같은 등급 fuseCount개)
        public int fuseCount = 30;
        public float fuseEquipUp = 0.45f;
        public float fuseEquipUpMythic = 0.05f;
        public float fuseEquipDown = 0.2f;
        public float fuseEquipBurst = 0.05f;

        // 강화 — 가진 템에 광석 섞기 (GEAR_CONFIG)
        public float gearEnhanceMul = 0.4f;
        public int gearEnhanceMax = 15;
        public int moonFloor;
        public float refineMul;
        public int refineMax;
        public string[] refineOreId;
        public int[] refineOreN;
        public float[] refineChance;
        public float refinePity;
        public long[] refineGold;
        public float[] refineGoldMul;
        public float fuseDown;
        public float fuseSame;
        public float fuseUp;
        public float fuseUp2;
        public float sellEnhanceRefund = 0.3f;
        /// <summary>
        /// This field starts null. GearEnhOf returns null in that case, and also when no element's
        /// slot equals the requested slot's integer value.
        /// </summary>
        public GearEnh[] gearEnh;

        public bool tutEnh;
        public bool tutChest;
        public int avatar;   // 아바타 - 보낸 사람 (채팅 아이콘)
        public int[] avatarOwned;
        public long sponsorUntil;   // 후원 - 만료 시각(ms, 0=없음)
        public int days;
        public long totalMined;
        public long totalOre;
        public long totalChests;
        public int cheerGot;
        public int cheerGiven;
        public bool loaded;
        public ChestInfo chestInfo;

        public float farmRate;   // 파밍 드롭률 보정
        public float dropChance;   // 에픽+ 부수획득 확률
        public int dropFrom;   // 에픽+ 부수획득 시작
        public int breakFrom;   // 파괴 위험 시작 강화단계
        public float breakStep;   // 파괴 위험 단계당 증감
        public float[] breakBy;   // 파괴 위험 표
        public float breakChance;   // 파괴 위험
        public int[] chestOreMin;
        public int[] chestOreMax;
        public LevelView level;

        public QuestInfo quest;
        public AttendInfo attend;
        public FuelView fuel;
        public string[] got;
        public CraftRow[] chestCraft;
        public FloorView floor;
        public PetView pet;
        public TitleView titles;
        public HotInfo hot;
        public DungeonView dungeon;
        public BuybackRow[] buyback;
        public DispatchView dispatch;
        public DispatchDone[] dispatchDone;
        public DispatchSent dispatchSent;
        public CartGot cartGot;
        public CartRow[] carts;
        public RobInfo robStarted;
        public RobInfo robTook;
        public RobInfo robBlocked;
        public string[] pick3;

        /// <summary>
        /// Returns the first matching entry's n, narrowed from long to int. Later entries with the
        /// same id are ignored, and a null list or no match gives 0.
        /// </summary>
        public int BoughtOf(string id)
        {
            if (boughtOre == null) return 0;
            foreach (var b in boughtOre) if (b.id == id) return (int)b.n;
            return 0;
        }

        /// <summary>
        /// The result is clamped at zero. With 12 in the bag and 5 bought, the answer is 7. With 3
        /// in the bag and 5 bought, the answer is 0 rather than -2.
        /// </summary>
        public int SellableOf(string id) { return Math.Max(0, CountItem(id) - BoughtOf(id)); }

        /// <summary>
        /// Integer division truncates, so gold 1000 over n 3 gives 333. Entries with n of 0 or less
        /// are skipped, which avoids dividing by zero and lets a later entry with the same id
        /// answer instead. If none qualifies, the result is 0.
        /// </summary>
        public long AvgBuyOf(string id)
        {
            if (avgBuy == null) return 0;
            foreach (var b in avgBuy) if (b.id == id && b.n > 0) return b.gold / b.n;
            return 0;
        }

        /// <summary>
        /// Compares the stored int slot against the enum value cast to int, so both sides must use
        /// the same numbering.
        /// </summary>
        public GearEnh GearEnhOf(EquipSlot slot)
        {
            if (gearEnh == null) return null;
            foreach (var g in gearEnh) if (g.slot == (int)slot) return g;
            return null;
        }

        /// <summary>
        /// Clamps n into the table's range. With four entries (indices 0 to 3), n = 5 reads index 3
        /// and n = -2 reads index 0.
        /// </summary>
        public float ChanceWith(int n)
        {
            if (chanceBy == null || chanceBy.Length == 0) return chance;
            if (n < 0) n = 0;
            if (n >= chanceBy.Length) n = chanceBy.Length - 1;
            return chanceBy[n];
        }

        /// <summary>
        /// Returns null both when the slot has no entry and when the entry's itemId is itself null,
        /// so callers cannot tell those two cases apart.
        /// </summary>
        public string GetEquipped(EquipSlot slot)
        {
            var entry = EquippedEntry(slot);
            return entry != null ? entry.itemId : null;
        }

        public EquipSlotEntry EquippedEntry(EquipSlot slot)
        {
            if (equipped == null) return null;
            for (int i = 0; i < equipped.Count; i++)
                if (equipped[i].slot == slot) return equipped[i];
            return null;
        }

        /// <summary>
        /// Shorthand for the pickaxe slot. It returns null when nothing is equipped there.
        /// </summary>
        public EquipSlotEntry Pick() { return EquippedEntry(EquipSlot.Pickaxe); }

        /// <summary>
        /// A null list, a negative index or an index past the end all go to PickOptions.Fallback.
        /// OptName, PickAdded and PickTotal read fields directly from whatever this returns.
        /// </summary>
        public OptionInfo Opt(PickOption opt)
        {
            int i = (int)opt;
            if (opts != null && i >= 0 && i < opts.Count) return opts[i];
            return PickOptions.Fallback(opt);
        }

        public string OptName(PickOption opt) { return Opt(opt).name; }
        public float PickAdded(PickOption opt) { return Opt(opt).added; }
        public float PickTotal(PickOption opt) { return Opt(opt).total; }

        /// <summary>
        /// Sums count across all matching stacks, so stacks of 3 and 4 with the same id give 7. A
        /// null bag gives 0.
        /// </summary>
        public int CountItem(string id)
        {
            if (bag == null) return 0;
            int total = 0;
            for (int i = 0; i < bag.Count; i++)
                if (bag[i].id == id) total += bag[i].count;
            return total;
        }
    }

    // 무기 한 칸 — 개별 아이템 1개의 모양
    [Serializable] public class ItemStack
    {
        public string id;             // ItemDef id
        public int count;
        public int plus;
        public long spent;
        public float[] opt;           // 옵션 목록 강화치(OPT_COUNT)
        public float[] bon;           // 옵션 강화 보너스(BON_COUNT) (낡은 무기에서는 비어 있을 수 있음)
        public int[] cnt;             // 옵션별 횟수(CNT_COUNT) (낡은 무기에서는 비어 있을 수 있음)
        /// <summary>
        /// The @ prefix lets the C# keyword lock serve as a field name. The same prefix is used for
        /// event and base further down.
        /// </summary>
        public bool @lock;
        public bool graded;           // 감정 끝 표식
        public float[] roll;          // 옵션별 롤값(OPT_COUNT)
        public int star;              // 별 개수
        public int sf;                // 강화 실패 누적

        /// <summary>
        /// Each accessor returns 0 when its array is null or shorter than the option index. This
        /// matters for bon and cnt, which may be empty on older weapons.
        /// </summary>
        public float Added(PickOption o) { int i = (int)o; return (opt != null && i < opt.Length) ? opt[i] : 0f; }
        public float Rolled(PickOption o) { int i = (int)o; return (roll != null && i < roll.Length) ? roll[i] : 0f; }
        public float Bonus(PickOption o) { int i = (int)o; return (bon != null && i < bon.Length) ? bon[i] : 0f; }
        public int Count(PickOption o) { int i = (int)o; return (cnt != null && i < cnt.Length) ? cnt[i] : 0; }
    }

    // game.equipped 원소
    [Serializable] public class EquipSlotEntry
    {
        public EquipSlot slot; public string itemId; public int plus;
        public float[] opt;   // OPT_COUNT — 옵션 목록
        public float[] bon;   // BON_COUNT
        public int[] cnt;     // CNT_COUNT
        public long spent;
        public bool @lock;
        public bool graded; public float[] roll; public int star; public int sf; // ItemStack과 이름까지 같다

        /// <summary>
        /// Uses the same bounds-checked reads as ItemStack, so code can read option values from an
        /// equipped entry or a bag stack in the same way.
        /// </summary>
        public float Added(PickOption o) { int i = (int)o; return (opt != null && i < opt.Length) ? opt[i] : 0f; }
        public float Rolled(PickOption o) { int i = (int)o; return (roll != null && i < roll.Length) ? roll[i] : 0f; }
        public float Bonus(PickOption o) { int i = (int)o; return (bon != null && i < bon.Length) ? bon[i] : 0f; }
        public int Count(PickOption o) { int i = (int)o; return (cnt != null && i < cnt.Length) ? cnt[i] : 0; }
    }

    // 거래소
    [Serializable] public class AvgBuy { public string id; public long n; public long gold; public float critMul; }
    [Serializable] public class MarketRow
    {
        public string id;
        /// <summary>
        /// The initializers give mult a default of 1 and depth a default of 100 whenever a row is
        /// constructed without those values being set.
        /// </summary>
        public float mult = 1f; public long price; public long prev; public long basePrice; public float eff;
        public long[] hist;
        public int depth = 100;  // 재고 적을수록 크게 출렁 (PRICE_DEPTH)
    }
    [Serializable] public class MarketView
    {
        public long at;
        public long next;          // 다음 시장가 갱신
        public long stepMs;
        public float impact;
        public MarketRow[] rows;
        public float minMult = 0.25f;    // 시장가 배율 안전띠
        public float maxMult = 4.5f;
        public float buyMul = 1f;        // 광석 사재기값 배율

        /// <summary>
        /// Does a linear search by id and returns the first matching row. It returns null when rows
        /// is null or nothing matches.
        /// </summary>
        public MarketRow Row(string id)
        {
            if (rows == null) return null;
            foreach (var r in rows) if (r.id == id) return r;
            return null;
        }
    }

    [Serializable]
    public class QuestInfo { public int day; public QuestItem[] list; public bool allDone; public bool allClaimed; public string allReward;
        public int allRewardCount;  // 올킬 상자 갯수
    }
    [Serializable]
    public class QuestItem { public string id; public string name; public string art; public string unit; public string reward; public long cur; public long goal;
        public int rewardCount;  // 보상 갯수
        public bool claimed;
    }

    [Serializable]
    public class TitleInfo { public string id; public string name; public string desc; public int tier; public bool ok; public bool got; public long cur; public long goal;
        /// <summary>
        /// Each reward pairs an id with a count, using the same RewardItem shape as
        /// TitleClaimResult and AttendResult.
        /// </summary>
        public RewardItem[] reward;
    }
    // 보상 목록 — id/n
    [Serializable]
    public class RewardItem { public string id; public int n; }
    [Serializable]
    public class TitleView { public TitleInfo[] list; public string title; public int claimable; }

    [Serializable] public class HotInfo { public long until; public float mult; }

    [Serializable] public class FuelView { public long until; public long left; public float mul; public int capH; public FuelRow[] table; }
    [Serializable] public class FuelRow { public string id; public int n; public float hours; public int have; }

    [Serializable] public class CraftRow { public string id; public string oreId; public int oreN; public float p; public int cap; public int today; public int have; public int max; }

    [Serializable] public class LevelView
    {
        public int lv;
        public long xp;
        public long need;
        public long today;
        public float goldPct;
        public float farm;
        public float perLvGold;
        public float perLvFarm;
        public int nextMile;
        public string nextMileId;
        public int nextMileN;
        public MileRow[] miles;
        public XpSrc[] src;
        public float xpTick;
        public float xpCrit;
    }

    [Serializable] public class MileRow { public int lv; public string id; public int n; public bool done; }
    [Serializable] public class XpSrc { public string k; public long n; }

    // 층
    [Serializable] public class FloorView
    {
        /// <summary>
        /// Holds the current floor's numbers and text alongside full lists of rows, zones and
        /// totals. Nothing in this class cross-checks them, so their consistency depends on whoever
        /// fills the object.
        /// </summary>
        public int n; public int z; public int step; public int max;
        public string name; public string desc; public string art; public string fallback; public string color;
        public long mined; public long need; public long next; public string nextName;
        public FloorRow[] list;
        public FloorZone[] zones;
        public FloorTotal[] totals;
    }
    [Serializable]
    public class FloorRow { public int n;  public int step; public string name; public long need; public string desc; public bool notice; }
    [Serializable] public class FloorTotal { public string k; public string v; }
    [Serializable] public class FloorZone
    {
        public int z; public int from; public int to;
        public string name; public string art; public string fallback; public string color;
        public string desc; public long need; public long endNeed; public bool done; public bool cur;
    }

    // 펫 (pet)
    [Serializable]
    public class PetView
    {
        public string on; public int max; public int lvMax; public int eggs; public PetRow[] list; public PetSpecies[] species;
        public float[] rarityW;   // 희귀도별 가중치
        public float[] fuseUp;    // 희귀도별 합성 성공률
        public string mode;
        public PetEff[] effects;
        public int eggsOdd; public int oddFloor; public int oddToday; public int oddCap;
        public float oddSpecial;
        public float[] oddW;       // 지층별 희귀도 가중치
    }

    [Serializable]
    public class PetRow
    {
        public string u; public string sp; public int r; public int lv; public long xp; public long need;
        public float value; public float max; public string name; public string label; public string unit; public string skill; public bool special;
        public float eff; public float effMax;   // 단계 반영값 / 최대치(%)
        public bool active;
        public float pv; public float pvMax;   // 해당 스킬의 현재 값/최대 값
        public bool own;
    }

    // 펫 도감 항목 — 희귀도별 스킬 수치
    [Serializable] public class PetEff { public string skill; public string label; public string unit; public string sp; public string name; public float value; public int r; }

    [Serializable]
    public class PetSpecies { public string id; public string name; public string skill; public string label; public string unit; public float[] vals; }

    // ─── 파밍 (dispatch) ───
    [Serializable]
    public class DispatchJob
    {
        public string id;
        public string place; public string name; public string pet;
        public int min; public float petPct;
        public long at; public long due; public int leftSec;
    }

    [Serializable]
    public class DispatchPlaceRow
    {
        public string id; public string name; public int lv; public float mul; public bool free;
        public string[] loot;  // loot_ids
        public bool open;
    }

    [Serializable] public class DispatchTimeRow { public int min; public float k; public string name; }

    [Serializable]
    public class DispatchPetRow { public string u; public string sp; public int r; public float pct; }

    // ─── 광산통 ───
    [Serializable] public class CartItem { public string id; public int n; }
    [Serializable]
    public class CartView
    {
        public CartItem[] items; public long at; public float mature; public int matureMin; public int agedSec;
        public bool robbable;
        public RobPending rob;
    }
    [Serializable] public class RobPending { public string name; public int leftSec; }

    [Serializable]
    public class CartRow
    {
        public string name;           // 보낸 사람
        public string why;
        public int n;                 // 종류 수
        public int agedSec;           // 이미 흐른 시간
        public int waitSec;           // 받을 수 있을 때까지 → 0이면 받을 수 있다
        public bool can;
        public CartItem[] items;
        public bool mine;
        public int mineLeftSec;
    }

    [Serializable]
    public class CartGot
    {
        public bool ok;
        public CartItem[] items;      // 실제로 받은 몫
        public float mature;
    }

    [Serializable]
    public class DispatchSent
    {
        public string place; public string name; public int min; public long due; public int cost;
    }

    // 강탈 공지
    [Serializable]
    public class RobInfo { public string name; public long until; public CartItem[] items; }

    [Serializable]
    public class DispatchDone
    {
        public string id;
        public string place; public string name; public string pet;
        public string eventName; public string eventDesc; public string @event;
        public int min; public float petPct;
        public CartItem[] items;
        public long at;
    }

    [Serializable]
    public class DispatchView { public int slots; public int[] slotLv; public DispatchJob[] jobs; public DispatchPlaceRow[] places; public DispatchTimeRow[] times; public DispatchPetRow[] pets;
        /// <summary>
        /// CartView is reached only through this field. It is separate from the CartRow array held
        /// in GameState.carts and from the CartGot result.
        /// </summary>
        public CartView cart;                    // 광산통
        public int robLeft; public int robPerDay; public int blockLeft; public int blockPerDay;
        public int robbedToday; public int robbedPerDay;
        public float @base;
        public float farmRef; public float costRate; public float robShare;
        public float matureFrom;
        public int robAfterMin; public int robGraceMin;
    }

    [Serializable]
    public class BuybackRow
    {
        public string k; public string id; public int plus; public bool graded;
        public float[] roll; public float[] opt; public float[] bon;
        public long price; public long at;
    }

    /// <summary>
    /// Weekly dungeons sit in a nested WeekView with their own list and their own left and perDay
    /// counters. They are kept apart from this view's list and counters.
    /// </summary>
    [Serializable] public class DungeonView { public int left; public int perDay; public int timeSec; public int tickets; public float atk; public float crit; public float critMul; public DungeonInfo[] list;
        public int raidLeft; public int raidPerDay;    // 레이드 — 하루 남은/상한
        public WeekView week; }
    [Serializable] public class WeekView { public int left; public int perDay; public int dow; public WeekDay[] days; public DungeonInfo[] list; }
    [Serializable] public class WeekDay { public int dow; public string id; public string name; public bool today; }
    [Serializable]
    public class DungeonInfo { public string id; public string name; public string boss; public long hp; public int est; public float last; public float best;
        /// <summary>
        /// locked and open are independent booleans, so code that checks access has to read both;
        /// neither is derived from the other here.
        /// </summary>
        public DReward[] rewards; public int needLv; public bool locked; public bool open;
        /// <summary>
        /// Each dungeon carries its own int days array. WeekView.days instead holds WeekDay
        /// entries, so the two are read differently.
        /// </summary>
        public int[] days; }
}
