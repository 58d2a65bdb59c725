/*
 * Builds the forge screens of the chat window's bottom sheet: a hub of six picture tiles that each
 * open a sub-screen, the chest-crafting list, the ore-fusion list, and two quantity popups for
 * crafting or fusing several at once. Each builder only appends new elements to _sheetBody and
 * reads its numbers from the shared state _s. Row and dialog buttons hand an id and a count to
 * CraftGo or FuseFx, which play an effect and then run the server call through Act with OpenForge
 * as the follow-up. The quantity dialogs keep their count in a captured local or a FusePop helper
 * and redraw their labels after every change.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ── 화로 ─────────────────────────────────────────────────────────

        /// <summary>화로. 타일 여섯 장이 곧 런처다 — 장비 합성 / 재조합 / 광석 조합 / 승급 /
        /// 상자 제작 / 재련. 강화·감정·옵션 재설정은 아이템별 도구라 인벤토리의 장비에서
        /// 시작한다. 칸 위에 얹은 표시는 그 화면에서 지금 할 수 있는 수.</summary>
        void BuildForgeHub(bool[] hot)
        {
            var hub = new VisualElement();
            hub.AddToClassList("forge-hub");
            // Only ore rows with at least one lot are counted; for example rows with lots 2, 0 and
            // 3 give okinds 2 and olots 5, shown as "2종 · 5묶음".
            int lots = FuseLots().Count;
            int olots = 0, okinds = 0;
            foreach (var o in OreFuseRows())
            {
                if (o.lots > 0) { okinds += 1; olots += o.lots; }
            }
            int have = MythicCandidates().Count;
            int prisms = BagCount("prism");
            // When no lot is available the badge falls back to a requirement text; the highlight
            // comes from hot[0], not from lots.
            hub.Add(ForgeTile(1, "장비 합성", "같은 등급 3개 → 한 등급 위", lots > 0 ? lots + "묶음 가능" : "장비 3개부터", hot[0],
                () => OpenForgeAt(0)));
            hub.Add(ForgeTile(2, "재조합", "같은 등급 2개 → 부위 바꾸기", null, false,
                () => OpenForgeAt(1)));
            hub.Add(ForgeTile(3, "광석 조합", "광석 " + _s.fuseCount + "개 → 그 광석의 장비",
                olots > 0 ? okinds + "종 · " + olots + "묶음" : "광석 " + _s.fuseCount + "개부터", hot[2],
                () => OpenForgeAt(2)));
            hub.Add(ForgeTile(4, "승급", "신화 " + _s.ascendNeed + "개 · 원석 " + _s.prismNeed + "개 → 아티팩트",
                "신화 " + have + "/" + _s.ascendNeed + " · 원석 " + prisms + "/" + _s.prismNeed, hot[3],
                () => OpenForgeAt(3)));
            {
                // A chest recipe counts when held ore covers one batch and either it has no daily
                // cap (cap ≤ 0) or today's count is below the cap; for example have 12, oreN 10,
                // cap 3, today 3 is not counted.
                int clots = 0;
                if (_s.chestCraft != null) foreach (var cr in _s.chestCraft)
                    if (cr.have >= cr.oreN && (cr.cap <= 0 || cr.today < cr.cap)) clots += 1;
                hub.Add(ForgeTile(5, "상자 제작", "광석을 넣어 상자 만들기",
                    clots > 0 ? clots + "종 만들 수 있음" : "광석이 모자람", clots > 0, () => OpenForgeAt(4)));
                int rments = 0;
                // Items from RefTargets(0) count when their star is below refineMax, which is
                // raised to at least 1; with refineMax 0 only zero-star items count.
                foreach (var t in RefTargets(0)) if (t.star < Mathf.Max(1, _s.refineMax)) rments += 1;
                // refineMul is shown as a rounded percent, so 0.15 reads "+15%"; this tile calls
                // OpenRefine directly instead of OpenForgeAt.
                hub.Add(ForgeTile(6, "재련", "별 하나에 감정값 +" + Mathf.RoundToInt(_s.refineMul * 100) + "%",
                    rments > 0 ? "낀 장비 " + rments + "개" : "신화부터", false, OpenRefine));
            }
            _sheetBody.Add(hub);
            _sheetBody.Add(HintRow("강화·감정·옵션 재설정은 인벤토리에서 장비를 눌러 합니다."));
        }

        /// <summary>
        /// The whole tile is one Button that runs click; the image, band and labels inside it
        /// ignore picking so taps anywhere land on the button.
        /// </summary>
        VisualElement ForgeTile(int n, string name, string desc, string badge, bool on, System.Action click)
        {
            var tile = new Button(click);
            tile.AddToClassList("forge-tile");
            var artEl = new VisualElement();
            artEl.AddToClassList("forge-tile-img");
            artEl.pickingMode = PickingMode.Ignore;
            // The art is looked up by tile number under Resources; if it is missing the image area
            // simply has no background.
            var tex = Resources.Load<Texture2D>("forge/hub" + n);
            if (tex != null)
            {
                artEl.style.backgroundImage = new StyleBackground(tex);
                artEl.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            tile.Add(artEl);
            var band = new VisualElement();
            band.AddToClassList("forge-tile-band");
            band.pickingMode = PickingMode.Ignore;
            artEl.Add(band);
            var nameLbl = new Label(name);
            nameLbl.AddToClassList("forge-tile-n");
            nameLbl.pickingMode = PickingMode.Ignore;
            band.Add(nameLbl);
            var descLbl = new Label(desc);
            descLbl.AddToClassList("forge-tile-d");
            descLbl.pickingMode = PickingMode.Ignore;
            band.Add(descLbl);
            // A null badge leaves the tile without a badge label; on adds the highlighted style.
            if (badge != null)
            {
                var b = new Label(badge);
                b.AddToClassList("forge-tile-b");
                if (on) b.AddToClassList("forge-tile-b-on");
                b.pickingMode = PickingMode.Ignore;
                artEl.Add(b);
            }
            return tile;
        }

        // ── 상자 제작 ────────────────────

        /// <summary>상자 제작 화면 — 한 종류 광석 N개를 상자로. 성공률과 하루 한도는
        /// 제작 표에서 보여 주고, 누르면 서버에 묻는다.</summary>
        void BuildCraftPanel()
        {
            _sheetBody.Add(ForgeSec("광석을 넣어 상자를 만든다", "실패하면 광석만 사라짐 · 한도는 하루 기준"));
            // A null or empty chest table shows a loading hint and builds no rows.
            if (_s.chestCraft == null || _s.chestCraft.Length == 0)
            {
                _sheetBody.Add(HintRow("제작 표를 불러오는 중…"));
                return;
            }
            foreach (var r in _s.chestCraft)
            {
                var rowE = new VisualElement();
                rowE.AddToClassList("forge-row");
                {
                    string idA = r.id;
                    // The art button opens the contents popup for this row's chest id.
                    var artBtn = new Button(() => ChestContentsPop(idA));
                    artBtn.AddToClassList("forge-row-art");
                    artBtn.Add(new ItemArt(r.id, 26));
                    rowE.Add(artBtn);
                }
                var mid = new VisualElement();
                mid.AddToClassList("forge-row-col");
                var topE = new VisualElement();
                topE.style.flexDirection = FlexDirection.Row;
                topE.style.alignItems = Align.Center;
                var n = new Label(Items.NameOf(r.id));
                n.AddToClassList("forge-row-n");
                topE.Add(n);
                var okTag = new Label("성공 " + Pct(r.p));
                okTag.AddToClassList("forge-tag");
                // Success-rate colours: 0.6 and up is green, 0.4 to below 0.6 orange, lower red;
                // 0.55 shows orange.
                okTag.style.color = r.p >= 0.6f ? new Color(0.13f, 0.64f, 0.36f)
                    : r.p >= 0.4f ? new Color(0.85f, 0.55f, 0.10f) : new Color(0.85f, 0.29f, 0.29f);
                okTag.style.backgroundColor = new Color(0.95f, 0.96f, 0.97f);
                topE.Add(okTag);
                mid.Add(topE);
                // A cap of zero or less means no daily limit, so capped is only true for a
                // positive cap that today has reached; enough checks held ore against one batch.
                bool capped = r.cap > 0 && r.today >= r.cap;
                bool enough = r.have >= r.oreN;
                // With oreN 10, have 1234, cap 5, today 2 and max 3 the line reads the ore name,
                // "10개 · 보유 1,234 · 오늘 2/5 · 최대 3개"; the cap and max parts drop out when cap ≤ 0
                // or max ≤ 1.
                var s = new Label(Items.NameOf(r.oreId) + " " + r.oreN + "개 · 보유 " + r.have.ToString("N0")
                    + (r.cap > 0 ? " · 오늘 " + r.today + "/" + r.cap : "")
                    + (r.max > 1 ? " · 최대 " + r.max + "개" : ""));
                s.AddToClassList("forge-row-s");
                if (!enough || capped) s.style.color = new Color(0.85f, 0.29f, 0.29f);
                mid.Add(s);
                rowE.Add(mid);
                string id = r.id; int cmax = r.max;
                // Recipes allowing more than one chest open the quantity dialog; others craft one
                // chest at once. The button is disabled when ore is short or the cap is reached.
                var go = PopButton("제작", cmax > 1 ? () => CraftDialog(id) : (() => CraftGo(id, 1)));
                go.AddToClassList("forge-row-btn");
                go.SetEnabled(enough && !capped);
                rowE.Add(go);
                _sheetBody.Add(rowE);
            }
            _sheetBody.Add(HintRow("모자란 광석은 상점의 광석 거래에서 살 수 있습니다."));
        }

        void CraftGo(string id, int n)
        {
            string ore = "";
            // The ore id of the matching recipe row is passed four times to ForgeFx for the
            // effect; after it, ChestCraft runs through Act and the forge is reopened.
            if (_s.chestCraft != null) foreach (var r in _s.chestCraft) if (r.id == id) ore = r.oreId;
            ForgeFx(new[] { ore, ore, ore, ore }, false, () =>
                Act(() => _chat.ChestCraft(id, n), OpenForge), "상자 제작 중…", true);
        }

        /// <summary>상자 제작 수량 — 상자 하나마다 광석 N개가 든다.</summary>
        void CraftDialog(string id)
        {
            CraftRow row = null;
            if (_s.chestCraft != null) foreach (var r in _s.chestCraft) if (r.id == id) row = r;
            // An id not in the table opens no popup.
            if (row == null) return;
            // The upper bound is the row's max raised to at least 1, and the quantity starts at
            // that bound.
            int maxN = Mathf.Max(1, row.max);
            var p = NewPop();
            p.AddToClassList("confirm");
            p.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            var hText = new VisualElement();
            hText.style.flexGrow = 1;
            hText.style.marginLeft = 9;
            var nm = new Label(Items.NameOf(id));
            nm.AddToClassList("ore-dlg-name");
            hText.Add(nm);
            var sub = new Label("성공 " + Pct(row.p) + (row.cap > 0 ? " · 오늘 " + row.today + "/" + row.cap : ""));
            sub.AddToClassList("opt-hint");
            hText.Add(sub);
            head.Add(hText);
            p.Add(head);
            int qty = maxN;
            var qtyRow = new VisualElement();
            qtyRow.AddToClassList("qty-row");
            var qlbl = new Label("수량");
            qlbl.AddToClassList("qty-label");
            qtyRow.Add(qlbl);
            var minus = new Button { text = "−" };
            minus.AddToClassList("qty-btn");
            qtyRow.Add(minus);
            var field = new TextField();
            field.AddToClassList("qty-field");
            field.value = qty.ToString();
            qtyRow.Add(field);
            var plus = new Button { text = "+" };
            plus.AddToClassList("qty-btn");
            qtyRow.Add(plus);
            var capBtn = new Button { text = "최대" };
            capBtn.AddToClassList("qty-btn");
            capBtn.AddToClassList("qty-max");
            qtyRow.Add(capBtn);
            p.Add(qtyRow);
            var costLine = new Label();
            costLine.AddToClassList("ore-dlg-line");
            p.Add(costLine);
            var leftLine = new Label();
            leftLine.AddToClassList("opt-hint");
            p.Add(leftLine);
            // refresh rewrites the field without notify so the change callback does not run again;
            // with qty 3, oreN 10, have 25, today 1 and cap 5 it shows 30 ore, 0 left (clamped by
            // Max) and "4/5".
            System.Action refresh = () =>
            {
                field.SetValueWithoutNotify(qty.ToString());
                int tot = qty * row.oreN;
                costLine.text = Items.NameOf(row.oreId) + " " + tot.ToString("N0") + "개 → " + Items.NameOf(row.id);
                leftLine.text = "남는 광석 " + Mathf.Max(0, row.have - tot).ToString("N0")
                    + (row.cap > 0 ? " · 오늘 제작 " + (row.today + qty) + "/" + row.cap : "");
            };
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            // The confirm button gets its handler further down, once qty and the clamps exist.
            var ok = PopButton("제작", null);
            ok.AddToClassList("confirm-ok");
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(ok);
            btns.Add(no);
            p.Add(btns);
            // Minus only enforces the lower bound of 1; plus and the field clamp to 1..maxN.
            minus.clicked += () => { qty = Mathf.Max(1, qty - 1); refresh(); };
            plus.clicked += () => { qty = Mathf.Clamp(qty + 1, 1, maxN); refresh(); };
            capBtn.clicked += () => { qty = maxN; refresh(); };
            field.RegisterValueChangedCallback(e =>
            {
                // Non-numeric input leaves qty unchanged and refresh puts the last valid number
                // back; "99" with maxN 5 becomes 5.
                if (int.TryParse(e.newValue, out int v)) qty = Mathf.Clamp(v, 1, maxN);
                refresh();
            });
            // The quantity is clamped once more before the popup closes and CraftGo sends it.
            ok.clicked += () => { int n = Mathf.Clamp(qty, 1, maxN); ClosePop(); CraftGo(id, n); };
            refresh();
            CenterOnRoot(p);
        }

        /// <summary>광석 조합 수량 — 묶음마다 한 광석 N개가 든다(보유 한도가 곧 묶음 수 상한).</summary>
        void FuseDialog(string id, int lots)
        {
            // The per-lot ore count and the lot limit are both raised to at least 1 so the dialog
            // always offers at least one lot.
            int need = Mathf.Max(1, _s.fuseCount);
            int have = BagCount(id);
            int maxN = Mathf.Max(1, lots);
            var p = NewPop();
            p.AddToClassList("confirm");
            p.style.width = 312;
            var head = new VisualElement();
            head.AddToClassList("ore-dlg-head");
            head.Add(new ItemArt(id, 34));
            var hText = new VisualElement();
            hText.style.flexGrow = 1;
            hText.style.marginLeft = 9;
            var nm = new Label(Items.NameOf(id) + " 조합");
            nm.AddToClassList("ore-dlg-name");
            hText.Add(nm);
            var sub = new Label("광석 " + need + "개 → 장비 하나 · 가진 것 " + have.ToString("N0") + "개");
            sub.AddToClassList("opt-hint");
            hText.Add(sub);
            head.Add(hText);
            p.Add(head);
            int qty = maxN;
            var row = new VisualElement();
            row.AddToClassList("qty-row");
            var qlbl = new Label("묶음");
            qlbl.AddToClassList("qty-label");
            row.Add(qlbl);
            var minus = new Button { text = "−" };
            minus.AddToClassList("qty-btn");
            row.Add(minus);
            var field = new TextField();
            field.AddToClassList("qty-field");
            field.value = qty.ToString();
            row.Add(field);
            var plus = new Button { text = "+" };
            plus.AddToClassList("qty-btn");
            row.Add(plus);
            var capBtn = new Button { text = "최대" };
            capBtn.AddToClassList("qty-btn");
            capBtn.AddToClassList("qty-max");
            row.Add(capBtn);
            p.Add(row);
            var costLine = new Label();
            costLine.AddToClassList("ore-dlg-line");
            p.Add(costLine);
            var leftLine = new Label();
            leftLine.AddToClassList("opt-hint");
            p.Add(leftLine);
            // FusePop keeps the lots within 1..maxN, shows the ore used and what is left, and on
            // confirm closes the popup, plays the ore-fuse effect and then sends the lots.
            var fp = new FusePop { owner = this, qty = qty, maxN = maxN, field = field, costLine = costLine, leftLine = leftLine, id = id, need = need, have = have };
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var ok = PopButton("조합", fp.Confirm);
            ok.AddToClassList("confirm-ok");
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(ok);
            btns.Add(no);
            p.Add(btns);
            minus.clicked += fp.Minus;
            plus.clicked += fp.Plus;
            capBtn.clicked += fp.ToMax;
            field.RegisterValueChangedCallback(fp.OnInput);
            // The first Refresh fills the cost and remaining-ore lines before the popup is
            // centred.
            fp.Refresh();
            CenterOnRoot(p);
        }

        // ── 광석 조합 ──────────────────
        /// <summary>광석 조합 — 광석 N개 → 그 광석의 장비 하나(부위 무작위 · 미감정).
        /// 묶음 수는 보유량에서 나오고, 여러 묶음은 수량 창에서 고른다.</summary>
        void BuildOrePanel()
        {
            _sheetBody.Add(ForgeSec("광석 " + _s.fuseCount + "개 → 그 광석의 장비 하나",
                "부위 무작위 · 미감정 · 묶음 수를 골라서"));
            foreach (var r in OreFuseRows())
            {
                string id = r.id;
                int have = r.have;
                int lots = r.lots;
                var rowE = new VisualElement();
                rowE.AddToClassList("forge-row");
                rowE.Add(new ItemArt(id, 26));
                var mid = new VisualElement();
                mid.AddToClassList("forge-row-col");
                var top = new VisualElement();
                top.style.flexDirection = FlexDirection.Row;
                top.style.alignItems = Align.Center;
                var nm = new Label(Items.NameOf(id));
                nm.AddToClassList("forge-row-n");
                top.Add(nm);
                var rt = new Label(Rarities.Name(r.rarity));
                rt.AddToClassList("forge-tag");
                rt.style.color = Rarities.Color(r.rarity);
                rt.style.backgroundColor = Rarities.Tint(r.rarity);
                top.Add(rt);
                mid.Add(top);
                // fn is at least 1 so the modulo never divides by zero; with no lots, fn 10 and
                // have 7 the text reads "3개 더".
                int fn = Mathf.Max(1, _s.fuseCount);
                var stat = new Label("보유 " + have.ToString("N0") + "개 · "
                    + (lots > 0 ? lots + "묶음" : (fn - have % fn) + "개 더"));
                stat.AddToClassList("forge-row-s");
                // Rows with no lot get red status text, matching the disabled single-lot button.
                if (lots == 0) stat.style.color = new Color(0.85f, 0.29f, 0.29f);
                mid.Add(stat);
                rowE.Add(mid);
                // The single-lot button plays the fuse effect for one lot, then sends Fuse through
                // Act and reopens the forge.
                var one = PopButton("1묶음", () => FuseFx(id, 1, () => Act(() => _chat.Fuse(id, 1), OpenForge)));
                one.AddToClassList("forge-row-btn");
                // The extra style is added only when a "여러 묶음" button follows in the same row.
                if (lots > 1) one.AddToClassList("item-btn-2");
                one.SetEnabled(lots > 0);
                rowE.Add(one);
                if (lots > 1)
                {
                    // The dialog receives this row's lot count as its upper bound.
                    var many = PopButton("여러 묶음", () => FuseDialog(id, lots));
                    many.AddToClassList("forge-row-btn");
                    rowE.Add(many);
                }
                _sheetBody.Add(rowE);
            }
            _sheetBody.Add(HintRow("누르면 광석이 모여 장비가 됩니다. 화로에 태울 광석은 헤더의 불꽃에서."));
        }

        /// <summary>
        /// Section header with a title on the left and a short note on the right.
        /// </summary>
        VisualElement ForgeSec(string left, string right)
        {
            var s = new VisualElement();
            s.AddToClassList("forge-sec");
            var l = new Label(left);
            l.AddToClassList("forge-sec-l");
            s.Add(l);
            var r = new Label(right);
            r.AddToClassList("forge-sec-r");
            s.Add(r);
            return s;
        }
    }
}
