/*
 * Draws the mining status card, sends chat input, and runs the bottom sheet with its back stack
 * and equipment enhancement screen, all from the shared state `_s`. Buttons go through Act, which
 * records `_reopen` as the render for the current screen. OpenSheet pushes that render onto
 * `_back` when a different sheet replaces an open one. GoBack pops and replays it with
 * `_goingBack` set so the replay is not pushed again. The enhancement screen is rebuilt from
 * scratch through OpenPickaxe whenever a slot chip or mode card is clicked. Input clearing and
 * sending are queued as flags and carried out later by PumpInputJobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Has two paths. Until `_s.loaded` it shows only connection text, blanks the gold,
        /// efficiency and prism fields, and returns early. After that it fills every notice, stat
        /// and budget field from `_s`.
        /// </summary>
        void RefreshStatus()
        {
            RefreshQuestDot();
            if (!_s.loaded)
            {
                _noticeLine.text = "서버에 연결하는 중…"; // 아직 내 상태를 모른다 — 꾸며내지 않는다
                if (_noticeEff != null) { _noticeEff.text = ""; _noticeGold.text = ""; _noticePrismN.style.display = DisplayStyle.None; _noticePrism.style.display = DisplayStyle.None; }
                _roomSub.text = _loggedIn ? "" : "채팅 탭에서 들어오세요";
                if (_loginSrv != null)
                {
                    // The server counts as reached in both the attached and the logged-in client
                    // states; only the connecting state gets its own wording.
                    bool srv = _chat.Now == ChatClient.State.붙음 || _chat.Now == ChatClient.State.로그인됨;
                    _loginSrv.text = srv ? "서버 연결됨" + (_online > 0 ? " · " + _online + "명 접속 중" : "")
                        : _chat.Now == ChatClient.State.붙는중 ? "서버에 연결하는 중…" : "로그인하면 서버에 연결됩니다";
                    _loginDot.EnableInClassList("login-dot-on", srv);
                }
                return;
            }
            float eff = _s.eff;
            long shown = ShownGold();
            // The 1e-3 tolerance lets float rounding count as full: eff 0.9995 against effFull 1.0
            // is full.
            bool full = eff >= _s.effFull - 1e-3f;
            // Time since the last progress is subtracted only while running at full efficiency,
            // and the result is clamped at zero. With fullLeft 100 and _sinceProg 30, full gives
            // 70 and not full gives 100.
            float left = Mathf.Max(0f, _s.fullLeft - (full ? _sinceProg : 0f));
            // Hot time needs a multiplier above 1 and an end time still in the future, compared in
            // Unix milliseconds.
            bool hot = _s.hot != null && _s.hot.mult > 1f && _s.hot.until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _noticeLine.text = hot ? "핫타임 ×" + _s.hot.mult.ToString("0.#") : "채굴 중";
            _noticeLine.EnableInClassList("notice-hot", hot);
            _root.Q<VisualElement>("notice")?.EnableInClassList("notice-card-hot", hot);
            bool fuelOn = FuelLeftSec() > 0;
            // While fuel lasts, the shown efficiency includes the fuel multiplier: eff 0.8 with
            // mul 1.5 shows 120%.
            if (_noticeEff != null) _noticeEff.text = "효율 " + (eff * (fuelOn ? _s.fuel.mul : 1f) * 100f).ToString("0") + "%";
            if (_fuelIcon != null) _fuelIcon.Tint = fuelOn ? new Color32(0xF0, 0x62, 0x1A, 0xFF) : new Color32(0xB0, 0xB8, 0xC0, 0xFF);
            if (_noticeGold != null) _noticeGold.text = shown.ToString("N0");
            // The prism count and its icon are hidden together whenever the count is zero.
            if (_noticePrismN != null) { _noticePrismN.text = _s.prism.ToString("N0"); bool any = _s.prism > 0; _noticePrismN.style.display = any ? DisplayStyle.Flex : DisplayStyle.None; if (_noticePrism != null) _noticePrism.style.display = any ? DisplayStyle.Flex : DisplayStyle.None; }
            // This bar is drawn here only when there is no level or the level is 0 or below.
            if (_noticeBarFill != null && (_s.level == null || _s.level.lv <= 0))
            {
                // If fullDay is not positive, the bar falls back to 32400 seconds; 16200 seconds
                // left then fills 50%.
                float full0 = _s.fullDay > 0f ? _s.fullDay : 32400f;
                _noticeBarFill.style.width = Length.Percent(Mathf.Clamp01(left / full0) * 100f);
            }
            RefreshRaidBar();
            GrowthRefresh();
            // The subtitle is chosen in order: channel and online count in the talk view, then
            // guild info when logged in, then remaining mining time, then today's spent share.
            _roomSub.text = _showTalk && _loggedIn
                ? _ch + "번 채널 · " + _online + "명"
                : _loggedIn
                    ? (_guild != null ? _guild.name + " · 접속 " + _guild.online + "명" : "길드 없음 · 눌러서 찾기")
                    : left > 0 ? (_s.effFull * 100f).ToString("0") + "% 채굴 " + Hours(TimeSpan.FromSeconds(left)) + " 남음"
                    : "오늘 " + (_s.effFull * 100f).ToString("0") + "% 시간 소진 · " + (_s.effSpent * 100f).ToString("0") + "%";
            _statGold.text = shown.ToString("N0");
            _statPrism.text = _s.prism.ToString("N0");
            // Rate is shown per tick. tickSeconds falls back to TickWatchingSeconds, so rate 0.5
            // with a 2-second tick shows "1.00".
            float tsec = _s.tickSeconds > 0f ? _s.tickSeconds : TickWatchingSeconds;
            _statRateK.text = tsec.ToString("0.##") + "초당";
            _statRate.text = (_s.rate * tsec).ToString("0.00");
            _budgetText.text = TimeSpan.FromSeconds(left).ToString(@"h\:mm\:ss");
            if (_budgetK != null && _s.effFull > 0f) _budgetK.text = "오늘 " + Mathf.RoundToInt(_s.effFull * 100f) + "% 남은 시간";
            // Max(1, fullDay) keeps the division finite when fullDay is zero.
            _budgetFill.style.width = Length.Percent(Mathf.Clamp01(left / Mathf.Max(1f, _s.fullDay)) * 100f);
        }

        /// <summary>
        /// Routes typed text and any attachment to a slash command, guild chat, or channel chat,
        /// depending on the current view.
        /// </summary>
        void SendInput()
        {
            // The null-conditional lets a null field value become null text, which the empty
            // checks below handle.
            var text = _input.value?.Trim();
            // 첨부만 보낼 수도 있다 — 글자가 없을 때
            bool att = _attachChip != null && (_attachAt >= 0 || _attachSlot >= 0);
            // Nothing is sent when there is neither text nor a pending attachment.
            if (string.IsNullOrEmpty(text) && !att) return;
            if (string.IsNullOrEmpty(text)) text = "";
            // When logged out, the input is left in place and only the view changes.
            if (!_loggedIn) { SetView(true); return; } // 로그인 전엔 채팅이 닫혀 있다 — 채팅 창으로 데리고 간다
            ClearInput();
            // Any text starting with "/" goes to RunCommand, after the input has been cleared.
            if (text.StartsWith("/")) { RunCommand(text); return; }
            // In the guild view, plain text goes to guild chat; with no guild, the guild screen
            // opens and the text is dropped.
            if (!_showTalk && !att)
            {
                if (_guild == null) OpenGuild(); // 길드 채널은 길드가 있어야 열린다
                else _chat.GSay(text);
                return;
            }
            // An attachment always goes to the channel, so a guild view is switched to the talk
            // view first.
            if (!_showTalk) SetView(true);
            if (att)
            {
                // The attachment indices are copied before ClearAttach runs, and the copies are
                // what SayWith receives.
                int at = _attachAt; int slot = _attachSlot;
                ClearAttach();
                _chat.SayWith(text, at, slot);
            }
            else _chat.Say(text);
        }

        /// <summary>
        /// Entries equal to the current screen's render are dropped first, so Back never just
        /// redraws the same screen.
        /// </summary>
        void GoBack()
        {
            while (_back.Count > 0 && Equals(_back[_back.Count - 1], _reopen)) _back.RemoveAt(_back.Count - 1); // 제자리는 빼고
            // An empty stack means there is nowhere to return to, so the sheet closes.
            if (_back.Count == 0) { CloseSheet(); return; }
            var render = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            // `_goingBack` stops OpenSheet from pushing the screen being left. The finally block
            // resets it even if the render throws.
            _goingBack = true;
            try { render(); } finally { _goingBack = false; }
            RefreshBackBtn();
        }

        void RefreshBackBtn()
        {
            if (_sheetBack == null) return;
            // The button is hidden when the only entry is the current screen itself. The title
            // margin (40 vs 15) makes room for the button.
            bool on = _back.Count > 0 && !(_back.Count == 1 && Equals(_back[0], _reopen));
            _sheetBack.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            _sheetTitle.style.marginLeft = on ? 40 : 15;
        }

        /// <summary>
        /// The key defaults to the title. Reopening the same key, as slot and mode clicks do, adds
        /// no back entry.
        /// </summary>
        void OpenSheet(string title, string key = null)
        {
            ClosePop();
            string k = key ?? title;
            // A push needs an open sheet, a known render for it, no back navigation in progress,
            // and a different key. A render equal to the top entry is not pushed twice.
            if (_sheet.ClassListContains("open") && _reopen != null && !_goingBack && _sheetKey != k)
            {
                if (_back.Count == 0 || !Equals(_back[_back.Count - 1], _reopen)) _back.Add(_reopen);
            }
            // `_reopen` is cleared here, so callers set it after OpenSheet returns, as OpenPickaxe
            // does.
            _reopen = null;
            _sheetTitleText = title;
            _sheetKey = k;
            _sheetTitle.text = title;
            RefreshBackBtn();
            _sheetTool.Clear();
            _sheetBody.Clear();
            // Size overrides left by a previous sheet are reset to stylesheet values before the
            // new body is built.
            _sheetBody.style.minHeight = StyleKeyword.Null;
            _sheet.style.maxHeight = StyleKeyword.Null;
            _sheet.style.height = StyleKeyword.Null;
            _sheetBody.style.flexGrow = StyleKeyword.Null;
            _sheet.AddToClassList("open");
            _scrim.AddToClassList("open");
            ShowJump(false);
        }

        /// <summary>
        /// Closing drops the whole back stack and `_reopen`, so the next sheet opens with no Back
        /// button. UpdateJump is queued 1 ms later on the log's scheduler.
        /// </summary>
        void CloseSheet()
        {
            CloseToast();
            ChestReelStop();
            ClosePop();
            _sheetTitleText = null;
            _sheetKey = null;
            _log.schedule.Execute(UpdateJump).ExecuteLater(1);
            _reopen = null;
            _back.Clear();
            _sheet.RemoveFromClassList("open");
            _scrim.RemoveFromClassList("open");
        }

        /// 버튼 공통 — 되돌아올 자리를 정하고 보낸다.
        void Act(Action send, Action reopen = null)
        {
            // A frozen UI or a logged-out user sends nothing and leaves `_reopen` unchanged.
            if (_frozen) return;
            if (!_loggedIn) { Sys("들어와야 할 수 있습니다. 채팅 탭에서 로그인하세요."); return; }
            _reopen = reopen;
            send();
        }

        /// 입력란을 지운다 — PumpInputJobs에서 적용된다.
        void ClearInput() { _clearWanted = true; }

        /// <summary>
        /// Runs the queued clear before the queued send. A clear and a send requested together
        /// therefore clear first; SendInput then reads the empty field and returns.
        /// </summary>
        void PumpInputJobs()
        {
            if (_clearWanted)
            {
                _clearWanted = false;
                // SetValueWithoutNotify empties the field without firing change callbacks; the
                // caret goes back to the start.
                _input.SetValueWithoutNotify("");
                _input.SelectRange(0, 0);
                _send.RemoveFromClassList("send-on");
            }
            if (_sendWanted) { _sendWanted = false; SendInput(); }
        }

        /// <summary>
        /// Builds one list row. The sub line and the button are added only when their text is
        /// non-empty, and a null onClick is tolerated.
        /// </summary>
        VisualElement Row(string name, string sub, string btn, Action onClick, bool enabled = true)
        {
            var el = new VisualElement();
            el.AddToClassList("list-row");
            var label = new Label(name); label.AddToClassList("list-name");
            el.Add(label);
            if (!string.IsNullOrEmpty(sub))
            {
                var s = new Label(sub); s.AddToClassList("list-sub");
                el.Add(s);
            }
            if (!string.IsNullOrEmpty(btn))
            {
                var b = new Button(() => onClick?.Invoke()) { text = btn };
                b.AddToClassList("list-btn");
                b.SetEnabled(enabled);
                el.Add(b);
            }
            return el;
        }

        /// <summary>
        /// Returns empty text when nothing was given. With a consolation item n=3 and shards=2, it
        /// returns a new line followed by both parts joined with " · ".
        /// </summary>
        static string ConsolText(EnhanceResult r)
        {
            var parts = new List<string>();
            if (r.consol != null && !string.IsNullOrEmpty(r.consol.id) && r.consol.n > 0)
            {
                parts.Add(Items.NameOf(r.consol.id) + " " + r.consol.n + "개");
            }
            if (r.shards > 0) parts.Add("강화의 파편 " + r.shards + "개");
            return parts.Count > 0 ? "\n대신 " + string.Join(" · ", parts) + "를 받았습니다" : "";
        }

        /// 지금 고르신 칸
        GearEnh CurGear => _enhSlot == EquipSlot.Pickaxe ? null : _s.GearEnhOf(_enhSlot);
        /// <summary>
        /// The pickaxe costs come from `_s`; other slots take them from their GearEnh, or 0 when
        /// that slot has none.
        /// </summary>
        long CurCost => _enhSlot == EquipSlot.Pickaxe ? _s.cost : (CurGear == null ? 0L : CurGear.cost);
        long CurCostPlain => _enhSlot == EquipSlot.Pickaxe ? _s.costPlain : (CurGear == null ? 0L : CurGear.costPlain);

        /// <summary>
        /// Makes one chip per EnhSlots entry. A click sets `_enhSlot` and rebuilds the whole sheet
        /// through OpenPickaxe.
        /// </summary>
        VisualElement SlotChips()
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("enh-slots");
            foreach (EquipSlot s in EnhSlots)
            {
                EquipSlot slot = s;
                string sid = _s.GetEquipped(slot);
                int sp = slot == EquipSlot.Pickaxe ? _s.plus : (_s.GearEnhOf(slot) == null ? 0 : _s.GearEnhOf(slot).plus);
                Button b = new Button(() => { _enhSlot = slot; OpenPickaxe(); });
                b.AddToClassList("enh-slot");
                if (slot == _enhSlot) b.AddToClassList("enh-slot-on");
                if (string.IsNullOrEmpty(sid)) b.AddToClassList("enh-slot-none");
                if (!string.IsNullOrEmpty(sid)) b.Add(new ItemArt(sid, 22f));
                // The chip shows "+plus" only when the slot is equipped and enhanced; otherwise it
                // shows the slot name.
                Label lb = new Label(!string.IsNullOrEmpty(sid) && sp > 0 ? "+" + sp : SlotName(slot));
                lb.AddToClassList("enh-slot-lb");
                b.Add(lb);
                _tip.Attach(b, SlotName(slot) + (string.IsNullOrEmpty(sid) ? " · 없음" : " · " + Items.NameOf(sid) + (sp > 0 ? " +" + sp : "")));
                wrap.Add(b);
            }
            return wrap;
        }

        void OpenPickaxe()
        {
            // `_reopen` is set after OpenSheet clears it, so Back can return to this screen.
            OpenSheet("장비 강화");
            _reopen = OpenPickaxe;
            _sheetBody.Add(SlotChips());
            // For slots other than the pickaxe, OpenGearEnhance builds the body below the chips.
            if (_enhSlot != EquipSlot.Pickaxe) { OpenGearEnhance(); return; }
            string eid = _s.GetEquipped(EquipSlot.Pickaxe);
            // The batch count shrinks until gold covers BatchMax, priced at the cheaper of the two
            // mode costs with a floor of 1.
            long trim = (long)Mathf.Max(1f, Mathf.Min(_s.cost, _s.costPlain));
            while (_enhTimes > 1 && _s.gold < BatchMax(trim, _enhTimes)) _enhTimes--;
            // With no pickaxe equipped, the body shows only a hint.
            if (string.IsNullOrEmpty(eid))
            {
                var empty = new Label("끼고 있는 곡괭이가 없습니다. 인벤토리에서 곡괭이를 끼우세요.");
                empty.AddToClassList("hint");
                _sheetBody.Add(empty);
                return;
            }
            EnhanceBody(null, eid);
        }

        /// 강화 창 한 덩이 — 곡괭이든 다른 부위든 같이 쓴다
        void EnhanceBody(GearEnh g, string id)
        {
            // A null GearEnh means the pickaxe; its values then come from `_s` instead of the gear
            // record.
            bool isPick = g == null;
            // During the tutorial, an unchosen mode defaults to random so the free try is ready.
            bool tut = isPick && _s.tutEnh; // 강화 자막 중 — 무료 강화 1회
            if (tut && _enhMode == "") _enhMode = "dopa";
            int plus = isPick ? _s.plus : g.plus;
            long costP = isPick ? _s.costPlain : g.costPlain;
            long costD = isPick ? _s.cost : g.cost;
            // Only gear has a cap, and it applies only when gearEnhanceMax is positive.
            bool maxed = !isPick && _s.gearEnhanceMax > 0 && g.plus >= _s.gearEnhanceMax;
            EquipSlot slot = isPick ? EquipSlot.Pickaxe : (EquipSlot)g.slot;
            VisualElement heroEl = null, heroBig = null;
            var hero = new VisualElement(); hero.AddToClassList("enh-hero"); heroEl = hero;
            var big = new VisualElement(); big.AddToClassList("pop-big"); big.AddToClassList("enh-hero-big"); heroBig = big;
            // The view holds what the go button needs: the hero to charge, the slot, the odds and
            // the scrolls and guard to send.
            var view = new EnhanceView { ui = this, maxed = maxed, heroEl = heroEl, heroBig = heroBig, slot = (int)slot };
            Rarities.Color(Items.RarityOf(id));
            RarityBox(big, Items.RarityOf(id));
            var art = new ItemArt(id, 38f);
            big.Add(art);
            if (AuraOn(id, plus)) AddAura(big, art, plus);
            hero.Add(big);
            VisualElement hTxt = new VisualElement(); hTxt.AddToClassList("enh-hero-txt");
            var nm = new Label(Items.NameOf(id));
            nm.AddToClassList("enh-hero-name");
            NameColor(nm, Items.RarityOf(id));
            hTxt.Add(nm);
            Dictionary<int, VisualElement> lineMap = new Dictionary<int, VisualElement>();
            // The pickaxe shows a line for every option; gear shows only its own option plus the
            // cap note.
            if (isPick)
            {
                foreach (var opt in PickOptions.All)
                {
                    var o = _s.Opt(opt);
                    view.AddLine(opt, o.total, o.added, hTxt, lineMap);
                }
            }
            else
            {
                var opt = (PickOption)g.opt;
                var o = _s.Opt(opt);
                view.AddLine(opt, o.total, g.added, hTxt, lineMap);
                if (_s.gearEnhanceMax > 0)
                {
                    var capEl = new Label("+" + _s.gearEnhanceMax + " 까지");
                    capEl.AddToClassList("enh-hero-d");
                    hTxt.Add(capEl);
                }
            }
            hero.Add(hTxt);
            var plus2 = new Label("+" + plus); plus2.AddToClassList("enh-hero-plus");
            hero.Add(plus2);
            _sheetBody.Add(hero);
            EnhFxDraw(hero, big, plus2, lineMap);
            {
                var modes = new VisualElement(); modes.AddToClassList("enh-modes");
                modes.Add(EnhModeCard("plain", "일반 강화", costP, g));
                var dopaM = EnhModeCard("dopa", "랜덤 강화", costD, g);
                dopaM.style.marginRight = 0f;
                modes.Add(dopaM);
                _sheetBody.Add(modes);
                // Armed scrolls are clamped to both owned count and per-try max before the odds and
                // the stepper are built.
                int cap = Mathf.Min(_s.scrollMax, _s.scrolls);
                // Armed scrolls are capped at the smaller of the scrolls owned and scrollMax.
                if (_armScrolls > cap) _armScrolls = cap;
                int useScroll = _armScrolls;
                float ch = isPick ? _s.ChanceWith(useScroll) : g.ChanceWith(useScroll);
                // Gear uses its own break threshold and table when set, and falls back to `_s`
                // otherwise.
                int bFrom = !isPick && g.breakFrom > 0 ? g.breakFrom : _s.breakFrom;
                float[] bBy = !isPick && g.breakBy != null && g.breakBy.Length > 0 ? g.breakBy : _s.breakBy;
                // Odds are judged at the last try of a batch: plus 9 with 3 times gives 11.
                int nextPlus = plus + Mathf.Max(1, _enhTimes) - 1;
                // The break chance is read from the table at the scroll count, and is 0 below the
                // threshold or when the table is too short.
                float b = bFrom > 0 && nextPlus >= bFrom && bBy != null && bBy.Length > useScroll ? bBy[useScroll] : 0f;
                float dc = _s.dropChance > 0f && _s.dropFrom > 0 && nextPlus >= _s.dropFrom ? _s.dropChance : 0f;
                {
                    var outList = new VisualElement();
                    VisualElement legend;
                    void Seg(float grow, string cls)
                    {
                        if (grow <= 0f) return;
                        var s = new VisualElement();
                        s.AddToClassList("enh-seg"); s.AddToClassList(cls);
                        s.style.flexGrow = grow;
                        outList.Add(s);
                    }
                    void L(string text, string cls)
                    {
                        var l = new Label(text);
                        l.AddToClassList("enh-lg"); l.AddToClassList(cls);
                        legend.Add(l);
                    }
                    outList.AddToClassList("enh-bar");
                    // The bar splits failure into break, then drop, then no change. With ch 0.6, b
                    // 0.1 and dc 0.5: ok 0.6, no 0.18, drop 0.18, break 0.04, which sums to 1.
                    float rest = 1f - ch;
                    Seg(ch, "enh-seg-ok");
                    Seg(rest * (1f - b) * (1f - dc), "enh-seg-no");
                    Seg(rest * (1f - b) * dc, "enh-seg-drop");
                    Seg(rest * b, "enh-seg-break");
                    _sheetBody.Add(outList);
                    // `legend` is assigned here, before the first call to L reads it.
                    legend = new VisualElement(); legend.AddToClassList("enh-legend");
                    L("성공 " + Pct(ch) + (useScroll > 0 ? " (스크롤 " + useScroll + ")" : ""), "enh-lg-ok");
                    if (dc > 0f) L("실패 시 하락 " + (dc * 100f).ToString("0.#") + "%", "enh-lg-drop");
                    if (b > 0f) L((dc > 0f ? "파괴 " : "실패 시 파괴 ") + (b * 100f).ToString("0.#") + "%", "enh-lg-break");
                    // The "stays as it is" line appears only when failure can neither drop nor
                    // break.
                    if (dc <= 0f && b <= 0f) L("실패해도 그대로", "enh-lg-no");
                    _sheetBody.Add(legend);
                }
                if (maxed)
                {
                    var m = new Label("이 부위는 +" + _s.gearEnhanceMax + " 까지입니다.");
                    m.AddToClassList("hint");
                    _sheetBody.Add(m);
                }
                _sheetBody.Add(ScrollStepper(cap));
                // The guard preference is read from PlayerPrefs only once.
                if (!_enhGuardLoaded) { _enhGuard = PlayerPrefs.GetInt("enhGuard", 0) == 1; _enhGuardLoaded = true; }
                int ownG = _s.CountItem("tk_guard");
                // The guard row shows when a guard is owned or a break is possible.
                if (ownG > 0 || b > 0f) _sheetBody.Add(GuardRow(ownG, b > 0f));
                // The guard counts as armed only if at least one guard is owned.
                bool armed = _enhGuard && ownG > 0;
                bool pickedMode = _enhMode == "plain" || _enhMode == "dopa";
                long modeCost = _enhMode == "plain" ? costP : costD;
                int times = _enhTimes;
                long worst = BatchMax(modeCost, times);
                // Sending needs a chosen mode, no cap reached, and gold for the worst-case batch.
                // The free tutorial random try skips the gold check.
                bool can = pickedMode && !maxed && (_s.gold >= worst || (tut && _enhMode == "dopa"));
                // Mode is captured now, so a click sends the mode shown on this render. The go button
                // explains what is missing, charges the hero (risky when it can break or drop) and
                // sends the scrolls, mode, times, slot and guard of this render.
                string enhMode = _enhMode;
                view.b = b; view.d2 = dc; view.use = useScroll; view.guardOn = armed;
                // EnhanceGo.Try receives the values from this render, so later state changes do
                // not alter a click.
                var btn = new Button(new EnhanceGo { view = view, picked = pickedMode, can = can, worst = worst, times = times, mode = enhMode }.Try);
                btn.AddToClassList("enh-go");
                btn.SetEnabled(can);
                var go = new Label(!pickedMode ? "강화 방식을 고르세요"
                    : (_enhMode == "plain" ? "일반 강화" : "랜덤 강화") + (times > 1 ? " ×" + times : "")); go.AddToClassList("enh-go-t");
                btn.Add(go);
                if (pickedMode)
                {
                    // The cost text shows free for the single tutorial try, a range such as
                    // "300~360" when the worst case exceeds 100×3, and a flat sum otherwise.
                    var goC = new Label(tut && _enhMode == "dopa" && times == 1 ? "체험 · 무료"
                        : times > 1 && worst > modeCost * times ? (modeCost * times).ToString("N0") + "~" + worst.ToString("N0") + " 골드"
                        : (modeCost * times).ToString("N0") + " 골드"); goC.AddToClassList("enh-go-c");
                    btn.Add(goC);
                }
                _sheetBody.Add(btn);
            }

        }

        // 강화 방식 카드 — 일반 강화 / 랜덤 강화
        VisualElement EnhModeCard(string mode, string title, long cost, GearEnh g)
        {
            // Clicking a card stores its mode and rebuilds the sheet, which moves the highlight
            // and the go button.
            var card = new Button(() => { _enhMode = mode; OpenPickaxe(); });
            card.AddToClassList("enh-mode");
            if (_enhMode == mode) card.AddToClassList("enh-mode-on");
            var head = new VisualElement(); head.AddToClassList("enh-mode-head");
            var t = new Label(title); t.AddToClassList("enh-title");
            head.Add(t);
            var c = new Label(cost.ToString("N0")); c.AddToClassList("enh-cost");
            head.Add(c);
            card.Add(head);
            var kind = new Label(mode == "plain" ? "고정 폭" : "무작위 폭 · 크게 오를 수도"); kind.AddToClassList("enh-kind");
            card.Add(kind);
            // A gear card shows the fixed or ranged gain for its single option; a pickaxe card
            // lists every option.
            if (g != null)
            {
                // 이 칸의 옵션 한 줄
                var o = (PickOption)g.opt;
                var oi = _s.Opt(o);
                var line = new VisualElement(); line.AddToClassList("enh-line");
                var ol = new Label(ShortOpt(o)); ol.AddToClassList("enh-opt"); line.Add(ol);
                if (mode == "plain")
                {
                    var ga = new Label("+" + PickOptions.Text(o, g.gainFixed, oi.unit)); ga.AddToClassList("enh-gain"); line.Add(ga);
                }
                else line.Add(RangeLabel(o, g.gainMin, g.gainMax, oi.unit, "enh-gain"));
                card.Add(line);
            }
            else
            {
                // Plain mode uses only gainFixed; random mode pairs gainMin with gainMax.
                float[] gMin = mode == "plain" ? _s.gainFixed : _s.gainMin;
                float[] gMax = mode == "plain" ? null : _s.gainMax;
                foreach (PickOption opt in PickOptions.All)
                {
                    int i = (int)opt;
                    // Options beyond the gain array are skipped.
                    if (gMin == null || i >= gMin.Length) continue;
                    var o = _s.Opt(opt);
                    var line = new VisualElement(); line.AddToClassList("enh-line");
                    // A positive weight is shown as a percent, so 0.25 reads "25%".
                    float wp = _s.weights != null && i < _s.weights.Length ? _s.weights[i] : 0f;
                    var ol = new Label(ShortOpt(opt) + (wp > 0f ? " " + (wp * 100f).ToString("0") + "%" : "")); ol.AddToClassList("enh-opt"); line.Add(ol);
                    // A range is shown only when max differs from min; otherwise a single gain is
                    // shown.
                    if (gMax != null && i < gMax.Length && gMax[i] != gMin[i])
                        line.Add(RangeLabel(opt, gMin[i], gMax[i], o.unit, "enh-gain"));
                    else
                    {
                        var ga = new Label("+" + PickOptions.Text(opt, gMin[i], o.unit)); ga.AddToClassList("enh-gain"); line.Add(ga);
                    }
                    card.Add(line);
                }
            }
            return card;
        }
    }
}
