using System;
using TalleNo.Core;

namespace TalleNo.Net
{
    /// <summary>
    /// Server reply for one player action; it inherits GameState, so the same object carries the
    /// full game block plus whichever action result fields the server filled in. JsonUtility leaves
    /// absent fields at their defaults.
    /// </summary>
    [Serializable] public class ProgPacket : GameState
    {
        public string t;
        public string act;
        public ItemDef[] items;
        public string[] lines;
        /// <summary>
        /// The away fields summarise progress made while the client was closed, separate from the
        /// per-tick fields below.
        /// </summary>
        public int away;
        public long awayGold;
        public int awayCrits;
        public string[] awayLines;
        public Drop[] drops;
        /// <summary>
        /// Gold and crits from the tick covered by this packet, as opposed to the away totals.
        /// </summary>
        public long tickGold;
        public int tickCrits;
        public int dropAt;
        public Drop[] awayDrops;
        public int awayDropAt;
        public bool tooLong;
        public string[] mailed;
        public EnhanceResult enhance;
        public EnhanceBatch batch;
        /// <summary>
        /// Parallel lists of per-item results from a bulk action. An empty or null array means that
        /// bulk action was not part of this reply.
        /// </summary>
        public EnhanceResult[] enhanceAll;
        public FuseResult[] fuseAll;
        public FuseAgg[] fuseAgg;
        public int fuseN;
        public string[] chestAll;
        /// <summary>
        /// chestAllN, chestAllJ and chestAllK are read by index alongside chestAll, so all four
        /// arrays are expected to have the same length.
        /// </summary>
        public int[] chestAllN;
        public int[] chestAllJ;
        public int[] chestAllK;
        public int chestOpened;
        public int batchFull;
        public EquipResult equip;
        public AppraiseResult appraise;
        public AppraiseResult[] appraiseAll;
        public FuseResult fuse;
        public FuseEquipResult fuseEquipDone;
        public AvatarResult avatarSet;
        public FuseEquipAllResult fuseEquipAllDone;
        public RecombResult recombDone;
        public UnequipResult unequip;
        public RerollResult reroll;
        public EnhResetResult enhreset;
        public OptResetResult optreset;
        public CraftResult craft;
        public TitleSetResult titleSet;
        public TitleClaimResult titleClaim;
        public DungeonResult dungeonDone;
        public RaidResult raidDone;
        public Pick3Open pick3Open;
        public Pick3Done pick3Done;
        public AscendResult ascend;
        public AscendResult taechoRes;
        public RefineResult refineRes;
        public QuestResult questDone;
        public AttendResult attendDone;
        /// <summary>
        /// The @ prefix lets the C# keyword lock be used as a field name, so the JSON key stays
        /// "lock".
        /// </summary>
        public LockResult @lock;
        public ChestResult chest;
        public bool nearMiss;
        public bool tutStart;
        public MkPost mkpost;
        public MkTrade mkbuy;
        public MkTrade mksold;
        public RenameResult renamed;
        public GoldChestResult goldChest;
        public FuelResult fueled;
        public ChestCraftResult chestCrafted;
        public HatchResult hatched;
        public PetEquipResult petEquipped;
        public PetFeedResult petFed;
        public PetFuseResult petFused;
        public PetFreeResult petFreed;
        public LvUp lvUp;
        public FloorUp floorUp;
        public float xpGain;
        public MkPost mkcancel;
        public SellResult sell;
        public GraidHitResult graidHit;
        public BuybackResult buybackDone;

        // 집 - 상점
        public BuyResult buy;
    }

    // 단련 — 여러 번 이어서 강화한 결과
    [Serializable] public class EnhanceBatch
    {
        /// <summary>
        /// tried never exceeds times; if the run stopped early, stopped gives the reason and broken
        /// tells whether a destruction ended it.
        /// </summary>
        public int times;             // 들어온 횟수
        public int tried;             // 실제 굴린 횟수 (중간에 멈췄으면 times보다 작음)
        public int wins;
        public int fails;
        public long spent;
        /// <summary>
        /// plusFrom and plusTo bracket the whole run, so the net change is plusTo - plusFrom, for
        /// example 7 to 10 is +3.
        /// </summary>
        public int plusFrom;          // 누적 강화 시작
        public int plusTo;            // 누적 강화 끝
        public string stopped;        // 조기 종료 사유
        public bool broken;           // 끝에 파괴로 멈췄나
    }

    /// <summary>
    /// Result of a single enhance. ok reports whether the request was accepted; attempted reports
    /// whether a roll actually happened.
    /// </summary>
    [Serializable] public class EnhanceResult
    {
        public bool guarded;          // 돌파석(GUARD) 1개 태움
        public int guardLeft;         // 남은 돌파석
        public int shards;            // 환급된 폐기석
        public string mode;
        public int slot;
        public int scrolls;            // 강화석 개수
        public bool usedScroll;        // 이번에 강화석(scroll)을 태웠나
        public bool ok;
        public bool attempted;
        public long cost;
        /// <summary>
        /// Odds used for this roll, after any scroll or guard effect has been applied.
        /// </summary>
        public float chance;
        public string reason;
    public int opt; public string optName; public string unit; public float gain; public float value; public int plus; public bool broken;

    // 파괴 결과 — 파괴 직전 정보가 같이 온다
    //   brokenId    파괴 직전에 끼고 있던 아이템
    //   consol      재료로 쌓여 들어간 것 ({id,n})
    //   brokenPlus  파괴 직전 강화치
    //   bonus       파괴 직전 무기 고유 보너스 한 줄 ({opt,optName,unit,gain})
    public bool dropped;          // 무기를 날렸나
    /// <summary>
    /// The drop fields describe the weapon that was lost through dropped, and what its option was
    /// worth.
    /// </summary>
    public int dropFrom; public int dropOpt; public string dropOptName; public string dropUnit; public float dropAmount;
    /// <summary>
    /// These fields hold the state just before destruction so the UI can show what was lost. They
    /// are only meaningful when broken is true.
    /// </summary>
    public string brokenId; public ConsolItem consol; public int brokenPlus; public EnhanceBonus bonus; public float breakChance;
}
    [Serializable] public class EnhanceBonus { public int opt; public string optName; public string unit; public float gain; public int plus; }
    [Serializable] public class EquipResult { public bool ok; public string id; public bool swapped; public int slot; public string reason; }
    [Serializable] public class Drop { public string id; public int count; }
    [Serializable] public class ConsolItem { public string id; public int n; }

    // 아바타 (보낸 사람)
    [Serializable] public class AvatarResult { public bool ok; public int avatar; public string reason; }

    // 재조합 (누적 재료로 아이템 통째 만들기)
    [Serializable] public class RecombResult { public bool ok; public string[] used; public string reward; public int rarity; public string reason; }

    // 숙련공 렌치 (무기 일괄 ±1단계)
    [Serializable] public class FuseEquipOne { public int rarity; public int tier; public bool burst; public string reward; public string[] used; }
    /// <summary>
    /// n counts the results in results, one FuseEquipOne for each weapon processed.
    /// </summary>
    [Serializable] public class FuseEquipAllResult { public bool ok; public int n; public FuseEquipOne[] results; public string reason; }
    [Serializable] public class FuseEquipResult { public bool ok; public string[] used; public int tier; public bool burst; public string reward; public int rarity; public string reason; }
    /// <summary>
    /// Groups identical fuse outcomes together, with n giving how many times each one occurred.
    /// </summary>
    [Serializable] public class FuseAgg { public string reward; public int tier; public bool burst; public int n; }

    [Serializable] public class FuseResult
    {
        public bool ok;
        public string id;        // 뭘 모았나
        public int used;         // 몇 개 태웠나
        public int tier;
        public bool burst;
        public string reward;    // 실제로 나온 것
        public string reason;
    }
    [Serializable] public class RefineResult
    {
        public bool ok;
        public string id;
        public int from;
        public int star;
        public bool success;
        public string ore;
        public int oreN;
        public long gold;
        /// <summary>
        /// chance is the odds that were just rolled. nextChance is the odds for the next star,
        /// which the UI can show before another attempt.
        /// </summary>
        public float chance;          // 이번에 굴린 성공확률
        public float nextChance;      // 한 단계 더 오르려면
        public int slot;
        public string reason;
    }

    // 감정 결과 (단일 / 묶음)
    [Serializable] public class AppraiseResult
    {
        public bool ok;
        public string id;
        public float[] roll;
        public string reason;
        /// <summary>
        /// top and tier give a quick summary of roll so the UI does not have to rescan it.
        /// </summary>
        public float top;      // 이번 감정에서 제일 높게 뜬 옵션
        public int tier;       // 그 수치가 속한 구간
    }
    // 리롤 — 옵션 수치 다시 굴림
    [Serializable] public class RerollResult
    {
        public bool ok;
        public string id;
        /// <summary>
        /// before and roll line up by option index, so roll[i] - before[i] gives how much each
        /// option changed.
        /// </summary>
        public float[] before;     // 굴리기 전 수치
        public float[] roll;       // 굴린 뒤 수치
        public int plus;
        public string reason;
        public float top;
        public int tier;
    }

    [Serializable] public class QuestResult { public bool ok; public string which; public string name; public string reward; public int count; public string reason; }

    // 출석
    //   bonuses   이번에 추가로 나온 보상
    //   extras    따로 실렸던 보상
    [Serializable] public class AttendResult
    {
        public bool ok;
        public int streak;          // 이어진 일수
        public int cell;            // 몇 번째 칸에 섰나
        public string reward;
        public int count;
        /// <summary>
        /// The single bonus field is still filled for older readers. Newer code should also read
        /// bonuses, rewards and extras.
        /// </summary>
        public string bonus;        // (구버전 호환 — 한 번에 하나만 실리던 시절 필드)
        public string[] bonuses;    // 더 받은 보상
        public RewardItem[] rewards; // 스택형 추가 보상
        public AttendExtra[] extras; // 따로 실린 보상
        public string reason;       // ok==false 사유
    }

    // 따로 실린 보상 하나 (AttendResult.extras)
    [Serializable] public class AttendExtra { public string id; public int n; public string why; }

    // 이름 바꾸기 — free면 골드가 안 나간다
    [Serializable] public class RenameResult { public bool ok; public string name; public long cost; public bool free; }

    // 광석상자 제작 - 단건과 여러 개 공용 (tries/made/failed/oreUsed는 여러 개일 때)
    //   id/oreId/oreN — 단건일 때
    //   tries — 몇 번 굴렸나
    [Serializable] public class ChestCraftResult
    {
        public bool ok;
        public bool success;
        public string id;
        public string oreId;
        public int oreN;
        public int today;
        public int cap;
        /// <summary>
        /// p is the per-try success odds. In a batch, made + failed would normally equal tries.
        /// </summary>
        public float p;
        public string reason;
        public int tries;
        public int made;
        public int failed;
        public int oreUsed;
    }

    // 알 부화
    //   first  이번이 처음으로 받은 펫인가
    //   pet    새로 나온 펫 (PetRow 모양 그대로)
    [Serializable] public class HatchResult
    {
        public bool ok;
        public bool first;
        public PetRow pet;
        public string egg;
        public string reason;
    }

    // 장착 교체
    //   u    장착한 펫
    //   off  밀려난 펫 ("" 면 비었던 칸에 들어갔다)
    //   pet  장착한 펫 (PetRow)
    [Serializable] public class PetEquipResult { public bool ok; public string u; public string off; public PetRow pet; }

    // 먹이 주기
    //   u           먹인 펫
    //   value       차올린 경험치
    //   lvFrom/lvTo 올랐으면 두 값이 다르다
    //   pet         갱신된 펫 (PetRow)
    [Serializable] public class PetFeedResult
    {
        public bool ok;
        public string u;
        public long value;
        public int lvFrom;
        public int lvTo;
        public PetRow pet;
    }

    // 펫 합성
    //   up   성공이면 true, 실패면 false
    //   pet  결과 펫
    [Serializable] public class PetFuseResult { public bool ok; public bool up; public float chance; public PetRow pet; }

    // 펫 놓아주기
    [Serializable] public class PetFreeResult { public bool ok; public PetRow pet; }

    // work/report/lvup 공용
    [Serializable] public class LvUp { public int from; public int to; public LvReward[] rewards; }
    [Serializable] public class LvReward { public string id; public int n; public int lv; }
    [Serializable] public class FloorUp { public int n; public int from; public string name; public string desc; public bool notice; }

    [Serializable] public class FuelResult { public bool ok; public string id; public int lots; public long until; public float hours; public int used; public string reason; }
    [Serializable] public class GoldChestResult
    {
        public bool ok;
        public string act;
        public long @base;
        public int minutes;
        public float mul;
        public int mulIdx;
        public long amount;        // 현재 금액
        public bool win;
        /// <summary>
        /// doublesLeft limits how many more double-or-nothing rounds can be played on this chest.
        /// </summary>
        public int doublesLeft;
        public int doubles;
        public string reason;
    }

    // 잠금
    [Serializable] public class LockResult { public bool ok; public string id; public bool @lock; public string reason; }

    // 칭호
    [Serializable] public class TitleSetResult { public bool ok; public string title; public string name; public string reason; }

    // 던전
    //   ratio  적에게 가한 피해가 적 HP의 몇 배였나
    //   dmg    내 히트별 피해
    //   crits  그중 치명타였던 히트
    [Serializable] public class DungeonResult
    {
        public bool ok;
        public string id;
        public string name;
        public string boss;
        public long hp;
        public bool win;
        public bool ticket;
        /// <summary>
        /// For example, dealing 1,500 damage to a boss with 1,000 HP gives a ratio of 1.5.
        /// </summary>
        public float ratio;         // 가한 피해 / 적 HP
        public int seconds;         // 걸린 시간
        public int[] dmg;           // 내 히트별 피해
        /// <summary>
        /// crits is indexed like dmg, so crits[i] marks whether hit i was critical.
        /// </summary>
        public bool[] crits;        // 그중 치명타인 히트
        public long gold; public int left; public int tickets; public DungeonReward reward;
        public string reason;       // ok==false일 때
        /// <summary>
        /// wdayLeft applies only when wday is true.
        /// </summary>
        public bool wday; public int wdayLeft;     // 이번에 친 게 주간 지정 던전이었나 / 그 요일에 남은 횟수
    }

    // 던전 보상 덩어리 하나
    [Serializable] public class DungeonReward
    {
        public string id;
        public string label;
        public int n;
        public bool rare;
    }

    // 선택지 — 상자를 주면 후보가 나오고, 하나를 고른다
    [Serializable] public class Pick3Open
    {
        public bool ok;
        /// <summary>
        /// When resumed is true, cands comes from a pick that was already open and no new chest was
        /// used.
        /// </summary>
        public bool resumed;        // 열린 선택지가 있어서 돌려줬다(새로 연 게 아니다)
        public string[] cands;
        public string chest;        // 비운 상자 id
        public string reason;
    }
    [Serializable] public class Pick3Done { public bool ok; public string reward; public int i; public string[] cands; public string reason; }

    // 레이드
    //   killed    이번에 보스를 잡았나
    //   hpMax     보스 최대 HP
    //   hpBefore  이번 히트를 치기 전 보스 HP
    //   hpAfter   이번 히트가 끝난 뒤 보스 HP
    //   total     총 피해
    //   gold      기여 비례 보상
    //   myDmg     내 피해 합
    //   seconds   걸린 시간
    //   phaseFrom/phaseTo  페이즈 경계
    //   rank/joined/left/tickets/myShare  기여도 패널
    //   dmg       내 히트마다 누가(who) 얼마(d) 치명타였나(crit)
    [Serializable] public class RaidHit { public string who; public long d; public bool crit; }
    [Serializable] public class RaidResult
    {
        public bool ok;
        public bool ticket;
        public bool killed;
        public string id;
        public string name;
        public string boss;
        public string reason;
        public long hpMax;
        public long hpBefore;
        /// <summary>
        /// The damage done by this hit is hpBefore - hpAfter, and killed matches hpAfter reaching
        /// zero.
        /// </summary>
        public long hpAfter;
        public long total;
        public long gold;
        public long myDmg;
        public int seconds;
        public int phaseFrom;
        public int phaseTo;
        public int rank;
        public int joined;
        public int left;
        public int tickets;
        public float myShare;
        public RaidHit[] dmg;
        public bool[] crits;
    }

    // 칭호 — 조건 충족분 받기
    [Serializable] public class TitleClaimResult
    {
        public bool ok;
        public string id;
        public string name;
        public int tier;
        public RewardItem[] reward;
        public string reason;
    }

    // 제련
    [Serializable] public class CraftResult { public bool ok; public string reward; public string reason; }

    // 승급
    [Serializable] public class AscendResult { public bool ok; public string reward; public string[] used; public bool burst; public int prism; public string reason;
        /// <summary>
        /// prism is the number of breakthrough stones left. fails is the accumulated failure count
        /// that feeds into nextChance.
        /// </summary>
        public int fails; public float nextChance; public int refund; }  // prism = 남은 폐기석

    // 옵션 재설정
    [Serializable] public class OptResetResult
    {
        public bool ok;
        public string id;        // 어떤 무기
        public int opt;          // OPT_* 인덱스
        public string optName;
        public string unit;      // "%" / "px"
        /// <summary>
        /// value is the enhancement amount that was refunded, and count is how many shards were
        /// used to do it.
        /// </summary>
        public float value;      // 환급한 강화치
        public int count;        // 태운 폐기석
        public int plusBefore;
        public int plus;
        public string reason;
    }

    // 강화 초기화
    [Serializable] public class EnhResetResult
    {
        public bool ok;
        public string id;
        public int plusBefore;
        /// <summary>
        /// These are snapshots from before the reset, so the UI can compare them with the zeroed
        /// state.
        /// </summary>
        public float[] optBefore;
        public float[] bonBefore;
        public string reason;
    }

    // 장착 해제
    [Serializable] public class UnequipResult { public bool ok; public string id; public string reason; }

    // 거래소
    [Serializable] public class MkPost { public string id; public int count; public long price; }
    [Serializable] public class MkTrade { public string id; public int count; public long price; public long gain; public string buyer; public string seller; }
    [Serializable] public class Listing
    {
        public string id;
        public string sellerName;
        public ItemStack lot;
        public long price;
        /// <summary>
        /// until is a server timestamp; an unsold lot goes back to the seller at that time.
        /// </summary>
        public long until;     // 다 팔리지 않고 남으면 이 시각에 돌아간다
        public bool mine;      // 내가 올린 것
    }
    [Serializable] public class MkPacket
    {
        /// <summary>
        /// fee is a fraction, so 0.1 means 10% is taken from the sale price.
        /// </summary>
        public float fee;         // 수수료율
        public int hours;         // 보관 기간
        public int maxListings;   // 캐릭터당 최대 동시 판매 건수
        public Listing[] listings;
        public Listing[] mine;
        public MkLast[] last;     // 최근 거래
    }
    [Serializable] public class MkLast { public string id; public long price; public int count; public int plus; public long at; }

    // 랜덤 상자 - 석상(mimic) 꽝 / 잭팟 결과
    [Serializable] public class ChestResult
    {
        public bool ok;
        public string reward;
        public int count;
        public string chest;
        public bool mimic;
        public int jackpot;
        public string reason;
    }

    /// <summary>
    /// swapId and swapN describe items traded in for the purchase. cost is the total charged,
    /// normally each × count.
    /// </summary>
    [Serializable] public class BuyResult { public bool ok; public string id; public int count; public string swapId; public int swapN; public long each; public long cost; public string reason; }

    // graid 히트 결과
    // boss/bossId는 스테이지가 넘어갔을 때만 실린다
    // hitDmg/hitCrit은 이번 히트의 명중별 피해/치명타
    [Serializable] public class GraidHitResult
    {
        public bool ok;
        public long dmg;
        public long gold;
        public int crits;
        public int hits;
        public int stageFrom;
        public int stageTo;
        public int left;
        public float pct;
        public float mul;
        public string boss;
        /// <summary>
        /// boss and bossId are only filled when the stage advanced, so null means the boss is
        /// unchanged.
        /// </summary>
        public string bossId;
        public long before;     // 때리기 직전 보스 HP
        public long hp0;        // 이 스테이지 입장시 보스 HP
        /// <summary>
        /// hitDmg and hitCrit line up by index, and their length matches hits.
        /// </summary>
        public long[] hitDmg;
        public bool[] hitCrit;
    }

    [Serializable] public class BuybackResult { public bool ok; public string id; public int plus; public long price; }

    // 잡화(consumable) 팔기
    [Serializable] public class SellResult
    {
        public bool ok;
        public string id;
        public int count;
        /// <summary>
        /// gross = payout + fee. For example, 1,000 gross at a 10% fee gives 900 payout and 100
        /// fee.
        /// </summary>
        public long gross;     // 단가 × 판 수
        public long payout;    // 수수료 제외
        public long fee;
        public string reason;
        public string[] sold;
    }
}
