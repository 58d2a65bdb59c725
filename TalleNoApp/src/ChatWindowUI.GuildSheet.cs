using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ---- 구역 진입 연출(Fx) + 비네트 -------------------------------------------
        /// logEl: 채팅 로그 창 — 연출은 그 rect 위에 겹쳐 그린다.
        void ZoneFx(FloorUp f, int z, VisualElement logEl)
        {
            float t0 = Time.realtimeSinceStartup;
            // Stores a deadline 0.1 s past a 3.6 s span from the start time in _growBusyUntil; t0
            // is also handed to the run so its timing shares the same origin.
            _growBusyUntil = t0 + 3.6f + 0.1f;
            // Every overlay coordinate below is relative to this rect, so the effect exactly
            // covers the log element.
            Rect rc = RootRect(logEl);
            var sheet = GrowLayer();

            // 전체 오버레이
            var root = new VisualElement(); GIgnore(root);
            root.style.left = rc.x; root.style.top = rc.y;
            root.style.width = rc.width; root.style.height = rc.height;
            sheet.Add(root);

            // 어두운 배경
            var dark = new VisualElement(); GIgnore(dark);
            dark.style.left = 0; dark.style.top = 0; dark.style.right = 0; dark.style.bottom = 0;
            dark.style.backgroundColor = new Color(0.02f, 0.024f, 0.04f, 1f);
            root.Add(dark);

            // ── 문양 밴드: 가운데 대역에 구역 그림 ──
            float band = Mathf.Min(196, rc.height - 60);
            // The band is at most 196 px tall and leaves at least 60 px of the log free, and it
            // sits 14 px above centre; for a 400 px log, band = 196 and by0 = (400 - 196) / 2 - 14
            // = 88, and for a 200 px log, band = 140 and by0 = 16.
            float by0 = (rc.height - band) / 2 - 14;
            var cb = new VisualElement(); GIgnore(cb);
            // Hidden overflow clips the oversized art, the vignette and the tall sweep to the
            // band.
            cb.style.overflow = Overflow.Hidden;
            cb.style.left = 0; cb.style.right = 0; cb.style.top = by0; cb.style.height = band;
            root.Add(cb);
            var tx = FloorArt.Tex(f.n);
            // The art is 30 px taller than the band and keeps the texture's aspect ratio; with
            // band 196 and a 1024x512 texture, galH = 226 and galW = 452, and without a texture it
            // simply spans the log width.
            float galH = band + 30, galW = tx != null ? galH * tx.width / tx.height : rc.width;
            var art = new VisualElement(); GIgnore(art);
            if (tx != null)
            {
                art.style.backgroundImage = new StyleBackground(tx);
                art.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            }
            // Offsetting by -15 splits the extra 30 px evenly above and below the band.
            art.style.top = -15; art.style.width = galW; art.style.height = galH;
            cb.Add(art);

            // 비네트 — 세로 그라디언트 Texture2D(한 번만 만든다)
            if (_zfxVig == null)
            {
                // The 1x64 vignette texture is cached in _zfxVig and reused by later calls, so
                // only the first zone effect pays for building it.
                _zfxVig = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var vp = new Color32[64];
                for (int i = 0; i < 64; i++)
                {
                    float v = i / 63f;
                    // Alpha runs from 0.75 at the top down to 0.10 over the first 35%, stays at
                    // 0.10 through the middle, and rises to 0.65 over the last 35%; i = 0 gives
                    // byte 191 and i = 32 (v ≈ 0.51) gives 25.
                    float a = v < .35f ? Mathf.Lerp(.75f, .10f, v / .35f) : (v > .65f ? Mathf.Lerp(.10f, .65f, (v - .65f) / .35f) : .10f);
                    vp[i] = new Color32(0, 0, 0, (byte)(a * 255));
                }
                _zfxVig.SetPixels32(vp); _zfxVig.Apply();
            }
            var vg = new VisualElement(); GIgnore(vg);
            vg.style.left = 0; vg.style.right = 0; vg.style.top = 0; vg.style.bottom = 0;
            vg.style.backgroundImage = new StyleBackground(_zfxVig);
            vg.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            cb.Add(vg);

            // 세로 빛 스윕
            var sw = new VisualElement(); GIgnore(sw);
            sw.style.backgroundImage = new StyleBackground(FxSoft());
            sw.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            // The sweep is 1.6 band heights tall and starts 0.3 band above the top, so it
            // overhangs both edges equally and the clip hides its ends.
            sw.style.top = -band * .3f; sw.style.width = 160; sw.style.height = band * 1.6f;
            cb.Add(sw);

            // 밴드 위·아래 경계선
            var run = new ZoneFxRun { owner = this, root = root, t0 = t0 };
            // The two boundary lines are placed at the band's top and bottom y.
            VisualElement l1 = run.MakeLine(by0), l2 = run.MakeLine(by0 + band);

            // 구역 번호·층 범위 + 이름 타이핑 + 밑줄
            int g = (z - 1) * 25 + 1;
            // Each zone spans 25 floors starting at (z - 1) * 25 + 1; for z = 3 the label reads
            // floors 51 to 75.
            var sub = GLabel("제 " + z + " 구역   ·   " + g + " ~ " + (g + 24) + "층", "zfx-sub", root);
            sub.style.position = Position.Absolute; sub.style.left = 0; sub.style.right = 0; sub.style.top = by0 + band - 78;
            var row = new VisualElement(); GIgnore(row);
            row.style.flexDirection = FlexDirection.Row; row.style.justifyContent = Justify.Center;
            row.style.left = 0; row.style.right = 0; row.style.top = by0 + band - 60;
            root.Add(row);
            var chars = new List<Label>();
            foreach (char ch in f.name)
            {
                // A space becomes a 10 px spacer and is not added to chars, so the list holds only
                // the visible glyphs, each starting at opacity 0.
                if (ch == ' ') { var sp = new VisualElement { pickingMode = PickingMode.Ignore }; sp.style.width = 10; row.Add(sp); continue; }
                var lb = GLabel(ch.ToString(), "zfx-ch", row);
                lb.style.opacity = 0;
                chars.Add(lb);
            }
            var ul = new VisualElement(); GIgnore(ul);
            // The underline sits 14 px above the band's bottom edge.
            ul.style.top = by0 + band - 14; ul.style.height = 2; ul.style.backgroundColor = (Color)new Color32(255, 201, 60, 255); root.Add(ul);

            // 효과 설명
            var desc = GLabel(f.desc, "zfx-desc", root);
            desc.style.position = Position.Absolute; desc.style.left = 0; desc.style.right = 0; desc.style.top = by0 + band + 12;
            // The run's fields are filled only after every element exists, and the Tick job is
            // scheduled last so the first tick sees a complete run.
            run.dark = dark; run.band = cb; run.l1 = l1; run.l2 = l2; run.art = art; run.artW = galW; run.logRect = rc;
            run.sweep = sw; run.sub = sub; run.chars = chars; run.underline = ul; run.desc = desc;
            run.job = root.schedule.Execute(run.Tick).Every(16);
        }

        // ---- 길드 ------------------------------------------------------------------
        /// 길드 엠블렘 이미지 id("em01".."em16")
        static string EmblemId(int i) => "em" + (i + 1).ToString("00");
        /// 이모블렘 이미지(Resources/emblems) — 로드 실패면 null
        static Texture2D EmblemTex(string id)
            => string.IsNullOrEmpty(id) || id.Length != 4 || !id.StartsWith("em") ? null : Resources.Load<Texture2D>("emblems/" + id);

        /// 길드 이모블렘 — 이미지(emblems/<id>) 우선, 못 찾으면 글자 + 색 폴백
        VisualElement Emblem(string ch, int color, float size)
        {
            // EmblemTex accepts only a four-character id beginning with "em", so a one-letter
            // emblem or an unknown id falls through to the lettered label.
            var tx = EmblemTex(ch);
            if (tx != null)
            {
                var img = new VisualElement();
                img.AddToClassList("guild-emb-img");
                img.style.width = size; img.style.height = size;
                img.style.flexShrink = 0;
                img.style.backgroundImage = new StyleBackground(tx);
                img.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                img.pickingMode = PickingMode.Ignore;
                return img;
            }
            // An empty letter shows as "?".
            var e = new Label(string.IsNullOrEmpty(ch) ? "?" : ch);
            e.AddToClassList("guild-emb");
            e.style.width = size; e.style.height = size;
            // Font size is 42% and corner radius 30% of the size; at size 46 that gives font 19
            // and radius 14.
            e.style.fontSize = Mathf.Round(size * 0.42f);
            // Abs and modulo map any color int onto the palette; with an eight-entry palette, -13
            // picks entry 5.
            e.style.backgroundColor = (Color)GuildColors[Mathf.Abs(color) % GuildColors.Length];
            float r = Mathf.Round(size * 0.30f);
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        /// 이모블렘 16종 그리드 — 현재(cur)는 강조, 탭하면 그 셀만 강조하고 onPick(id).
        VisualElement EmblemPicker(string cur, Action<string> onPick)
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("emb-grid");
            var cells = new List<Button>();
            for (int i = 0; i < EmblemCount; i++)
            {
                string id = EmblemId(i);
                // b is declared before the Button is built so the click lambda can compare each
                // cell against its own button.
                Button b = null;
                b = new Button(() =>
                {
                    // A tap turns the highlight on for the tapped cell and off for every other
                    // cell, then reports the id.
                    foreach (var c in cells) c.EnableInClassList("emb-cell-on", c == b);
                    onPick(id);
                });
                b.AddToClassList("emb-cell");
                if (id == cur) b.AddToClassList("emb-cell-on");
                // Color 0 is passed because the color is used only when the emblem image fails to
                // load.
                b.Add(Emblem(id, 0, 23));
                cells.Add(b);
                wrap.Add(b);
            }
            return wrap;
        }

        /// 권한 이름 — 칩은 CSS 클래스(guild-role-leader/sub)
        static string RoleName(string r)
            => r == "leader" ? "길드장" : r == "sub" ? "부길드장" : "";

        /// 길드 시트 — 가입됨: 엠블렘·이름·공지 · 멤버 목록(온라인 점, 권한 칩, 탭→행동 메뉴) · [길드 채팅][탈퇴].
        /// 미가입: 길드 찾기. 비로그인: 안내만.
        void OpenGuild()
        {
            OpenSheet("길드"); _reopen = OpenGuild;
            // The login check comes first, and a logged-in player without a guild gets the guild
            // finder instead of the sheet.
            if (!_loggedIn) { _sheetBody.Add(HintRow("로그인하면 길드를 볼 수 있습니다.")); return; }
            if (_guild == null) { GuildFinder(); return; }
            var g = _guild;
            // Only the leader and sub roles manage the guild; this flag gates the application
            // list, the settings button and the notice hint.
            bool manage = _gme != null && (_gme.role == "leader" || _gme.role == "sub");

            // 헤더 카드: 엠블렘 + 이름 + 멤버/공지
            var card = new VisualElement(); card.AddToClassList("guild-card");
            var head = new VisualElement(); head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            head.Add(Emblem(g.emblem, g.color, 46));
            var hinfo = new VisualElement(); hinfo.style.marginLeft = 10; hinfo.style.flexGrow = 1;
            var gname = new Label(g.name); gname.AddToClassList("guild-card-n"); hinfo.Add(gname);
            var gsub = new Label("멤버 " + g.count + "/" + g.max + " · 접속 " + g.online + " · " + (g.mode == "apply" ? "가입 신청 받음" : "누구나 가입")); gsub.AddToClassList("guild-card-s"); hinfo.Add(gsub);
            head.Add(hinfo);
            card.Add(head);
            var gnote = new Label(string.IsNullOrEmpty(g.notice) ? (manage ? "공지가 없습니다 · 아래 [길드 설정] 에서 적을 수 있습니다" : "공지가 없습니다") : "공지 · " + g.notice); gnote.AddToClassList("guild-card-notice"); card.Add(gnote);
            _sheetBody.Add(card);

            // 신청 목록(관리)
            if (manage && g.applies != null && g.applies.Length > 0)
            {
                var iHead = new VisualElement(); iHead.AddToClassList("pet-sec");
                var iT = new Label("가입 신청 " + g.applies.Length); iT.AddToClassList("inv2-sec-t"); iHead.Add(iT);
                _sheetBody.Add(iHead);
                foreach (var ap in g.applies)
                {
                    // Each accept or reject closure sends this applicant's name.
                    var who = ap.name;
                    var row = new VisualElement(); row.AddToClassList("guild-mem");
                    var who_n = new Label(who); who_n.AddToClassList("guild-mem-n"); row.Add(who_n);
                    var accept = new Button(() => _chat.GAccept(who)) { text = "수락" }; accept.AddToClassList("bag-tab"); accept.AddToClassList("bag-tab-on"); row.Add(accept);
                    var reject = new Button(() => _chat.GReject(who)) { text = "거절" }; reject.AddToClassList("bag-tab"); reject.style.marginLeft = 4; row.Add(reject);
                    _sheetBody.Add(row);
                }
            }

            // 멤버
            var mHead = new VisualElement(); mHead.AddToClassList("pet-sec");
            var mT = new Label("멤버"); mT.AddToClassList("inv2-sec-t"); mHead.Add(mT);
            _sheetBody.Add(mHead);
            if (g.members != null)
                foreach (var m in g.members)
                {
                    // mm is the copy the click handler captures for the member menu.
                    var mm = m;
                    var row = new VisualElement(); row.AddToClassList("guild-mem"); row.AddToClassList("guild-mem-tap");
                    var av = new VisualElement(); av.AddToClassList("guild-mem-av");
                    // The avatar is filled only for a positive avatar id; the online dot is still
                    // added inside it.
                    if (m.avatar > 0) FillAvatar(av, m.avatar, 28, false);
                    row.Add(av);
                    var dot = new VisualElement(); dot.AddToClassList("guild-mem-dot"); if (m.online) dot.AddToClassList("guild-mem-dot-on"); av.Add(dot);
                    // A chip is shown only for the leader and sub roles, and its CSS class takes
                    // the raw role string as its suffix.
                    if (!string.IsNullOrEmpty(RoleName(m.role)))
                    {
                        var role = new Label(RoleName(m.role)); role.AddToClassList("guild-role"); role.AddToClassList("guild-role-" + m.role); row.Add(role);
                    }
                    var mn = new Label(m.name + (m.me ? " (나)" : "")); mn.AddToClassList("guild-mem-n"); row.Add(mn);
                    row.Add(LvChip(m.lv));
                    // StopPropagation keeps the tap from reaching parent handlers before the
                    // member menu opens.
                    row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); MemberPop(row, mm); });
                    _sheetBody.Add(row);
                }

            // 하단 버튼
            var act = new VisualElement(); act.style.flexDirection = FlexDirection.Row; act.style.marginTop = 12;
            if (manage) { var ga = new Button(GuildSettingsPop) { text = "길드 설정" }; ga.AddToClassList("guild-btn"); act.Add(ga); }
            var chatBtn = new Button(() => { CloseSheet(); SetView(false); }) { text = "길드 채팅" }; chatBtn.AddToClassList("guild-btn"); act.Add(chatBtn);
            var leaveBtn = new Button(GuildLeavePop) { text = "탈퇴" }; leaveBtn.AddToClassList("guild-btn"); leaveBtn.AddToClassList("guild-btn-red"); act.Add(leaveBtn);
            _sheetBody.Add(act);
        }

        /// 길드 서버 패킷 — 내 길드 상태. 길드 시트가 열려 있으면 다시 그린다.
        void OnGuildPacket(string raw)
        {
            // Malformed JSON is swallowed and leaves pkt null, so the packet is dropped without
            // touching state.
            GuildPacket pkt = null; try { pkt = JsonUtility.FromJson<GuildPacket>(raw); } catch { }
            if (pkt == null) return;
            bool wasIn = _guild != null;
            // A guild with an empty id counts as no guild.
            _guild = (pkt.g != null && !string.IsNullOrEmpty(pkt.g.id)) ? pkt.g : null;
            _gme = pkt.me;
            // Only a change from in a guild to out of one clears the guild room and the sender
            // grouping.
            if (wasIn && _guild == null) { _guildRows.Clear(); _lastGuildSender = null; }  // 탈퇴/추방 — 길드 대화방 비우기
            if (!_showTalk) RedrawLog();
            // The sheet is rebuilt only while its title is the guild title, so the handler never
            // opens it by itself.
            if (_sheetTitleText == "길드") OpenGuild();
            RefreshStatus();
        }

        /// 길드 대화방 로그 — 받을 때마다 대화방을 새로 채운다.
        void OnGuildLog(string raw)
        {
            GLogPacket pkt = null; try { pkt = JsonUtility.FromJson<GLogPacket>(raw); } catch { }
            // The room is cleared before parsing is checked, so a log that fails to parse leaves
            // the room empty.
            _guildRows.Clear(); _lastGuildSender = null;
            // History lines are added with live false, and every entry passes through the same
            // grouping as live messages.
            if (pkt != null && pkt.log != null) foreach (var m in pkt.log) GuildLine(m, false);
            if (!_showTalk) RedrawLog();
        }
        void OnGuildMsg(string raw)
        {
            GMsg m = null; try { m = JsonUtility.FromJson<GMsg>(raw); } catch { }
            if (m == null) return;
            GuildLine(m, true);
            // The unread dot is shown when _showTalk is true and the message came from someone
            // other than this user.
            if (_showTalk && _guildDot != null && m.uid != _chat.MyUid) _guildDot.style.display = DisplayStyle.Flex;
        }
        void OnGList(string raw)
        {
            GListPacket pkt = null; try { pkt = JsonUtility.FromJson<GListPacket>(raw); } catch { }
            // A failed or empty list becomes an empty array, so readers of _glist never see null.
            _glist = pkt != null && pkt.list != null ? pkt.list : new GListRow[0];
            // The list is used while the player has no guild, so the open sheet is rebuilt only in
            // that case.
            if (_sheetTitleText == "길드" && _guild == null) OpenGuild();
        }
        void GuildLine(GMsg m, bool live)
        {
            // A system line resets _lastGuildSender so the next chat bubble starts a new group.
            if (m.sys) { var sy = new Label(m.text); sy.AddToClassList("sys"); _lastGuildSender = null; Push(_guildRows, sy); return; }
            bool me = m.uid == _chat.MyUid;
            // The grouping key is "me" for own messages and the sender name otherwise; two
            // messages in a row from the same name make the second one cont.
            string key = me ? "me" : m.name;
            bool cont = _lastGuildSender == key; _lastGuildSender = key;
            // Own bubbles pass no name, profile, title, avatar or level, and a sender with no
            // title gets titleTier -1.
            var el = me ? Bubble(null, m.text, true, cont, at: m.at, pet: m.pet, pr: m.pr)
                        : Bubble(m.name, m.text, false, cont, profile: m.name, at: m.at, title: m.title, avatar: m.avatar, titleTier: string.IsNullOrEmpty(m.title) ? -1 : m.tt, lv: m.lv, pet: m.pet, pr: m.pr);
            Push(_guildRows, el);
        }

        /// 길드 안내(미가입 / 빈 길드 대화방)
        VisualElement GuildEmpty()
        {
            var wrap = new VisualElement(); wrap.AddToClassList("guild-empty");
            // Without a guild it offers a button into OpenGuild, which shows the finder; with one
            // it greets the empty room by the guild name.
            if (_guild == null)
            {
                var h = new Label("아직 길드에 가입하지 않았어요."); h.AddToClassList("hint"); wrap.Add(h);
                var b = new Button(OpenGuild) { text = "길드 찾기" }; b.AddToClassList("guild-empty-btn"); wrap.Add(b);
            }
            else
            {
                var h = new Label("[" + _guild.name + "] 길드 채팅입니다.\n먼저 인사를 건네보세요."); h.AddToClassList("hint"); wrap.Add(h);
            }
            return wrap;
        }
    }
}
