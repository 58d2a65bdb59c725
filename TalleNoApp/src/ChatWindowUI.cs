/*
 * Part of a MonoBehaviour that needs a UIDocument on the same object; this part holds the state
 * fields and constants used by many panels and effects of the window, plus the result handshake
 * and drawing helpers for the appraisal effect. The handshake works only while the _gacha element
 * carries the "apfx" class. In that window, AppraiseFxTake or RerollFxTake stores the result and
 * its callback in the _ap fields and sets _apGot, and AppraiseFxFail records a failure only if no
 * result has come in yet. Easing functions and a Catmull-Rom sampler over ApPath turn elapsed time
 * into progress values and positions. The element helpers build absolutely positioned elements
 * that ignore the pointer, with shared border, radius and art setup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ═══════════════════ APPRAISE · 감정 연출 ═══════════════════
        private TalleNo.Net.AppraiseResult _apRes;
        /// <summary>
        /// Set together with _apRes in AppraiseFxTake; RerollFxTake sets it to null, so a null here
        /// marks a single reroll result rather than a batch.
        /// </summary>
        private TalleNo.Net.AppraiseResult[] _apAll;     // 이번에 해금된 감정 결과 전체
        /// <summary>
        /// Callback handed in alongside the result; these methods only store it and never invoke
        /// it.
        /// </summary>
        private System.Action _apHold;
        /// <summary>
        /// _apGot is set by both Take methods. _apFail is set only by AppraiseFxFail while _apGot
        /// is still false, so a failure reported after a result has arrived is ignored.
        /// </summary>
        private bool _apGot, _apFail;
        /// <summary>
        /// Only RerollFxTake assigns this, copying r.before from the reroll result.
        /// </summary>
        private float[] _apBefore;        // null=신규 · 있으면 재구성

        // 팔레트 단어들
        private static readonly string[] ApWords = {
            "대장", "먹통", "쭈글", "휘염", "찰옥", "숨구멍", "줄무늬", "빈틈", "각인", "흠집",
            "기포", "초침", "덜커덕", "휘청", "쩌억", "수상한 문양",
        };
        /// <summary>
        /// Parallel to ApWords: both hold 16 entries, and entry i colours word i, so a word added
        /// to one array needs a colour added to the other.
        /// </summary>
        private static readonly Color[] ApWordCols = {
            C.Mine, C.Dust, C.Dust, C.Dust, C.Mine, C.Prismite, C.Prismite, C.Dust, C.Edge, C.Dust,
            C.Mine, C.Elite, C.Elite, C.Elite, C.Elite, C.Prismite,
        };
        /// <summary>
        /// Four control points on a diamond around (2,2), read by ApCatmull. Four points give three
        /// segments, so the sampled path runs from (0,2) to (2,4) and does not close back to the
        /// start.
        /// </summary>
        private static readonly Vector2[] ApPath = new Vector2[] {
            new Vector2(0,2), new Vector2(2,0), new Vector2(4,2), new Vector2(2,4),
        };
        /// <summary>
        /// Four positions stored as fractions of a 1160×168 area; for example, 66/1160 ≈ 0.057
        /// across and 12/168 ≈ 0.071 down. Two sit near the left edge and two near the right.
        /// </summary>
        private static readonly Vector2[] ApChipAt = {
            new Vector2(66f/1160f, 12f/168f), new Vector2(1094f/1160f, 28f/168f), new Vector2(24f/1160f, 72f/168f), new Vector2(1116f/1160f, 62f/168f),
        };
        /// <summary>
        /// One value per ApChipAt entry by count, rising evenly from 0.4 to 1.0.
        /// </summary>
        private static readonly float[] ApChipK = { 0.4f, 0.6f, 0.8f, 1.0f };

        private System.Action _ascHold, _ascAbort;
        private TalleNo.Net.AscendResult _ascRes;
        private bool _ascGot, _ascQuiet;

        /// <summary>
        /// Static, so every window instance shares one cache keyed by the source texture; nothing
        /// in this code removes entries.
        /// </summary>
        private static readonly Dictionary<Texture2D, Texture2D> _fxWhite = new Dictionary<Texture2D, Texture2D>();

        // ── 완료 폭죽 공용 포즈 상수 ──
        private const float BagFxIcon = 16f;
        private const float BagFxDur = 0.8f;
        /// <summary>
        /// With BagFxDur at 0.8, a 0.12 spacing makes successive starts overlap heavily: the fifth
        /// start at 0.48 still falls inside the first run's 0.8.
        /// </summary>
        private const float BagFxGap = 0.12f;
        /// <summary>
        /// Three light tones; BonusDark below holds three darker tones, so entries pair up by
        /// index.
        /// </summary>
        private static readonly Color[] BonusCol = {
            new Color(0.98f, 0.92f, 0.60f), new Color(0.96f, 0.80f, 0.42f), new Color(0.92f, 0.65f, 0.26f),
        };
        private static readonly Color[] BonusDark = {     // 진한 황갈색·흙빛
            new Color(0.69f, 0.55f, 0.23f), new Color(0.71f, 0.51f, 0.24f), new Color(0.55f, 0.40f, 0.18f),
        };
        /// <summary>
        /// Holds four icon paths against three colours in BonusCol and BonusDark, so an index valid
        /// here can be out of range there.
        /// </summary>
        private static readonly string[] BonusIcon = {
            "items/prismite.png", "effects/sparkle.png", "effects/sweat.png", "effects/circle_pop.png",
        };
        private UnityEngine.UIElements.IVisualElementScheduledItem _bagBumpJob;
        private const float SkinPad = 8f;
        private static readonly uint[] SkinTcol;
        private UnityEngine.UIElements.VisualElement _reelStage;
        private UnityEngine.UIElements.VisualElement _reelChestEl;
        private UnityEngine.UIElements.VisualElement _reelBigItem;
        private UnityEngine.UIElements.VisualElement _reelBigGlow;
        private UnityEngine.UIElements.VisualElement _reelChestGlow;
        private FxCanvas _reelBack;
        private FxCanvas _reelFront;
        private string _reelChestId;
        private float _reelT0;
        private bool _reelOpened;
        private UnityEngine.Color _reelRevCol;
        /// <summary>
        /// Starts at Common until a reveal assigns another rarity.
        /// </summary>
        private Rarity _reelRevRar = Rarity.Common;
        private UnityEngine.UIElements.IVisualElementScheduledItem _reelSceneJob;
        /// <summary>
        /// Same 0.8 value as BagFxDur, but the two constants are separate and can be changed
        /// independently.
        /// </summary>
        const float ReelOpenAt = 0.8f;

        int _codexTab;       // 도감 탭 상태 유지
        // 광차 도둑 알림판
        UnityEngine.UIElements.VisualElement _robAlert;
        UnityEngine.UIElements.Label _robAlertT;
        UnityEngine.UIElements.Button _robAlertB;
        UnityEngine.UIElements.IVisualElementScheduledItem _robAlertJob;

        int _dispMin;
        const string CartsTitle = "광차 둘러보기";
        UnityEngine.UIElements.IVisualElementScheduledItem _dispCdJob;
        int _dispTab, _dgTab;
        int _wdSun;
        /// <summary>
        /// Seven weekday names starting with Monday (월) and ending with Sunday (일);
        /// System.DayOfWeek numbers Sunday as 0, so its raw value does not index this array
        /// directly.
        /// </summary>
        static readonly string[] DowName = { "월", "화", "수", "목", "금", "토", "일" };

        // ── 강화 연출 ──
        EnhFx _enhFx;
        bool _enhCharging;
        UnityEngine.UIElements.VisualElement _enhDim, _enhHeroRef;
        float _enhDimUntil, _enhDimA;
        UnityEngine.UIElements.VisualElement _enhStamp;
        System.Action _enhSkip;
        bool _enhGuard;
        bool _enhGuardLoaded;

        static readonly Color FxGold = new Color(0.973f, 0.749f, 0.145f);   // #F8BF25
        static readonly Color FxRed  = new Color(0.929f, 0.353f, 0.239f);   // #ED5A3D
        static readonly Color FxBlue = new Color(0.404f, 0.643f, 0.976f);   // #67A4F9
        static readonly Color FxGray = new Color(0.418f, 0.402f, 0.443f);   // #6A6671
        static readonly Color FxOrange = new Color(0.949f, 0.498f, 0.129f); // #F27F21

        int _fontOffScans;

        // ── 제련 ──
        static readonly string[] ForgeTabNames = { "제련실","광맥","수련","합성","증류" };
        System.Action _forgeHold;
        string _forgeReward;
        bool _forgeBurst, _forgeGot;
        int _forgeTier;
        string _forgeSub, _forgeBurstCap;

        // ── 정제 ──
        System.Action _fuseHold;
        string _fuseReward;
        int _fuseTier;
        bool _fuseGot, _fuseBurst, _fuseQuiet;
        List<FuseAgg> _fuseGroups;

        static Texture2D _fxSoft, _fxVig;

        /// <summary>
        /// Threshold and colour pairs kept in ascending threshold order, from 0 to 5; keep that
        /// order when adding a stop.
        /// </summary>
        static readonly (float th, Color c)[] HeatRamp = {
            (0f, C.Ink3), (0.25f, new Color(0.988f,0.808f,0.173f)),
            (1.5f, new Color(0.980f,0.569f,0.125f)), (5f, C.Edge),
        };

        /// <summary>
        /// Five stops from 0 to 5 in ascending order; the 0.25 colour has the same components as
        /// FxGold, so the ramp reaches that gold both early and at its last stop.
        /// </summary>
        static readonly (float th, Color c)[] GoldRamp = {
            (0f, C.Ink), (0.25f, new Color(0.973f,0.749f,0.145f)),
            (0.6f, new Color(0.580f,0.133f,0.769f)),
            (1.5f, new Color(0.929f,0.353f,0.239f)),
            (5f, FxGold),
        };

        GoldChestResult _gcOpen;
        GoldChestResult _gcDouble;
        GoldChestResult _gcTake;
        static readonly float[] GcMulsFallback;

        Label _hdrLv, _hdrFloor;
        Label _noticeGain, _noticeXp;
        Label _roomName;
        IVisualElementScheduledItem _gainJob;
        VisualElement _hdrAvatar;
        /// <summary>
        /// Five lowercase rarity names, indexed 0 to 4 from common to legendary.
        /// </summary>
        static readonly string[] PetRarNames = { "common", "uncommon", "rare", "epic", "legendary" };

        static readonly Color LvBlue = new Color(0.290f, 0.565f, 0.886f);
        static readonly Color FloorTeal = new Color(0.020f, 0.588f, 0.412f);

        /// <summary>
        /// One entry holding full, mid and minimal forms of the same text; here the mid and minimal
        /// forms are identical.
        /// </summary>
        static readonly (string full, string mid, string min)[] XpSrcNames = {
            ("리더보드 TOP 22%","TOP 22%","TOP 22%")};
        UnityEngine.UIElements.VisualElement _growLayer;
        UnityEngine.UIElements.IVisualElementScheduledItem _growPump;
        float _growBusyUntil = 0f;
        float _lvHoldLabelUntil;
        float _lvHoldBarUntil;
        static Texture2D _zfxVig;

        // ── 광산 길드 ──
        GuildInfo _guild;
        GuildMe _gme;
        GListRow[] _glist;
        string _lastGuildSender;
        UnityEngine.UIElements.VisualElement _guildDot;
        /// <summary>
        /// Thirteen colours, while EmblemCount is 16, so colour indexes and emblem indexes do not
        /// share a range.
        /// </summary>
        static readonly UnityEngine.Color32[] GuildColors = new UnityEngine.Color32[] {
            new UnityEngine.Color32(216,90,48,255), new UnityEngine.Color32(232,163,61,255),
            new UnityEngine.Color32(217,175,79,255), new UnityEngine.Color32(122,168,98,255),
            new UnityEngine.Color32(74,172,181,255), new UnityEngine.Color32(58,134,214,255),
            new UnityEngine.Color32(142,100,198,255), new UnityEngine.Color32(160,84,164,255),
            new UnityEngine.Color32(176,96,120,255), new UnityEngine.Color32(180,160,92,255),
            new UnityEngine.Color32(192,57,43,255), new UnityEngine.Color32(231,76,60,255), new UnityEngine.Color32(85,85,85,255),
        };
        const int EmblemCount = 16;
        /// <summary>
        /// 86400000 ms / 1000 / 3600 = 24 hours.
        /// </summary>
        const long AlertKeepMs = 86400000L;
        const int AlertMax = 800;
        bool _alertDirty;
        string _alertKey;
        VisualElement _notifyBox;

        // ══════════ 광산 습격 ══════════
        GRaidPacket _graid;
        int _raidSel;

        bool _lupinOn;
        VisualElement _lp;
        VisualElement _lpMain, _lpRoot;
        ScrollView _lpLines;
        /// <summary>
        /// Forty, a separate limit from MaxLogRows (120) for the main log.
        /// </summary>
        const int LupinKeep = 40;
        Label _lpGold;
        Button _lpFloor;
        Button _lpCart;
        Button _lpRob;
        TextField _lpInput;
        IVisualElementScheduledItem _lpTick;
        bool _lpSendWanted, _lpClearWanted;

        string _memSnapDir;
        /// <summary>
        /// One static System.Random shared by all instances; System.Random is not thread-safe, so
        /// keep its calls on Unity's main thread.
        /// </summary>
        static System.Random _mournRnd = new System.Random();
        bool _historyMode;
        static readonly UnityEngine.Color NcDark = new UnityEngine.Color(0.094f, 0.102f, 0.094f);      // #181A18

        /// <summary>
        /// Six entries, each holding a kind code, a display label, an sfx file name and a colour.
        /// The two "njmb"/"ndjb" kinds share one colour, and "robn", "robm" and "cart" share
        /// another.
        /// </summary>
        static readonly (string kind, string dot, string sfx, UnityEngine.Color32 col)[] NotifyKinds = {
            ("njmb","니꺼 · 마름모","njmd.png",new Color32(111,201,160,255)), ("ndjb","니꺼 · 동그라미","ndjd.png",new Color32(111,201,160,255)),
            ("robn","도둑 · 네꺼","robn_sfx.png",new Color32(186,117,23,255)), ("robm","도둑 · 내꺼","robm_sfx.png",new Color32(186,117,23,255)),
            ("cart","광차","cart_sfx.png",new Color32(186,117,23,255)), ("rumn","네 제보","rumn_sfx.png",new Color32(192,140,216,255)),
        };
        string _robNotified;
        int _previewKind;

        // ── 도감 '소식' 탭 ──
        NoteRow[] _notes;
        const string PrefNotesSeen = "talleno.notes.seen";

        // ── 도감 '펫' 탭 ──
        int _petTab = 0;
        System.Action<HatchResult> _hatchHold;
        System.Action _hatchFail;
        System.Action<PetFuseResult> _petFuseHold;
        System.Action _petFuseAbort;
        UnityEngine.UIElements.VisualElement _pick3, _pick3Dim;
        UnityEngine.UIElements.VisualElement[] _pick3Cards;
        string[] _pick3Cands;
        bool _pick3Done, _pick3Sent;
        bool _pick3Intro;
        System.Action _pick3IntroSkip;
        bool _pick3Ready, _pick3AllUp;
        int _pick3Flipped;
        UnityEngine.UIElements.Label _pick3Cap, _pick3Sub, _pick3Hint;
        UnityEngine.UIElements.Button _pick3Ok;
        /// <summary>
        /// Three rows of four numbers on a 0–100 scale; the 100-minus forms work out to 63.5 and 66
        /// in row two and 59.5 and 85.5 in row three.
        /// </summary>
        static readonly float[][] FrontLayout = {
            new float[]{18.5f, 36f, 35.5f, 64f}, new float[]{19f, 35.5f, 100f-36.5f, 100f-34f}, new float[]{17.5f, 38.5f, 100f-40.5f, 100f-14.5f}
        };
        /// <summary>
        /// Six colours written as 0–255 components divided by 255, so each component falls between
        /// 0 and 1.
        /// </summary>
        static readonly UnityEngine.Color[] RainbowCols = {
            new UnityEngine.Color(217f/255f, 90f/255f, 72f/255f), new UnityEngine.Color(216f/255f, 154f/255f, 58f/255f),
            new UnityEngine.Color(200f/255f, 168f/255f, 48f/255f), new UnityEngine.Color(74f/255f, 154f/255f, 106f/255f),
            new UnityEngine.Color(58f/255f, 134f/255f, 214f/255f), new UnityEngine.Color(142f/255f, 100f/255f, 198f/255f),
        };
        static readonly string[] StampText = { "앗!", "신급!" };

        Rect _qfxRect; bool _qfxCell;
        RaidView _raid;
        VisualElement _raidRow, _raidRowFill;
        Label _raidRowPct;
        static readonly Color RaidColor = new Color(0.961f, 0.651f, 0.137f);   // 공습 진행바 색 #F5A623
        /// <summary>
        /// Ends in a dot so a suffix can be appended to make a key per entry.
        /// </summary>
        const string PrefRank = "TalleNo.RankSeen.";
        /// <summary>
        /// Starts at tab 1, not 0.
        /// </summary>
        int _refTab = 1;
        string _refId;
        bool _refFxOk; int _refFxStar; string _refFxId;
        bool _refBusy;
        IVisualElementScheduledItem _refTick;
        System.Action _rfxHold, _rfxAbort;
        RefineResult _rfxRes;
        bool _rfxGot;

        int _bannerFloor = 0;
        static Texture2D _grass;

        // 튜토리얼
        VisualElement _tut;
        int _tutStep = -1;          // -1 대기
        IVisualElementScheduledItem _tutJob;
        bool _tutPending;
        bool _tutChestSeen;
        bool _reelNearMiss;
        bool _tutEnhDone;
        bool _tutReplay;
        const string PrefTut = "TalleNo.TutorialDone.";       // + 이름(계정별 기억)

        /// <summary>
        /// Thirteen steps. Each has a message, and all but the last name a "#tut-" selector to
        /// highlight with pulse on. Indexes 4, 5 and 6 use iconMode 1 and index 10 uses iconMode 2.
        /// The final step leaves hl unset and pulse false.
        /// </summary>
        static readonly TutStep[] TutSteps = new TutStep[]{
            new TutStep{msg="이 밀단지는 코요테 사시미입니다. 조각내거나 이자기약속로그에 집어넣으면 다른 사시미가 나옵니다. 어디에 집어넣을까?", hl="#tut-drill", pulse=true},
            new TutStep{msg="조각을 코요테에 발라 치고받세요. 별인 뒷면 조각이 왜 떨오면 돈이 해계 받습니다.", hl="#tut-drill", pulse=true},
            new TutStep{msg="이밀을 상자에 맞고세요. 별인 솟지면 광채 출발하고 돈이 해계 받습니다.", hl="#tut-drill", pulse=true},
            new TutStep{msg="뭔가 튀어나옵니다!", hl="#tut-chest", pulse=true},
            new TutStep{msg="뚜껑이 열리며 내용물이 드러납니다. 출이 신급약속의 광물은 대성공. 근성약속(nC/nR)이 패시브로 서로가 붙고, 알 수 없는 문양이 들어올 땐 부적으로 해계 비워진다.", hl="#tut-man", pulse=true, iconMode=1},
            new TutStep{msg="단계약속(nL)이 별인에서 2→3 올랐습니다! 별색 광석과 흩달튀 광석은 이펙트 효과가 따로 잇달부터, pI는 오믐날로운 미접촉 금살 확률.", hl="#tut-prospect", pulse=true, iconMode=1},
            new TutStep{msg="별인에 올렸다! 이제 쓸모가 둘로 주는데, 같은 수량으로 이까지 하는 조각이 분가시킨다. 다철무 중에 하나를 고르고, SS로 재자물다 자비성 격발기(처짐/벼라)에서 복구 수속감 문으면 돈이 해계 받아 신규 출하.", hl="#tut-prospect", pulse=true, iconMode=1},
            new TutStep{msg="별인 조각을 하나 더 집어넣으러 손잡이약속해 발라보세요! 이게 보니까 정답은 아니고 곱보약속해 셋 중 하나다.", hl="#tut-forge", pulse=true},
            new TutStep{msg="판을 때려 깔아보고 잡을지 고를 수 있다. 약브괴는 d나 정확히 힘을 가미.", hl="#tut-chest", pulse=true},
            new TutStep{msg="개박스에 탭하고 함께 열어보세요! 준 거면 중보증 펼쳐열고, 백지구멍/야채선중욕나무줄보이기약속이 화면을 가지각색한다.", hl="#tut-select", pulse=true},
            new TutStep{msg="준 화장지는 몸에 바르는 등급은 d의 너비기약속(화장지→장화→갑옷). 이펙트에 비변화가 줄어도 도쿠리의 1qu/3qu £÷ 24.8시간 동안 분열하각 해추 음표 2배, 으캭인치징구기 쏠모의 광석과 흩달뎅이 광석은 이펙트 유출이로 입수.", hl="#tut-potion", pulse=true, iconMode=2},
            new TutStep{msg="심플 모드약속 활발하기약속/센글약속/어려움약속. 버틴 자리에 '태없체' 가예정류 옵션도 곱하기약속(첫 업데이트). 내줌약속/가명 자리가 성별상점약속에 쓰보세요.", hl="#tut-settings", pulse=true},
            new TutStep{msg="자 이것으로 구수록이 끝났습니다! 시간(h)약속 식약속 광맥서 어떤 문화심부름이 나오는지 감상하면서 떨보기약속 dP/Py, Qt/nv를 올리자라!"},
        };

        /// <summary>
        /// Paired with TickHiddenSeconds: 10 s and 30 s, so the shorter interval is a third of the
        /// longer.
        /// </summary>
        const float TickWatchingSeconds = 10f;
        const float TickHiddenSeconds = 30f;
        /// <summary>
        /// Cap on rows kept in the _log view.
        /// </summary>
        const int MaxLogRows = 120;
        float _sinceTick;
        float _sinceProg;
        float _sinceStatus;
        System.Action _reopen;
        bool _tokenPending;
        VisualElement _root;
        ScrollView _log;
        Label _noticeLine;
        Label _statGold, _statPrism, _statRate, _statRateK;
        Label _budgetText, _budgetK;
        VisualElement _noticeBody;
        VisualElement _budgetFill;
        VisualElement _scrim;
        VisualElement _sheet;
        VisualElement _login;
        TextField _loginUser, _loginPw, _loginJoin;
        Button _loginNew;
        Label _loginVer, _loginSrv;
        VisualElement _loginDot;
        bool _joinOpen;
        Label _noticeEff, _noticeGold, _noticeGoldU, _noticePrismN;
        VisualElement _noticePrism;
        VisualElement _noticeBarFill;
        Icon _fuelIcon;
        Label _loginMsg;
        Button _loginGo;
        bool _loggedIn;
        int _online;
        /// <summary>
        /// PlayerPrefs-style keys share the "talleno." prefix; PrefTut and PrefRank use a
        /// differently cased "TalleNo." prefix, so the two groups don't share a prefix.
        /// </summary>
        const string PrefUser = "talleno.chat.user";
        const string PrefJoin = "talleno.chat.join";
        const string PrefToken = "talleno.chat.token";
        const string PrefNotifyMin = "talleno.notify.min";
        const string PrefSimple = "talleno.simple";
        Label _sheetTitle;
        ScrollView _sheetBody;
        TextField _input;
        MinerAvatar _miner;
        Button _send;
        Button _segTalk, _segLog;
        Label _roomSub;
        string _lastTalkSender;
        static StyleFontDefinition BoldFont;
        Tip _tip;
        static readonly HashSet<string> HeaderButtons;
        bool _painted;
        bool _revealed;
        int _framesSincePaint;
        bool _lowFps;
        VisualElement _jumpWrap;
        Button _jump;
        float _contentH;
        string _lastTalkDate;
        Msg[] _pendingLog;
        string _pendingUid;
        string _pendingWelcome;
        bool _reopenAfterReel;
        bool _reopenAfterFx;
        int _peekSeq;
        bool _updating;
        float _webUpdAt;
        bool _frozen;
        VisualElement _freeze;
        string _updVer;
        string[] _updChain;
        bool _updStarted;
        bool _inMaintenance;
        int _profileOnline;
        InspectPet[] _profilePets;
        int _profPetTab;
        int _profileAvatar;
        bool _profileSp;
        string _profileTitle;
        int _profileTier;
        InspectStats _profileStats;
        string _profileName;
        VisualElement _attachChip;
        int _questTab;
        static readonly string[] TierNames;
        int _dgSel;
        System.Action _dgSkip;
        float _dgPunch;
        VisualElement _questDot, _bagDot, _dispDot;
        string _sheetTitleText;
        bool _goingBack;
        Button _sheetBack;
        string _sheetKey;
        bool _clearWanted;
        bool _sendWanted;
        EquipSlot _enhSlot;
        static readonly EquipSlot[] EnhSlots;
        string _holdKey;
        System.Action _holdAct;
        bool _holdOn;
        IVisualElementScheduledItem _hold;
        int _armScrolls;
        int _shopTab;
        int _shopFilter;
        MkPacket _mk;
        bool _mkSellTab;
        bool _mkChart;
        int _priceSpan;
        IVisualElementScheduledItem _tkClock;
        VisualElement _bagPane;
        VisualElement _sheetTool;
        int _bagFilter;
        int _bagSort;
        static readonly string[] BagSortNames;
        bool _combRecomb;
        FuseEquipAllResult _fuseAllLast;
        static readonly Dictionary<int, Texture2D> _bandTex;
        static Texture2D _fadeUpTex;
        static readonly Color BonusColor;
        static readonly Color InkColor;
        static readonly Color MaxRollColor;
        static readonly string[] GradeNames;
        static readonly Color[] GradeColors;
        static readonly Color[] GradeColorsDark;
        VisualElement _cmpPop;
        VisualElement _itemPop;
        VisualElement _popBlock;
        VisualElement _detailPop;
        VisualElement _reel;
        VisualElement _reelStrip;
        VisualElement _reelGhost;
        VisualElement _reelFrame;
        VisualElement _reelLine;
        Pointer _reelPtrTop, _reelPtrBot;
        Glow _reelGlow;
        Label _reelCap;
        Label _reelRar;
        int _reelJack;
        IVisualElementScheduledItem _reelJob;
        VisualElement _reelBig;
        const float ReelCellW = 60f;
        /// <summary>
        /// ReelStep minus ReelCellW leaves a 6-unit gap between cells (66 − 60), and ReelHalf is
        /// half a cell width (60 / 2 = 30).
        /// </summary>
        const float ReelStep = 66f;
        const float ReelHalf = 30f;
        const float ReelMarkOff = 168.5f;
        const float ReelSpeed = 1300f;
        bool _reelSkip;
        float _reelTickAt;
        VisualElement _gacha;
        VisualElement _toast;
        System.Action _afterToast;
        VisualElement _roulette;
        VisualElement _wow;
        VisualElement _wowRays;
        IVisualElementScheduledItem _wowJob;
        static readonly float[] WowVeil;
        static readonly int[] WowRayN;
        static readonly float[] WowRayA;
        static readonly float[] WowRay2A;
        static readonly float[] WowGlowA;
        static readonly int[] WowStars;
        static readonly int[] WowDust;
        static readonly int[] WowParts;
        static readonly int[] WowRings;
        static readonly float[] WowFlash;
        static readonly float[] WowSpin;
        int[] _chCounts;
        WhoInfo[] _onlineInfo;
        int _statTab;
        Packet _rank;
        const string DonateUrl = "https://ctee.kr/place/example/membership";

        // ── 감정 연출 결과 받기 ──
        bool AppraiseFxRunning => _gacha != null && _gacha.ClassListContains("apfx");

        /// <summary>
        /// Accepts a finished appraisal only while the effect is running. It stores the single
        /// result, the full batch and the callback, then sets _apGot and returns true. With no
        /// effect running it stores nothing and returns false, so the caller must handle the result
        /// itself.
        /// </summary>
        bool AppraiseFxTake(AppraiseResult r, AppraiseResult[] all, System.Action log) {
            if (!AppraiseFxRunning) return false;
            _apRes = r; _apAll = all; _apHold = log;
            _apGot = true;
            return true;
        }

        /// <summary>
        /// Converts the reroll into an AppraiseResult with ok forced to true and id, roll, top and
        /// tier copied across. It sets _apAll to null because a reroll has no batch, and keeps
        /// r.before in _apBefore. It returns false without storing anything when no effect is
        /// running.
        /// </summary>
        bool RerollFxTake(RerollResult r, System.Action log) {
            if (!AppraiseFxRunning) return false;
            _apRes = new AppraiseResult { ok = true, id = r.id, roll = r.roll, top = r.top, tier = r.tier };
            _apAll = null;
            _apBefore = r.before;
            _apHold = log;
            _apGot = true;
            return true;
        }

        /// <summary>
        /// Flags a failure only when the effect is running and no result has been stored, so it
        /// cannot cancel a result that already arrived.
        /// </summary>
        void AppraiseFxFail() {
            if (AppraiseFxRunning && !_apGot) _apFail = true;
        }

        // ── 이징 ──
        static float ApK(float t, float a, float d) => Mathf.Clamp01((t - a) / d);
        /// <summary>
        /// ApK above turns time t into 0..1 progress over a window starting at a and lasting d; for
        /// example t=1.3, a=1, d=0.6 gives 0.5, and d must not be 0. ApOut is a cubic ease-out:
        /// k=0.5 gives 1 − 0.5³ = 0.875.
        /// </summary>
        static float ApOut(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 3f);
        /// <summary>
        /// Quartic ease-out, which settles faster than ApOut: k=0.5 gives 1 − 0.5⁴ = 0.9375.
        /// </summary>
        static float ApOut4(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp01(k), 4f);

        /// <summary>
        /// Cubic ease-in-out whose halves meet at 0.5 when k=0.5. For example, k=0.25 gives 4·0.25³
        /// = 0.0625, and k=0.75 gives 1 − 0.5³/2 = 0.9375.
        /// </summary>
        static float ApIO(float k) {
            k = Mathf.Clamp01(k);
            return k < 0.5f ? 4f * k * k * k : 1f - Mathf.Pow(-2f * k + 2f, 3f) / 2f;
        }

        /// <summary>
        /// Ease-out with overshoot: k=0 gives 1 − 2.9 + 1.9 = 0 and k=1 gives 1. In between it
        /// rises above 1; at k=0.8, m=−0.2 gives 1 − 0.0232 + 0.076 ≈ 1.053 before settling.
        /// </summary>
        static float ApBack(float k) {
            k = Mathf.Clamp01(k);
            float m = k - 1f;
            return 1f + 2.9f * Mathf.Pow(m, 3f) + 1.9f * Mathf.Pow(m, 2f);
        }

        // ApPath 위 Catmull-Rom 보간(e = 0..1)
        static Vector2 ApCatmull(float e) {
            // Maps e in 0..1 onto the three segments. u is capped just below last so that seg+1
            // stays inside the array even at e=1, and the Max/Min index clamps repeat the end
            // points as their own neighbours. For example, e=0.5 gives u=1.5, seg=1 and t=0.5,
            // using all four points and yielding (3.25, 0.75), bowed outward between (2,0) and
            // (4,2). ApPath needs at least two points.
            Vector2[] pts = ApPath;
            int last = pts.Length - 1;
            float u = Mathf.Min(last - 0.0001f, Mathf.Clamp01(e) * last);
            int seg = (int)u;
            float t = u - seg;
            Vector2 p0 = pts[Mathf.Max(0, seg - 1)];
            Vector2 p1 = pts[seg];
            Vector2 p2 = pts[seg + 1];
            Vector2 p3 = pts[Mathf.Min(last, seg + 2)];
            return 0.5f * (2f * p1 + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t
                + (3f * p1 - p0 - 3f * p2 + p3) * t * t * t);
        }

        // ── 요소 도우미 ──
        static VisualElement ApBox(VisualElement parent, string cls = null) {
            // Picking is ignored so pointer events pass through to the elements underneath. The
            // box is added as the parent's last child, so it draws above siblings added before it.
            VisualElement box = new VisualElement();
            box.style.position = Position.Absolute;
            box.pickingMode = PickingMode.Ignore;
            if (cls != null) box.AddToClassList(cls);
            parent.Add(box);
            return box;
        }

        static Label ApLabel(VisualElement parent, string text, string cls) {
            Label l = new Label(text);
            l.AddToClassList(cls);
            l.pickingMode = PickingMode.Ignore;
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// A loaded texture is shown as a background scaled with Contain. With no texture it falls
        /// back to constructing an ItemArt from id and size. Either way the result is absolute,
        /// size×size and ignores picking.
        /// </summary>
        static VisualElement ApArt(VisualElement parent, Texture2D t, string id, float size) {
            VisualElement art;
            if (t != null) {
                art = new VisualElement();
                art.style.backgroundImage = new StyleBackground(t);
                art.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            } else {
                art = new ItemArt(id, size);
            }
            art.style.position = Position.Absolute;
            art.pickingMode = PickingMode.Ignore;
            art.style.width = size;
            art.style.height = size;
            parent.Add(art);
            return art;
        }

        /// <summary>
        /// An ItemArt only has its ItemId replaced, and the looked-up texture goes unused. A plain
        /// element gets the new background only when the lookup returns a texture; otherwise it
        /// keeps its previous image.
        /// </summary>
        static void ApSetArt(VisualElement v, string id) {
            Texture2D t = ItemArt.Tex(id);
            if (v is ItemArt art) { art.ItemId = id; return; }
            if (t != null) v.style.backgroundImage = new StyleBackground(t);
        }

        /// <summary>
        /// Applies one colour to all four border sides.
        /// </summary>
        static void ApBorderCol(VisualElement v, Color c) {
            IStyle s = v.style;
            s.borderTopColor = c; s.borderRightColor = c;
            s.borderBottomColor = c; s.borderLeftColor = c;
        }

        /// <summary>
        /// Applies one radius to all four corners.
        /// </summary>
        static void ApRadius(VisualElement v, float r) {
            IStyle s = v.style;
            s.borderTopLeftRadius = r; s.borderTopRightRadius = r;
            s.borderBottomRightRadius = r; s.borderBottomLeftRadius = r;
        }

        /// <summary>
        /// Below 10, the value is shown with at most one decimal: 3.14 becomes "3.1", 4 becomes
        /// "4", and 9.96 rounds up to "10". From 10 up it is rounded to a whole number: 12.6
        /// becomes "13". Mathf.Round sends exact halves to the even neighbour, so 12.5 becomes
        /// "12".
        /// </summary>
        static string ApPct(float v) {
            return v < 10f ? v.ToString("0.#") : Mathf.Round(v).ToString("0");
        }
    }
}
