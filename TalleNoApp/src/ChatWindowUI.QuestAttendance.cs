/*
 * Builds the quest sheet and several popups of the chat window from the client state in _s: a
 * two-tab quest view (daily quests or the monthly attendance card), the furnace popup, the
 * nickname dialog, a trade-history popup and item popups opened from peek replies. Each view is
 * rebuilt from scratch on every open. Server actions go through Act, whose follow-up callback
 * reopens the view so it redraws from refreshed state. Small helpers turn reward ids into names,
 * coin art and tier-coloured title badges, and ShownGold estimates the gold balance between server
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
  public partial class ChatWindowUI : MonoBehaviour {
    void OpenQuestsOld() {
      // Setting _reopen lets other code call this same method again to redraw the sheet.
      OpenSheet("퀘스트", null); _reopen = OpenQuestsOld;
      _sheetTool.Clear();
      var tabs = new VisualElement(); tabs.AddToClassList("bag-tabs");
      string[] names = {"일일 퀘스트", "출석"};
      //새로 풀린 재미나 아직 못 받은 게 있으면 탭에 표시
      bool[] dots = {QuestReady(), AttendReady()};
      // Only tabs 0 and 1 exist, so any larger stored index falls back to the daily-quest tab.
      if (_questTab > 1) _questTab = 0;
      for (int q = 0; q < names.Length; q++) {
        int qi = q;
        // qi copies the loop index so each button's lambda captures its own tab number rather than
        // the final loop value.
        var qb = new Button(() => { _questTab = qi; OpenQuests2(); }) { text = names[q] };
        qb.AddToClassList("bag-tab");
        if (_questTab == qi) qb.AddToClassList("bag-tab-on");
        // A tab with a dot is wrapped so the dot can sit over the button. The dot ignores picking,
        // so clicks still reach the button.
        if (dots[q]) { var wrap = new VisualElement(); wrap.AddToClassList("tab-wrap"); wrap.Add(qb);
          var dot = new VisualElement(); dot.AddToClassList("tab-dot"); dot.pickingMode = PickingMode.Ignore;
          wrap.Add(dot); tabs.Add(wrap); } else tabs.Add(qb); }
      _sheetTool.Add(tabs);
      if (_questTab == 0) {
        var q = _s.quest;
        // A missing or empty quest list shows a loading hint instead of cards.
        if (q == null || q.list == null || q.list.Length == 0) { _sheetBody.Add(HintRow("퀘스트를 불러오는 중…")); return; }
        foreach (var it in q.list) _sheetBody.Add(QuestCard(it.art, it.name, it.cur, it.goal, it.claimed, it.reward, it.rewardCount, it.id, it.unit));
        // The closing "claim all" card shows its progress as claimed quests over total quests. For
        // example, 3 claimed out of 5 shows 3/5.
        int done = 0; foreach (var it in q.list) if (it.claimed) done++;
        _sheetBody.Add(QuestCard("chest_equip", "오늘 퀘스트 전부 받기", done, q.list.Length, q.allClaimed,
          q.allReward, q.allRewardCount, "all", "count"));
        return;
      }
      var at = _s.attend;
      // The loop below reads table[i - 1] for i from 1 to cells, so table must hold at least cells
      // entries.
      if (at == null || at.cells <= 0 || at.table == null) { _sheetBody.Add(HintRow("출석을 불러오는 중…")); return; }
      var card = new VisualElement(); card.AddToClassList("quest-card");
      var month = new Label(at.month + "월 출석  " + Tinted(at.count + " / " + at.cells, new Color(0.42f, 0.48f, 0.53f))); month.AddToClassList("quest-title"); card.Add(month);
      var how = new Label("한 달에 " + at.cells + "칸. 빠진 날은 건너뛰고 다음 칸부터 이어집니다."); how.AddToClassList("quest-sub"); how.style.whiteSpace = WhiteSpace.Normal; card.Add(how);
      // Days still usable this month include today only if today's check-in is not yet done. For
      // example, a 30-day month on day 28 with no check-in gives 30 - 28 + 1 = 3.
      int leftDays = at.daysInMonth - at.dayOfMonth + (at.today ? 0 : 1);
      int left = at.cells - at.count;
      string note = left <= 0 ? "이달 칸을 다 채웠어요 · 다음 달 1일에 새로 시작"
        : "남은 " + left + "칸 · 이달 남은 " + leftDays + "일" + (left > leftDays ? " — 이달은 " + (at.count + leftDays) + "칸까지" : "");
      var nl = new Label(note); nl.AddToClassList("quest-sub"); nl.style.marginTop = 4; card.Add(nl);
      //칸 한 줄 — 보이는 즉시 보상과 함께 전부 칠한다(가챠처럼 감추지 않음)
      var grid = new VisualElement(); grid.AddToClassList("attend-row");
      for (int i = 1; i <= at.cells; i++) {
        var rw = at.table[i - 1];
        var cell = new VisualElement(); cell.AddToClassList("attend-cell");
        // Filled cells are 1..count. The "next" highlight goes to cell count + 1 only while today
        // is still open.
        bool on = i <= at.count, next = !at.today && i == at.count + 1;
        if (on) cell.AddToClassList("attend-on");
        if (next) cell.AddToClassList("attend-next");
        // The last cell is drawn big, and every seventh cell before it is drawn as special.
        if (i == at.cells) cell.AddToClassList("attend-big"); else if (i % 7 == 0) cell.AddToClassList("attend-special");
        var dl = new Label(i.ToString()); dl.AddToClassList("attend-dl"); dl.pickingMode = PickingMode.Ignore; cell.Add(dl);
        if (rw.id == "gold") cell.Add(GoldCoin(20)); else { var art = new ItemArt(rw.id, 20); art.pickingMode = PickingMode.Ignore; cell.Add(art); }
        // Gold amounts use integer thousands, so 2500 shows "2k". Counts of 1 show no label.
        if (rw.n > 1) { var cn = new Label(rw.id == "gold" ? (rw.n / 1000) + "k" : "×" + rw.n); cn.AddToClassList("attend-n"); cn.pickingMode = PickingMode.Ignore; cell.Add(cn); }
        _tip.Attach(cell, i + "칸째: " + RewardName(rw), null);
        if (on) { var stamp = new Icon(IconKind.Check, 26) { Tint = new Color32(224, 57, 57, 255) }; stamp.AddToClassList("attend-stamp"); stamp.pickingMode = PickingMode.Ignore; cell.Add(stamp); }
        grid.Add(cell);
      }
      card.Add(grid);
      var bonus = new VisualElement(); bonus.AddToClassList("attend-bonus");
      // every is the number of days until the next multiple of streakEvery. With streakEvery 7 and
      // streak 5 this gives 2. A streak of exactly 7 gives 7 again, but hit then takes the
      // message.
      int every = at.streakEvery > 0 ? at.streakEvery - at.streak % at.streakEvery : 0;
      bool hit = at.streakEvery > 0 && at.streak > 0 && at.streak % at.streakEvery == 0;
      bonus.Add(AttendBonusBox("연속 " + at.streakEvery + "일", at.streakBonus,
        at.streak > 0 ? "지금 연속 " + at.streak + "일째" + (hit ? " — 받았어요!" : every == 1 ? " — 내일이면!" : " · " + every + "일 남음") : "오늘 출석하면 1일째",
        at.streak > 0 && (hit || every <= 2)));
      bonus.Add(AttendBonusBox("개근 " + at.cells + "일", at.perfectBonus,
        at.perfectOk ? (at.count >= at.cells ? "이달 개근 달성!" : "아직 하루도 안 빠졌어요") : "이달은 빠진 날이 있어요", at.perfectOk));
      card.Add(bonus);
      // table is zero-based, so table[count] is the reward of the next cell, count + 1.
      string nextWant = at.count < at.cells ? RewardName(at.table[at.count]) : "";
      var btn = new Button(() => { Act(() => _chat.Attend(), OpenQuests2); })
          { text = at.today ? "오늘 출석 완료" : (at.count >= at.cells ? "출석하기 (연속 보너스만)" : "출석하기 — " + (at.count + 1) + "칸째: " + nextWant) };
      btn.AddToClassList("quest-btn"); btn.SetEnabled(!at.today);
      if (!at.today) btn.AddToClassList("quest-btn-on"); card.Add(btn);
      _sheetBody.Add(card);
      return;
    }
    static string RewardName(RewardItem r) { return RewardName(r.id, r.n); }
    /// <summary>
    /// Gold becomes a grouped number plus the gold word. Any other id becomes the item name with ×n
    /// only when n is above 1.
    /// </summary>
    static string RewardName(string id, int n) { return id == "gold" ? n.ToString("N0") + " 골드" : Items.NameOf(id) + (n > 1 ? " ×" + n : ""); }
    static VisualElement GoldCoin(float size) {
      var c = new VisualElement(); c.pickingMode = PickingMode.Ignore; c.style.width = size; c.style.height = size; c.style.flexShrink = 0;
      // If the texture is found, it is shown scaled to fit inside the square. The styled fallback
      // below is used only when the load returns null.
      var art = Resources.Load<Texture2D>("ui/gold_coin");
      if (art != null) { c.style.backgroundImage = new StyleBackground(art); c.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); return c; }
      //(구버전 대비) UI Toolkit엔 도형을 그릴 방법이 없어 동그라미·골드색·테두리는 스타일로, G 글자는 폰트를 굵게 해서 얹는다
      c.style.borderBottomLeftRadius = c.style.borderBottomRightRadius = c.style.borderTopRightRadius = c.style.borderTopLeftRadius = size / 2;
      c.style.backgroundColor = new Color(0.93f, 0.68f, 0.05f);
      c.style.borderTopWidth = c.style.borderBottomWidth = c.style.borderLeftWidth = c.style.borderRightWidth = 1.5f;
      var tone = new Color(0.55f, 0.36f, 0.00f);
      c.style.borderTopColor = c.style.borderBottomColor = c.style.borderLeftColor = c.style.borderRightColor = tone;
      c.style.alignItems = Align.Center; c.style.justifyContent = Justify.Center;
      var g = new Label("G"); g.pickingMode = PickingMode.Ignore; g.style.fontSize = size * 0.5f; g.style.unityFontDefinition = BoldFont;
      g.style.color = new Color(0.42f, 0.27f, 0.00f);
      g.style.marginTop = g.style.marginBottom = g.style.marginLeft = g.style.marginRight = 0; //치우치지 않게 마진 제거
      g.style.paddingTop = g.style.paddingBottom = g.style.paddingLeft = g.style.paddingRight = 0;
      g.style.unityTextAlign = TextAnchor.MiddleCenter; c.Add(g);
      return c;
    }
    VisualElement AttendBonusBox(string title, RewardItem rw, string status, bool ok) {
      var v = new VisualElement(); v.AddToClassList("attend-bb"); if (ok) v.AddToClassList("attend-bb-ok");
      var line = new VisualElement(); line.style.flexDirection = FlexDirection.Row; line.style.alignItems = Align.Center;
      var t = new Label(title + "  "); t.AddToClassList("attend-bb-t"); line.Add(t);
      // With a null reward the box shows only its title and status.
      if (rw != null) { if (rw.id == "gold") line.Add(GoldCoin(14)); else { var art = new ItemArt(rw.id, 14); art.pickingMode = PickingMode.Ignore; line.Add(art); }
        var n = new Label(" " + RewardName(rw)); n.AddToClassList("attend-bb-t"); line.Add(n); }
      v.Add(line);
      var s = new Label(status); s.AddToClassList("attend-bb-s"); s.style.whiteSpace = WhiteSpace.Normal; v.Add(s);
      return v;
    }
    void ShowCardPop(ItemShow c, bool toExchange, string note) {
      // The item is drawn from the id, enhancement, options, grade, roll and bonus carried in the
      // ItemShow.
      var card = MakePop(c.id, c.plus, c.opt, c.graded, c.roll, null, null, null, c.bon);
      card.AddToClassList("confirm"); card.style.width = 340;
      if (!string.IsNullOrEmpty(note)) card.Add(HintRow(note));
      if (toExchange) card.Add(PopButton("거래소 →", () => { ClosePop(); OpenExchange(); }));
      var x = PopButton("닫기", ClosePop); x.AddToClassList("confirm-no"); card.Add(x);
      RowifyButtons(card); CenterOnRoot(card);
    }
    void OnPeek(string raw) {
      // Unparseable JSON is dropped silently.
      PeekMsg msg; try { msg = JsonUtility.FromJson<PeekMsg>(raw); } catch { return; }
      // Replies are matched by key against _peekWait, so a reply with no pending request is
      // ignored.
      if (msg == null || string.IsNullOrEmpty(msg.key) || !_peekWait.TryGetValue(msg.key, out var m)) return;
      _peekWait.Remove(msg.key); //응답이 둘이면 둘째는 버림
      // m.Item1 is the item stored with the request and m.Item2 is the exchange-button flag passed
      // to ShowCardPop.
      var show = msg.found && msg.card != null && !string.IsNullOrEmpty(msg.card.id) ? msg.card : m.Item1; //있으면 지금 본인 줄 값, 없으면 메시지에 있던 값
      if (show == null) return;
      ClosePop();
      // The note appears only when the server did not find the item now, so the stored snapshot is
      // shown.
      ShowCardPop(show, m.Item2, msg.found ? null : "지금은 그 사람에게 없는 장비예요 — 그때 값입니다");
    }
    void OnMkHist(string raw) {
      MkHistMsg msg; try { msg = JsonUtility.FromJson<MkHistMsg>(raw); } catch { return; }
      if (msg == null) return;
      // A null message shows nothing. The history popup is built only from a parsed reply.
      var card = NewPop(); card.AddToClassList("confirm"); card.style.width = 340;
      var title = new Label("거래 기록"); title.AddToClassList("item-name"); card.Add(title);
      var sv = new ScrollView(ScrollViewMode.Vertical); sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      sv.style.maxHeight = 360;
      // TradeHistoryScope lists each section: the item, when and with whom, the price (a sale shows the net
      // gain), and a click opens the item as it was at trade time.
      var hist = new TradeHistoryScope { sv = sv, ui = this };
      hist.AddSection("내 거래", msg.mine, true); hist.AddSection("최근 거래 (전체)", msg.all, false);
      card.Add(sv);
      var x = PopButton("닫기", ClosePop); x.AddToClassList("confirm-no");
      var row = new VisualElement(); row.AddToClassList("confirm-btns"); row.Add(x); card.Add(row);
      CenterOnRoot(card);
    }
    /// <summary>
    /// fuel.until is in Unix milliseconds. The remainder is converted to whole seconds and clamped
    /// at 0, and missing fuel data also gives 0.
    /// </summary>
    long FuelLeftSec() { return _s.fuel != null ? System.Math.Max(0, (_s.fuel.until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000) : 0; }
    //화로 — 광석을 태우는 창. 공급은 입을 수 있는 만큼만 받는다(낭비 없음)
    void FuelPop() {
      // The popup is skipped until state is loaded and the fuel table exists.
      if (!_s.loaded || _s.fuel == null || _s.fuel.table == null) return;
      var fu = _s.fuel;
      var card = NewPop(); card.AddToClassList("confirm"); card.style.width = 300;
      var title = new Label("화로"); title.AddToClassList("item-name"); card.Add(title);
      card.Add(HintRow("광석을 태우는 동안 채집 효율 ×" + fu.mul.ToString("0.#") + " (접속·미접속·핫타임과 곱). 태울수록 시간이 더해지고 " + fu.capH + "시간까지."));
      long left = FuelLeftSec();
      var lbl = new Label(left > 0 ? "타는 중 · " + Hours(TimeSpan.FromSeconds(left)) + " 남음" : "꺼져 있음");
      lbl.AddToClassList("fuel-left"); if (left <= 0) lbl.AddToClassList("fuel-off");
      card.Add(lbl);
      foreach (var fr in fu.table) {
        var row = new VisualElement(); row.AddToClassList("fuel-row");
        row.Add(new ItemArt(fr.id, 22));
        var info = new VisualElement(); info.style.flexGrow = 1; info.style.flexShrink = 1; info.style.marginLeft = 6;
        var nm = new Label(TalleNo.Core.Items.NameOf(fr.id) + " " + fr.n.ToString("N0") + "개 = " + (fr.hours % 1 == 0 ? ((int)fr.hours).ToString() : fr.hours.ToString("0.#")) + "시간");
        nm.AddToClassList("fuel-name"); nm.style.marginLeft = 0; info.Add(nm);
        var sub = new Label("보유 " + fr.have.ToString("N0") + "개");
        sub.AddToClassList("fuel-sub"); if (fr.have < fr.n) sub.style.color = new Color(0.85f, 0.30f, 0.30f);
        info.Add(sub); row.Add(info);
        // Burning is enabled only when enough ore is held and the added time stays within the cap,
        // with one second of slack. For example, capH 12, 10 hours left and a 3-hour entry gives
        // 46800 > 43201, so it is disabled.
        bool ok = fr.have >= fr.n && left + fr.hours * 3600f <= fu.capH * 3600 + 1;
        var id = fr.id;
        // If a toast is showing, the reopen waits in _afterToast. Otherwise the popup is rebuilt
        // at once with the new time left.
        var burn = PopButton("태우기", () => { Act(() => _chat.Fuel(id, 1), () => { if (_toast != null) { _afterToast = FuelPop; } else FuelPop(); }); });
        burn.SetEnabled(ok); row.Add(burn);
        card.Add(row);
      }
      var x = PopButton("닫기", ClosePop); x.AddToClassList("item-btn-2"); x.style.marginTop = 10f; card.Add(x);
      CenterOnRoot(card);
    }
    void NicknameDialog(bool first) {
      var card = NewPop(); card.AddToClassList("confirm"); card.style.width = 312;
      var title = new Label(first ? "닉네임을 정해 주세요" : "닉네임 변경"); title.AddToClassList("item-name"); card.Add(title);
      // The first naming is free, and later renames show renameCost.
      long cost = first ? 0 : _s.renameCost;
      card.Add(HintRow(first ? "다른 사람에게 보이는 이름이에요. 2~12자." : "2~12자 · " + cost.ToString("N0") + " 골드 (지금 " + _s.gold.ToString("N0") + ")"));
      var tf = new TextField { maxLength = 12, value = first ? "" : (_chat.MyName ?? "") };
      tf.AddToClassList("nick-field");
      card.Add(tf);
      var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
      void Submit() {
        // The name is trimmed before the 2–12 length check. Too short or too long shows a toast
        // and keeps the dialog open.
        var nm = (tf.value ?? "").Trim();
        if (nm.Length < 2 || nm.Length > 12) { Toast("2~12자", "2~12자로 정해 주세요.", false); return; }
        // The popup closes before the rename request is sent.
        ClosePop();
        Act(() => _chat.Rename(nm)); }
      var go = PopButton(first ? "정하기" : "변경 (" + cost.ToString("N0") + " 골드)", Submit);
      btns.Add(go);
      var no = PopButton(first ? "나중에" : "취소", ClosePop); no.AddToClassList("confirm-no");
      btns.Add(no); card.Add(btns);
      // Registering in the trickle-down phase makes Return reach this handler before the text
      // field handles the key itself.
      tf.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return) Submit(); }, TrickleDown.TrickleDown);
      CenterOnRoot(card);
      //텍스트필드는 페인트 전엔 포커스가 안 잡힌다 → 한 틱 뒤에
      tf.schedule.Execute(() => tf.Focus()).ExecuteLater(60);
    }
    void RefreshAll() { SetView(_showTalk); RefreshStatus(); }
    /// <summary>
    /// The balance between server ticks is estimated from local progress. Before state loads it is
    /// 0.
    /// </summary>
    long ShownGold() {
      if (!_s.loaded) return 0;
      // A zero tick length from the server falls back to TickWatchingSeconds.
      float iv = _s.tickSeconds > 0 ? _s.tickSeconds : TickWatchingSeconds;
      float prog = _s.carry + _sinceProg;
      // Only whole ticks count. For example, iv 10 and prog 25 give 2 pending ticks.
      int pend = prog > 0 ? (int)(prog / iv) : 0;
      float rate = _s.PickTotal(PickOption.Gold) * _s.eff;
      // The fractional carry is added before flooring. With goldFrac 0.4 and 2 ticks at rate 3.5,
      // the result is gold + floor(7.4) = gold + 7.
      return _s.gold + (long)Mathf.Floor(_s.goldFrac + pend * rate);
    }
    /// <summary>
    /// Tiers below 5 are clamped into 0–4 and use rarity colours. Tier 5 and up is near-black.
    /// </summary>
    static Color TierColor(int tier) { return tier < 5 ? Rarities.Color((TalleNo.Core.Rarity)Mathf.Clamp(tier, 0, 4)) : new Color(0.06f, 0.06f, 0.08f); }
    //칭호 단계는 칭호표에서 이름으로 찾는다
    int TierOfTitle(string name) {
      if (_s.titles != null && _s.titles.list != null && !string.IsNullOrEmpty(name))
        foreach (var t in _s.titles.list) if (t.name == name) return t.tier;
      return 0;
    }
    //닉네임 앞에 달리는 칭호 뱃지(등급 색)
    VisualElement TitleTag(string name, int tier, bool big = false, bool anim = true, bool nameMuted = false, bool bracket = false) {
      var tag = new VisualElement(); tag.AddToClassList("title-tag"); if (big) tag.AddToClassList("title-tag-big");
      // bracket writes the title as [name]; nameMuted dims the title text.
      var lbl = new Label(bracket ? "[" + name + "]" : name); lbl.AddToClassList("title-tag-txt"); lbl.pickingMode = PickingMode.Ignore;
      tag.Add(lbl); tag.style.backgroundColor = TierColor(tier); lbl.style.color = nameMuted ? new Color(1f, 1f, 1f, 0.6f) : Color.white;
      // Titles of tier 3 and up use the bold font.
      if (tier >= 3) { lbl.style.fontSize = big ? 12 : 12; lbl.style.unityFontDefinition = BoldFont; }
      // Tier 5 and up gets the special animation and tiers 3–4 the regular one. The anim flag can
      // turn both off.
      if (anim) { if (tier >= 5) AnimateSpecial(tag, lbl, name); else if (tier >= 3) AnimateTag(tag, lbl, tier); }
      return tag;
    }
  }
}
