/*
 * Builds the chat window's patch-note detail and pet sheet as UI Toolkit elements, adding them to
 * _sheetBody after OpenSheet opens the sheet. Each opener stores itself in _reopen so the current
 * view can be rebuilt. Every pet action (tab switch, hatch, fuse) ends by calling OpenPetSheet
 * again, which redraws everything from _s.pet instead of patching elements in place. The pet view
 * has two layouts chosen by the pet mode: one scrolling page, or three tabs whose selection lives
 * in _petTab. Hatch and fuse buttons hand an effect helper a callback that runs the _chat request
 * through Act, with OpenPetSheet passed along.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ── 패치 노트 상세 ──
        void OpenPatchNote(string id)
        {
            NoteRow n = null;
            // Scans every note without breaking, so if several share the id the last one wins;
            // null entries are skipped.
            if (_notes != null) foreach (var x in _notes) if (x != null && x.id == id) n = x;
            if (n == null) { DrawPatchNotes(); return; }  // 목록이 이미 바뀐 탭 — 다시 그림
            OpenSheet("패치 노트", key: "note:" + id);
            // A closure over id lets the sheet rebuild this same note later.
            _reopen = () => OpenPatchNote(id);
            var card = new VisualElement();
            card.AddToClassList("pn-card");
            var head = new VisualElement();
            head.AddToClassList("pn-head");
            var t = new Label(n.title);
            t.AddToClassList("pn-title");
            head.Add(t);
            card.Add(head);
            // The date label is added only when the date is non-empty.
            if (!string.IsNullOrEmpty(n.date))
            {
                var dl = new Label(n.date);
                dl.AddToClassList("pn-sub");
                card.Add(dl);
            }
            // Each line becomes a row of bullet dot plus label; with no lines array the card shows
            // just the title and date.
            if (n.lines != null)
                foreach (string line in n.lines)
                {
                    var row = new VisualElement();
                    row.AddToClassList("pn-line");
                    var bull = new VisualElement();
                    bull.AddToClassList("pn-dot");
                    row.Add(bull);
                    var lb = new Label(line);
                    lb.AddToClassList("pn-text");
                    row.Add(lb);
                    card.Add(row);
                }
            _sheetBody.Add(card);
        }

        // ── 펫 ────────────────────────────────────────────────────

        // 보이는 값(pv)이 없으면 예전 값(value)으로 대신한다.
        static float PetPv(PetRow x) => x.pv > 0f ? x.pv : x.value;
        /// <summary>
        /// Both fallbacks also apply when the new value is zero or negative, not only when it is
        /// absent: pv 0 with value 3 reads as 3.
        /// </summary>
        static float PetPvMax(PetRow x) => x.pvMax > 0f ? x.pvMax : x.max;
        // "보유 효과 채광 효율 +5.5%" — 꺼진 펫(같은 종 중복)은 이유를 뒤에 붙인다.
        static string PetEffText(PetRow x) =>
            (x.own ? "보유 효과 " : "")
            + $"{x.label} +{PetPv(x):0.#}{x.unit}" + (x.own && !x.active ? " (꺼짐 — 같은 종에 더 좋은 펫)" : "");
        /// <summary>
        /// Same text as PetEffText but with the amount in rich-text bold and no off reason; the 0.#
        /// format drops a trailing zero, so 5.0 prints as +5.
        /// </summary>
        static string PetEffRich(PetRow x) =>
            (x.own ? "보유 효과 · " : "") + $"{x.label} <b>+{PetPv(x):0.#}{x.unit}</b>";
        /// <summary>
        /// Starts with a newline so it can be appended under other text; empty for unowned or
        /// active pets.
        /// </summary>
        static string PetOffNote(TalleNo.Core.PetRow x) => (x.own && !x.active) ? "\n같은 종에 더 좋은 펫이 있어 지금은 꺼져 있어요" : "";

        /// <summary>
        /// Rebuilds the whole pet sheet from _s.pet on every call; tab buttons, the fuse shortcut
        /// and hatch and fuse completions all re-enter here.
        /// </summary>
        void OpenPetSheet()
        {
            OpenSheet("펫", key: "pet");
            _reopen = OpenPetSheet;
            var P = _s.pet;
            // Until the pet data and its species list arrive, only a loading hint is shown.
            if (P == null || P.species == null) { _sheetBody.Add(HintRow("펫을 불러오는 중…")); return; }

            int count = P.list != null ? P.list.Length : 0;
            var rep = MyPet();
            bool singlePet = P.mode == "own";
            // full compares the list length with capacity; with max 0 it is always true, which
            // disables both hatch buttons.
            bool full = count >= P.max;

            // 알은 어느 탭에서든 맨 위에 보인다.
            var ebar = new VisualElement();
            ebar.AddToClassList("pet-eggbar");
            ebar.Add(EggChip("pet_egg", "펫 알", P.eggs, full ? "사육장이 가득" : "일반~전설", full, tip: "채굴 · 던전 · 상자 제작 · 레벨 보상에서 나옵니다"));
            // The odd-egg tip prepends floor, daily cap and today's count only when oddFloor is
            // positive, then appends the rarity odds.
            ebar.Add(EggChip("pet_egg_odd", "이상한 알", P.eggsOdd, full ? "사육장이 가득" : "희귀~스페셜", full, tip: (P.oddFloor > 0 ? $"{P.oddFloor}층부터 드물게 · 하루 {P.oddCap}개(오늘 {P.oddToday}) · " : "") + OddOddsText(P)));
            _sheetBody.Add(ebar);

            // Any mode other than "own" draws one long page (hero, cage grid, fuse cards, hint)
            // and returns before the tab layout.
            if (!singlePet)
            {
                if (rep != null) _sheetBody.Add(PetHero(rep, P));
                _sheetBody.Add(ForgeSec("사육장", $"{count} / {P.max}"));
                var grid = new VisualElement();
                grid.AddToClassList("pet-grid");
                if (P.list != null) foreach (var x in P.list)
                    if (x != null && x.u != P.on) grid.Add(PetTile(x, P));
                _sheetBody.Add(grid);
                _sheetBody.Add(ForgeSec("합성", "같은 등급 셋 → 한 등급 위 (종 무관)"));
                PetFuseCards(PetFuseGroups(), P);
                _sheetBody.Add(HintRow("데리고 다니는 펫만 특기가 적용되고, 채팅 말풍선 옆에 따라다닙니다. 먹이는 광석(상점 기본값 기준)이고, 레벨마다 특기가 +10% 씩 세집니다."));
                return;
            }

            // Fuse groups are computed once and reused for the tab badge and for the fuse tab's
            // content.
            var groups = PetFuseGroups();
            int eq = 0;
            if (P.list != null) foreach (var x in P.list) if (x != null && x.active) eq++;

            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs");
            tabs.AddToClassList("pet-tabs");
            void Tab(int v, string text, bool dot)
            {
                // Each button sets _petTab to a copied k and redraws the whole sheet.
                int k = v;
                var b = new Button(() => { _petTab = k; OpenPetSheet(); }) { text = text };
                b.AddToClassList("bag-tab");
                if (_petTab == v) b.AddToClassList("bag-tab-on");
                if (!dot) { tabs.Add(b); return; }
                // 합성할 묶음이 있으면 탭에 점을 단다.
                b.style.paddingRight = 15f;
                var wrap = new VisualElement();
                // The wrapper does not shrink, so the padded tab keeps room for the dot beside it.
                wrap.style.flexShrink = 0f;
                wrap.Add(b);
                var d = new VisualElement();
                d.AddToClassList("tier-dot");
                // 점은 표시일 뿐이라 포인터를 받지 않는다.
                d.pickingMode = PickingMode.Ignore;
                wrap.Add(d);
                tabs.Add(wrap);
            }
            Tab(0, $"사육장 {count}/{P.max}", false);
            Tab(1, $"보유 효과 {eq}", false);
            Tab(2, $"합성 {groups.Count}", groups.Count > 0);
            _sheetBody.Add(tabs);

            if (_petTab == 1)
            {
                // The effect tab lists active pets plus the representative even when it is
                // inactive; the a field marks the representative.
                var shown = new List<(string sp, string name, int r, int lv, string label, string unit, float scale, bool a, string u)>();
                if (P.list != null) foreach (var x in P.list)
                    if (x != null && (x.active || x.u == P.on))
                        shown.Add((x.sp, x.name, x.r, x.lv, x.label, x.unit, x.eff, x.u == P.on, x.u));
                // Representative first, then higher r first: pets at r 4 and r 2 with the
                // representative at r 1 sort as representative, 4, 2.
                shown.Sort((a, b) => a.a != b.a ? (b.a ? 1 : -1) : b.r - a.r);
                if (shown.Count > 0)
                    _sheetBody.Add(PetStrip(shown, (u) =>
                    {
                        // A tap on a strip entry finds the pet by its u and opens its popup,
                        // stopping at the first match.
                        if (P.list != null) foreach (var x in P.list) if (x != null && x.u == u) { PetTilePop(x, P); break; }
                    }, "보유 효과", true));
                else _sheetBody.Add(HintRow(count > 0 ? "보유 효과가 켜진 펫이 없습니다." : "알을 부화하면 그 종의 특기가 켜집니다."));
                _sheetBody.Add(HintRow("종마다 가장 좋은 펫 한 마리의 특기가 늘 켜집니다. 종이 다르면 효과가 겹치고, 같은 종을 여러 마리 가져도 늘지 않습니다. 대표 펫은 채팅 말풍선과 프로필에 보입니다."));
                return;
            }
            if (_petTab == 2)
            {
                if (groups.Count == 0) _sheetBody.Add(HintRow("같은 등급이 셋 모이면 종에 상관없이 합칩니다 (대표 펫은 빼고). 결과 종은 무작위. " + FuseUpText(P)));
                else PetFuseCards(groups, P);
                _sheetBody.Add(HintRow("사육장에서 흐리게 보이는 펫은 같은 종에 더 좋은 펫이 있어 효과가 꺼진 것 — 합성 재료로 쓰면 됩니다."));
                return;
            }

            // Tab 0 and any other _petTab value fall through to the cage view.
            if (count == 0)
            {
                _sheetBody.Add(HintRow("아직 펫이 없습니다. 알을 부화해 보세요."));
                return;
            }
            // 사육장 — 대표 펫을 맨 앞에, 나머지는 높은 등급부터.
            var digit = new VisualElement();
            digit.AddToClassList("pet-grid");
            var mine = new List<PetRow>();
            if (P.list != null) foreach (var x in P.list) if (x != null) mine.Add(x);
            string onU = P.on;
            // Same order as the effect strip; List.Sort is not stable, so pets with equal r may
            // appear in any order.
            mine.Sort((a, b) =>
            {
                int ar = a.u == onU ? 0 : 1, br = b.u == onU ? 0 : 1;
                return ar != br ? ar - br : b.r - a.r;
            });
            foreach (var x in mine) digit.Add(PetTile(x, P));
            _sheetBody.Add(digit);
            // When groups exist, a note with a button that switches to tab 2 sits under the grid.
            if (groups.Count > 0)
            {
                // 띠의 "합성하러" 는 합성 탭으로 간다.
                var strip = new VisualElement();
                strip.AddToClassList("pet-fuse-note");
                var note = new Label($"같은 등급 셋이 모였습니다 — 합성 {groups.Count}묶음");
                note.AddToClassList("pet-fuse-note-t");
                strip.Add(note);
                var swap = new Button(() => { _petTab = 2; OpenPetSheet(); }) { text = "합성하러" };
                swap.AddToClassList("pet-fuse-note-go");
                strip.Add(swap);
                _sheetBody.Add(strip);
            }
            // Prompts to pick a representative only when none is set.
            if (string.IsNullOrEmpty(P.on))
                _sheetBody.Add(HintRow("펫을 눌러 대표로 정하면 채팅 말풍선과 프로필에 보입니다."));
        }

        // 알 칩: [알 그림] 이름 N / 안내(또는 가득 안내) / [부화]
        VisualElement EggChip(string eggId, string name, int count, string sub, bool full, string tip)
        {
            var chip = new VisualElement();
            chip.AddToClassList("pet-eggchip");
            if (eggId == "pet_egg_odd") chip.AddToClassList("pet-eggchip-odd");

            var art = new VisualElement();
            art.AddToClassList("pet-eggchip-art");
            art.pickingMode = PickingMode.Ignore;
            // Looks in pets/ first and falls back to items/; if neither exists the art box stays
            // empty.
            var eggTex = Resources.Load<Texture2D>("pets/" + eggId) ?? Resources.Load<Texture2D>("items/" + eggId);
            if (eggTex != null) { art.style.backgroundImage = new StyleBackground(eggTex); art.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            chip.Add(art);

            var mid = new VisualElement();
            mid.style.flexGrow = 1f;
            mid.style.flexShrink = 1f;
            mid.style.marginLeft = 4f;
            var nm = new Label(name + " <b>" + count + "</b>"); nm.AddToClassList("pet-eggchip-n"); mid.Add(nm);
            var s = new Label(sub); s.AddToClassList("pet-eggchip-s");
            // A full cage turns the subtitle red.
            if (full) s.style.color = new Color(0.85f, 0.29f, 0.29f);
            mid.Add(s);
            chip.Add(mid);

            // Copies are captured so the click handler uses the values from build time.
            string eid = eggId, nm2 = name;
            var go = new Button(() => {
                // The handler keeps its own count check, answering a zero count with a toast
                // instead of a hatch request.
                if (count <= 0) { Toast(nm2 + "이(가) 없습니다", eid == "pet_egg_odd" ? "아래 층에서 드물게 나옵니다" : "채굴·던전·제작에서 나옵니다", false); return; }
                HatchFx(() => Act(() => _chat.Hatch(eid), OpenPetSheet), eid); });
            go.text = "부화"; go.AddToClassList("pet-eggchip-go");
            // Hatching needs at least one egg and free cage space.
            go.SetEnabled(count > 0 && !full);
            chip.Add(go);
            // The tooltip attaches to the whole chip, only when tip text is given.
            if (!string.IsNullOrEmpty(tip)) _tip.Attach(chip, tip);
            return chip;
        }

        // 펫 합성 묶음 카드들: 묶음(같은 등급 셋 → 한 등급 위 무작위) 마다 겹친 그림 3장 + [합성].
        void PetFuseCards(List<PetGroup> groups, PetView P)
        {
            foreach (var g in groups)
            {
                var wrap = new VisualElement();
                wrap.AddToClassList("pet-fuse");
                var stack = new VisualElement();
                stack.AddToClassList("pet-fuse-stack");
                stack.pickingMode = PickingMode.Ignore;  // ghosted pet borders shouldn't steal the pointer
                // Draws the group's first three species overlapped at left offsets 0, 15 and 30;
                // each group needs at least three entries in sps.
                for (int i = 0; i < 3; i++)
                {
                    var f = PetPic(g.sps[i], g.r, size: 34f, ring: true);
                    f.style.position = Position.Absolute;
                    f.style.left = i * 15f;
                    f.style.top = 0f;
                    stack.Add(f);
                }
                wrap.Add(stack);

                var right = new VisualElement();
                right.AddToClassList("forge-row-col");
                right.style.marginLeft = 12f;
                var headRow = new VisualElement();
                headRow.style.flexDirection = FlexDirection.Row;
                headRow.style.alignItems = Align.Center;
                // The rarity index is clamped to 0..7 before indexing PetRarNames.
                var name = new Label(PetRarNames[Mathf.Clamp(g.r, 0, 7)] + " 펫");
                name.AddToClassList("forge-row-n");
                NameColor(name, PetRar(g.r));
                headRow.Add(name);
                // The tag shows the whole group size even though one card fuses only three.
                var countTag = new Label("×" + g.us.Count);
                countTag.AddToClassList("forge-tag");
                RarityBg(countTag, PetRar(g.r));
                countTag.style.color = Color.white;
                headRow.Add(countTag);
                right.Add(headRow);
                // Success chance comes from fuseUp at the source rarity, 0 when the array is
                // missing or too short.
                float up = P.fuseUp != null && g.r < P.fuseUp.Length ? P.fuseUp[g.r] : 0f;
                // The target rarity is capped at index 7, so at r 7 the target names the same tier
                // as the source.
                var sub = new Label("아무 종 셋 → <b>" + PetRarNames[Mathf.Min(7, g.r + 1)] + " 무작위</b> " + Pct(up) + " · 실패해도 " + PetRarNames[Mathf.Clamp(g.r, 0, 7)] + " 하나 (Lv.1)");
                sub.AddToClassList("forge-row-s");
                right.Add(sub);
                wrap.Add(right);

                // Only the first three uids and species go into this fuse; copying them to arrays
                // fixes the selection when the card is built.
                var us = g.us.GetRange(0, 3).ToArray();
                var sps = g.sps.GetRange(0, 3).ToArray();
                // PetFuseFx gets the three species and rarity plus a callback that sends PetFuse
                // with the three uids through Act, passing OpenPetSheet.
                var fuseBtn = PopButton("합성", () => PetFuseFx(sps, g.r, () => Act(() => _chat.PetFuse(us), OpenPetSheet)));
                fuseBtn.AddToClassList("forge-row-btn");
                wrap.Add(fuseBtn);

                _sheetBody.Add(wrap);
            }
        }

        // 이상한 알의 부화 확률 줄 — 등급마다 "펫 등급명 확률" 로 펼친다.
        string OddOddsText(PetView P)
        {
            // Fewer than eight weights cannot cover indexes 5 to 7, so a fixed line is returned.
            if (P.oddW == null || P.oddW.Length < 8) return "신화 이상이 나오는 유일한 알";
            float sum = 0;
            // Percentages are against the sum of all weights, including lower tiers not listed:
            // weights 0,0,0,50,30,15,4,1 sum to 100 and give 15%, 4% and 1%.
            foreach (float w in P.oddW) sum += w;
            // A zero or negative total yields no odds text.
            if (sum <= 0) return "";
            var parts = new List<string>();
            // 신화(5)~EX(7) 만.
            for (int i = 5; i <= 7; i++)
                if (P.oddW[i] > 0) parts.Add(PetRarNames[i] + " " + (P.oddW[i] / sum * 100).ToString("0.#") + "%");
            return parts.Count > 0 ? string.Join(" · ", parts) : "";
        }

        // 알 행: [알 그림] 이름 ×N / 부화 확률(또는 가득 안내) / [부화하기]
        VisualElement EggRow(string eggId, string name, int count, string sub, bool full, PetView P)
        {
            // Row version of EggChip: same texture lookup and hatch flow, with the count followed
            // by 개, a wrapping subtitle, no tooltip and a longer button label.
            var row = new VisualElement();
            row.AddToClassList("pet-egg-row");
            if (eggId == "pet_egg_odd") row.AddToClassList("pet-egg-odd");

            var art = new VisualElement();
            art.AddToClassList("pet-egg-art");
            art.pickingMode = PickingMode.Ignore;
            var eggTex = Resources.Load<Texture2D>("pets/" + eggId) ?? Resources.Load<Texture2D>("items/" + eggId);
            if (eggTex != null) { art.style.backgroundImage = new StyleBackground(eggTex); art.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)); }
            row.Add(art);

            var mid = new VisualElement();
            mid.AddToClassList("forge-row-col");
            var nm = new Label(name + " <b>" + count + "</b>개"); nm.AddToClassList("pet-egg-n"); mid.Add(nm);
            var s = new Label(sub); s.AddToClassList("forge-row-s");
            s.style.whiteSpace = WhiteSpace.Normal;  // 확률 줄이 길어질 수 있어 줄바꿈 허용
            if (full) s.style.color = new Color(0.85f, 0.29f, 0.29f);
            mid.Add(s);
            row.Add(mid);

            // oddFloor is read when the row is built, so the toast shows the floor from that
            // moment.
            string eid = eggId, nm2 = name; int fl = P.oddFloor;
            var g = new Button(() => {
                if (count <= 0) { Toast(nm2 + "이(가) 없습니다", eid == "pet_egg_odd" ? fl + "층 아래에서 드물게 나옵니다" : "채굴·던전·제작에서 나옵니다", false); return; }
                HatchFx(() => Act(() => _chat.Hatch(eid), OpenPetSheet), eid); });
            g.text = "부화하기"; g.AddToClassList("pet-hatch-btn");
            // Disabled with no eggs or a full cage, as in EggChip.
            g.SetEnabled(count > 0 && !full);
            row.Add(g);
            return row;
        }
    }
}
