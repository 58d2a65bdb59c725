using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TalleNo.Net
{
    /// <summary>nullable 필드도 그대로 — 널은 null로 오고, 없는 필드는 기본형 0/false.</summary>
[Serializable] public class NoteRow { public string id, title, date; public string[] lines; }
    [Serializable] public class Packet
    {
        public string t, uid, name, text;
        public ItemShow show;
        public string id;              // peek/mkhist/gchat 응답의 키
        public int    n;               // 강화/열람 인원 등(서버별 의미 다름)
        public string field, token;    // profile·login(계정 이관)
        public bool fresh, only;       // profile: 새 계정 / cart only=해금
        public Shout shout;
        public bool maintenance;       // login_ok: 서버 정비 모드(운영자는 들어옴)
        public string version;         // login_err/patch_required: 서버 버전
        public string reason;          // login_err: 금지/정지 사유
        public string[] chain;         // battle: 그룹싸움 라운드 (지면 전멸=여러 개)
        public long at;                // inquiry_sent: 문의 시각 ms (표식 키)
        public string[] users;         // 검색 결과
        public Msg[] log;              // whisper: 보낸 귓속말
        public NoteRow[] notes;  public string notesTop;
        public WhoInfo[] info;         // guildret/gidinfo: 계정칭호+아바타+전투력
        public InspectStats stats;     // inspectret
        public InspectPet[] pets;
        public bool online;            // gidinfo: 지금 접속 중인가
        public string by;              // rankret: 지금 정렬 지표
        public RankRow[] rows;
        public RankMe me;
        public int total;              // rankret: 참가자 수(분모)
        public string rankAt;          // rankret: 산정 시각
        public string title; public int avatar, sp;
        public string ge; public int gc;   // 길드 엠블럼(문양+색) + 친선대전
        public int tt;                 // 칭호 티어: 0이면 칭호 숨김
        public int lv;                 // 펫 공용 레벨
        public string pet; public int pr, ch;   // 착용 펫(없으면 빈 문자열) · 탈것 단계(0=없음,1~4)
        public int channels;           // hi: 채널 수
        public int[] counts;           // chcount: 채널별 인원
        public TalleNo.Core.EquipSlotEntry[] equipped;  // boot: 슬롯3 착용 세트(O1)
public string raw;            // 원본 JSON
        /// <summary>
        /// Defaults to true so a packet without nickSet doesn't flag the nickname as unset;
        /// JsonUtility keeps field initializers for missing keys.
        /// </summary>
        public bool nickSet = true;    // hi에서 고침 — 닉을 정했는가
    }
    /// <summary>전체 고지 — type='major'면 꺼도 되는 클라 배너, 서버 재시작/정비는 별도 통로.</summary>
    [Serializable] public class Shout
    {
        public string id, kind;      // kind: big(서버 고지) | item(아이템 자랑)
        public int count;
        public long price;
        public string from, fromName;// 익명이면 비움
        public int rarity;
        public string name; public bool ok, broken;
        public string mode; public int plus, slot;
        public string optName, unit; public float gain; public float mult;
        public bool up; public long until; public string title; public int tier;
        public string text;   // 서버 말풍선
        public int n;                 // cart: 모인 항목 수
        public bool mine;             // cart: 호출자의 출고(본인에겐 참석 버튼 없음)
        public string item;           // 드랍 — 아이템 id
        public string ev, boss, by, last;        // 레이드 고지 — ev: spawn/join/phase/injured/stunned/kill,
                                                 // boss/by: 소환자·처치자 닉, last: 막타(처치 고지)
        public int phase, joined;                 // 전투 페이즈 인덱스 · 참가자 수(소환 직후 비움)
        public long hp, hpMax, nextAt;            // 참가 모달(B33): 체력바 · 다음 스폰 예정
        public RaidTop[] top;                     // 처치 고지 — 기여 순위
        public string fold;                       // 참가 자랑 묶음 키 — 레이드 세션(중첩 폭죽 접기)
        public string owner, lot; public int floor; // 경매 고지
        public ItemShow card;                     // 경매대리석의 현시점 카드
        public int cur;                            // 클릭퀴즈 — 지금 칸(1~9)
        public string sp;                           // 엠블럼 — 깨어난 종
        /// <summary>
        /// -1 marks the timestamp as not set, since JsonUtility leaves missing fields at their
        /// initializers.
        /// </summary>
        public float t = -1f;         // 서버가 채운 타임스탬프
    }

    /// <summary>grank: 대전 기록 랭킹(8b) — 순위표 + 내 줄. v가 칭호 수치, upV=승부/승리/처치/선두.</summary>
    [Serializable] public class RankRow { public string name, title; public int tt, avatar, sp; public long v; }

    [Serializable] public class RankMe { public int rank; public long v, upV; public string name; }

    /// <summary>raidview: 레이드 참가 모달(B33) — 서버가 실시간 집계한다(9a).</summary>
    [Serializable] public class RaidView
    {
        public bool alive;                        // true=전투 중, false=대기 중(nextAt에 다음 스폰)
        public int n; public string name, boss;   // 활성 레이드 n회차 — 이름·보스 종(스프라이트 키)
        public long hp, hpMax;                    // 보스 체력 — 집계된 데미지를 깎은 값
        public int phase; public string phaseName; // 현재 페이즈
        public RaidPhase[] phases;                 // 페이즈 정본 — 클라 미러링(이름·배율·치명+%)
        public long spawnAt, until, nextAt, killedAt; // 소환·제한·다음 스폰·처치 시각
        public int joined;                        // 참가 수
        public string lastName;                   // 가장 최근에 친 사람
        public long myDmg;                        // 내 누적 데미지
        public float myShare;                     // 내 분배 비율
        public int myRank;                        // 내 순위
        public RaidTop[] top;                     // 기여 상위
        public RaidReward[] rewards; }             // 받을 수 있는 보상 묶음

    [Serializable] public class RaidPhase { public string name; public float from, mult, critBonus; }

    [Serializable] public class RaidTop { public string name; public long dmg; public float share; }

    [Serializable] public class RaidReward { public string tag; public RaidItem[] items; }

    [Serializable] public class RaidItem { public string id; public int n; }

    /// <summary>훑기 팔레트의 사람(T4) — 이름 칸 채우기 + 확인 박스(칭호·아바타·전투력).</summary>
    [Serializable] public class WhoInfo
    {
        public string name;
        public string title;                    // 계정 고정 칭호(비었으면 기본)
        public int avatar, tt, sp;              // 티어=등급, sp=진영
    }

    /// <summary>inspectret: 상대창(5번) — 보유 펫·전투 페르소나는 서버가 집계한다.</summary>
    [Serializable] public class InspectStats
    {
        public float gold, crit, farm;              // 8a: 전투력 하위
        public int plus, bestPlus;
        public long mined;
        public int days, titles, cheerGot;
        public InspectDg[] dg;                      // 숙련 던전(라벨 + 최고기록)
        public int lv; public long xp, need;     // 계정 레벨
    }

    [Serializable] public class InspectPet
    {
        public string sp, name, label, unit;    // label=변환치, unit=붙는 말
        public int r, lv;                        // r: 카드 외곽선 색은 등급을 정본으로 한다
        public float eff;                        // 스탯 발현 합
        public bool rep;                         // ★대표 카드
    }

    [Serializable] public class InspectDg { public string id, name; public float best; }

    [Serializable] public class Msg
    {
        public string i, uid, name, text; public long at;
        public string title; public int avatar, sp;
        public string ge; public int gc;       // 길드 엠블럼
        public int lv; public string pet; public int pr, tt;   // 착용 펫 · 칭호 등급(채팅 착용 표식)
        public ItemShow show; public Shout shout;
    }

    /// <summary>peekret/mkview 안의 아이템 카드(채팅 헤더 등 공용).</summary>
    [Serializable] public class ItemShow
    {
        public string id; public int plus;
        public float[] opt, bon, roll;
        public bool graded;                      // 옵션등급 판정 완료
        public string cheer;                    // 자랑 응원 카운트
        public int n;                           // × 스택 수
        public bool mine;                       // 탑승 중(card에서 — 토글의 정본)
    }

    [Serializable] public class PeekMsg { public string key; public bool found; public ItemShow card; }

    [Serializable] public class MkHistMsg { public MkHistRec[] mine, all; }

    [Serializable] public class MkHistRec
    {
        public long at; public string id; public int plus, count;
        public long price, gain; public string buyer, seller;
        public ItemShow card;
    }

    /// <summary>채팅 서버(WebSocket) 연결.
    /// 백그라운드 스레드에서 소켓을 돌리고, 들어온 패킷은 Unity 메인 스레드가 Poll로 꺼낸다.
    /// send()는 UI 스레드에서 호출되므로 큐 후 send만 하고 블로킹 호출은 하지 않음.</summary>
    public class ChatClient
    {
        public const string LiveUrl = "https://chat-live.example";
        const string TestUrl = "https://test.chat-live.example";

        ClientWebSocket _ws;
        DateTime _lastSeen, _lastPing;
        CancellationTokenSource _stop;
        Task _loop;
        string _user, _pw, _join, _token;
        bool _wantLogin;
        readonly ConcurrentQueue<Packet> _in = new ConcurrentQueue<Packet>();
        readonly ConcurrentQueue<string> _out = new ConcurrentQueue<string>();
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        // 서버 주소는 server.txt, 없으면 라이브
        // 1줄: URL / 2줄: 검수 토큰(테스트일 때만)
        /// <summary>라이브 글꼴 실험은 금지 — 테스트 서버일 때만 연다.</summary>
        public static bool IsTestServer => HttpUrl != LiveUrl;
        /// <summary>폐기 주소가 들어 있으면 현행 주소로 강제 —
        /// 옛 파일이 붙잡히면 프리징한다.</summary>
        static string MapLegacy(string u)
            => u.Contains("//legacy-chat-test.") ? TestUrl
             : u.Contains("//legacy-chat.")      ? LiveUrl : u;
        public static string TestToken { get; private set; }      // 테스트 통로(HttpPatch가 검도록)
static string ReadServer()
        {
            try
            {
                var exeDir = Path.GetDirectoryName(Application.dataPath) ?? "";
                var p = Path.Combine(exeDir, "server.txt");
                if (File.Exists(p))
                {
                    var lines = File.ReadAllLines(p).Select(l => l.Trim())
                                    .Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                    // Only the first non-blank, non-# line is the URL; a trailing slash is
                    // stripped so PatchUrl and ServerUrl can append paths directly.
                    var url = MapLegacy((lines.FirstOrDefault() ?? "").TrimEnd('/'));
                    // Any first line not starting with "http" falls through to LiveUrl, and
                    // TestToken stays unset (null) in that case.
                    if (url.StartsWith("http"))
                    {
                        // 테스트: URL 주소 + 줄 토큰 — 라이브엔 토큰이 없다
                        TestToken = (lines.Length > 1 && url != LiveUrl) ? lines[1] : "";
                        Debug.Log("[ChatClient] server.txt → " + url);
                        return url;
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("[ChatClient] server.txt 읽기 실패: " + e.Message); }
            // Reached when the file is missing, unreadable, or its URL line is rejected.
            return LiveUrl;             // 라이브 기본값
        }
        public static string PatchUrl(string version)
            => HttpUrl + "/patch/" + version;

        /// <summary>
        /// Field initializers run in textual order, so HttpUrl must stay declared before ServerUrl;
        /// otherwise ServerUrl would read a null HttpUrl during static init. ReadServer also sets
        /// TestToken as a side effect of this one call.
        /// </summary>
        public static readonly string HttpUrl = ReadServer();
        public static readonly string ServerUrl = HttpUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/ws";

        public enum State { 끊김, 붙는중, 붙음, 로그인됨 }
        public State Now { get; private set; } = State.끊김;
        public string MyUid { get; private set; }
        public string MyName { get; private set; }
        public bool NickSet { get; private set; } = true;
        public void SetMyName(string name) { MyName = name; NickSet = true; }   // 충족 직후 한 번(서버에 따로 알림)
        /// <summary>호칭(닉네임) 수정 — 승낙 패킷(hi)이 돌아오며 MyName/NickSet이 갱신된다.</summary>
        public void Rename(string name) => Send("{\"t\":\"rename\",\"name\":" + Q(name) + "}");
        public void ChestCraft(string id, int n = 1) =>
            Send("{\"t\":\"chestcraft\",\"id\":" + Q(id) + ",\"n\":" + n + "}");
        public void Hatch(string eggId = "pet_egg") =>
            Send("{\"t\":\"hatch\",\"id\":" + Q(eggId) + "}");
        public void PetEquip(string u) => Send("{\"t\":\"petequip\",\"u\":" + Q(u ?? "") + "}");
        public void PetFeed(string u, string oresJson) =>
            Send("{\"t\":\"petfeed\",\"u\":" + Q(u) + ",\"ores\":" + oresJson + "}");
        public void PetFuse(string[] us)
        {
            var q = new List<string>(); foreach (var u in us) q.Add(Q(u));
            Send("{\"t\":\"petfuse\",\"us\":[" + string.Join(",", q) + "]}");
        }
        public void PetFree(string u) => Send("{\"t\":\"petfree\",\"u\":" + Q(u) + "}");
        public void Fuel(string id, int lots) => Send("{\"t\":\"fuel\",\"id\":" + Q(id) + ",\"lots\":" + lots + "}");
        public void GoldChest(string act) => Send("{\"t\":\"gchest\",\"act\":" + Q(act) + "}");   // bal/pull/pay/drop
        public bool JustReconnected { get; set; }        // 재접속 직후 1회 — Login으로 재인증
        /// <summary>속도 제한(rate) 백오프 — 이 시각까지 재접속을 미룬다.</summary>
        DateTime _retryAfter;
        public void Backoff(int seconds)
        {
            _retryAfter = DateTime.UtcNow.AddSeconds(seconds);
            // Aborting drops the current connection so Run's wait on _retryAfter takes effect now
            // instead of after the next natural disconnect.
            try { _ws?.Abort(); } catch { }       // 지금 루프를 끊어 대기시간을 적용
        }
        public void Login(string user, string pw, string join)
        {
            _user = user; _pw = pw; _join = join; _token = null; _wantLogin = true;
            // With no running loop, Start connects and Run sends LoginJson once connected; with a
            // live loop the login is queued behind any pending outgoing messages.
            if (_loop == null || _loop.IsCompleted) Start(); else Send(LoginJson());
        }
        /// <summary>재로그인(서버 재시작 등) — 서버가 계정 토큰을 돌려줬으면 토큰으로, 아니면 비밀번호로.</summary>
        public void LoginWithToken(string token)
        {
            // A non-null token wins over user/pw in LoginJson, so once set it is used on every
            // reconnect until a password login or Logout clears it.
            _token = token; _wantLogin = true;
            if (_loop == null || _loop.IsCompleted) Start(); else Send(LoginJson());
        }
/// <summary>
/// Token login omits user, pw and join entirely; password login sends all three, with null fields
/// turned into "" by Q.
/// </summary>
private string LoginJson()
            => "{\"t\":\"login\"," +
               (_token != null ? "\"token\":" + Q(_token) : "\"user\":" + Q(_user) + ",\"pw\":" + Q(_pw) + ",\"join\":" + Q(_join)) +
               ",\"ver\":" + Q("2.0.306") + "}";            // 패치 게이트용 버전 표시
        public void Say(string text) => Send("{\"t\":\"say\",\"text\":" + Q(text) + "}");
        public void Guild() => Send("{\"t\":\"guild\"}");                        // 내 길드 소속/기록
        public void GRaid() => Send("{\"t\":\"graid\"}");                       // 길드전 BOSS 소환(마스터)
        public void GRaidHit() => Send("{\"t\":\"graidhit\"}");                 // 함께 치기
        public void GList(string q) => Send("{\"t\":\"glist\",\"q\":" + Q(q ?? "") + "}");
        public void GCreate(string name, string mode, string emblem) =>
            Send("{\"t\":\"gcreate\",\"name\":" + Q(name) + ",\"mode\":" + Q(mode) + ",\"emblem\":" + Q(emblem ?? "") + "}");
        public void GJoin(string id) => Send("{\"t\":\"gjoin\",\"id\":" + Q(id) + "}");
        public void GCancel(string id) => Send("{\"t\":\"gcancel\",\"id\":" + Q(id) + "}");
        public void GSay(string text) => Send("{\"t\":\"gsay\",\"text\":" + Q(text) + "}");
        public void GLeave() => Send("{\"t\":\"gleave\"}");
        public void GAccept(string name) => Send("{\"t\":\"gaccept\",\"name\":" + Q(name) + "}");
        public void GReject(string name) => Send("{\"t\":\"greject\",\"name\":" + Q(name) + "}");
        public void GKick(string name) => Send("{\"t\":\"gkick\",\"name\":" + Q(name) + "}");
        public void GRole(string name, string role) =>
            Send("{\"t\":\"grole\",\"name\":" + Q(name) + ",\"role\":" + Q(role) + "}");
        public void GSet(string notice, string mode, string emblem) =>      // emblem "" = 유지, "none" = 문양 제거
            Send("{\"t\":\"gset\",\"notice\":" + Q(notice ?? "") + ",\"mode\":" + Q(mode ?? "") + ",\"emblem\":" + Q(emblem ?? "") + "}");
        // 말풍선은 송신 시점이 정본 — at/slot 명시
        public void SayWith(string text, int at, int slot) =>
            Send("{\"t\":\"say\",\"text\":" + Q(text ?? "") + ",\"show\":{" +
                 (at >= 0 ? "\"at\":" + at : "\"slot\":" + slot) + "}}");
        /// <summary>로그아웃 — 토큰을 서버에서 폐기. 이 기기는 다시 로그인 창부터.</summary>
        public void Logout()
        {
            var tok = _token;
            // Clearing _wantLogin stops Run from sending login on any later connect; _user and
            // _join are kept.
            _token = null; _pw = null; _wantLogin = false;     // 재접속해도 자동 로그인 안 함
            try
            {
                if (_ws != null && _ws.State == WebSocketState.Open)
                {
                    // Sent directly rather than queued, because Stop below would cancel Pump
                    // before the queue drained; the wait is capped at 800 ms and any failure is
                    // ignored.
                    var bytes = Encoding.UTF8.GetBytes("{\"t\":\"logout\",\"token\":" + Q(tok ?? "") + "}");
                    _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(800);
                }
            }
            catch { }
            Stop();
        }
        public void Block(string user)   => Send($"{{\"t\":\"block\",\"user\":{Q(user)}}}");
        public void Unblock(string user) => Send($"{{\"t\":\"unblock\",\"user\":{Q(user)}}}");
        public void Inquiry(string kind, string text) =>
            Send($"{{\"t\":\"inquiry\",\"kind\":{Q(kind)},\"text\":{Q(text)}}}");   // type: bug|ux|etc
        public void Report(string user, string why) =>
            Send($"{{\"t\":\"report\",\"user\":{Q(user)},\"why\":{Q(why)}}}");
        public void Admin(string cmd, string arg) => Send("{\"t\":\"admin\",\"cmd\":" + Q(cmd) + ",\"arg\":" + Q(arg) + "}");   // 운영자 전용 — 서버가 검사
        public void Tick() => Send("{\"t\":\"tick\"}");
        public void Enhance(int scrolls, string mode, int times = 1, int slot = 0, bool guard = false) =>
            Send("{\"t\":\"enhance\",\"scrolls\":" + scrolls + ",\"mode\":" + Q(mode) + ",\"times\":" + times + ",\"slot\":" + slot + ",\"guard\":" + (guard ? "true" : "false") + "}");
        public void Equip(int at) => Send("{\"t\":\"equip\",\"at\":" + at + "}");
        public void Unequip(int slot) => Send("{\"t\":\"unequip\",\"slot\":" + slot + "}");
        public void Appraise(int at) => Send($"{{\"t\":\"appraise\",\"at\":{at}}}");
        public void AppraiseAll() => Send("{\"t\":\"appraise\",\"all\":true}");
        public void Reroll(int at, int slot) =>                                         // at(장착)/slot(인벤)
            Send("{\"t\":\"reroll\"" + (at >= 0 ? ",\"at\":" + at : ",\"slot\":" + slot) + "}");
        public void ResetOption(int at, int slot, int opt) =>                           // 옵션 슬롯 — opt=1/2/3
            Send("{\"t\":\"optreset\",\"opt\":" + opt + (at >= 0 ? ",\"at\":" + at : ",\"slot\":" + slot) + "}");
        public void QuestClaim(string which) => Send("{\"t\":\"quest\",\"which\":" + Q(which) + "}");
        public void Craft() => Send("{\"t\":\"craft\"}");                               // 제작대
        // 제단 — 장착만. 서버가 조건을 검사
        public void Ascend(int at) => Send($"{{\"t\":\"ascend\",\"at\":{at}}}");
        // 칸 정련 — slot=배열 인덱스
        public void Refine(int at, int slot) => Send($"{{\"t\":\"refine\",\"at\":{at},\"slot\":{slot}}}");
        // at=인벤 인덱스
        public void Taecho(int at) => Send($"{{\"t\":\"taecho\",\"at\":{at}}}");
        public void Attend() => Send("{\"t\":\"attend\"}");                              // 출석 체크
        public void Rank(string by) => Send("{\"t\":\"rank\",\"by\":" + Q(by) + "}");     // 대전 기록 랭킹(8b)
        public void Dungeon(string id) => Send($"{{\"t\":\"dungeon\",\"id\":{Q(id)}}}");   // 던전 입장
        public void Dispatch(string place, int min, string pet) =>                // 파견 출발
            Send($"{{\"t\":\"disp\",\"place\":{Q(place)},\"min\":{min},\"pet\":{Q(pet)}}}");
        public void CartCollect() => Send("{\"t\":\"cart\"}");                           // 짐수레에 담기
        public void Carts() => Send("{\"t\":\"carts\"}");                                // 짐수레 조회
        public void Notes() => Send("{\"t\":\"notes\"}");                                // 쪽지 목록(I7)
        public void Rob(string name) => Send("{\"t\":\"rob\",\"name\":" + Q(name) + "}");      // 약탈 미니게임 시작
        public void RobTake(string name) => Send("{\"t\":\"robtake\",\"name\":" + Q(name) + "}"); // 획득 보고
        public void CartBlock() => Send("{\"t\":\"cartblock\"}");                        // 약탈 차단
        public void Raid() => Send("{\"t\":\"raid\"}");
        public void RaidView() => Send("{\"t\":\"raidview\"}");                          // 참가 모달(B33) — 정본 데이터 요청
        public void Pick3(int i) => Send($"{{\"t\":\"pick3\",\"i\":{i}}}");              // 3개 중 1개 선택(9c) — i=0/1/2
        public void TitleClaim(string id) => Send("{\"t\":\"tclaim\",\"id\":" + Q(id) + "}");
        public void SetTitle(string id) => Send("{\"t\":\"title\",\"id\":" + Q(id ?? "") + "}");
        public void SetAvatar(int n) => Send("{\"t\":\"avatar\",\"n\":" + n + "}");
        public void Lock(int at, bool on) => Send($"{{\"t\":\"lock\",\"at\":{at},\"on\":{(on ? "true" : "false")}}}");
        public void Cheer(string id) => Send($"{{\"t\":\"cheer\",\"id\":{Q(id)}}}");       // 자랑 응원
        public void Tutorial() => Send("{\"t\":\"tutorial\"}");                          // 튜토리얼 정본 수령
        public void ResetEnhance(int at, int slot) =>                                     // 강화 초기화
            Send("{\"t\":\"enhreset\"" + (at >= 0 ? ",\"at\":" + at : ",\"slot\":" + slot) + "}");
        public void Fuse(string id, int times = 1) => Send($"{{\"t\":\"fuse\",\"id\":{Q(id)},\"times\":{times}}}");
        public void FuseEquip(int[] ats) => Send("{\"t\":\"fuseEquip\",\"ats\":[" + string.Join(",", ats) + "]}");
        public void FuseEquipAll() => Send("{\"t\":\"fuseEquipAll\"}");
        public void Recomb(int[] ats) => Send("{\"t\":\"recomb\",\"ats\":[" + string.Join(",", ats) + "]}");
        public void SetChannel(int ch) => Send("{\"t\":\"channel\",\"ch\":" + ch + "}");
        public void Inspect(string user) => Send("{\"t\":\"inspect\",\"user\":" + Q(user) + "}");   // 상대창 — 서버가 공개 통계 조립
        public void OpenChest(int count = 1, string id = "chest") => Send($"{{\"t\":\"chest\",\"count\":{count},\"id\":{Q(id)}}}");
        public void MkView() => Send("{\"t\":\"mkview\"}");
        public void MkHist() => Send("{\"t\":\"mkhist\"}");                              // 거래 기록
        public void Peek(string key, string uid, string item, int slot, string lot, string name = null) =>
            Send($"{{\"t\":\"peek\",\"key\":{Q(key)},\"uid\":{Q(uid ?? "")},\"name\":{Q(name ?? "")},\"item\":{Q(item ?? "")},\"slot\":{slot},\"lot\":{Q(lot ?? "")}}}");
        public void MkPost(int at, int count, long price) => Send($"{{\"t\":\"mkpost\",\"at\":{at},\"count\":{count},\"price\":{price}}}");
        public void MkBuy(string id) => Send($"{{\"t\":\"mkbuy\",\"id\":{Q(id)}}}");
        public void MkCancel(string id) => Send($"{{\"t\":\"mkcancel\",\"id\":{Q(id)}}}");
        public void BuyBack(string k) => Send($"{{\"t\":\"buyback\",\"k\":{Q(k)}}}");
        /// <summary>
        /// "at" is added only when it is non-negative, so the default -1 leaves it out.
        /// </summary>
        public void Sell(string id, int count, int at = -1) => Send($"{{\"t\":\"sell\",\"id\":{Q(id)},\"count\":{count}" + (at >= 0 ? ",\"at\":" + at : "") + "}");
        public void Buy(string id, int count) => Send($"{{\"t\":\"buy\",\"id\":{Q(id)},\"count\":{count}}}");
        // 광석 판매: all=true|ores(명단)|equipBelow(등급 <= N)
        public void SellAllOres() => Send("{\"t\":\"sell\",\"all\":true}");
        public void SellOres(string[] ids)
        {
            var sb = new StringBuilder("{\"t\":\"sell\",\"ores\":[");
            // Ids are written without Q, so an id holding a quote or backslash would produce
            // broken JSON.
            for (int i = 0; i < ids.Length; i++) { if (i > 0) sb.Append(','); sb.Append('"').Append(ids[i]).Append('"'); }
            sb.Append("]}");
            Send(sb.ToString());
        }
        public void SellEquipBelow(int maxRarity) => Send("{\"t\":\"sell\",\"equipBelow\":" + maxRarity + "}");

        /// <summary>받은 패킷 1개 꺼내기(없으면 false) — 메인 스레드에서 호출.</summary>
        public bool Poll(out Packet p) => _in.TryDequeue(out p);

        /// <summary>
        /// Empty; the socket work runs on the background loop, not per frame.
        /// </summary>
        public void NetTick() { }

public void Stop()
        {
            try { _stop?.Cancel(); } catch { }
            try { _ws?.Abort(); } catch { }
            // Set right away instead of waiting for Run to notice the cancel; Run will also set it
            // again on exit.
            Now = State.끊김;       // 즉시 — 버튼 회색화 지연 제거
        }
        /// <summary>
        /// Only enqueues; nothing is sent until Pump runs on a connected socket, so messages queued
        /// while disconnected are sent after the next connect, in order.
        /// </summary>
        private void Send(string json) => _out.Enqueue(json);
        private void Start()
        {
            _stop = new CancellationTokenSource();
            // Each Start makes a new token source; the old one is not cancelled here, which is why
            // callers only Start when the loop is null or completed.
            _loop = Task.Run(() => Run(_stop.Token));
        }

        // ---------- 루프 ----------
        private async Task Run(CancellationToken tok)
        {
            // Reconnect delay in seconds: 2, 4, 8, 16, 30, 30..., reset to 2 after each successful
            // connect.
            int backoff = 2;
            bool everConnected = false;
            while (!tok.IsCancellationRequested)
            {
                try
                {
                    Now = State.붙는중;
                    _ws = new ClientWebSocket();
                    await _ws.ConnectAsync(new Uri(ServerUrl), tok);
                    Now = State.붙음;
                    backoff = 2;
                    // Flag is set on every connect after the first; clearing it is left to whoever
                    // reads it.
                    if (everConnected) JustReconnected = true;
                    everConnected = true;
                    // Login goes out before Pump starts, so it always precedes queued actions on
                    // this connection.
                    if (_wantLogin) await SendRaw(LoginJson(), tok);
                    // Both clocks restart here so Heartbeat doesn't drop a new connection by
                    // timing the old one.
                    _lastSeen = DateTime.UtcNow; _lastPing = DateTime.UtcNow;

                    var recv = Receive(tok);
                    var send = Pump(tok);
                    var hb   = Heartbeat(tok);
                    // Whichever of receive, send or heartbeat ends first ends the session; the
                    // other two stop once the socket is disposed or no longer Open.
                    await Task.WhenAny(recv, send, hb);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    Debug.LogWarning("[Chat] 연결 실패: " + e.GetType().Name + " — " + e.Message
                        + (e.InnerException != null ? " / " + e.InnerException.GetType().Name + " — " + e.InnerException.Message : ""));
                    // Only failures that throw (connect or send errors) reach the main thread as
                    // "netdown"; a quiet close or heartbeat timeout does not.
                    _in.Enqueue(new Packet { t = "netdown", text = e.Message });
                }
                Now = State.끊김;
try { _ws?.Dispose(); } catch { }
                _ws = null;
                // Stop cancels the token during an await; this check stops a reconnect after a
                // cancel that came without an exception.
                if (tok.IsCancellationRequested) break;
                // 속도 제한 받았으면 그 시간까지 기다린다(즉시 재접속 금지)
                while (!tok.IsCancellationRequested && DateTime.UtcNow < _retryAfter)
                    try { await Task.Delay(1000, tok); } catch { break; }
                try { await Task.Delay(backoff * 1000, tok); } catch { break; }
                // Doubling stops at 30, so the int never overflows.
                backoff = Math.Min(backoff * 2, 30);
            }
        }

        private async Task Receive(CancellationToken tok)
        {
            var buf = new byte[8192];
            // Holds one full message across fragments; its length is reset after each complete
            // message so the buffer is reused.
            var bytes = new MemoryStream(16384);
            while (!tok.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                var seg = new ArraySegment<byte>(buf);
                try { r = await _ws.ReceiveAsync(seg, tok); }
                catch { break; }
                // On a Close frame the loop exits without sending a close reply; Run then disposes
                // the socket.
                if (r.MessageType == WebSocketMessageType.Close) break;
                // Any incoming frame counts as liveness, not only pong replies.
                _lastSeen = DateTime.UtcNow;
                bytes.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;     // 메시지가 여러 프레임으로 올 수 있음

                // GetBuffer returns the whole backing array, so decoding must be limited to
                // bytes.Length, not the array length.
                var span = bytes.GetBuffer();
                var json = Encoding.UTF8.GetString(span, 0, (int)bytes.Length);
                bytes.SetLength(0);

                Packet p = null;
                // Malformed JSON, or JSON without "t", is dropped without notice.
                try { p = JsonUtility.FromJson<Packet>(json); } catch { }
                if (p == null || string.IsNullOrEmpty(p.t)) continue;
                p.raw = json;
                // Identity and login state are updated on the socket thread before the packet is
                // queued, so the main thread sees them as soon as it polls "hi". nickSet defaults
                // to true when the field is absent.
                if (p.t == "hi") { MyUid = p.uid; MyName = p.name; NickSet = p.nickSet; Now = State.로그인됨;
                    // A token in "hi" replaces the stored one, so later reconnects log in by token
                    // instead of password.
                    if (!string.IsNullOrEmpty(p.token)) _token = p.token; }
                _in.Enqueue(p);
            }
        }

        // 25초마다 application-level 핑, 60초 무응답이면 끊기
        private async Task Heartbeat(CancellationToken tok)
        {
            while (!tok.IsCancellationRequested && _ws != null && _ws.State == WebSocketState.Open)
            {
                // Checks run every 5 s, so the 60 s timeout fires between 60 and 65 s of silence
                // and pings go out every 25 to 30 s.
                await Task.Delay(5000, tok);
                // Aborting makes Receive's pending ReceiveAsync fail, which ends the session in
                // Run.
                if ((DateTime.UtcNow - _lastSeen).TotalSeconds > 60) { try { _ws.Abort(); } catch { } return; }
                if ((DateTime.UtcNow - _lastPing).TotalSeconds >= 25)
                {
                    _lastPing = DateTime.UtcNow;
                    // Ping waits for any Pump send in progress; a failed ping only ends
                    // the heartbeat loop.
                    try { await SendRaw("{\"t\":\"ping\"}", tok); } catch { break; }
                }
            }
        }

        private async Task Pump(CancellationToken tok)
        {
            while (!tok.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                // Messages are sent one at a time in queue order; a send that throws loses the
                // message it dequeued.
                if (_out.TryDequeue(out var json)) await SendRaw(json, tok);
                else await Task.Delay(30, tok);
            }
        }

        private async Task SendRaw(string json, CancellationToken tok)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            await _sendLock.WaitAsync(tok);
            try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, tok); }
            finally { _sendLock.Release(); }
        }

        /// <summary>
        /// Null becomes "" rather than JSON null, so optional string fields always arrive as
        /// strings.
        /// </summary>
        private static string Q(string s)          // JSON 문자열 이스케이프
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (var ch in s)
            {
                switch (ch)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
