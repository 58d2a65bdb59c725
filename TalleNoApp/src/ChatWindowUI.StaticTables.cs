/*
 * Keeps the window's fixed lookup tables, which the static constructor fills once, and a set of
 * small helpers. The helpers are easing curves, a cart-slide position, number and percent
 * formatting, UI Toolkit builders, Painter2D strokes, a memory-size probe and two bag sort keys.
 * Small structs such as PathPaint, MemTotals, EcgWave and ChestPopBody carry shared state into the
 * static helpers by ref. Many tables are parallel arrays read by the same index, so their lengths
 * must stay in step. Only ChestRow, BagGroup and WeightOf touch instance state, through _tip and
 * _s.bag.
 */
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Runs once, before the first use of any ChatWindowUI static member. Arrays that share a
        /// prefix (ApWord*, Bonus*, Grade*, Wow*) are read by a shared index, so adding an entry to
        /// one means adding it to each of its siblings.
        /// </summary>
        static ChatWindowUI()
        {
            // ApWords and ApWordCols each hold four entries, and the color at index i goes with
            // the word at index i.
            ApWords = new string[] { "아쉬워요", "괜찮아요", "훌륭해요", "완벽 감정!" };
            ApWordCols = new Color[] { new Color32(122, 138, 151, 255), new Color32(47, 168, 79, 255), new Color32(240, 140, 0, 255), new Color32(224, 57, 57, 255) };
            // Nine points that step from (170, 240) toward the origin; the last point is exactly
            // (0, 0).
            ApPath = new Vector2[] { new Vector2(170f, 240f), new Vector2(110f, 140f), new Vector2(45f, 50f), new Vector2(-40f, 25f), new Vector2(-30f, -45f), new Vector2(45f, -38f), new Vector2(55f, 35f), new Vector2(-20f, 35f), new Vector2(0f, 0f) };
            // ApChipAt and ApChipK both have three entries and pair up by index.
            ApChipAt = new Vector2[] { new Vector2(-120f, -54f), new Vector2(122f, -14f), new Vector2(-116f, 50f) };
            ApChipK = new float[] { 0.35f, 0.6f, 0.82f };
            // The texture cache starts empty; it is created here so that one shared dictionary
            // lives for the lifetime of the class.
            _fxWhite = new Dictionary<Texture2D, Texture2D>();
            // BonusCol, BonusDark and BonusIcon are three-entry parallel tables. Each dark color
            // is a deeper shade of the bright color at the same index.
            BonusCol = new Color[] { new Color32(255, 199, 51, 255), new Color32(255, 96, 80, 255), new Color32(80, 220, 130, 255) };
            BonusDark = new Color[] { new Color32(150, 96, 10, 255), new Color32(150, 30, 30, 255), new Color32(20, 110, 60, 255) };
            BonusIcon = new string[] { "ui/gold_coin", "ui/flame", "items/chest" };
            SkinTcol = new uint[] { 10134961u, 2270301u, 2981881u, 10173920u, 15247360u, 15218301u, 561586u, 11828223u };
            DowName = new string[] { "일", "월", "화", "수", "목", "금", "토" };
            FxGold = new Color(1f, 0.82f, 0.1f);
            FxRed = new Color(0.9f, 0.2f, 0.16f);
            FxBlue = new Color(0.25f, 0.55f, 1f);
            FxGray = new Color(0.55f, 0.6f, 0.66f);
            FxOrange = new Color(1f, 0.55f, 0.05f);
            ForgeTabNames = new string[] { "장비 합성", "재조합", "광석 조합", "승급", "상자 제작" };
            // Stops given as (position, color) pairs, with positions rising from 0 to 1. The
            // colors run from near-black red up to pale yellow-white.
            HeatRamp = new (float, Color)[]
            {
                (0f, new Color32(58, 13, 5, 255)),
                (0.25f, new Color32(143, 29, 6, 255)),
                (0.5f, new Color32(224, 71, 10, 255)),
                (0.72f, new Color32(255, 154, 31, 255)),
                (0.88f, new Color32(255, 211, 90, 255)),
                (1f, new Color32(255, 244, 207, 255)),
            };
            // A second stop table built the same way, with four stops from 0 to 1 in a gold range.
            GoldRamp = new (float, Color)[]
            {
                (0f, new Color32(154, 100, 16, 255)),
                (0.45f, new Color32(255, 201, 58, 255)),
                (0.8f, new Color32(255, 240, 160, 255)),
                (1f, new Color32(255, 243, 184, 255)),
            };
            // Six ascending multipliers, from 1 up to 50.
            GcMulsFallback = new float[] { 1f, 2f, 3f, 5f, 10f, 50f };
            PetRarNames = new string[] { "일반", "고급", "희귀", "에픽", "전설", "신화", "아티팩트", "스페셜" };
            LvBlue = new Color(0.3f, 0.47f, 0.95f);
            FloorTeal = new Color(0.16f, 0.62f, 0.55f);
            // Each tuple is (key, display name, description text), and there are seven sources in
            // all.
            XpSrcNames = new (string, string, string)[]
            {
                ("mine", "채굴", "틱마다 1 · 크리티컬 +1 · 미접속 0.3"),
                ("enhance", "강화", "시도 5 · 성공 +5"),
                ("fuse", "광석 조합", "묶음마다 3"),
                ("chest", "상자 열기", "하나에 2"),
                ("dungeonDone", "던전", "도전 30 · 클리어 +30"),
                ("questDone", "일일 퀘스트", "받을 때 20"),
                ("attendDone", "출석", "50"),
            };
            GuildColors = new Color32[] { new Color32(254, 229, 0, 255), new Color32(125, 211, 252, 255), new Color32(253, 164, 175, 255), new Color32(196, 181, 253, 255), new Color32(134, 239, 172, 255), new Color32(253, 186, 116, 255), new Color32(165, 243, 252, 255), new Color32(253, 230, 138, 255) };
            // A single Random is created here and shared across every use of _mournRnd, rather
            // than a new one per call.
            _mournRnd = new System.Random();
            NcDark = new Color(0.043f, 0.067f, 0.1f);
            // Each tuple is (key, title, description, accent color), covering four kinds.
            NotifyKinds = new (string, string, string, Color32)[]
            {
                ("disp", "파견 복귀", "파견 나간 광부가 돌아오면", new Color32(34, 164, 93, 255)),
                ("rob", "광차 털림", "누가 내 광차를 뒤지기 시작하면 (5분 안에 막아야 해요)", new Color32(224, 57, 57, 255)),
                ("raid", "월드 레이드 등장", "흑요석 드래곤이 깨어나면", new Color32(139, 108, 255, 255)),
                ("sold", "거래소 판매", "내가 올린 물건이 팔리면", new Color32(232, 168, 0, 255)),
            };
            // Eight rows of six floats each. Code that indexes a row should expect exactly six
            // values.
            FrontLayout = new float[][]
            {
                new float[] { 25.5f, 25.5f, 61f, 57f, 94f, 30.5f },
                new float[] { 26f, 26f, 60f, 55.5f, 94.5f, 30f },
                new float[] { 26.5f, 26f, 59.5f, 56f, 94f, 30.5f },
                new float[] { 26.5f, 25f, 58.5f, 54.5f, 92.5f, 33f },
                new float[] { 27.5f, 25.5f, 57f, 53.5f, 94.5f, 26f },
                new float[] { 28f, 26f, 56.5f, 53f, 97f, 22.5f },
                new float[] { 30f, 27f, 52.5f, 51.5f, 98.5f, 23f },
                new float[] { 30f, 27f, 53.5f, 51.5f, 98.5f, 22.5f },
            };
            RainbowCols = new Color[] { new Color(1f, 0.37f, 0.37f), new Color(1f, 0.85f, 0.3f), new Color(0.3f, 1f, 0.53f), new Color(0.3f, 0.65f, 1f), new Color(0.77f, 0.42f, 1f), new Color(1f, 1f, 1f) };
            StampText = new string[] { "COMMON", "UNCOMMON", "RARE", "EPIC", "LEGENDARY!", "MYTHIC!!", "ARTIFACT!!!" };
            RaidColor = new Color(0.66f, 0.56f, 1f);
            // Sixteen steps in all. The first argument is an element id, and several steps reuse
            // the same id, such as btn-plus and btn-bag. Only the two hands-on steps pass true as
            // the last argument. The final step has an empty id.
            TutSteps = new TutStep[]
            {
                new TutStep("notice", "채굴 현황", "여기가 광산 현황판이에요. 10초마다 골드가 들어오고, 접속 중에는 하루 9시간 동안 효율 150%, 그 뒤로는 100%, 게임을 꺼 두면 30%로 계속 캐요. 효율 옆 작은 불꽃을 눌러 광석을 태우면 정해진 시간 동안 효율이 더 올라가요.", false),
                new TutStep("notice-xp", "광부 레벨", "채굴·강화·상자·던전, 뭘 해도 경험치가 쌓여요. 레벨이 오르면 채굴 골드와 파밍률이 영구히 올라가고, 10레벨마다 상자나 펫 알을 드려요. 경험치 바를 누르면 자세히 볼 수 있어요.", false),
                new TutStep("hdr-avatar", "광산 층", "뒤에 깔린 그림이 지금 캐고 있는 층이에요. 총 채굴 골드가 쌓이면 더 깊은 층으로 내려가고, 층마다 나오는 광석이 좋아지고 상자·펫 알 확률도 올라요. 눌러서 다음 층까지 얼마나 남았는지 보세요.", false),
                new TutStep("btn-disp", "파견", "광부를 갱도로 보내 재료를 캐 오게 해요. 장소와 시간을 골라 보내면, 돌아온 재료는 광차에 실려요. 광차는 오래 둘수록 가득 차지만 다른 광부가 털어 갈 수도 있어요 — 이 아이콘에 빨간 점이 뜨면 누군가 뒤지는 중이니 5분 안에 들어와 막으세요!", false),
                new TutStep("btn-market", "상점 · 거래소 · 시세", "광석은 시세가 오르내려요 — 쌀 때 사서 비쌀 때 파는 재미가 있어요. 남는 장비는 아이템 상점에 팔거나 거래소에 올려 다른 광부에게 넘길 수 있어요.", false),
                new TutStep("btn-pick", "길드", "최대 20명이 함께하는 길드에 들어가 보세요. 아래 입력칸 옆 [길드] 탭은 길드원끼리만 보는 채팅이고, 매주 길드 레이드에서 다른 길드와 누가 보스를 더 깎는지 겨뤄 보상을 받아요.", false),
                new TutStep("btn-quest", "퀘스트 · 출석", "매일 퀘스트 셋을 다 하면 장비 상자! 출석은 매일 한 번, 달력 칸을 채우면 큰 보상이 있어요.", false),
                new TutStep("btn-lupin", "루팡 모드", "회사나 학교에서 몰래 하고 싶을 땐 이 가면 단추! 창이 작은 카드로 바뀌어 골드 · 광차 · 채팅만 보여요. 가면을 다시 누르면 원래 창으로 돌아와요.", false),
                new TutStep("btn-plus", "장비 강화", "곡괭이를 강화하면 10초당 골드가 늘어요. 일반 강화는 조금씩 확실하게, 랜덤 강화는 크게 오를 수도 있어요. +10마다 보너스 룰렛! 곡괭이 말고 다른 부위도 강화할 수 있어요.", false),
                new TutStep("btn-forge", "조합", "모루에서는 장비를 키워요 — 같은 등급 장비 셋을 합쳐 윗 등급 노리기, 부위 바꾸는 재조합, 광석 열 개를 윗 광석으로, 신화 셋을 아티팩트로 · 아티팩트 셋과 월장석으로 태초로 승급, 신화 이상 장비에 별을 새기는 재련, 그리고 광석으로 상자·펫 알 만들기.", false),
                new TutStep("btn-dungeon", "던전", "1분 동안 보스를 때려 체력을 깎을수록 보상이 커져요. 던전은 하루 세 번, 요일 던전은 요일마다 보상이 달라요(펫 알 · 골드 · 강화 재료). 레이드 탭에서는 모두가 함께 잡는 용과, 매주 길드끼리 겨루는 길드 레이드가 열려요.", false),
                new TutStep("btn-bag", "가방", "캔 광석과 상자, 장비가 여기 모여요 — 캐는 순간 작은 그림이 이 가방으로 쏙 들어가요. 상자는 눌러서 열고, 장비는 감정한 뒤 끼우세요. 내 레벨과 능력치도 여기서 한눈에 볼 수 있어요.", false),
                new TutStep("btn-pet", "펫", "펫 알을 부화하면 펫이 생겨요. 종마다 가장 좋은 한 마리의 특기가 보유 효과로 적용돼요 — 파밍률, 크리티컬, 상자 확률 같은 것들이요. 광석을 먹여 키우고, 같은 등급 셋은 합쳐서 윗 등급을 노려요. 깊은 층에서만 나오는 '이상한 알'에서는 신화급 펫도 나와요!", false),
                new TutStep("btn-plus", "직접 해 보기 ① 강화", "아래 강화 단추를 눌러 곡괭이를 랜덤 강화해 보세요. 이번 한 번은 공짜예요!", true),
                new TutStep("btn-bag", "직접 해 보기 ② 보물상자", "보물상자를 하나 드렸어요. 가방을 열고 상자를 눌러 [열기] 해 보세요.", true),
                new TutStep("", "아깝다…", "한 칸만 더 갔으면 신화 곡괭이였는데 석탄 한 조각이라니! 상자는 늘 이런 맛이에요. 창 밖 알림(좋은 아이템 · 파견 복귀 · 광차 털림)은 오른쪽 위 메뉴 > 알림 설정에서 고를 수 있어요. 궁금한 게 생기면 채팅으로 물어보세요 — 다른 광부들이 알려 줄 거예요. 이제 진짜 채굴을 시작해 볼까요?", false),
            };
            // Starts as StyleKeyword.Null, which means no inline style value is set until
            // something else assigns a font.
            BoldFont = StyleKeyword.Null;
            // A HashSet so that membership checks by element id are cheap. It lists eight header
            // ids.
            HeaderButtons = new HashSet<string> { "btn-min", "btn-lupin", "btn-close", "btn-disp", "btn-market", "btn-pick", "btn-quest", "btn-menu" };
            TierNames = new string[] { "일반", "고급", "희귀", "에픽", "전설", "스페셜" };
            EnhSlots = new EquipSlot[] { EquipSlot.Pickaxe, EquipSlot.Glove, EquipSlot.Necklace, EquipSlot.Helmet, EquipSlot.Belt, EquipSlot.Boots };
            BagSortNames = new string[] { "기본", "등급순", "부위순" };
            _bandTex = new Dictionary<int, Texture2D>();
            BonusColor = new Color(0.85f, 0.45f, 0f);
            InkColor = new Color32(51, 65, 77, 255);
            MaxRollColor = new Color32(224, 57, 57, 255);
            // GradeNames, GradeColors and GradeColorsDark are five-entry parallel tables, ordered
            // from the lowest grade to the highest.
            GradeNames = new string[] { "최하", "하", "중", "상", "최상" };
            GradeColors = new Color[] { new Color32(45, 127, 249, 255), new Color32(79, 179, 232, 255), new Color32(47, 168, 79, 255), new Color32(240, 140, 0, 255), new Color32(224, 57, 57, 255) };
            GradeColorsDark = new Color[] { new Color32(127, 180, 255, 255), new Color32(142, 219, 255, 255), new Color32(124, 240, 142, 255), new Color32(255, 184, 74, 255), new Color32(255, 122, 122, 255) };
            // Each Wow* table has five entries. Index 0 is zero in every table, and no table's
            // values go down as the index rises.
            WowVeil = new float[] { 0f, 0.2f, 0.3f, 0.4f, 0.5f };
            WowRayN = new int[] { 0, 16, 20, 24, 28 };
            WowRayA = new float[] { 0f, 0.3f, 0.38f, 0.45f, 0.55f };
            WowRay2A = new float[] { 0f, 0f, 0.22f, 0.3f, 0.38f };
            WowGlowA = new float[] { 0f, 0.3f, 0.4f, 0.55f, 0.7f };
            WowStars = new int[] { 0, 15, 25, 40, 60 };
            WowDust = new int[] { 0, 10, 18, 30, 45 };
            WowParts = new int[] { 0, 30, 50, 70, 100 };
            WowRings = new int[] { 0, 2, 3, 3, 4 };
            WowFlash = new float[] { 0f, 0f, 0.35f, 0.55f, 0.7f };
            WowSpin = new float[] { 0f, 16f, 20f, 24f, 30f };
        }

        /// <summary>
        /// Only fixes the other two FK arguments at 2.3 and 1.15.
        /// </summary>
        internal static float AscendWave(float tt) => FK(tt, 2.3f, 1.15f);

        /// <summary>
        /// A quintic ease-out clamped to 0..1. For example, k = 0.5 gives 1 - 0.5^5 = 0.96875.
        /// </summary>
        internal static float EaseOut5(float k)
        {
            k = Mathf.Clamp01(k);
            return 1f - Mathf.Pow(1f - k, 5f);
        }

        /// <summary>
        /// Slides from x = -160 to x = 190 while tt runs from 0.3 to 1.7, using a 2.2-power
        /// ease-out. After that a sine bump of up to 6 fades out over 0.35. For example, tt = 1.0
        /// gives u = 0.5 and x ≈ -160 + 350 × 0.782 ≈ 113.8, while tt = 1.875 adds sin(π/2) × 6 ×
        /// 0.5 = 3. From tt = 2.05 on the bump is 0, so x stays at 190.
        /// </summary>
        internal static float CartX(float tt)
        {
            float u = Mathf.Clamp01((tt - 0.3f) / 1.4000001f);
            return Mathf.Lerp(-160f, 190f, 1f - Mathf.Pow(1f - u, 2.2f))
                   + (tt > 1.7f ? Mathf.Sin(Mathf.Clamp01((tt - 1.7f) / 0.35f) * Mathf.PI) * 6f * (1f - Mathf.Clamp01((tt - 1.7f) / 0.35f)) : 0f);
        }

        /// <summary>
        /// Builds one stat cell: the key label sits above a row holding the value and an optional
        /// delta label, both bottom-aligned. It then appends the cell to a.row. Passing last = true
        /// drops the right margin so the final cell sits flush.
        /// </summary>
        private static void DgStat(string k, string v, string d, [Optional, DefaultParameterValue(false)] bool last, ref DgStatRow a)
        {
            var cell = new VisualElement();
            cell.AddToClassList("dg-stat");
            if (last) cell.style.marginRight = 0;
            var kL = new Label(k);
            kL.AddToClassList("inv2-stat-k");
            cell.Add(kL);
            var vr = new VisualElement();
            vr.style.flexDirection = FlexDirection.Row;
            vr.style.alignItems = Align.FlexEnd;
            var vL = new Label(v);
            vL.AddToClassList("inv2-stat-v");
            vr.Add(vL);
            if (!string.IsNullOrEmpty(d))
            {
                var dL = new Label(d);
                dL.AddToClassList("inv2-stat-d");
                vr.Add(dL);
            }
            cell.Add(vr);
            a.row.Add(cell);
        }

        /// <summary>
        /// Draws a chain of alternating links every 9 units, with at least one step, so there are n
        /// + 1 links. For example, a length of 45 gives n = 5 and six links. Each link is first
        /// stroked as a dark 8-unit outline. Even links get a wide outline and two highlight lines
        /// offset ±2 along the normal nd. Odd links get a thin outline and one centre highlight, so
        /// adjacent links look turned 90° to each other.
        /// </summary>
        private static void DrawChain(Vector2 A, Vector2 B, ref PathPaint a)
        {
            float len = (B - A).magnitude;
            int n = Mathf.Max(1, (int)(len / 9f));
            Vector2 dir = (B - A) / len;
            Vector2 nd = new Vector2(-dir.y, dir.x);
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = Vector2.Lerp(A, B, (float)i / n);
                bool seg = i % 2 == 1;
                a.p.lineCap = LineCap.Round;
                a.p.strokeColor = new Color32(27, 28, 32, 255);
                a.p.lineWidth = seg ? 3.4f : 7.0f;
                a.p.BeginPath();
                a.p.MoveTo(p - dir * 4f);
                a.p.LineTo(p + dir * 4f);
                a.p.Stroke();
                a.p.strokeColor = seg ? new Color32(74, 78, 86, 255) : new Color32(106, 112, 122, 255);
                a.p.lineWidth = seg ? 1.4f : 1.6f;
                if (seg)
                {
                    a.p.BeginPath();
                    a.p.MoveTo(p - dir * 3.5f);
                    a.p.LineTo(p + dir * 3.5f);
                    a.p.Stroke();
                }
                else
                {
                    a.p.BeginPath();
                    a.p.MoveTo(p - dir * 3.5f + nd * 2f);
                    a.p.LineTo(p + dir * 3.5f + nd * 2f);
                    a.p.Stroke();
                    a.p.BeginPath();
                    a.p.MoveTo(p - dir * 3.5f - nd * 2f);
                    a.p.LineTo(p + dir * 3.5f - nd * 2f);
                    a.p.Stroke();
                }
            }
        }

        /// <summary>
        /// Only builds the polyline and neither strokes nor fills it, so the caller must call
        /// Stroke or Fill afterwards. b.pts needs at least one point, because pts[0] is read
        /// unconditionally.
        /// </summary>
        private static void TracePath(ref PathPaint a, ref PathPts b)
        {
            a.p.BeginPath();
            a.p.MoveTo(b.pts[0]);
            for (int i = 1; i < b.pts.Length; i++) a.p.LineTo(b.pts[i]);
        }

        // 숫자를 콤마 달아 문자열로
        internal static string Thousands(long v) => v.ToString("N0");

        /// <summary>
        /// A cubic ease-out on a clamped k; Ease below computes exactly the same curve. For
        /// example, k = 0.5 gives 0.875.
        /// </summary>
        internal static float EaseOut3(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 3f);

        /// <summary>
        /// Forwards k unchanged to FBack.
        /// </summary>
        internal static float EaseBack(float k) => FBack(k);

        /// <summary>
        /// Sums the runtime memory size of every loaded object of type T, skipping destroyed ones,
        /// and counts them.
        /// </summary>
        private static void Bucket<T>(string label, ref MemTotals a) where T : UnityEngine.Object
        {
            long sum = 0;
            int cnt = 0;
            foreach (var o in Resources.FindObjectsOfTypeAll<T>())
            {
                if (o == null) continue;
                long sz = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(o);
                sum += sz;
                cnt++;
                // Any single object over 262,144 bytes (256 KiB) is also listed in a.top as "label
                // · name". a.top is appended to and never cleared here.
                if (sz > 256L * 1024) a.top.Add(new KeyValuePair<string, long>(label + " · " + o.name, sz));
            }
            // These are plain assignments, so calling Bucket again with the same label replaces
            // that label's total and count.
            a.by[label] = sum;
            a.cnt[label] = cnt;
        }

        internal static float Ease(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 3f);

        /// <summary>
        /// Maps t to 0 before a and to 1 after a + d, linearly in between. For example, t = 1.5, a
        /// = 1 and d = 2 gives 0.25.
        /// </summary>
        internal static float Ramp(float t, float a, float d) => Mathf.Clamp01((t - a) / d);

        /// <summary>
        /// Unlike EaseOut3 and Ease, k is not clamped here, so inputs outside 0..1 overshoot the 0..1
        /// range.
        /// </summary>
        internal static float EaseOut3Raw(float k) => 1f - Mathf.Pow(1f - k, 3f);

        // Closure state of the local functions above and below: the painter (and the points) a
        // path is drawn with, the memory probe's totals, the ECG line's width and midline, and the
        // chest contents popup.
        private struct PathPaint { public Painter2D p; }
        private struct PathPts { public Vector2[] pts; }
        /// <summary>
        /// top collects the oversized individual objects, while by and cnt hold the byte total and
        /// object count for each label.
        /// </summary>
        private struct MemTotals { public List<KeyValuePair<string, long>> top; public Dictionary<string, long> by; public Dictionary<string, int> cnt; }
        private struct EcgWave { public float W; public float mid; }
        private struct ChestPopBody { public VisualElement pop; }

        /// <summary>
        /// Returns the flat midline except when x / W is in 0.38..0.56, where the line makes one
        /// heartbeat blip. y climbs to mid + 2, drops to mid - 7, climbs to mid + 3 and then
        /// returns to mid. Each segment starts where the last one ended, so the line is continuous.
        /// For example, with W = 200, x = 94 gives q = 0.47 and y = mid - 7.
        /// </summary>
        private static float EcgY(float x, ref EcgWave a)
        {
            float q = x / a.W;
            if (q < 0.38f || q > 0.56f) return a.mid;
            if (q < 0.42f) return a.mid + (q - 0.38f) / 0.04f * 2f;
            if (q < 0.47f) return a.mid + 2f - (q - 0.42f) / 0.05f * 9f;
            if (q < 0.52f) return a.mid - 7f + (q - 0.47f) / 0.05f * 10f;
            return a.mid + 3f - (q - 0.52f) / 0.04f * 3f;
        }

        // 확률 표시 자릿수 — 10% 이상은 한 자리, 0.01% 이상은 소수 둘째까지
        internal static string PctTxt(float p)
            => p >= 0.1f ? (p * 100f).ToString("0.#") + "%" : p >= 0.0001f ? (p * 100f).ToString("0.##") + "%" : "<0.01%";

        /// <summary>
        /// p is a fraction rather than a percent. For example, 0.125 gives "12.5%", 0.0005 gives
        /// "0.05%" and 0.00005 gives "&lt;0.01%".
        /// </summary>
        private void ChestRow(string title, IList<string> ids, IList<float> pcts, [Optional, DefaultParameterValue(0f)] float special, ref ChestPopBody a)
        {
            var tL = new Label(title);
            tL.AddToClassList("opt-title");
            a.pop.Add(tL);
            var row = new VisualElement();
            row.AddToClassList("bag-grid");
            // The special "???" cell is parked in row.userData instead of being added now. It is
            // appended after the loop, so it always ends up last in the row.
            if (special > 0f)
            {
                var item = new VisualElement();
                item.AddToClassList("chest-item");
                var c = MakeCell(Items.Unknown(Rarity.스페셜), null, 0, 26f);
                c.AddToClassList("chest-cell");
                _tip.Attach(c, "??? — 후보 하나마다 " + PctTxt(special));
                item.Add(c);
                var pL = new Label(PctTxt(special));
                pL.AddToClassList("chest-pct");
                item.Add(pL);
                row.userData = item;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                // Entries whose known chance is zero or below are skipped. Entries past the end of
                // pcts, or all entries when pcts is null, are still shown, just without a percent
                // label.
                if (pcts != null && i < pcts.Count && pcts[i] <= 0f) continue;
                var item = new VisualElement();
                item.AddToClassList("chest-item");
                var cell = MakeCell(ids[i], null, 0, 26f);
                cell.AddToClassList("chest-cell");
                _tip.Attach(cell, TalleNo.Core.Items.NameOf(ids[i]));
                item.Add(cell);
                if (pcts != null && i < pcts.Count)
                {
                    var pL = new Label(PctTxt(pcts[i]));
                    pL.AddToClassList("chest-pct");
                    item.Add(pL);
                }
                row.Add(item);
            }
            var sp = row.userData as VisualElement;
            if (sp != null) row.Add(sp);
            a.pop.Add(row);
        }

        /// <summary>
        /// Gives 1 for equipment and 0 for everything else, including ids that Items.Get cannot
        /// resolve.
        /// </summary>
        private int BagGroup(int i)
        {
            var d = TalleNo.Core.Items.Get(_s.bag[i].id);
            if (d == null) return 0;
            if (d.Kind != ItemKind.Equip) return 0;
            return 1;
        }
        /// <summary>
        /// Ungraded items return -1, below any graded item that has no negative rolls. Otherwise
        /// the score is the sum of the rolls plus 10 per plus level. For example, rolls {3, 5, 2}
        /// at +4 give 10 + 40 = 50. A null roll array counts as 0.
        /// </summary>
        private float WeightOf(int at)
        {
            var it = _s.bag[at];
            if (!it.graded) return -1f;
            float score = 0f;
            if (it.roll != null) { for (int o = 0; o < it.roll.Length; o++) score += it.roll[o]; }
            return score + it.plus * 10f;
        }
        /// <summary>
        /// The action is wrapped in a lambda, so a is only invoked when the button is clicked. A
        /// red button gets dg-pill-red in place of the bag-tab-on class.
        /// </summary>
        internal static VisualElement MenuRowButton(string t, Action a, bool red = false)
        {
            var b = new Button(() => a()) { text = t };
            b.AddToClassList("bag-tab");
            if (red) b.AddToClassList("dg-pill-red");
            else b.AddToClassList("bag-tab-on");
            return b;
        }
    }
}
