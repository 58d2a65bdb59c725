using System;
using System.Collections.Generic;

namespace TalleNo.Core
{
    /// <summary>
    /// 아이템 등급 — 서버는 int로 보낸다(0 일반 … 8 태초). 값이 클수록 높은 등급이라 &gt;= 로 비교한다.
    /// 같은 등급의 다른 이름(Common, 레어/Rare, 황금/Legend, Myth/Mythical)은 같은 값이다.
    /// </summary>
    public enum Rarity
    {
        일반 = 0, Common = 일반,
        고급 = 1,
        희귀 = 2, 레어 = 희귀, Rare = 희귀,
        에픽 = 3,
        전설 = 4, 황금 = 전설, Legend = 전설,
        신화 = 5, Myth = 신화, Mythical = 신화,
        아티팩트 = 6,
        스페셜 = 7,
        태초 = 8,
    }

    // 아이템 종류 — 서버 표의 kind 문자열("equip", "ore", …)을 읽은 것. 재료(Material)는 광석의 다른 이름이다.
    public enum ItemKind { None, Ore, Chest, Scroll, Ticket, Equip, Costume, Egg, Pet, Material = Ore }

    // 장비 칸 — 번호는 도감의 "슬롯 번호 순서의 이름"대로(곡괭이 0 … 신발 7). None(-1)은 "칸 없음", 강화·파괴 결과에서는 곡괭이 본체
    public enum EquipSlot { None = -1, Pickaxe, Glove, Helmet, Belt, Necklace, Pet, Costume, Boots }

    // 아이템 표 한 줄 — prog 패킷의 items[] 원소
    [Serializable] public class ItemDef
    {
        public string id;
        public string name;
        public string kind;           // "equip" / "ore" / "chest" … (Kind가 읽는다)
        public int rarity;            // Rarity 값
        public int slot;              // EquipSlot 값 (장비만)
        public long price;            // 판매가 (0 = 상점에서 안 받는다)
        public long shop;             // 상점 구매가 (0 = 상점에 없다)
        public bool noSell;
        public bool noShop;           // 광석 — 골드로 살 수 없다
        public string swapId;         // 교환 재료
        public int swapN;             // 교환 재료 개수 (0 = 교환 없음)
        public int swapGold;          // 교환 1개의 골드 가치
        public float drop;            // 채굴 드롭 확률 (0 = 안 나온다)
        /// <summary>
        /// Appraisal range per option, indexed by PickOption. When max equals min the option is
        /// fixed at that value; an item with any wider range has to be appraised.
        /// </summary>
        public float[] optMin;        // 옵션별 감정 범위 아래 끝
        public float[] optMax;        // 옵션별 감정 범위 위 끝

        public ItemKind Kind
        {
            get
            {
                ItemKind k;
                return !string.IsNullOrEmpty(kind) && Enum.TryParse(kind, true, out k) ? k : ItemKind.None;
            }
        }
        public Rarity Rarity => (Rarity)rarity;
        public EquipSlot Slot => (EquipSlot)slot;

        public bool CanAppraise
        {
            get
            {
                if (optMin == null || optMax == null) return false;
                for (int i = 0; i < optMin.Length && i < optMax.Length; i++)
                    if (optMax[i] > optMin[i]) return true;
                return false;
            }
        }
    }

    /// <summary>
    /// 아이템 표 — 서버가 prog 패킷의 items[]로 보내 준다. 표가 오기 전(Ready == false)에는 비어 있다.
    /// 모르는 id는 Get이 null, NameOf가 id 그대로, RarityOf가 일반이다.
    /// </summary>
    public static class Items
    {
        static readonly List<ItemDef> _all = new List<ItemDef>();
        static readonly Dictionary<string, ItemDef> _byId = new Dictionary<string, ItemDef>();

        // 등급 부스러기 — 교환소 재료 (강화가 터지면 나온다)
        public const string ShapeBits = "shard_enh";

        public static bool Ready { get; private set; }

        // 서버 표 순서 그대로
        public static IEnumerable<ItemDef> All => _all;

        /// <summary>
        /// Replaces the whole table. Null rows and rows without an id are dropped; a later row
        /// with the same id wins.
        /// </summary>
        public static void SetTable(ItemDef[] items)
        {
            _all.Clear();
            _byId.Clear();
            if (items != null)
                foreach (var d in items)
                {
                    if (d == null || string.IsNullOrEmpty(d.id)) continue;
                    _all.Add(d);
                    _byId[d.id] = d;
                }
            Ready = _all.Count > 0;
        }

        public static ItemDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            ItemDef d;
            return _byId.TryGetValue(id, out d) ? d : null;
        }

        /// <summary>
        /// A placeholder id for "some item of this rarity" (shown as ??? with that rarity's
        /// colours). Ids starting with '*' are never in the table.
        /// </summary>
        public static string Unknown(Rarity r) { return "*" + (int)r; }

        // Unknown이 만든 id면 그 등급, 아니면 -1
        static int UnknownRarity(string id)
        {
            int r;
            return id != null && id.Length > 1 && id[0] == '*' && int.TryParse(id.Substring(1), out r) ? r : -1;
        }

        public static string NameOf(string id)
        {
            var d = Get(id);
            if (d != null && !string.IsNullOrEmpty(d.name)) return d.name;
            if (UnknownRarity(id) >= 0) return "???";
            return id ?? "";
        }

        public static Rarity RarityOf(string id)
        {
            var d = Get(id);
            if (d != null) return d.Rarity;
            int r = UnknownRarity(id);
            return r >= 0 ? (Rarity)r : Rarity.일반;
        }

        public static bool CanAppraise(string id)
        {
            var d = Get(id);
            return d != null && d.CanAppraise;
        }

        // 감정 전 옵션 값 — 범위 아래 끝 (고정 옵션이면 그 값)
        public static float BaseOption(string id, PickOption o)
        {
            var d = Get(id);
            return d != null ? At(d.optMin, o) : 0f;
        }

        // 옵션 감정 범위 — 모르는 아이템이나 없는 옵션은 0~0
        public static void Range(string id, PickOption o, out float min, out float max)
        {
            var d = Get(id);
            min = d != null ? At(d.optMin, o) : 0f;
            max = d != null ? At(d.optMax, o) : 0f;
        }

        // 없거나 짧은 배열은 0
        static float At(float[] a, PickOption o) { int i = (int)o; return (a != null && i >= 0 && i < a.Length) ? a[i] : 0f; }
    }
}
