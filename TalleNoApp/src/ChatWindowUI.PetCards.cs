/*
 * Builds the UI Toolkit pieces of the pet screen: a large card for the featured pet, small tiles
 * for a collection or another player's pets, a detail popup for a tile, a popup for feeding ore,
 * and a release confirmation. Each builder reads one PetRow together with a PetView. The view's
 * mode decides what is shown: in "own" mode a pet shows its effective bonus and whether it is on
 * or off, and in any other mode it shows its base value. Buttons that change a pet call ClosePop
 * first where a popup is open, then hand a _chat call to Act along with OpenPetSheet. The file
 * also groups pets for fusing and passes hatch results to the running hatch effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ══════════ 펫 ══════════

        /// <summary>대표 펫 카드 — 그림·등급·특기·레벨 진행과 버튼들.</summary>
        VisualElement PetHero(PetRow pet, PetView P)
        {
            // One rarity colour drives the card: the border uses it at 0.55 alpha, the top bar
            // uses it solid and the glow behind the art uses it at 0.18 alpha.
            Color rc = Rarities.Color(PetRar(pet.r));
            var box = new VisualElement(); box.AddToClassList("pet-hero");
            // The chained assignment gives all four borders the same translucent rarity colour.
            box.style.borderLeftColor = box.style.borderRightColor = box.style.borderBottomColor = box.style.borderTopColor = (StyleColor)new Color(rc.r, rc.g, rc.b, 0.55f);
            var raribar = new VisualElement(); raribar.AddToClassList("pet-hero-bar");
            raribar.style.backgroundColor = (StyleColor)rc;
            // The bar is decoration only, so Ignore keeps it from taking pointer events meant for
            // the card.
            raribar.pickingMode = PickingMode.Ignore;
            box.Add(raribar);

            var row = new VisualElement(); row.AddToClassList("pet-hero-row");

            // 그림 — 희귀도 뒤를 은은한 후광이 깔린다.
            var art = new VisualElement(); art.AddToClassList("pet-hero-art");
            art.pickingMode = PickingMode.Ignore;
            var glow = new VisualElement(); glow.AddToClassList("pet-hero-glow");
            glow.style.backgroundColor = (StyleColor)new Color(rc.r, rc.g, rc.b, 0.18f);
            art.Add(glow);
            var pic = PetPic(pet.sp, pet.r, 76f);
            // The picture is placed absolutely at the top-left so it sits on top of the glow
            // inside the same art box.
            pic.style.position = Position.Absolute; pic.style.left = 0; pic.style.top = 0;
            art.Add(pic);
            row.Add(art);

            var col = new VisualElement(); col.AddToClassList("forge-row-col"); col.style.marginLeft = 12;

            var head = new VisualElement(); head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            var nm = new Label(pet.name); nm.AddToClassList("pet-hero-name");
            NameColor(nm, PetRar(pet.r));
            head.Add(nm);
            // The rarity index is clamped to 0..7 so an out-of-range pet.r cannot index past
            // PetRarNames; for example r = 9 shows the name at index 7.
            var rar = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]); rar.AddToClassList("forge-tag");
            RarityBg(rar, PetRar(pet.r)); rar.style.color = (StyleColor)Color.white;
            head.Add(rar);
            var lv = new Label("Lv." + pet.lv); lv.AddToClassList("lv-chip");
            head.Add(lv);
            col.Add(head);

            // In own mode the card uses eff and effMax, and otherwise value and max, so a visitor
            // sees base numbers.
            bool own = P.mode == "own";
            float val = own ? pet.eff : pet.value, mx = own ? pet.effMax : pet.max;
            // An inactive own pet shows the off notice in place of a number; the bold tags render
            // through the label's rich text.
            var val2 = new Label(own && !pet.active ? pet.label + " <b>꺼짐</b> — 같은 종에 더 좋은 펫이 있습니다" : "<b>" + pet.label + " +" + val.ToString("0.#") + pet.unit + "</b>"); val2.AddToClassList("pet-hero-val");
            val2.style.color = (StyleColor)(own && !pet.active ? new Color(0.55f, 0.6f, 0.65f) : new Color(0.13f, 0.64f, 0.36f));
            col.Add(val2);
            // A pet at or above P.lvMax counts as maxed, which replaces the XP line and hides both
            // the progress bar and the feed button.
            bool maxed = pet.lv >= P.lvMax;
            var xp = new Label(maxed ? "최대 레벨 · 특기가 더 오르지 않습니다"
                : "다음 레벨까지 광석 " + (pet.need - pet.xp).ToString("N0") + " 골드치 (최대 +" + mx.ToString("0.#") + pet.unit + ")");
            xp.AddToClassList("pet-hero-sub");
            col.Add(xp);
            if (!maxed)
            {
                var bar = new VisualElement(); bar.AddToClassList("pet-bar");
                bar.style.width = StyleKeyword.Auto;
                var fill = new VisualElement(); fill.AddToClassList("pet-bar-fill");
                // Fill is xp/need clamped to 0..1 as a percent, so 30 of 120 gives 25%; need of 0
                // or less gives an empty bar, which avoids dividing by zero.
                fill.style.width = Length.Percent(pet.need > 0 ? Mathf.Clamp01((float)pet.xp / pet.need) * 100f : 0f);
                bar.Add(fill); col.Add(bar);
            }
            row.Add(col);
            box.Add(row);

            var btns = new VisualElement(); btns.AddToClassList("pet-hero-btns");
            // The id is copied into a local so the button closures capture only the string.
            string u = pet.u;
            if (!maxed)
            {
                var feedbtn = new Button(() => PetFeedPop(u)) { text = "먹이기" };
                feedbtn.AddToClassList("pet-btn"); feedbtn.AddToClassList("pet-btn-main");
                btns.Add(feedbtn);
            }
            // Both labels run the same call, PetEquip with an empty id.
            Button sheetbtn = new Button(() => Act(() => _chat.PetEquip(""), OpenPetSheet)) { text = own ? "대표 해제" : "두고 가기" };
            sheetbtn.AddToClassList("pet-btn");
            btns.Add(sheetbtn);
            box.Add(btns);
            return box;
        }

        /// <summary>내 펫 도감·남의 집 펫 타일.</summary>
        VisualElement PetTile(PetRow pet, PetView P, bool readOnly = false)
        {
            Color rc = Rarities.Color(PetRar(pet.r));
            var box = new VisualElement(); box.AddToClassList("pet-tile");
            box.style.borderLeftColor = box.style.borderRightColor = box.style.borderBottomColor = box.style.borderTopColor = (StyleColor)new Color(rc.r, rc.g, rc.b, 0.7f);
            box.style.backgroundColor = (StyleColor)Rarities.Tint(PetRar(pet.r));
            var lv = new Label("Lv." + pet.lv); lv.AddToClassList("pet-tile-lv"); lv.pickingMode = PickingMode.Ignore;
            box.Add(lv);
            var pic = PetPic(pet.sp, pet.r, 38f);
            pic.style.marginTop = 7;
            box.Add(pic);
            var nm = new Label(pet.name); nm.AddToClassList("pet-tile-n");
            NameColor(nm, PetRar(pet.r)); nm.pickingMode = PickingMode.Ignore;
            box.Add(nm);
            bool own = P.mode == "own";
            // In own mode an active pet shows +eff and an inactive one shows "off"; in other modes
            // the tile always shows +value.
            var val = new Label(own ? (pet.active ? "+" + pet.eff.ToString("0.#") + pet.unit : "꺼짐") : "+" + pet.value.ToString("0.#") + pet.unit); val.AddToClassList("pet-tile-s"); val.pickingMode = PickingMode.Ignore;
            box.Add(val);
            // Half opacity marks own pets that are switched off.
            if (own && !pet.active) box.style.opacity = 0.5f;
            // The featured badge appears only in own mode, on the tile whose id matches P.on.
            if (own && pet.u == P.on)
            {
                var rep = new Label("대표"); rep.AddToClassList("pet-tile-rep"); rep.pickingMode = PickingMode.Ignore;
                box.Add(rep);
            }
            // Clickable tiles stop the click from reaching parent handlers and open the detail
            // popup; read-only tiles get a tooltip instead, with the bonus added only when eff is
            // above zero.
            if (!readOnly) box.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); PetTilePop(pet, P); }, TrickleDown.NoTrickleDown);
            else _tip.Attach(box, pet.name + (pet.eff > 0 ? " — " + pet.label + " +" + pet.eff.ToString("0.#") + pet.unit : ""));
            return box;
        }

        /// <summary>
        /// Detail popup for one tile. It offers equip (labelled for own or other mode), feed while
        /// the pet is not maxed, release and close, and RowifyButtons lays these out.
        /// </summary>
        void PetTilePop(PetRow pet, PetView P)
        {
            var rc = Rarities.Color(PetRar(pet.r));
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 280;
            var head = new VisualElement(); head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            head.Add(PetPic(pet.sp, pet.r, 56f));
            var col = new VisualElement(); col.AddToClassList("forge-row-col"); col.style.marginLeft = 8;
            var nm = new Label(pet.name); nm.AddToClassList("pet-hero-name");
            NameColor(nm, PetRar(pet.r));
            var hs = new VisualElement(); hs.style.flexDirection = FlexDirection.Row; hs.style.alignItems = Align.Center;
            hs.Add(nm);
            var rar = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]); rar.AddToClassList("forge-tag");
            RarityBg(rar, PetRar(pet.r)); rar.style.color = (StyleColor)Color.white;
            hs.Add(rar);
            col.Add(hs);
            bool own = P.mode == "own";
            var val = new Label(own
                ? (pet.active ? ("Lv." + pet.lv + " · " + pet.label + " <b>+" + pet.eff.ToString("0.#") + pet.unit + "</b> 켜짐")
                    : ("Lv." + pet.lv + " · " + pet.label + " 꺼짐 — 같은 종에 더 좋은 펫이 있습니다"))
                : ("Lv." + pet.lv + " · " + pet.label + " <b>+" + pet.value.ToString("0.#") + pet.unit + "</b>"));
            val.AddToClassList("forge-row-s"); val.style.whiteSpace = WhiteSpace.Normal;
            col.Add(val);
            bool maxed = pet.lv >= P.lvMax;
            var nxt = new Label(maxed ? "최대 레벨" : "다음 레벨까지 광석 " + (pet.need - pet.xp).ToString("N0") + " 골드치"); nxt.AddToClassList("forge-row-s");
            col.Add(nxt);
            head.Add(col);
            box.Add(head);

            string u = pet.u;
            // The popup closes before the equip request, and OpenPetSheet is passed along so the
            // sheet can rebuild afterwards.
            var okbtn = PopButton(own ? "대표로" : "데려가기", () => { ClosePop(); Act(() => _chat.PetEquip(u), OpenPetSheet); });
            okbtn.AddToClassList("confirm-ok");
            box.Add(okbtn);
            if (!maxed) box.Add(PopButton("먹이기", () => PetFeedPop(u)));
            // Release opens a second confirmation instead of acting straight away.
            box.Add(PopButton("보내기", () => PetFreeConfirm(pet)));
            var closebtn = PopButton("닫기", ClosePop);
            closebtn.AddToClassList("confirm-no");
            box.Add(closebtn);
            RowifyButtons(box);
            CenterOnRoot(box);
        }

        /// <summary>합성 확률 한 줄 — 등급에서 다음 등급으로 오를 확률들.</summary>
        string FuseUpText(PetView P)
        {
            // A missing or empty table shows a dash instead of an empty string.
            if (P.fuseUp == null || P.fuseUp.Length == 0) return "—";
            var parts = new List<string>();
            for (int r = 0; r < P.fuseUp.Length; r++)
                parts.Add(PetRarNames[Mathf.Min(4, r)] + "→" + PetRarNames[Mathf.Min(4, r + 1)] + " " + Pct(P.fuseUp[r]));
            return string.Join(" · ", parts);
        }

        /// <summary>대표를 뺀 펫을 등급별로 묶어, 3마리 이상인 등급만 돌려줍니다.</summary>
        List<PetGroup> PetFuseGroups()
        {
            // cnt maps rarity to its group, and order records each rarity the first time it is
            // seen so the groups can be sorted later.
            var cnt = new Dictionary<int, PetGroup>();
            var order = new List<int>();
            if (_s.pet != null && _s.pet.list != null)
                foreach (var pet in _s.pet.list)
                {
                    // Null entries, the featured pet and any pet of rarity 4 or above never enter
                    // a fuse group.
                    if (pet == null || pet.u == _s.pet.on || pet.r >= 4) continue;   // 대표는 합성에서 뺍니다
                    PetGroup g;
                    if (!cnt.TryGetValue(pet.r, out g)) { g = new PetGroup { r = pet.r, us = new List<string>(), sps = new List<string>() }; cnt[pet.r] = g; order.Add(pet.r); }
                    g.us.Add(pet.u); g.sps.Add(pet.sp);
                }
            // Groups come back in ascending rarity regardless of list order.
            order.Sort();
            var N = new List<PetGroup>();
            foreach (int rr in order)
                if (cnt[rr].us.Count >= 3) N.Add(cnt[rr]);
            return N;
        }

        /// <summary>광석을 먹이는 창 — 버튼을 누르면 그만큼 먹입니다.</summary>
        void PetFeedPop(string u)
        {
            // Looks the pet up again by id; if the id appears twice the last match wins, and if no
            // pet matches no popup opens.
            PetRow pet = null;
            if (_s.pet != null && _s.pet.list != null)
                foreach (var x in _s.pet.list)
                    if (x != null && x.u == u) pet = x;
            if (pet == null) return;
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 310;
            var head = new VisualElement(); head.style.flexDirection = FlexDirection.Row; head.style.alignItems = Align.Center;
            head.Add(PetPic(pet.sp, pet.r, 46f));
            var hc = new VisualElement(); hc.AddToClassList("forge-row-col"); hc.style.marginLeft = 8;
            var hn = new Label(pet.name + " Lv." + pet.lv); hn.AddToClassList("pet-hero-name"); hc.Add(hn);
            var hl = new Label("다음 레벨까지 광석 <b>" + (pet.need - pet.xp).ToString("N0") + "</b> 골드치"); hl.AddToClassList("forge-row-s"); hc.Add(hl);
            head.Add(hc);
            box.Add(head);
            var hb = new VisualElement(); hb.AddToClassList("pet-bar"); hb.style.width = StyleKeyword.Auto; hb.style.marginTop = 8;
            var hf = new VisualElement(); hf.AddToClassList("pet-bar-fill");
            hf.style.width = Length.Percent(pet.need > 0 ? Mathf.Clamp01((float)pet.xp / pet.need) * 100f : 0f);
            hb.Add(hf); box.Add(hb);
            int shown = 0;
            // Offers every ore item except "prism" that the bag holds at least one of, totalling
            // counts across all bag stacks.
            foreach (var it in Items.All)
            {
                if (it == null || it.Kind != ItemKind.Ore || it.id == "prism") continue;
                int have = 0;
                foreach (var s in _s.bag) if (s.id == it.id) have += s.count;
                if (have <= 0) continue;
                shown++;
                // 광석 한 줄 — 그림·이름·개수·값과 먹이기 버튼.
                var line = new VisualElement();
                line.AddToClassList("forge-row");
                line.style.height = 34;
                line.Add(new ItemArt(it.id, 22f));
                var info = new VisualElement(); info.AddToClassList("forge-row-col");
                var n1 = new Label(it.name + " ×" + have.ToString("N0")); n1.AddToClassList("forge-row-n"); info.Add(n1);
                var n2 = new Label("하나에 " + it.price.ToString("N0")); n2.AddToClassList("forge-row-s"); info.Add(n2);
                line.Add(info);
                string id = it.id;
                int cnt = have;
                long price = it.price;
                // Remaining XP is clamped at zero so an overfull pet never yields a negative
                // count.
                long needXp = Mathf.Max(0, (int)(pet.need - pet.xp));
                // Each ore's price counts as XP, so the count needed is ceil(needXp / price),
                // capped at the amount held. For example, 250 XP left at price 100 with 5 held
                // gives 3; a price of 0 offers everything held.
                int needN = price > 0 ? Mathf.Min(cnt, Mathf.CeilToInt((float)needXp / price)) : cnt;
                var pairs = new List<(string label, int n)> { ("1", 1) };
                if (cnt >= 10) pairs.Add(("10", 10));
                // The next-level button is added only when it differs from the 1 and 10 buttons,
                // so no two buttons feed the same amount.
                if (needN > 1 && needN != 10) pairs.Add(("다음 레벨", needN));
                foreach (var pr in pairs)
                {
                    // k is copied on each pass so each button's closure keeps its own amount.
                    int k = pr.n;
                    // Sends a one-element JSON array with the ore id and amount, built by string
                    // concatenation.
                    var b2 = PopButton(pr.label, () => { ClosePop(); Act(() => _chat.PetFeed(u, "[{\"id\":\"" + id + "\",\"n\":" + k + "}]"), OpenPetSheet); });
                    b2.AddToClassList("forge-row-btn"); b2.style.marginLeft = 3;
                    line.Add(b2);
                }
                box.Add(line);
            }
            // The hint row reports either that there is no ore to feed or that the values are base
            // shop prices.
            if (shown == 0) box.Add(HintRow("먹일 광석이 없습니다."));
            else box.Add(HintRow("가치는 상점 기본값입니다 (시세와 무관)."));
            var nb = PopButton("닫기", ClosePop);
            nb.AddToClassList("confirm-no"); nb.style.marginTop = 8;
            box.Add(nb);
            CenterOnRoot(box);
        }

        void PetFreeConfirm(PetRow pet)
        {
            var box = NewPop(); box.AddToClassList("confirm"); box.style.width = 280;
            // Names the pet with its clamped rarity name and level so the player can tell which
            // one is being released.
            var msg = new Label(pet.name + " (" + PetRarNames[Mathf.Clamp(pet.r, 0, 7)] + ") Lv." + pet.lv + "을(를) 보낼까요?");
            msg.AddToClassList("forge-row-n"); msg.style.whiteSpace = WhiteSpace.Normal;
            box.Add(msg);
            box.Add(HintRow("돌아오지 않습니다. 아무것도 받지 않습니다."));
            var row = new VisualElement(); row.AddToClassList("confirm-btns");
            string u = pet.u;
            // The popup closes before the release request, and the sheet reopens through the
            // callback passed to Act.
            var okbtn = PopButton("보내기", () => { ClosePop(); Act(() => _chat.PetFree(u), OpenPetSheet); });
            okbtn.AddToClassList("confirm-ok");
            row.Add(okbtn);
            var nobtn = PopButton("취소", ClosePop);
            nobtn.AddToClassList("confirm-no");
            row.Add(nobtn);
            box.Add(row);
            CenterOnRoot(box);
        }

        // ══════════ 유틸·상태 ══════════

        /// <summary>뽑기 연출이 도는 중인지.</summary>
        bool HatchFxRunning { get { return _gacha != null && _gacha.ClassListContains("hatchfx"); } }

        /// <summary>
        /// The callback is cleared before it runs, so it fires at most once per assignment and a
        /// call made while it runs finds the field already null.
        /// </summary>
        void HatchFxFail()
        {
            var f = _hatchFail; _hatchFail = null;
            if (f != null) f();
        }

        /// <summary>연출이 도는 중이면 결과를 연출 쪽에 넘깁니다.</summary>
        bool HatchTake(HatchResult r)
        {
            // False means the result was not taken, either because no hatch effect is running or
            // because it has no handler to receive it.
            if (!HatchFxRunning || _hatchHold == null) return false;
            _hatchHold(r);
            return true;
        }
    }
}
