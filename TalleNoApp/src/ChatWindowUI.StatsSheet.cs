/*
 * Builds the chat window's bottom-sheet pages and drives one frame of a backdrop animation. The
 * pages are the online-user list, the channel picker, stats with a ranking tab, and an inquiry
 * form. Each Open method calls OpenSheet, stores itself in _reopen so the same page can be
 * rebuilt, then appends elements to _sheetBody. OpenStats branches on _statTab and hands the
 * ranking case to OpenRank. OpenRank's tab buttons change _rankBy, clear the cached _rank, ask the
 * server through _chat.Rank and rebuild by calling OpenStats again, so rows appear only once the
 * cached result matches the chosen key. _inqKind keeps the inquiry category between openings.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// <summary>
    /// 채팅창. 아래 입력줄 왼쪽 버튼으로 기능이 시트처럼 올라온다.
    /// </summary>
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Sets every backdrop layer from elapsed time e alone, so no other state is needed from
        /// frame to frame. It returns early when rays has no parent. The parent's first child is
        /// the fading veil, rays and rays2 are centred on c, and stars and dust read their per-item
        /// values from the parallel arrays, which must be at least as long as stars and dust. level
        /// indexes WowSpin.
        /// </summary>
        void BackStep(float e, Vector2 c, float veilA, Rays rays, Rays rays2, Glow glow,
            Spark[] stars, float[] starPh, float[] starSp,
            VisualElement[] dust, float[] dustX, float[] dustY, float[] dustV, float[] dustPh, int level)
        {
            var host = rays.parent;
            if (host == null) return;
            // Fades in linearly over the first 0.3 of e and then holds at veilA; at e = 0.15 the
            // opacity is half of veilA.
            host[0].style.opacity = Mathf.Min(1f, e / 0.3f) * veilA;
            rays.style.left = c.x - 900;
            rays.style.top = c.y - 900;
            // The angle grows without bound at WowSpin[level] degrees per unit of e.
            rays.style.rotate = new Rotate(new Angle(e * WowSpin[level]));
            // From level 4 up the hue cycles once every 1 / 0.12 ≈ 8.3 units of e.
            if (level >= 4) rays.Tint = Color.HSVToRGB(e * 0.12f % 1f, .7f, 1f);
            if (rays2 != null)
            {
                rays2.style.left = c.x - 900;
                rays2.style.top = c.y - 900;
                // The second layer turns the opposite way at two thirds of the speed.
                rays2.style.rotate = new Rotate(new Angle(-e * WowSpin[level] * .66f));
            }
            // The glow scale swings between 0.88 and 1.12.
            float pulse = 1f + .12f * Mathf.Sin(e * 3.2f);
            glow.style.left = c.x - 170;
            glow.style.top = c.y - 170;
            glow.style.scale = new Scale(new Vector2(pulse, pulse));
            // The wrap height is the root height but at least 640, plus 60; a 500-high root gives
            // 700.
            float rw = Mathf.Max(640f, _root.layout.height) + 60f;
            for (int i = 0; i < stars.Length; i++)
            {
                // The negative half of the sine is clamped to 0, so each star is hidden for half
                // its cycle; r in 0..1 gives a scale of 0.5..1.5.
                float r = Mathf.Max(0f, Mathf.Sin(e * starSp[i] + starPh[i]));
                stars[i].style.opacity = r;
                stars[i].style.rotate = new Rotate(new Angle(e * 30f));
                float s = .5f + r;
                stars[i].style.scale = new Scale(new Vector2(s, s));
            }
            for (int i = 0; i < dust.Length; i++)
            {
                // Dust rises by dustV × 10 per unit of e. C# % keeps the sign of the dividend, so
                // a negative remainder is shifted up by rw: with rw = 700, −50 becomes 650.
                float yy = dustY[i] - e * dustV[i] * 10f;
                yy %= rw;
                if (yy < 0) yy += rw;
                dust[i].style.left = dustX[i] + Mathf.Sin(e * 1.3f + dustPh[i]) * 8f;
                // The top therefore runs from −30 up to rw − 30.
                dust[i].style.top = yy - 30f;
                // Opacity swings between 0.1 and 0.9.
                dust[i].style.opacity = .5f + .4f * Mathf.Sin(e * 2f + dustPh[i]);
            }
        }

        Button PopButton(string text, Action onClick)
        {
            // Wraps the action so a null onClick gives a button that does nothing.
            var b = new Button(() => onClick?.Invoke()) { text = text };
            b.AddToClassList("item-btn");
            return b;
        }

        void OpenUsers()
        {
            // The title shows the channel number and the count of _onlineNames.
            OpenSheet("접속 중  ·  " + _ch + "번 채널 " + _onlineNames.Length + "명", "접속 중"); _reopen = OpenUsers;    // 행을 누르면 돌아와야 한다
            // The empty hint is added, and the loop below simply runs zero times.
            if (_onlineNames.Length == 0)
            {
                var empty = new Label("아무도 없습니다.");
                empty.AddToClassList("hint");
                _sheetBody.Add(empty);
            }
            foreach (var nm in _onlineNames)
            {
                string name = nm;
                bool me = name == _chat.MyName;
                var row = new VisualElement();
                row.AddToClassList("list-row");
                row.AddToClassList("user-row");
                // 온라인 목록의 동그라미를 캐릭터 초상으로.
                WhoInfo wi = null;
                // Takes the first info entry with a matching name; wi stays null if _onlineInfo is
                // missing or has no such name.
                if (_onlineInfo != null) foreach (var w in _onlineInfo) if (w != null && w.name == name) { wi = w; break; }
                var av = new VisualElement();
                av.AddToClassList("avatar");
                av.AddToClassList("user-row-av");
                // The avatar is the server's value when it is above 0. Otherwise your own row uses
                // the saved avatar (at least 1) and everyone else gets 1. The sponsor flag is
                // wi.sp == 1, or SponsorNow for your own row when there is no info.
                FillAvatar(av, wi != null && wi.avatar > 0 ? wi.avatar : (me ? Mathf.Max(1, _s.avatar) : 1), 30f, wi != null ? wi.sp == 1 : (me && SponsorNow));
                row.Add(av);
                if (wi != null && !string.IsNullOrEmpty(wi.title)) row.Add(TitleTag(wi.title, wi.tt, false, true));
                var nameLabel = new Label(name + (me ? "  (나)" : ""));
                nameLabel.AddToClassList("list-name");
                row.Add(nameLabel);
                // Your own row gets no click handler. StopPropagation keeps the click from
                // reaching parent elements.
                if (!me)
                    row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenProfile(name); });
                _sheetBody.Add(row);
            }
        }

        void OpenChannels()
        {
            OpenSheet("채널", null); _reopen = OpenChannels;
            // Channels are numbered from 1 and _chCounts is zero-based, so channel i reads index i
            // − 1.
            for (int i = 1; i <= _channels; i++)
            {
                int ch2 = i;
                // A missing or short count array shows 0; with _channels = 3 and two counts,
                // channel 3 reads 0.
                int n = _chCounts != null && ch2 - 1 < _chCounts.Length ? _chCounts[ch2 - 1] : 0;
                bool here = ch2 == _ch;
                VisualElement trail = null;
                if (here)
                {
                    trail = new Label("지금 여기");
                    trail.AddToClassList("bag-tab");
                    trail.AddToClassList("bag-tab-on");
                }
                var row = MenuRow(ch2 + "번 채널", n + "명 접속 중",
                    here ? null : new Action(() => { _chat.SetChannel(ch2); CloseSheet(); }), trail);
                // Drops the divider under the last row.
                if (i == _channels) row.style.borderBottomWidth = 0;
                _sheetBody.Add(row);
            }
        }

        void OpenStats()
        {
            OpenSheet(_statTab == 1 ? "랭킹" : "통계", null); _reopen = OpenStats;
            // Clears the toolbar so it holds nothing left from a previous page.
            _sheetTool.Clear();
            if (_statTab == 1) { OpenRank(); return; }
            var grid = new VisualElement();
            grid.AddToClassList("st-grid");
            // N0 adds group separators, so 1234567 shows as 1,234,567.
            grid.Add(StatCard("지금 골드", _s.gold.ToString("N0"), "골드"));
            // rowEnd removes the right margin from every second card.
            grid.Add(StatCard("총 채굴", _s.totalMined.ToString("N0"), "골드", true));
            grid.Add(StatCard("캔 광석", _s.totalOre.ToString("N0"), "개"));
            grid.Add(StatCard("연 보물상자", _s.totalChests.ToString("N0"), "개", true));
            _sheetBody.Add(grid);

            // 끼고 있는 곡괭이.
            var pk = _s.Pick();
            // The pickaxe card is shown only when an equipped item has an id.
            if (pk != null && !string.IsNullOrEmpty(pk.itemId))
            {
                var hero = new VisualElement();
                hero.AddToClassList("enh-hero");
                hero.style.marginTop = 0;
                var pop = new VisualElement();
                pop.AddToClassList("pop-big");
                pop.AddToClassList("enh-hero-big");
                var pcol = Rarities.Color(Items.RarityOf(pk.itemId));
                RarityBox(pop, Items.RarityOf(pk.itemId));
                pop.Add(new ItemArt(pk.itemId, 38f));
                hero.Add(pop);
                var heroTxt = new VisualElement();
                heroTxt.AddToClassList("enh-hero-txt");
                var hn = new Label(Items.NameOf(pk.itemId));
                hn.AddToClassList("enh-hero-name");
                NameColor(hn, Items.RarityOf(pk.itemId));
                heroTxt.Add(hn);
                // The 0.# format shows at most one decimal, so 2.5 stays 2.5 and 3.0 shows as 3.
                var hs = new Label(Rarities.Name(Items.RarityOf(pk.itemId)) + " 곡괭이 · 10초마다 " + _s.Opt(PickOption.Gold).total.ToString("0.#") + " 골드");
                hs.AddToClassList("enh-hero-sub");
                heroTxt.Add(hs);
                hero.Add(heroTxt);
                var hp = new Label("+" + _s.plus);
                hp.AddToClassList("enh-hero-plus");
                hero.Add(hp);
                _sheetBody.Add(hero);
            }
            else
            {
                var h = new Label("끼고 있는 곡괭이가 없습니다"); h.AddToClassList("hint"); _sheetBody.Add(h);
            }

            // 옵션마다 합계와, 어디서 붙었는지를 칸 아래에 적는다.
            var opts = new VisualElement();
            opts.AddToClassList("st-opts");
            int oi = 0;
            foreach (var k in PickOptions.All)
            {
                var o = _s.Opt(k);
                var oc = new VisualElement();
                oc.AddToClassList("st-opt");
                // Post-increment compares before counting up, so only the option at index 2 loses
                // its right margin.
                if (oi++ == 2) oc.style.marginRight = 0;
                var ok = new Label(o.name);
                ok.AddToClassList("inv2-stat-k");
                oc.Add(ok);
                var ov = new Label(PickOptions.Text(k, o.total, o.unit));
                ov.AddToClassList("inv2-stat-v");
                oc.Add(ov);
                var pts = new List<string>();
                // Lists only positive sources, in a fixed order; when none is positive the line
                // reads 기본값.
                if (o.baseAmt > 0f) pts.Add("감정 " + PickOptions.Text(k, o.baseAmt, o.unit));
                if (o.refAmt > 0f) pts.Add("재련 " + PickOptions.Text(k, o.refAmt, o.unit));
                if (o.added > 0f) pts.Add("강화 " + PickOptions.Text(k, o.added, o.unit));
                if (o.bonus > 0f) pts.Add("보너스 " + PickOptions.Text(k, o.bonus, o.unit));
                if (o.gear > 0f) pts.Add("장비 " + PickOptions.Text(k, o.gear, o.unit));
                var od = new Label(pts.Count > 0 ? string.Join(" · ", pts) : "기본값");
                od.AddToClassList("st-d");
                oc.Add(od);
                opts.Add(oc);
            }
            _sheetBody.Add(opts);

            {
                // 활동 — 던전·출석·축하.
                var sec3 = new VisualElement();
                sec3.AddToClassList("inv2-sec");
                var t3 = new Label("활동"); t3.AddToClassList("inv2-sec-t");
                sec3.Add(t3);
                _sheetBody.Add(sec3);
                var tl = new List<string>();
                if (_s.dungeon != null && _s.dungeon.list != null)
                    foreach (var d in _s.dungeon.list) if (d.best > 0f) tl.Add(d.name + " " + Mathf.RoundToInt(d.best * 100f) + "%");
                var dgRow = MenuRow("던전 최고", tl.Count > 0 ? string.Join(" · ", tl) : "기록 없음", null, new VisualElement()); _sheetBody.Add(dgRow);
                var ab = _s.attend;
                // Shows a dash when there is no attendance data.
                var abRow = MenuRow("출석", ab != null ? "연속 " + ab.streak + "일" + (ab.today ? " · 오늘 완료" : " · 오늘 아직") : "—", null, new VisualElement()); _sheetBody.Add(abRow);
                // The last activity row drops its bottom border.
                var chRow = MenuRow("축하", "받은 " + _s.cheerGot.ToString("N0") + "번 · 누른 " + _s.cheerGiven.ToString("N0") + "번", null, new VisualElement()); chRow.style.borderBottomWidth = 0; _sheetBody.Add(chRow);
            }
        }

        void OpenRank()
        {
            var segs = new VisualElement();
            segs.AddToClassList("bag-tabs");
            segs.AddToClassList("rank-tabs");
            segs.style.marginTop = 2;
            // Each key is what the server is asked for and what RankValue formats; each label is
            // the tab text.
            foreach (var (k, lab) in new[] {
                ("gear", "장비값"), ("lv", "레벨"), ("floor", "스테이지"), ("plus", "강화"), ("mined", "채굴"), ("artifact", "아티팩트"),
            })
            {
                string key = k;
                // Clearing _rank makes the rebuild show the loading hint until fresh data is
                // stored.
                var t = new Button(() => { _rankBy = key; _rank = null; _chat.Rank(key); OpenStats(); }) { text = lab };
                t.AddToClassList("bag-tab");
                if (_rankBy == key) t.AddToClassList("bag-tab-on");
                segs.Add(t);
            }
            _sheetBody.Add(segs);
            // 받아 둔 순위가 지금 기준의 것이 아니면 다시 요청한다.
            if (_rank == null || _rank.by != _rankBy)
            {
                _chat.Rank(_rankBy);
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            var list = new ScrollView(ScrollViewMode.Vertical);
            list.AddToClassList("rank-list");
            int idx = 0;
            // Null rows are treated as an empty list. idx is the 1-based place, and the first
            // three rows get rank-top.
            foreach (var r in _rank.rows ?? new RankRow[0])
            {
                idx++;
                var row = new VisualElement();
                row.AddToClassList("rank-row");
                bool me = r.name == _chat.MyName;
                if (me) row.AddToClassList("rank-me");
                if (idx <= 3) row.AddToClassList("rank-top");
                var no = new Label(idx.ToString());
                no.AddToClassList("rank-no");
                row.Add(no);
                // Uses the row's own title tier when it is positive, and otherwise derives it from
                // the title text.
                if (!string.IsNullOrEmpty(r.title)) row.Add(TitleTag(r.title, r.tt > 0 ? r.tt : TierOfTitle(r.title), false, true));
                var nm = new Label(r.name);
                nm.AddToClassList("rank-name");
                row.Add(nm);
                var vv = new Label(RankValue(_rankBy, r.v));
                vv.AddToClassList("rank-val");
                row.Add(vv);
                string who = r.name;
                // A click on your own row is swallowed without opening a profile.
                row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); if (!me) OpenProfile(who); });
                list.Add(row);
            }
            _sheetBody.Add(list);
            // Your own line is shown only when you have a positive rank.
            if (_rank.me != null && _rank.me.rank > 0)
                _sheetBody.Add(HintRow("나: " + _rank.me.rank + "위 / " + _rank.total + "명 · " + RankValue(_rankBy, _rank.me.v)));
        }

        static string RankValue(string by, long v)
        {
            // Examples: ("plus", 7) → "+7", ("lv", 12) → "Lv.12", ("floor", 30) → "30층",
            // ("artifact", 4) → "4개". Any other key, gear and mined included, gives "1,234 골드" for
            // 1234.
            return by == "plus" ? "+" + v : by == "artifact" ? v + "개" : by == "lv" ? "Lv." + v : by == "floor" ? v + "층" : v.ToString("N0") + " 골드";
        }

        // 통계의 숫자 칸.
        VisualElement StatCard(string k, string v, string unit, bool rowEnd = false)
        {
            var card = new VisualElement();
            card.AddToClassList("st-card");
            if (rowEnd) card.style.marginRight = 0;
            var kl = new Label(k);
            kl.AddToClassList("st-k");
            card.Add(kl);
            var row = new VisualElement();
            row.AddToClassList("st-row");
            var vl = new Label(v);
            vl.AddToClassList("st-v");
            row.Add(vl);
            // The unit label is optional; an empty unit leaves the number alone.
            if (!string.IsNullOrEmpty(unit))
            {
                var ul = new Label(unit);
                ul.AddToClassList("st-u");
                row.Add(ul);
            }
            card.Add(row);
            return card;
        }

        void OpenInquiry()
        {
            OpenSheet("문의하기", null); _reopen = OpenInquiry;
            // Defaults to the first category on first open; later openings keep the last choice.
            if (string.IsNullOrEmpty(_inqKind)) _inqKind = "문의";

            // 분류는 화면 맨 윗줄. 보내는 사람이 먼저 고르고 적는다.
            var segs = new VisualElement();
            segs.AddToClassList("inv2-sec");
            segs.style.marginTop = 2;
            var segLabel = new Label("분류");
            segLabel.AddToClassList("inv2-sec-t");
            segLabel.style.flexGrow = 0;
            segLabel.style.marginRight = 8;
            segs.Add(segLabel);
            var buttons = new List<Button>();
            foreach (var k0 in new[] { "문의", "건의" })
            {
                string k = k0;
                var t = new Button { text = k0 };
                t.AddToClassList("bag-tab");
                if (_inqKind == k0) t.AddToClassList("bag-tab-on");
                t.style.marginRight = 4;
                // The handler reads the buttons list when clicked, and by then every tab is in it.
                // The match is on button text, so the labels must equal the category keys.
                t.clicked += () =>
                {
                    _inqKind = k;
                    // 눌린 게 보이도록 같은 줄의 칸을 다시 칠한다.
                    foreach (var b in buttons) b.EnableInClassList("bag-tab-on", b.text == k);
                };
                buttons.Add(t);
                segs.Add(t);
            }
            _sheetBody.Add(segs);

            var tf = new TextField { multiline = true };
            tf.AddToClassList("inq-text");
            tf.value = "";
            _sheetBody.Add(tf);
            var hint = new Label("내용은 500자까지. 운영자만 봅니다.");
            hint.AddToClassList("hint");
            _sheetBody.Add(hint);

            var send = new Button(() =>
            {
                var body = (tf.value ?? "").Trim();
                // An empty or blank message only shows a system note and leaves the sheet open
                // with its text.
                if (body.Length == 0) { Sys("내용을 적어주세요."); return; }
                // Longer text is cut to 500 characters without a warning before sending.
                if (body.Length > 500) body = body.Substring(0, 500);
                _chat.Inquiry(_inqKind, body);
                tf.value = "";
                CloseSheet();
            }) { text = "전송" };
            send.AddToClassList("enh-go");
            send.AddToClassList("shop-go");
            _sheetBody.Add(send);

            // 커서를 넣어 둔다.
            tf.schedule.Execute(() => tf.Focus()).ExecuteLater(50);
        }
    }
}
