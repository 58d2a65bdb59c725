/*
 * Drains the packets queued on the chat connection and dispatches each by its type tag to the UI:
 * login and login failure, chat and system lines, online and channel lists, channel moves,
 * rankings, errors, maintenance, cheers and forced logout. Many tags forward their raw JSON to
 * separate handlers. Login saves the account's name, join value and token in PlayerPrefs, then
 * either draws past chat at once or parks it in the _pending fields until the item table is ready.
 * OnProg finishes that parked render when a progress packet brings the table, replaces the shared
 * state _s, and schedules first-time dialogs. It redraws the open screen through _reopen, or sets
 * _reopenAfterReel or _reopenAfterFx when an animation is still running; ReopenAfterFx acts on the
 * latter later. The fuse result methods turn one or many fusion outcomes into a chat system line
 * plus a toast, grouping identical batch outcomes.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;
using TextField=UnityEngine.UIElements.TextField;

namespace TalleNo.App
{
    /// <summary>채팅으로 광석 캐기·강화·조합까지 하는 마인톡 패널.</summary>
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>엔진에서 올라온 채팅을 모두 처리.</summary>
        void PollChat()
        {
            // Keeps reading until Poll reports nothing left, so every packet queued since the last
            // call is handled in one pass, in arrival order.
            while (_chat.Poll(out var m))
            {
                // A tag not matched by any case is silently skipped.
                switch (m.t)
                {
                    case "hi":
                        // Any answer to a login attempt, the success here or the failure below,
                        // clears _tokenPending.
                        _tokenPending = false;
                        // A missing notesTop is stored as an empty string rather than null.
                        _notesTop = m.notesTop ?? "";
                        OnLoggedIn(m);
                        break;
                    case "notes":
                        OnNotes(m.notes);
                        break;
                    case "notes-top":   // 공지 최신 글
                        _notesTop = m.notesTop ?? "";
                        break;
                    // Failures tied to the stored token are handled apart from those that show a
                    // message on the login form.
                    case "loginfail":
                        _tokenPending = false;
                        if (m.field == "token")
                        {
                            // 저장된 토큰이 거절됐다 — 토큰만 지우고 로그인 화면으로 돌아간다.
                            PlayerPrefs.DeleteKey(PrefToken);
                            // Saving right away makes the deletion persist even if the app closes
                            // before PlayerPrefs would otherwise be written.
                            PlayerPrefs.Save();
                            LoginMsg("");
                            SetView(_showTalk);
                            break;
                        }
                        // When the failure concerns the join field, the join form is opened first,
                        // unless it is already open.
                        if (m.field == "join" && !_joinOpen) ShowJoin(true);
                        LoginMsg(m.text);
                        SetView(_showTalk);
                        break;
                    case "msg":
                        // Messages from this player's own uid show as "나" in the Lupin chat;
                        // others show the sender name.
                        LupinChat(m.uid == _chat.MyUid ? "나" : m.name, m.text);
                        // Own messages go to Me, others to Them; show is passed only when HasShow
                        // accepts it, and the title tier becomes -1 whenever the title is empty.
                        if (m.uid == _chat.MyUid) Me(m.text, HasShow(m.show) ? m.show : null, m.at, m.pet, m.pr);
                        else Them(m.name, m.text, HasShow(m.show) ? m.show : null, m.at,
                                  m.title, m.avatar, string.IsNullOrEmpty(m.title) ? -1 : m.tt, m.lv, m.pet, m.pr, m.sp, m.ge, m.gc);
                        break;
                    case "sys":
                        // A message flagged only is shown privately even if it also carries a
                        // shout.
                        if (m.only)          // 나에게만
                            OnlyMe(m.text);
                        else if (m.shout != null && !string.IsNullOrEmpty(m.shout.kind))
                        {
                            // A raid spawn shout also raises an outside notification; an empty
                            // boss name falls back to the default dragon name for both the name
                            // and its particle, and the hp is formatted with group separators,
                            // e.g. 1500000 becomes "1,500,000". The shout row is added either way.
                            if (m.shout.kind == "raid" && m.shout.ev == "spawn")
                                NotifyOut("raid", (string.IsNullOrEmpty(m.shout.boss) ? "흑요석 드래곤" : m.shout.boss) + Josa.Ee(string.IsNullOrEmpty(m.shout.boss) ? "흑요석 드래곤" : m.shout.boss) + " 깨어났다!", "월드 레이드", "체력 " + m.shout.hp.ToString("N0") + " · 오늘 1번 무료", Resources.Load<Texture2D>("boss/raid"));
                            ShoutRow(m.shout);
                        }
                        else TalkSys(m.text);
                        break;
                    case "who":
                        // A null user list yields count 0 and an empty array, so later code can
                        // iterate without a null check.
                        _online = m.users?.Length ?? 0;
                        _onlineNames = m.users ?? new string[0];
                        _onlineInfo = m.info;
                        // 접속 중 시트가 떠 있으면 내용도 새로
                        if (_sheetTitleText != null && _sheetTitleText.StartsWith("접속 중"))
                            OpenUsers();
                        // A channel count or current channel of 0 or less leaves the previous
                        // value, but counts is replaced as sent, even with null.
                        if (m.channels > 0) _channels = m.channels;
                        if (m.ch > 0) _ch = m.ch;
                        _chCounts = m.counts;       // 채널별 인원
                        RefreshStatus();
                        // The channel sheet is rebuilt after RefreshStatus, so it sees the new _ch
                        // and _chCounts.
                        if (_sheetTitleText == "채널") OpenChannels();
                        break;
                    case "chmoved":                  // 채널을 옮겼습니다 — 그 채널의 과거를 받아 새로 그린다
                        // A channel of 0 or less keeps the current one.
                        _ch = m.ch > 0 ? m.ch : _ch;
                        _talkRows.Clear();           // 화면에 쌓인 건 이전 채널의 것
                        _lastTalkSender = null;
                        _lastTalkDate = null;
                        RedrawLog();                 // 지운 뒤 다시 그려야 옛 채널 글이 남지 않는다
                        // The new channel's log is drawn with this player's uid, so own lines
                        // render through Me.
                        RenderHistory(m.log, _chat.MyUid);
                        TalkSys(m.text);
                        RefreshStatus();
                        break;
                    case "inspect":                  // 다른 사람 — 칭호·장비·스탯, 그리고 그 사람이 보이는지
                        // Only a value of exactly 1 sets _profileSp.
                        _profileSp = m.sp == 1;
                        ShowInspect(m.name, m.equipped, m.avatar, m.title, m.tt, m.stats, m.online, m.pets); break;
                    case "rank":
                        // The whole packet is kept; the stats sheet is rebuilt only while it is
                        // open on tab 1.
                        _rank = m;
                        if ((_sheetTitleText == "통계" || _sheetTitleText == "랭킹") && _statTab == 1) OpenStats();
                        break;
                    case "blocked":
                        // The block list is replaced each time, not merged.
                        _blocked.Clear();
                        if (m.users != null) foreach (string u in m.users) _blocked.Add(u);
                        break;
                    case "err":
                        // An error first stops each pending effect — chest reel, hatch, appraise,
                        // ascend, pet fuse and refine — then shows the text to this player only.
                        ChestReelStop();
                        HatchFxFail();
                        AppraiseFxFail();
                        AscendFxFail();
                        PetFuseFxFail();
                        RefineFail();
                        OnlyMe(m.text);
                        // The error is also mirrored into the Lupin chat when that is on.
                        if (_lupinOn) LupinChat("알림", m.text);
                        break;
                    // These tags carry raw JSON that their handlers parse themselves.
                    case "prog": OnProg(m.raw); break;
                    case "market": OnMarket(m.raw); break;
                    case "raid": OnRaid(m.raw); break;
                    case "guild": OnGuildPacket(m.raw); break;
                    case "glog": OnGuildLog(m.raw); break;
                    case "gmsg": OnGuildMsg(m.raw); break;
                    case "glist": OnGList(m.raw); break;
                    case "graid": OnGRaid(m.raw); break;
                    case "peek": OnPeek(m.raw); break;
                    case "mkhist": OnMkHist(m.raw); break;
                    case "mk":
                        OnMk(m.raw);
                        break;
                    case "mk-changed":
                        // While the exchange is closed the change is ignored; otherwise a fresh
                        // view is requested, and the answer arrives later as another packet.
                        if (!ExchangeOpen) break;
                        _chat.MkView();
                        break;              // 다른 사람이 뭔가 올렸다 — 떠 있는 거래소를 새로 받아 보여 준다
                    case "state":
                        // A state packet either shows maintenance or checks the client version,
                        // never both.
                        if (m.maintenance) ShowMaintenance(m.reason);
                        else CheckVersion(m.version, m.chain);
                        break;
                    case "maint":
                        ShowMaintenance(m.reason);
                        break;
                    case "cheer":
                        if (string.IsNullOrEmpty(m.id)) break;   // 종이 비었으면 응원할 것도 없다
                        // Cheers without a label registered in _cheerLabels are ignored.
                        if (!_cheerLabels.TryGetValue(m.id, out var cnt)) break;
                        var lb = cnt.Q<Label>(null, "cheer-n");
                        // The label under the cheer container gets the count sent by the server.
                        if (lb != null) lb.text = m.n.ToString();
                        // 내가 누른 응원이 아닐 때만 폭죽
                        if (!_myCheers.Contains(m.id))
                            Firework(cnt.parent);
                        // The id is removed after the check, so only the first echo of one's own
                        // cheer skips the firework; later updates for that id show it.
                        _myCheers.Remove(m.id);
                        break;
                    case "kicked":                   // 다른 곳에서 로그인됨 — 이 창은 끊긴 채 멈춰 있다
                        // 24*60*60 is 86,400, one day counted in seconds.
                        _chat.Backoff(24 * 60 * 60);
                        FreezeText("다른 곳에서 로그인했습니다", "이 창은 더 이상 캐지 않습니다.\n여기서 계속하려면 게임을 다시 켜세요.", true);
                        break;
                    case "netdown":
                        // Connection loss is announced only after a login.
                        if (_loggedIn) TalkSys("연결이 끊겼습니다. 다시 붙는 중…");
                        break;
                }
            }
            // 다시 붙었음을 한 번만 알린다
            if (_chat.JustReconnected)
            {
                // The flag is cleared here so the reconnect is announced once; during maintenance
                // the message is suppressed.
                _chat.JustReconnected = false;
                if (!_inMaintenance) TalkSys("다시 연결되었습니다.");
            }
        }

        /// <summary>
        /// Handles a successful login: stores credentials, resets the log so another account's
        /// lines do not continue, and picks the welcome text.
        /// </summary>
        void OnLoggedIn(Packet m)
        {
            AlertLoad(m.uid);       // 이 계정의 알림 끄기 목록 — 계정마다 따로 둔다
            // The maintenance flag is read before clearing it, so the welcome can say maintenance
            // has ended.
            bool wasDown = _inMaintenance;
            _inMaintenance = false;
            _loggedIn = true;
            PlayerPrefs.SetString(PrefUser, m.name);
            // A null join field is saved as an empty string; otherwise it is trimmed.
            PlayerPrefs.SetString(PrefJoin, (_loginJoin.value ?? "").Trim());
            if (!string.IsNullOrEmpty(m.token)) PlayerPrefs.SetString(PrefToken, m.token);   // 다음에는 비밀번호 없이 들어온다
            PlayerPrefs.Save();
            // The password field is cleared once the login succeeds.
            _loginPw.value = "";
            LoginMsg("");
            _talkRows.Clear();
            _lastTalkSender = null;     // 다른 계정 대화에 이어 붙지 않게
            _lastTalkDate = null;
            if (m.fresh) _tutPending = true;   // 이 계정은 방금 만든 것 — 들어온 다음에 이야기한다
            // A new account's message outranks the maintenance message, which outranks the plain
            // greeting.
            string welcome = m.fresh ? "계정을 만들었습니다. 다음부터는 자동으로 들어옵니다." :
                              wasDown ? "점검이 끝났습니다. 다시 들어왔습니다." : m.name + " 님으로 들어왔습니다.";
            // 아이템 표가 오기 전에 지난 대화를 그리면 아이템 이름이 ?가 된다 — 표가 온 뒤로 미룬다.
            if (Items.Ready) { RenderHistory(m.log, m.uid); TalkSys(welcome); }
            else { _pendingLog = m.log ?? Array.Empty<Msg>(); _pendingUid = m.uid; _pendingWelcome = welcome; }
            // The version check runs on every login, whether history was drawn or deferred.
            CheckVersion(m.version, m.chain);
            SetView(true);             // 게임 패널로 들어간다
        }

        /// <summary>지난 대화·시스템 줄을 화면에 펼친다. 다른 사람 아바타도 그대로 살린다.</summary>
        void RenderHistory(Msg[] log, string myUid)
        {
            // A null log returns before _historyMode is touched.
            if (log == null) return;
            // _historyMode stays true while the rows are drawn; the finally resets it even if a
            // row throws.
            _historyMode = true;
            try { RenderHistoryRows(log, myUid); }
            finally { _historyMode = false; }
        }

        /// <summary>지난 대화 한 줄씩 펼친다.</summary>
        void RenderHistoryRows(Msg[] log, string myUid)
        {
            foreach (var h in log)
            {
                // Null entries in the log are skipped.
                if (h == null) continue;
                // Order decides the row type: a shout first, then uid "npc" as a system line, then
                // own lines, then others with the same argument mapping as live messages.
                if (h.shout != null && !string.IsNullOrEmpty(h.shout.kind)) ShoutRow(h.shout);
                else if (h.uid == "npc") TalkSys(h.text);
                else if (h.uid == myUid) Me(h.text, HasShow(h.show) ? h.show : null, h.at, h.pet, h.pr);
                else Them(h.name, h.text, HasShow(h.show) ? h.show : null, h.at,
                          h.title, h.avatar, string.IsNullOrEmpty(h.title) ? -1 : h.tt, h.lv, h.pet, h.pr, h.sp, h.ge, h.gc);
            }
        }

        /// <summary>
        /// Reports a recombination; a null used list shows as an empty name list.
        /// </summary>
        void RecombResultUI(RecombResult r)
        {
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            string reward = Items.NameOf(r.reward);
            Sys("재조합 — " + used + " → " + reward + Josa.Ee(reward) + " 나왔습니다.\n" +
                         "미감정 상태입니다. 가방에서 감정하세요.");
            // The toast is skipped while _fuseQuiet is set; the system line is always written.
            if (!_fuseQuiet) Toast(reward, "재조합 · " + Rarities.Name(Items.RarityOf(r.reward)) + " · 미감정",
                    true, Rarities.Color(Items.RarityOf(r.reward)), r.reward);
        }

        /// <summary>
        /// Reports one equipment fusion; a burst flag or an empty reward both count as destroyed.
        /// </summary>
        void FuseEquipResultUI(FuseEquipResult r)
        {
            string used = r.used == null ? "" : string.Join(", ", Array.ConvertAll(r.used, Items.NameOf));
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                Sys("장비 합성 — " + used + " 이(가) 터졌습니다. 남은 것이 없습니다.");
                // The destroyed toast uses the first consumed item as its icon, or none if the
                // list is empty.
                if (!_fuseQuiet) Toast("터졌다…", used + "\n사라졌습니다", false, null, r.used != null && r.used.Length > 0 ? r.used[0] : null);
                return;
            }
            string reward = Items.NameOf(r.reward);
            // Tier 1 or more reads as a step up, below 0 as a step down, and exactly 0 adds no
            // remark.
            string what = r.tier >= 1 ? "한 등급 위!" : r.tier < 0 ? "한 등급 아래… 쪽박" : "";
            Sys("장비 합성 — " + used + " → " + reward + Josa.Ee(reward) + " 나왔습니다." +
                         (what != "" ? "  (" + what + ")" : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
            // The toast is marked positive for tier 0 or higher.
            if (!_fuseQuiet) Toast(r.tier >= 1 ? "합성 성공!  " + reward : reward,
                     what != "" ? what : Rarities.Name(Items.RarityOf(r.reward)) + " · 미감정",
                     r.tier >= 0, Rarities.Color(Items.RarityOf(r.reward)), r.reward);
        }

        /// <summary>장비 일괄 합성 결과 — 묶음이 몇이든 하나의 배너로. 뭐가 나왔는지는 색깔 줄로, 가장 좋은 것을 알림에.</summary>
        void FuseEquipAllResultUI(FuseEquipAllResult r)
        {
            // The whole result is kept in _fuseAllLast before it is summarized.
            _fuseAllLast = r;
            var lines = new List<ToastLine>();
            var won = new List<string>();
            int burst = 0, up = 0;
            string best = null; int bestRank = -1;              // "가장 좋은 것" — 알림에 띄운다
            foreach (var one in r.results)
            {
                // A burst flag or an empty reward counts as a burst and adds a grey line.
                if (one.burst || string.IsNullOrEmpty(one.reward))
                {
                    burst++;
                    lines.Add(new ToastLine("터짐…", new Color(0.62f, 0.67f, 0.72f)));
                    continue;
                }
                var rarity = Items.RarityOf(one.reward);
                if (one.tier > 0) up++;
                won.Add("<color=#" + LogHex(rarity) + ">" + Items.NameOf(one.reward) + "</color>");   // 이름만 등급 색으로 칠한다
                lines.Add(new ToastLine(Items.NameOf(one.reward) + (one.tier > 0 ? "  ▲" : one.tier < 0 ? "  ▼" : ""),
                                        Rarities.Color(rarity), one.reward));
                // Only a strictly higher rarity replaces the best, so among ties the first result
                // wins.
                if ((int)rarity > bestRank) { bestRank = (int)rarity; best = one.reward; }
            }
            // With two rewards and one burst the text reads "A, B · 터짐 1"; with only bursts, just
            // "터짐 N".
            Sys("장비 일괄 합성 " + r.n + "묶음 — " + (won.Count > 0 ? string.Join(", ", won) : "")
                         + (burst > 0 ? (won.Count > 0 ? " · " : "") + "터짐 " + burst : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
            // The toast emphasis grows with the best rarity: index 4 or more gives 2, index 3
            // gives 1, anything lower 0.
            if (best != null && !_fuseQuiet)
                Toast(Items.NameOf(best), r.n + "묶음 중 가장 좋은 것" + (up > 0 ? "\n한 등급 위 " + up : "") + (burst > 0 ? "\n터짐 " + burst : ""),
                      true, Rarities.Color((Rarity)bestRank), best,
                      bestRank >= 4 ? 2 : (bestRank >= 3 ? 1 : 0), lines);
            else if (!_fuseQuiet)
                Toast("전부 터졌다…", r.n + "묶음이 사라졌습니다", false, null, "eq_pick_basic");
        }

        /// <summary>일괄 조합 결과를 보상·등급 차이·터짐이 같은 것끼리 묶는다. 서버가 묶어 보냈으면 그대로 쓴다.</summary>
        static List<FuseAgg> FuseGroups(ProgPacket p)
        {
            // Counts already grouped by the server are copied and used as they are.
            if (p.fuseAgg != null && p.fuseAgg.Length > 0)                // 서버가 종류별로 센 건
                return new List<FuseAgg>(p.fuseAgg);
            var groups = new List<FuseAgg>();
            if (p.fuseAll == null) return groups;
            foreach (var f in p.fuseAll)
            {
                // Every burst gets the reward "", so bursts of the same tier merge into one group.
                bool burst = f.burst || string.IsNullOrEmpty(f.reward);
                string reward = burst ? "" : f.reward;
                // A group matches on burst, reward and tier together; three identical tier-1
                // rewards become one group with n = 3.
                var g = groups.Find(x => x.burst == burst && x.reward == reward && x.tier == f.tier);
                if (g != null) g.n++;
                else groups.Add(new FuseAgg { reward = reward, tier = f.tier, burst = burst, n = 1 });
            }
            return groups;
        }

        void FuseResultUI(ProgPacket p)
        {
            // The bag-limit notice is shown before the null check, so it appears even without a
            // fuse result.
            if (p.batchFull > 0)
                Sys("가방이 " + p.batchFull + "칸에 닿아 " + p.fuseN + "묶음까지만 조합했습니다. 감정·판매·장비 합성으로 가방을 비운 뒤 이어서 하세요.");
            var f = p.fuse;
            // Without a fuse result nothing more is shown.
            if (f == null) return;
            string src = Items.NameOf(f.id);
            // 일괄 조합 — 묶음이 몇이든 하나의 배너로. 뭐가 나왔는지는 색깔 줄로, 가장 좋은 등급은 알림에.
            if ((p.fuseAll != null && p.fuseAll.Length > 1) || (p.fuseAgg != null && p.fuseAgg.Length > 0))
            {
                var groups = FuseGroups(p);                        // 보상이 같은 줄끼리 ×N으로 묶기
                // 등급이 높은 것부터 — 터진 것은 맨 뒤
                groups.Sort((x, y) => x.burst != y.burst ? (x.burst ? 1 : -1) :
                    ((int)Items.RarityOf(y.reward)).CompareTo((int)Items.RarityOf(x.reward)));
                // Summing the group sizes gives the number of batches fused.
                int n = 0; foreach (var g in groups) n += g.n;     // 전체 묶음 수
                int burst = 0; var won = new List<string>();       // "이름" 또는 "이름 ×3" — 같은 보상은 한 줄로
                var lines = new List<ToastLine>();                 // 같은 내용을 알림에도 줄로
                string best = null; Rarity bestRarity = Rarity.일반; int bestTier = 0;
                foreach (var g in groups)
                {
                    string mul = g.n > 1 ? " ×" + g.n : "";
                    if (g.burst)
                    {
                        burst += g.n;
                        lines.Add(new ToastLine("터짐…" + mul, new Color(0.62f, 0.67f, 0.72f)));
                        continue;
                    }
                    var rarity = Items.RarityOf(g.reward);
                    won.Add("<color=#" + LogHex(rarity) + ">" + Items.NameOf(g.reward) + mul + "</color>");   // 이름만 등급 색으로 칠한다
                    lines.Add(new ToastLine(Items.NameOf(g.reward) + mul + (g.tier >= 2 ? "  ▲▲" : g.tier == 1 ? "  ▲" : g.tier < 0 ? "  ▼" : ""),
                                            Rarities.Color(rarity), g.reward));
                    // Because groups are sorted by rarity, the first non-burst group becomes best;
                    // only a strictly higher rarity would replace it.
                    if (best == null || (int)rarity > (int)bestRarity) { best = g.reward; bestRarity = rarity; bestTier = g.tier; }
                }
                Sys(src + " " + n + "묶음 조합 — " + (won.Count > 0 ? string.Join(", ", won) : "")
                             + (burst > 0 ? (won.Count > 0 ? " · " : "") + "터짐 " + burst : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
                if (best != null && !_fuseQuiet)
                {
                    // -1 is passed as the emphasis, unlike the equipment batch, which computes
                    // one.
                    Toast(Items.NameOf(best), n + "묶음 중 가장 좋은 것" + (bestTier >= 2 ? "\n두 등급 위!!" : bestTier == 1 ? "\n한 등급 위" : "") + (burst > 0 ? "\n터짐 " + burst : ""),
                          true, Rarities.Color(bestRarity), best, -1, lines);
                }
                else if (!_fuseQuiet)
                {
                    // The lost item count is batches times _s.fuseCount; 4 batches at 5 each
                    // reports 20.
                    Toast("전부 터졌다…", src + " " + (n * _s.fuseCount) + "개가 사라졌습니다", false, null, f.id);
                }
                return;
            }
            // A single fusion follows: a burst or empty reward means everything used was lost.
            if (f.burst || string.IsNullOrEmpty(f.reward))
            {
                Sys(src + " " + f.used + "개가 조합 중에 터졌습니다. 남은 것이 없습니다.");
                if (!_fuseQuiet) Toast("터졌다…", src + " " + f.used + "개가 사라졌습니다", false, null, f.id);
                return;
            }
            string reward = Items.NameOf(f.reward);
            // Tier 2 or more is a double step up, 1 a single one, below 0 a step down, 0 no
            // remark.
            string what = f.tier >= 2 ? "두 등급 위!! 대박" : f.tier == 1 ? "한 등급 위!" : f.tier < 0 ? "한 등급 아래… 쪽박" : "";
            Sys(src + " " + f.used + "개 → " + reward + Josa.Ee(reward) + " 나왔습니다." +
                         (what != "" ? "  (" + what + ")" : "") + "\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_fuseQuiet) Toast(f.tier >= 2 ? "대박!  " + reward : reward, what != "" ? what : Rarities.Name(Items.RarityOf(f.reward)) + " · 미감정",
                     f.tier >= 0, Rarities.Color(Items.RarityOf(f.reward)), f.reward);
        }

        /// <summary>최신 상태를 받았다 — 광부에게 보여 준다.</summary>
        void OnProg(string json)
        {
            ProgPacket p;
            // A parse failure logs a warning and drops this packet.
            try
            {
                p = JsonUtility.FromJson<ProgPacket>(json);
            }
            catch (Exception e) { Debug.LogWarning("[TalleNo] 진행을 읽지 못했습니다: " + e.Message); return; }
            if (p == null) return;
            // The item table is replaced only when the packet carries a non-empty one.
            if (p.items != null && p.items.Length > 0) Items.SetTable(p.items);
            // 아이템 표가 오기 전에 미뤄 둔 지난 대화를 이제 그린다 — 한 번만
            if (_pendingLog != null && Items.Ready)
            {
                // The pending log is moved to a local and cleared before rendering.
                var pending = _pendingLog; _pendingLog = null;
                RenderHistory(pending, _pendingUid);
                TalkSys(_pendingWelcome);
            }
            // 시세가 빠진 틱에는 이전 시세를 이어 준다
            if (p.market == null || p.market.rows == null || p.market.rows.Length == 0) p.market = _s?.market;
            // firstProg is decided before _s is replaced: no previous state, or state not yet
            // marked loaded.
            bool firstProg = _s == null || !_s.loaded;
            _s = p;
            _s.loaded = true;
            // Clears the timer since the last progress packet.
            _sinceProg = 0f;
            if (firstProg)
            {
                // 튜토리얼 — 처음 쓰는 계정만
                if (_tutPending || (!TutorialSeen() && _s.totalMined <= 0 && _s.days <= 1))
                { _tutPending = false; _root.schedule.Execute(StartTutorial).ExecuteLater(1200); }
                // 닉네임이 없으면 한 번 물어본다 — 튜토리얼 뒤에 이어서, 다른 창이 떠 있으면 묻지 않는다
                if (_loggedIn && !_chat.NickSet)
                    _root.schedule.Execute(() =>
                    { if (_tut == null && _itemPop == null && _loggedIn && !_chat.NickSet) NicknameDialog(true); })
                        .ExecuteLater(4500);
                // 첫 보상 세 개 — 고르는 창이 이미 떠 있으면 다시 만들지 않는다
                if (_s.pick3 != null && _s.pick3.Length == 3 && _pick3 == null)
                    { string[] cands = _s.pick3;
                      _root.schedule.Execute(() => { if (_pick3 == null) Pick3Screen(cands, true); }).ExecuteLater(1500); }
            }
            if (p.tooLong) Sys("3일 넘게 비우셨네요. 그동안의 보상은 없습니다.");
            // 자리를 비운 동안 보낸 시간과 받은 것
            if (p.awayLines != null && p.awayLines.Length > 0 && p.away >= 300)   // 5분 이상 떠나 있었을 때만
            {
                // The away time is given in seconds and turned into a TimeSpan for display.
                Sys("자리를 비운 " + Hours(TimeSpan.FromSeconds(p.away)) + " 동안 캔 것입니다.");
                ShowLines(p.awayLines, p.awayDrops, p.awayDropAt);
                OfflinePop(p.away, p.awayGold, p.awayCrits, p.awayDrops);
            }
            // Lines for this tick are shown after any away summary.
            ShowLines(p.lines, p.drops, p.dropAt);
            // 행동이 없는 틱에만 골드 획득을 보여 준다
            if (string.IsNullOrEmpty(p.act) && p.tickGold > 0) GoldGain(p.tickGold, p.tickCrits);
            if (p.mailed != null && p.mailed.Length > 0)     // 지급함에서 조용히 받은 것(아이템·광석 등)
            {
                Sys("지급함에서 받았습니다.\n" + string.Join("\n", p.mailed));
                // 자리를 비운 사이 팔린 건 눈에 띄게 — 채팅에만 남기지 않는다.
                int sold = 0;
                // Each mailed line containing the sold phrase counts as one sale.
                foreach (string line in p.mailed) if (line.Contains("사 갔습니다")) sold++;
                if (sold > 0)
                    Toast("거래소에서 팔렸습니다!",
                          sold == 1 ? "자리를 비운 사이 하나가 팔렸어요 · 채팅에 내역" : "자리를 비운 사이 " + sold + "건이 팔렸어요 · 채팅에 내역",
                          true, null, null, 1);
            }
            // 광부 성장 소식
            GrowthOnProg(p);
            DispatchArrived(p);
            ReportAction(p);
            RefreshStatus();
            // 행동이 끝났으면 열려 있던 화면을 새로 그린다 — 개수·단계가 갱신돼 나온다.
            // 애니메이션이 끝나기 전에 다시 그리면 그 줄들이 사라져 결과가 보이지 않는다.
            if (!string.IsNullOrEmpty(p.act) && _reopen != null)
            {
                if (_reel != null) { _reopenAfterReel = true; return; }          // 열리는 도중 — 끝난 다음에 다시 그린다
                if (FuseFxRunning || ForgeFxRunning) { _reopenAfterFx = true; return; }   // 보여 주는 애니메이션이 돌고 있다
                if (AppraiseFxRunning || AscendFxRunning || PetFuseFxRunning) { _reopenAfterFx = true; return; }   // 빛이 도는 동안은 지난 결과로 다시 그리지 않는다
                // No animation is running, so the open screen is rebuilt with the new state now.
                _reopen();
            }
            // 행동 없이 드롭·우편만 온 틱 — 다른 창이 떠 있지 않을 때만 다시 그린다
            else if (string.IsNullOrEmpty(p.act) && _reopen != null &&
                     ((p.drops != null && p.drops.Length > 0) || (p.mailed != null && p.mailed.Length > 0))
                     && _itemPop == null && _reel == null && _gacha == null)
                _reopen();
        }

        /// <summary>애니메이션 때문에 미뤄 둔 화면 다시 그리기를 이제 한다.</summary>
        void ReopenAfterFx()
        {
            // Only the effect flag is handled here; _reopenAfterReel is separate.
            if (!_reopenAfterFx) return;
            // The flag is cleared before invoking, so a redraw that sets it again is not lost.
            _reopenAfterFx = false;
            _reopen?.Invoke();
        }
    }
}
