/*
 * Builds the chat window's guild screens and its alert and raid helpers. The screens are a
 * searchable guild list with join, apply and cancel buttons, pop-ups for creating a guild, editing
 * settings, leaving and acting on a member, and the guild raid tab. The guild screens read cached
 * state from _gme, _glist and _guild and send every request through _chat. Alerts are kept in
 * _alerts in time order, trimmed by age and count, and persisted per account in PlayerPrefs.
 * AlertLoad must set the account key before AlertSave will write anything. Short on-screen notices
 * are shown separately from the stored history.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    /// <summary>길드 — 찾기/가입(누구나|승인), 만들기, 설정, 탈퇴, 레이드 자리.</summary>
    public partial class ChatWindowUI
    {
        /// <summary>길드 찾기 화면.</summary>
        void GuildFinder()
        {
            var body = new VisualElement();
            body.style.display = DisplayStyle.None;
            var note = new Label("· 20명 단체 채팅방 (채팅창의 [길드] 탭)\n· 매주 길드 레이드 — 모든 길드가 같은 보스로 순위 경쟁 (준비 중)");
            note.AddToClassList("donate-p");
            body.Add(note);
            _sheetBody.Add(body);

            // The cooldown is in milliseconds and is rounded up to whole hours, so 5,400,000 ms
            // (1.5 h) shows as 2 hours.
            if (_gme != null && _gme.coolMs > 0)
                _sheetBody.Add(HintRow($"길드를 나온 지 얼마 안 됐습니다 · {Mathf.CeilToInt(_gme.coolMs / 3600000f)}시간 뒤에 들어갈 수 있습니다."));
            if (_gme != null && _gme.pending != null && _gme.pending.Length > 0)
                _sheetBody.Add(HintRow("가입 신청 중 · " + string.Join(", ", _gme.pending)));

            // 이름으로 찾기
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
                row.style.marginTop = 8;
                var tf = new TextField { maxLength = 8 };
                tf.AddToClassList("nick-field"); tf.style.flexGrow = 1; tf.style.marginTop = 0; tf.style.marginBottom = 0;
                row.Add(tf);
                // The search sends the trimmed text, so spaces around a name do not affect the
                // query.
                var find = new Button(() => _chat.GList(tf.value.Trim()));
                find.text = "찾기"; find.AddToClassList("bag-tab"); find.AddToClassList("bag-tab-on");
                find.style.marginLeft = 6;
                row.Add(find);
                // Enter, or the other accepted key code, runs the same search as the button;
                // TrickleDown with StopPropagation handles the key before the text field does.
                tf.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || (int)e.keyCode == 271) { e.StopPropagation(); _chat.GList(tf.value.Trim()); } }, TrickleDown.TrickleDown);
                _sheetBody.Add(row);
            }
            // A null list means no reply has arrived yet, so an empty-query request is sent and a
            // loading hint is shown. An empty array means the server has no guilds.
            if (_glist == null)
            {
                _chat.GList(""); _sheetBody.Add(HintRow("길드 목록을 받는 중…"));
            }
            else if (_glist.Length == 0)
            {
                _sheetBody.Add(HintRow("길드가 아직 없습니다. 처음으로 만들어 보세요."));
            }
            else
            foreach (var g in _glist)
            {
                var row = new VisualElement();
                row.AddToClassList("guild-row");
                row.Add(Emblem(g.emblem, g.color, 36));
                var info = new VisualElement();
                info.style.marginLeft = 9; info.style.flexGrow = 1;
                var n = new Label(g.name); n.AddToClassList("guild-row-n"); info.Add(n);
                var s = new Label($"{g.count}/{g.max} · {(g.mode == "apply" ? "가입 신청" : "누구나 가입")}"); s.AddToClassList("guild-row-s"); info.Add(s);
                row.Add(info);
                Button act;
                // Three cases apply: a pending application offers cancel, a full guild gets a
                // disabled button, and otherwise the button joins. In apply mode the list is
                // requested again after joining so the row can reflect the new application.
                if (g.applied) { act = new Button(() => { _chat.GCancel(g.id); }); act.text = "신청 취소"; }
                else if (g.count >= g.max) { act = new Button(); act.text = "가득 참"; act.SetEnabled(false); }
                else { act = new Button(() => { _chat.GJoin(g.id); if (g.mode == "apply") _chat.GList(""); }); act.text = g.mode == "apply" ? "신청" : "가입"; }
                act.AddToClassList("bag-tab");
                // Only an actionable button (not applied, not full) gets the highlighted tab
                // style.
                if (!g.applied && g.count < g.max) act.AddToClassList("bag-tab-on");
                row.Add(act);
                _sheetBody.Add(row);
            }
            // When no personal guild state is cached, the button label falls back to the fixed
            // 500,000 gold price.
            var make = new Button(GuildCreatePop); make.text = "길드 만들기 · " + (_gme != null ? _gme.cost : 500000).ToString("N0") + " 골드"; make.AddToClassList("guild-make");
            _sheetBody.Add(make);
            var help = new Label("탈퇴하면 24시간 동안 다른 길드에 들어갈 수 없습니다."); help.AddToClassList("hint"); help.style.unityTextAlign = TextAnchor.MiddleCenter;
            _sheetBody.Add(help);
        }

        void GuildCreatePop()
        {
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 312;
            var t = new Label("길드 만들기"); t.AddToClassList("item-name"); box.Add(t);
            // The same fallback price is passed to the scope, so the gold check uses the number
            // the player sees.
            long cost = _gme != null ? _gme.cost : 500000;
            box.Add(HintRow($"이름 2~8자 · {cost:N0} 골드 (지금 {_s.gold:N0})"));
            TextField tf = new TextField { maxLength = 8 }; tf.AddToClassList("nick-field");
            box.Add(tf);
            // 가입 방식 — the scope keeps the mode and emblem, checks the name (2 characters after
            // trimming; maxLength caps it at 8) and the gold, closes the pop-up and then sends.
            var gc = new GuildCreateScope { owner = this, tf = tf, cost = cost, mode = "open" };
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs"); tabs.style.marginTop = 4;
            gc.openBtn = new Button(gc.SetOpen); gc.openBtn.text = "누구나 가입"; gc.openBtn.AddToClassList("bag-tab"); tabs.Add(gc.openBtn);
            gc.applyBtn = new Button(gc.SetApply); gc.applyBtn.text = "가입 신청 받기"; gc.applyBtn.AddToClassList("bag-tab"); gc.applyBtn.style.marginLeft = 4; tabs.Add(gc.applyBtn);
            // Calling SetOpen after both buttons exist makes "open" the visible default, matching
            // the scope's initial mode.
            box.Add(tabs); gc.SetOpen();
            // Random.Range with int bounds excludes the maximum, so a new guild starts with a
            // random emblem index from 0 to EmblemCount − 1.
            gc.emb = EmblemId(UnityEngine.Random.Range(0, EmblemCount));
            box.Add(HintRow("문장"));
            box.Add(EmblemPicker(gc.emb, gc.SetEmblem));
            var ok = new VisualElement(); ok.AddToClassList("confirm-btns");
            Button mk = PopButton("만들기", gc.Submit);
            ok.Add(mk);
            Button no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); ok.Add(no);
            box.Add(ok);
            tf.RegisterCallback<KeyDownEvent>(gc.OnKey, TrickleDown.TrickleDown);
            CenterOnRoot(box);
            // Focus is requested after a 60 ms delay, once the pop-up is in the tree.
            tf.schedule.Execute(gc.FocusName).ExecuteLater(60);
        }

        void GuildSettingsPop()
        {
            // The settings pop-up needs the current guild; without one nothing opens.
            if (_guild == null) return;
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 312;
            var t = new Label("길드 설정"); t.AddToClassList("item-name"); box.Add(t);
            box.Add(HintRow("공지 (80자까지)"));
            var tf = new TextField { maxLength = 80, value = _guild.notice ?? "" };
            tf.AddToClassList("nick-field");
            box.Add(tf);
            var ge = new GuildEditScope { owner = this, tf = tf };
            var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs"); tabs.style.marginTop = 4;
            ge.openBtn = new Button(ge.SetOpen); ge.openBtn.text = "누구나 가입"; ge.openBtn.AddToClassList("bag-tab"); tabs.Add(ge.openBtn);
            ge.applyBtn = new Button(ge.SetApply); ge.applyBtn.text = "가입 신청 받기"; ge.applyBtn.AddToClassList("bag-tab"); ge.applyBtn.style.marginLeft = 4; tabs.Add(ge.applyBtn);
            // Any mode other than "apply" is shown as open.
            box.Add(tabs); ge.SetMode(_guild.mode == "apply" ? "apply" : "open");
            // The current emblem is kept only when EmblemTex resolves it; otherwise the picker
            // starts with an empty selection.
            ge.emb = EmblemTex(_guild.emblem) != null ? _guild.emblem : "";
            box.Add(HintRow("문장"));
            box.Add(EmblemPicker(ge.emb, ge.SetEmblem));
            var ok = new VisualElement(); ok.AddToClassList("confirm-btns");
            Button save = PopButton("저장", ge.Submit);
            ok.Add(save);
            Button no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); ok.Add(no);
            box.Add(ok);
            CenterOnRoot(box);
        }

        void GuildLeavePop()
        {
            if (_guild == null) return;
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 300;
            var t = new Label($"[{_guild.name}] 에서 나갈까요?"); t.AddToClassList("item-name"); box.Add(t);
            // A count of 1 or less means the player is the last member, and that warning takes
            // precedence over the leader hand-over note.
            bool last = _guild.count <= 1;
            box.Add(HintRow((last ? "마지막 멤버라 나가면 길드가 없어집니다.\n" : _gme != null && _gme.role == "leader" ? "길드장은 부길드장(없으면 가장 오래된 멤버)에게 넘어갑니다.\n" : "") +
                            "나간 뒤 24시간 동안 다른 길드에 들어갈 수 없습니다."));
            var ok = new VisualElement(); ok.AddToClassList("confirm-btns");
            // The pop-up closes before the leave request is sent.
            ok.Add(PopButton("탈퇴", () => { ClosePop(); _chat.GLeave(); }));
            Button no = PopButton("취소", ClosePop); no.AddToClassList("confirm-no"); ok.Add(no);
            box.Add(ok);
            CenterOnRoot(box);
        }

        void MemberPop(VisualElement anchor, GuildMember m)
        {
            var box = NewPop(); box.style.width = 220;
            // The role suffix is added only when RoleName returns a non-empty label.
            var t = new Label(m.name + (string.IsNullOrEmpty(RoleName(m.role)) ? "" : " · " + RoleName(m.role))); t.AddToClassList("item-name"); box.Add(t);
            var s = new Label($"Lv.{m.lv}" + (m.online ? " · 접속 중" : "")); s.AddToClassList("item-meta"); box.Add(s);
            // The name is copied into a local so each button lambda captures this member's name.
            string who = m.name;
            box.Add(PopButton("프로필", () => { ClosePop(); OpenProfile(who); }));
            string my = _gme != null ? _gme.role : "";
            // Only a leader gets role actions, and never on their own row. A sub is toggled back
            // to member, and anyone else can be promoted to sub.
            if (!m.me && my == "leader")
            {
                if (m.role == "sub") box.Add(PopButton("부길드장 해제", () => { ClosePop(); _chat.GRole(who, "member"); }));
                else box.Add(PopButton("부길드장으로", () => { ClosePop(); _chat.GRole(who, "sub"); }));
                box.Add(PopButton("길드장 넘기기", () => { ClosePop(); _chat.GRole(who, "leader"); }));
            }
            // A leader may kick anyone but themselves; a sub may kick only plain members.
            if (!m.me && (my == "leader" || (my == "sub" && m.role == "member")))
            {
                var kick = PopButton("내보내기", () => { ClosePop(); _chat.GKick(who); }); kick.AddToClassList("pop-danger"); box.Add(kick);
            }
            Place(box, anchor);
        }
        // ── 알림 기록 ──────────────────────────────────────────

        static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>알림을 기억에 담는다 — 기록 창이 열려 있으면 그 자리에 붙인다.</summary>
        void AlertAdd(string text, bool mine = true)
        {
            // Empty text is dropped, so it never reaches the stored history.
            if (string.IsNullOrEmpty(text)) return;
            var e = new AlertEntry { at = NowMs(), text = text, mine = mine };
            _alerts.Add(e);
            AlertTrim();
            _alertDirty = true;
            // When the history sheet is open, the new row is appended in place and the view is
            // scrolled to the bottom after 30 ms. A float.MaxValue offset stands for "as far down
            // as possible".
            if (_sheetTitleText == "알림 기록")
            {
                _sheetBody.Add(AlertRow(e));
                _sheetBody.schedule.Execute(() => { if (_sheetBody != null) _sheetBody.scrollOffset = new Vector2(0, float.MaxValue); }).ExecuteLater(30);
            }
        }

        /// <summary>지난 알림은 지운다 — 기록은 하루만.</summary>
        void AlertTrim()
        {
            // Entries older than AlertKeepMs are dropped. The while loop relies on _alerts being
            // in ascending time order, and stops at the first entry that is recent enough.
            long min = NowMs() - AlertKeepMs;
            int cut = 0;
            while (cut < _alerts.Count && _alerts[cut].at < min) cut++;
            // After the age cut, if more than AlertMax remain, the oldest extras are dropped too.
            // With 1200 fresh entries and an AlertMax of 800, cut becomes 400.
            if (_alerts.Count - cut > AlertMax) cut = _alerts.Count - AlertMax;
            if (cut > 0) _alerts.RemoveRange(0, cut);
        }

        /// <summary>계정 단위 — 같은 기기의 다른 계정과 기록이 섞이지 않는다.</summary>
        void AlertLoad(string uid)
        {
            // The key includes the uid, so each account has its own saved history.
            _alertKey = "alerts:" + uid;
            // Alerts received before loading are held aside and appended after the stored ones,
            // keeping the list in time order.
            var saved = new List<AlertEntry>(_alerts);   // 불러오기 전에 받은 알림 — 뒤에 붙인다
            _alerts.Clear();
            try
            {
                // If the stored value is missing or cannot be parsed, only the alerts received
                // before loading remain.
                var st = JsonUtility.FromJson<AlertStore>(PlayerPrefs.GetString(_alertKey, ""));
                if (st != null && st.list != null) _alerts.AddRange(st.list);
            }
            catch { }
            _alerts.AddRange(saved);
            AlertTrim();
            _alertDirty = true;
        }

        void AlertSave()
        {
            // Nothing is written until an alert has changed since the last save and AlertLoad has
            // set an account key.
            if (!_alertDirty || string.IsNullOrEmpty(_alertKey)) return;
            _alertDirty = false;
            try { PlayerPrefs.SetString(_alertKey, JsonUtility.ToJson(new AlertStore { list = _alerts })); PlayerPrefs.Save(); }
            catch { }
        }

        /// <summary>
        /// The alert history is flushed through AlertSave at quit.
        /// </summary>
        void OnApplicationQuit() { AlertSave(); }

        VisualElement AlertRow(AlertEntry e)
        {
            var row = new VisualElement();
            row.AddToClassList("alert-row");
            // Times are shown in local HH:mm, converted from the stored UTC milliseconds.
            var t = new Label(DateTimeOffset.FromUnixTimeMilliseconds(e.at).ToLocalTime().ToString("HH:mm"));
            t.AddToClassList("alert-t"); row.Add(t);
            var x = new Label(e.text);
            x.AddToClassList("alert-x");
            // Entries not marked as the player's own get the extra alert-sys style.
            if (!e.mine) x.AddToClassList("alert-sys");
            row.Add(x);
            return row;
        }

        /// <summary>알림 기록 — 하루까지 지나간 알림을 시간 순서대로 읽는다.</summary>
        void OpenAlerts()
        {
            OpenSheet("알림 기록", null);
            // Storing this method in _reopen lets the sheet be rebuilt by calling it again.
            _reopen = OpenAlerts;
            if (_alerts.Count == 0)
            {
                _sheetBody.Add(HintRow("채굴 보고와 시스템 알림이 여기에 하루치 쌓입니다."));
                return;
            }
            string day = null;
            // At most the newest 400 entries are rendered, even when more are stored.
            for (int i = Mathf.Max(0, _alerts.Count - 400); i < _alerts.Count; i++)
            {
                var e = _alerts[i];
                // Dates use the Korean culture. A day header is inserted whenever the local date
                // of an entry differs from the previous one.
                string d = DateTimeOffset.FromUnixTimeMilliseconds(e.at).ToLocalTime().ToString("M월 d일 dddd", new System.Globalization.CultureInfo("ko-KR"));
                if (d != day)
                {
                    var hd = new Label(d); hd.AddToClassList("alert-day");
                    _sheetBody.Add(hd);
                    day = d;
                }
                _sheetBody.Add(AlertRow(e));
            }
            // 맨 아래(최신)로
            _sheetBody.schedule.Execute(() => { if (_sheetBody != null) _sheetBody.scrollOffset = new Vector2(0, float.MaxValue); }).ExecuteLater(50);
        }

        /// <summary>화면 위 알림 — 클릭을 막지 않고 가로채지도 않는다(파밍의 채굴 보고).</summary>
        void Notify(string text)
        {
            if (string.IsNullOrEmpty(text) || _root == null) return;
            // Notices are skipped entirely while _gacha is set or either quiet flag is on.
            if (_gacha != null || _fuseQuiet || _ascQuiet) return;   // 연출 중엔 스스로 숨는다
            if (_notifyBox == null)
            {
                _notifyBox = new VisualElement();
                _notifyBox.AddToClassList("notify-box");
                // PickingMode.Ignore on the box and on each label lets clicks pass through to the
                // UI underneath.
                _notifyBox.pickingMode = PickingMode.Ignore;
                _root.Add(_notifyBox);
            }
            else _notifyBox.BringToFront();
            var l = new Label(text);
            l.AddToClassList("notify");
            l.pickingMode = PickingMode.Ignore;
            _notifyBox.Add(l);
            while (_notifyBox.childCount > 3) _notifyBox.RemoveAt(0);
            // Each notice gets its fade-out class at 2.8 s and is removed at 3.3 s.
            l.schedule.Execute(() => l.AddToClassList("notify-out")).ExecuteLater(2800);
            l.schedule.Execute(() => l.RemoveFromHierarchy()).ExecuteLater(3300);
        }

        void OnGRaid(string raw)
        {
            GRaidPacket g = null;
            // Unparsable packets are ignored and leave the previous raid data in place.
            try { g = JsonUtility.FromJson<GRaidPacket>(raw); } catch { }
            if (g == null) return;
            _graid = g;
            // The real-time timestamp records when this snapshot arrived.
            _graidAt = Time.realtimeSinceStartup;
            // The dungeon sheet is rebuilt only when it is showing the guild raid view (tab 2,
            // raid selection 1).
            if (_sheetTitleText == "던전" && _dgTab == 2 && _raidSel == 1) OpenDungeons();
        }
        UnityEngine.UIElements.Button GuildRaidTab()
        {
            // A rank badge appears only for a guild member with a positive rank, and it also
            // switches on the guild tab style.
            var my = (_graid != null && _graid.inGuild && _graid.myRank > 0) ? $"{_graid.myRank}위" : null;
            return DungeonTabButton("graid", "길드 레이드", my, _raidSel == 1, () => { _raidSel = 1; OpenDungeons(); },
                my != null ? "dg-tab-b-guild" : null);
        }
        static string LeftText(long ms)
        {
            // Negative values clamp to zero. 90,061,000 ms is 25 h 1 m, which shows as "1일 1시간".
            // Under an hour, the text shows at least 1 minute, so 30 s shows as "1분".
            var ts = TimeSpan.FromMilliseconds(Math.Max(0, ms));
            if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}일 {ts.Hours}시간";
            if (ts.TotalHours >= 1) return $"{ts.Hours}시간 {ts.Minutes}분";
            return $"{Math.Max(1, ts.Minutes)}분";
        }
        static string Big(long v)
        {
            // One decimal is kept for large values: 123,456 becomes "12.3만" and 250,000,000
            // becomes "2.5억". Values below 10,000 are printed with digit grouping.
            if (v >= 100000000) return (v / 100000000f).ToString("0.#") + "억";
            if (v >= 10000) return (v / 10000f).ToString("0.#") + "만";
            return v.ToString("N0");
        }
    }
}
