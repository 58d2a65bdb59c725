using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private VisualElement MakePop(string id, int plus = 0, float[] added = null, bool graded = true,
            float[] roll = null, float[] compareTo = null, float[] compareAdd = null,
            VisualElement into = null, float[] bon = null, int[] cnt = null, long spent = 0, int star = 0)
        {
            // When `into` is given, the caller's element is filled in place; otherwise NewPop
            // closes any open popup first and registers the new one as `_itemPop`. Every
            // per-option array parameter (`added`, `roll`, `compareTo`, `compareAdd`, `bon`,
            // `cnt`) is indexed by `(int)PickOption`, and a null or too-short array reads as 0 for
            // the missing entries.
            VisualElement pop = into ?? NewPop();
            Rarity r = Items.RarityOf(id);
            ItemDef d = Items.Get(id);
            // The "prism" id is tested before the Ore kind, so it gets its own label even if it is
            // an ore. A null definition gives an empty label, and an unlisted kind falls back to
            // the raw `d.kind` string.
            var dv = d == null ? "" : d.Kind == ItemKind.Equip ? SlotName(d.Slot) : id == "prism" ? "광석 · 재료" : d.Kind == ItemKind.Ore ? "광석" : d.Kind == ItemKind.Chest ? "상자" : d.Kind == ItemKind.Scroll ? "재료" : d.Kind == ItemKind.Ticket ? "이용권" : d.Kind == ItemKind.Egg ? "펫 알" : d.Kind == ItemKind.Pet ? "펫" : d.Kind == ItemKind.Costume ? "코스튬" : d.kind;

            var head = new VisualElement();
            head.AddToClassList("pop-head");
            var big = new VisualElement();
            big.AddToClassList("pop-big");
            RarityBox(big, r);
            var art = new ItemArt(id, 40f);
            big.Add(art);
            // The aura glow is added only when AuraOn accepts this id and enhancement level;
            // otherwise the art is shown plain.
            if (AuraOn(id, plus))
                AddAura(big, art, plus);
            head.Add(big);


            var txt = new VisualElement();
            txt.AddToClassList("pop-head-txt");
            var nameRow = new VisualElement();
            {
                nameRow.style.flexDirection = FlexDirection.Row;
                nameRow.style.alignItems = Align.Center;
                nameRow.style.flexWrap = Wrap.Wrap;
            }
            var name = new Label(Items.NameOf(id));
            name.AddToClassList("item-name");
            NameColor(name, r);
            nameRow.Add(name);
            if (plus > 0)
            {
                var plusLabel = new Label("+" + plus);
                plusLabel.AddToClassList("pop-plus");
                nameRow.Add(plusLabel);
            }
            txt.Add(nameRow);
            var meta = new VisualElement();
            {
                meta.style.flexDirection = FlexDirection.Row;
                meta.style.alignItems = Align.Center;
                meta.style.marginTop = 3;
            }
            var tag = new Label(Rarities.Name(r));
            tag.AddToClassList("pop-rtag");
            RarityBg(tag, r);
            meta.Add(tag);
            var kindLabel = new Label(dv);
            kindLabel.AddToClassList("item-meta");
            kindLabel.style.marginTop = 0;
            meta.Add(kindLabel);
            // A no-sell item shows the no-sell notice instead of a price, even if it has a price
            // set. An item with no definition or a zero price shows neither.
            if (d != null && d.noSell)
            {
                var pad = new VisualElement();
                pad.style.flexGrow = 1;
                meta.Add(pad);
                var nl = new Label("팔 수 없음");
                nl.AddToClassList("item-meta");
                meta.Add(nl);
            }
            else if (d != null && d.price > 0)
            {
                // Net sell price is floored at each step. With spent 1000, `sellEnhanceRefund`
                // 0.5, price 2000 and `shopFee` 0.1: refund = 500, net = floor(2500 × 0.9) = 2250.
                // The tooltip names the refund percentage only when the refund is positive.
                long refund = (long)Mathf.Floor(spent * _s.sellEnhanceRefund);
                long net = (long)Mathf.Floor((d.price + refund) * (1f - _s.shopFee));
                var pad = new VisualElement();
                pad.style.flexGrow = 1;
                meta.Add(pad);
                var priceLabel = new Label(net.ToString("N0") + " 골드");
                priceLabel.AddToClassList("pop-price-top");
                meta.Add(priceLabel);
                _tip.Attach(priceLabel, "상점 판매가" + (refund <= 0 ? ""
                    : " · 강화 골드 " + (_s.sellEnhanceRefund * 100f).ToString("0") + "% (" + refund.ToString("N0") + ") 포함"));
            }
            txt.Add(meta);
            head.Add(txt);
            pop.Add(head);

            // Only equipment continues past the header into the option sections.
            if (d == null || d.Kind != ItemKind.Equip) return pop;

            // An ungraded item that can be appraised shows each option's possible range instead of
            // a value, under the unappraised heading.
            bool unknown = !graded && Items.CanAppraise(id);
            pop.Add(Section(unknown ? "기본 옵션 (미감정)" : "기본 옵션"));
            bool any = false;
            foreach (PickOption o in PickOptions.All)
            {
                // The compared value counts toward showing a row. An option the compared item has
                // but this one lacks still gets a row with 0 and a negative delta.
                float av = compareTo != null && (int)o < compareTo.Length ? compareTo[(int)o] : 0f;
                if (unknown)
                {
                    Items.Range(id, o, out float lo, out float hi);
                    if (lo != 0 || hi != 0 || av != 0)
                    {
                        var rangeRow = RangeRow(o, lo, hi);
                        if (compareTo != null)
                            rangeRow.Q(null, "opt-vals").Add(DeltaLabel(o, (lo + hi) / 2f - av, true));
                        pop.Add(rangeRow);
                        any = true;
                    }
                    continue;
                }
                // A rolled value array replaces the item's base option, so graded items show what
                // they actually rolled.
                float b = roll != null ? RolledOf(roll, o) : Items.BaseOption(id, o);
                if (b != 0f || av != 0f)
                {
                    var row = OptionRow(o, b);
                    if (compareTo != null)
                        row.Q(null, "opt-vals").Add(DeltaLabel(o, b - av, false));
                    // The quality meter is added only when the item has a non-empty range for this
                    // option; otherwise RollPos returns false.
                    if (RollPos(id, o, b, out float pos))
                        row.Q(null, "opt-vals").Add(Meter(pos));
                    pop.Add(row);
                    any = true;
                }
            }
            if (!any) pop.Add(HintRow("옵션 없음"));

            // The refine section needs a refine level, a graded item and a roll array. Each value
            // is roll × star × `refineMul`, rounded to two decimals. With roll 4, star 2 and
            // `refineMul` 0.05, the row shows 0.4 and the heading shows +10%; zero or negative
            // results are skipped.
            if (star > 0 && !unknown && roll != null)
            {
                var rs = Section("재련 ★" + star + " · 감정값 +" + Mathf.RoundToInt(star * _s.refineMul * 100f) + "%");
                rs.AddToClassList("pop-sec-star");
                pop.Add(rs);
                foreach (PickOption o in PickOptions.All)
                {
                    float v = Mathf.Round(RolledOf(roll, o) * star * _s.refineMul * 100f) / 100f;
                    if (v <= 0) continue;
                    var row = OptionRow(o, v);
                    row.AddToClassList("opt-row-star");
                    pop.Add(row);
                }
            }

            if (unknown) pop.Add(HintRow("감정하면 이 안에서 정해집니다"));

            // Rows are collected first so that the enhancement heading is added only if at least
            // one enhancement or bonus row exists.
            var sheet = new List<VisualElement>();
            var g = EnhanceGainMulOf(id);
            foreach (PickOption o in PickOptions.All)
            {
                float amt = added != null && (int)o < added.Length ? added[(int)o] : 0f;
                float av = compareAdd != null && (int)o < compareAdd.Length ? compareAdd[(int)o] : 0f;
                if (amt != 0 || av != 0)
                {
                    var row = OptionRow(o, amt);
                    int c = cnt != null && (int)o < cnt.Length ? cnt[(int)o] : 0;
                    float mn = _s.gainMin != null && (int)o < _s.gainMin.Length ? _s.gainMin[(int)o] * g : 0f;
                    float mx = _s.gainMax != null && (int)o < _s.gainMax.Length ? _s.gainMax[(int)o] * g : 0f;
                    if (compareAdd != null)
                        row.Q(null, "opt-vals").Add(DeltaLabel(o, amt - av, false));
                    // The meter rates the average gain per enhancement within the scaled per-step
                    // bounds. With amt 6, c 3, mn 1 and mx 3, the value is (2 − 1) / 2 = 0.5. It
                    // is skipped when the count is zero, the bounds are degenerate or the amount
                    // is not positive.
                    if (c > 0 && mx > mn && amt > 0)
                        row.Q(null, "opt-vals").Add(Meter(Mathf.Clamp01((amt / c - mn) / (mx - mn))));
                    sheet.Add(row);
                }
            }
            // Bonus rows go under the same enhancement heading, after the enhancement rows. Each
            // is relabelled with the short option name and coloured with BonusColor.
            if (bon != null)
                foreach (PickOption o in PickOptions.All)
                {
                    float amt = (int)o < bon.Length ? bon[(int)o] : 0f;
                    if (amt != 0)
                    {
                        var row = OptionRow(o, amt);
                        var k = row.Q<Label>(null, "opt-k");
                        if (k != null) k.text = "보너스 · " + ShortOpt(o);
                        var v = row.Q<Label>(null, "opt-v");
                        if (v != null) v.style.color = BonusColor;
                        sheet.Add(row);
                    }
                }
            if (sheet.Count > 0)
            {
                pop.Add(Section("강화 옵션" + (plus > 0 ? "  +" + plus : "")));
                foreach (VisualElement s in sheet) pop.Add(s);
            }
            return pop;
        }

        /// <summary>
        /// The rarity index is clamped into the seven-entry table, then divided by `rarityGainMul`
        /// (1 when not positive). Gear other than a pickaxe is further scaled by `gearEnhanceMul`
        /// (0.4 when not positive). For example, rarity index 3 on a non-pickaxe item with both
        /// settings unset gives 1.5 × 0.4 = 0.6. An unknown id skips the gear factor.
        /// </summary>
        private float EnhanceGainMulOf(string id)
        {
            ItemDef d = Items.Get(id);
            float[] defG = { 1f, 1.15f, 1.3f, 1.5f, 1.75f, 2f, 2.4f };
            int ri = Mathf.Clamp((int)Items.RarityOf(id), 0, defG.Length - 1);
            float rMul = _s.rarityGainMul > 0 ? _s.rarityGainMul : 1f;
            float g = defG[ri] / rMul;
            if (d != null && d.Slot != EquipSlot.Pickaxe)
                g *= _s.gearEnhanceMul > 0 ? _s.gearEnhanceMul : 0.4f;
            return g;
        }

        /// <summary>
        /// Returns null when the option has no usable range (hi ≤ lo). Otherwise it blends from the
        /// ink colour at the range's low end to the max-roll colour at its high end, clamping
        /// values outside the range.
        /// </summary>
        private static Color? RollTint(string id, PickOption o, float v)
        {
            Items.Range(id, o, out float lo, out float hi);
            if (hi <= lo) return null;
            float t = Mathf.Clamp01((v - lo) / (hi - lo));
            return Color.Lerp(InkColor, MaxRollColor, t);
        }

        /// <summary>
        /// Splits 0..1 into five bands of width 0.2, with lower bounds inclusive: 0.2 is grade 1,
        /// and 0.8 or more is grade 4.
        /// </summary>
        private static int GradeOf(float t)
        {
            if (t < 0.20f) return 0;
            if (t < 0.40f) return 1;
            if (t < 0.60f) return 2;
            if (t < 0.80f) return 3;
            return 4;
        }

        /// <summary>
        /// On a degenerate range this returns false with t left at 0, so callers fall back to blank
        /// text or the ink colour.
        /// </summary>
        private static bool RollPos(string id, PickOption o, float v, out float t)
        {
            t = 0f;
            Items.Range(id, o, out float lo, out float hi);
            if (hi <= lo) return false;
            t = Mathf.Clamp01((v - lo) / (hi - lo));
            return true;
        }

        private static VisualElement Meter(float t, bool tag = true)
        {
            int grade = GradeOf(t);
            // The −0.001 stops exact band edges from lighting an extra pip: t = 0.4 gives
            // ceil(1.999) = 2. The clamp keeps at least one pip lit even at t = 0.
            int lit = Mathf.Clamp(Mathf.CeilToInt(t * 5f - 0.001f), 1, 5);
            var m = new VisualElement();
            m.AddToClassList("meter");
            // The meter ignores picking, so pointer events pass through it to the row beneath.
            m.pickingMode = PickingMode.Ignore;
            for (int i = 0; i < 5; i++)
            {
                var p = new VisualElement();
                p.AddToClassList("meter-pip");
                if (i < lit) p.style.backgroundColor = GradeColors[grade];
                m.Add(p);
            }
            if (tag)
            {
                var lb = new Label(GradeNames[grade]);
                lb.AddToClassList("meter-tag");
                lb.style.color = GradeColors[grade];
                m.Add(lb);
            }
            return m;
        }

        private static string GradeWord(string id, PickOption o, float v)
            => RollPos(id, o, v, out float t) ? GradeNames[GradeOf(t)] : "";

        private static Color GradeColor(string id, PickOption o, float v)
            => RollPos(id, o, v, out float t) ? GradeColors[GradeOf(t)] : InkColor;

        /// <summary>
        /// The low end is drawn in the lowest grade colour with a leading plus, and the high end in
        /// the top grade colour. Only the high end carries the unit, so "2~6%" reads as one range.
        /// </summary>
        private static VisualElement RangeLabel(PickOption o, float lo, float hi, string unit, string cls)
        {
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0 } };
            var a = new Label("+" + PickOptions.Text(o, lo, ""));
            a.AddToClassList(cls);
            a.style.color = GradeColors[0];
            a.style.marginLeft = 0; a.style.marginRight = 0;
            row.Add(a);
            var tilde = new Label("~");
            tilde.AddToClassList(cls);
            tilde.style.color = InkColor;
            tilde.style.marginLeft = 0; tilde.style.marginRight = 0;
            row.Add(tilde);
            var b = new Label(PickOptions.Text(o, hi, unit));
            b.AddToClassList(cls);
            b.style.color = GradeColors[4];
            b.style.marginLeft = 0;
            row.Add(b);
            return row;
        }

        private Label DeltaLabel(PickOption o, float d, bool approx)
        {
            OptionInfo info = _s.Opt(o);
            // Differences smaller than 0.0005 in magnitude count as equal and show "=". Otherwise
            // the arrow gives the sign and the magnitude follows, with CSS classes for up, down
            // and same.
            bool same = Mathf.Abs(d) < 0.0005f;
            var l = new Label(same ? "=" : (approx ? "≈" : "") + (d > 0f ? "▲" : "▼") + PickOptions.Text(o, Mathf.Abs(d), info.unit));
            l.AddToClassList("opt-delta");
            l.AddToClassList(same ? "opt-same" : d > 0f ? "opt-up" : "opt-down");
            return l;
        }

        private VisualElement Section(string title)
        {
            var l = new Label(title);
            l.AddToClassList("opt-title");
            return l;
        }

        private VisualElement OptionRow(PickOption opt, float value)
        {
            var row = new VisualElement();
            row.AddToClassList("opt-row");
            OptionInfo info = _s.Opt(opt);
            var k = new Label(info.name);
            k.AddToClassList("opt-k");
            row.Add(k);
            var v = new Label("+" + PickOptions.Text(opt, value, info.unit));
            v.AddToClassList("opt-v");
            row.Add(Vals(v));
            return row;
        }

        /// <summary>
        /// The "opt-vals" container is what MakePop later finds with `Q` to append delta labels and
        /// meters beside the value.
        /// </summary>
        private static VisualElement Vals(VisualElement first)
        {
            var row = new VisualElement();
            row.AddToClassList("opt-vals");
            row.Add(first);
            return row;
        }

        /// <summary>
        /// Returns 0 for a null roll array or an option past its end.
        /// </summary>
        private static float RolledOf(float[] roll, PickOption o)
        {
            int i = (int)o;
            return roll == null || i >= roll.Length ? 0f : roll[i];
        }

        private VisualElement RangeRow(PickOption opt, float lo, float hi)
        {
            var row = new VisualElement();
            row.AddToClassList("opt-row");
            OptionInfo info = _s.Opt(opt);
            var k = new Label(info.name);
            k.AddToClassList("opt-k");
            row.Add(k);
            var range = RangeLabel(opt, lo, hi, info.unit, "opt-v");
            range.AddToClassList("opt-range");
            row.Add(Vals(range));
            return row;
        }

        private VisualElement HintRow(string text)
        {
            var l = new Label(text);
            l.AddToClassList("opt-hint");
            return l;
        }

        private VisualElement NewPop()
        {
            ClosePop();
            _itemPop = new ItemPop();
            _itemPop.AddToClassList("item-pop");
            // Clicks inside the popup are stopped here so they do not reach handlers on the
            // elements beneath it.
            _itemPop.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            return _itemPop;
        }

        /// <summary>
        /// Closing the main popup also closes the detail popup, the outside-click blocker and any
        /// comparison popup.
        /// </summary>
        private void ClosePop()
        {
            CloseDetail();
            RemoveBlock();
            if (_cmpPop != null) { _cmpPop.RemoveFromHierarchy(); _cmpPop = null; }
            if (_itemPop == null) return;
            _itemPop.RemoveFromHierarchy();
            _itemPop = null;
        }

        /// <summary>
        /// The blocker is inserted just before the popup in the same parent, so it lies beneath the
        /// popup and catches presses outside it. The first outside press closes only the detail
        /// popup if one is open; otherwise it closes everything. If the popup is not in the parent,
        /// the blocker is simply appended.
        /// </summary>
        private void AddBlock(VisualElement parent, VisualElement pop)
        {
            RemoveBlock();
            var block = new VisualElement();
            block.AddToClassList("pop-block");
            block.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                if (_detailPop != null) { CloseDetail(); }
                else ClosePop();
            });
            block.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            int i = parent.IndexOf(pop);
            if (i < 0) parent.Add(block);
            else parent.Insert(i, block);
            _popBlock = block;
        }

        private void RemoveBlock()
        {
            if (_popBlock == null) return;
            _popBlock.RemoveFromHierarchy();
            _popBlock = null;
        }

        /// <summary>
        /// Moves direct-child buttons with "item-btn" into one row, in their current order, and
        /// marks every button after the first with "item-btn-2". The "pop-price" element is then
        /// moved to the very end. With no buttons, only the price is moved.
        /// </summary>
        private static void RowifyButtons(VisualElement pop)
        {
            var btns = new List<VisualElement>();
            foreach (VisualElement child in pop.Children())
                if (child is Button && child.ClassListContains("item-btn"))
                    btns.Add(child);
            if (btns.Count == 0)
            {
                var priceRow = pop.Q(null, "pop-price");
                if (priceRow != null) { priceRow.RemoveFromHierarchy(); pop.Add(priceRow); }
                return;
            }
            var row = new VisualElement();
            row.AddToClassList("pop-btn-row");
            for (int i = 0; i < btns.Count; i++)
            {
                VisualElement b = btns[i];
                b.RemoveFromHierarchy();
                if (i > 0) b.AddToClassList("item-btn-2");
                row.Add(b);
            }
            pop.Add(row);
            var pr = pop.Q(null, "pop-price");
            if (pr != null) { pr.RemoveFromHierarchy(); pop.Add(pr); }
        }

        private void Place(VisualElement pop, VisualElement anchor, Action<Rect> onPlaced = null)
        {
            // Order matters here: buttons are grouped before attaching, and the popup must already
            // be inside `_sheet` so AddBlock can insert the blocker just before it.
            RowifyButtons(pop);
            _sheet.Add(pop);
            AddBlock(_sheet, pop);
            pop.RegisterCallback<GeometryChangedEvent>(e =>
            {
                Rect r = anchor.worldBound;
                Rect s = pop.worldBound;
                // The callback runs on every geometry change once the popup has a non-zero size,
                // passing the anchor's world rectangle, so a positioning callback may run more
                // than once.
                if (s.width > 0f && s.height > 0f) onPlaced?.Invoke(r);
            });
        }

        private void ShowDetailOver(ItemStack st)
        {
            CloseDetail();
            // Built directly rather than through NewPop, because NewPop would close the main popup
            // underneath. The detail popup is tracked separately in `_detailPop` on `_root`.
            var pop = new ItemPop();
            pop.AddToClassList("item-pop");
            pop.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            MakePop(st.id, st.plus, st.opt, st.graded, st.roll, null, null, pop, st.bon, null, st.spent, 0);
            _detailPop = pop;
            _root.Add(pop);
            pop.RegisterCallback<GeometryChangedEvent>(e =>
            {
                Rect p = pop.worldBound;
                if (p.width <= 0f || p.height <= 0f) return;
                // The panel width is clamped to 320–520 and reduced by 12. The popup is centred on
                // x = 280 and kept 6 from either edge. For a root width of 600 and a popup width
                // of 300: panel = 508, and left = 280 − 150 = 130, which lies within [6, 202].
                var panel = Mathf.Clamp(_root.worldBound.width, 320f, 520f) - 12f;
                pop.style.left = Mathf.Clamp(280f - p.width / 2f, 6f, panel - p.width - 6f);
                pop.style.bottom = 76f;
            });
        }

        /// <summary>
        /// Any option other than Crit or Gold gets the third short label.
        /// </summary>
        private static string ShortOpt(PickOption o)
            => o == PickOption.Crit ? "크리" : o == PickOption.Gold ? "골드" : "파밍";

        private void CloseDetail()
        {
            if (_detailPop == null) return;
            _detailPop.RemoveFromHierarchy();
            _detailPop = null;
        }

        private void CountAura(VisualElement cell, int mul)
        {
            // Stacks of one or fewer, and cells without item art, get no pulsing aura.
            if (mul <= 1 || cell == null) return;
            var art = cell.Q<ItemArt>();
            if (art == null) return;
            // The alpha bounds rise by tier: 0.18–0.55 below 3, 0.3–0.8 from 3, and 0.45–1.0 from
            // 5.
            float lo = mul >= 5 ? 0.45f : mul >= 3 ? 0.3f : 0.18f;
            float hi = mul >= 5 ? 1.00f : mul >= 3 ? 0.80f : 0.55f;
            IVisualElementScheduledItem job = null;
            job = cell.schedule.Execute(() =>
            {
                // The repeating job pauses itself once the cell is detached from a panel, so
                // removed cells stop updating.
                if (cell.panel == null) { job.Pause(); return; }
                // A sine at three radians per second pulses about every 2.1 seconds, and the
                // update is rescheduled every 33 ms.
                float t = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 3f);
                var c = new Color(1f, 0.86f, 0.42f);
                c.a = lo + (hi - lo) * t;
                art.Aura = c;
            }).Every(33);
        }

        private float ReelMarkOffset()
        {
            // Until both reel elements exist and the line has a laid-out width, this returns the
            // fixed ReelMarkOff. After that, it returns the line's centre measured from the
            // strip's left edge.
            if (_reelLine == null || _reelStrip == null || _reelLine.layout.width <= 0f)
                return ReelMarkOff;
            return _reelLine.layout.center.x - _reelStrip.layout.x;
        }
    }
}
