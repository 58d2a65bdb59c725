/*
 * Builds the UI Toolkit element for one news card in the chat window and, when the card is marked
 * broken, adds an animated ember layer behind it. NewsCard assembles the card in order: colour
 * bar, optional kind badge, item tile, headline and chips, then cheer controls. Rarity, size and
 * mode flags then layer extra styling and animation on top. Each animation runs from a closure
 * that keeps its own timing state; the schedule-based ones pause themselves once they finish or
 * once the card no longer has a panel. Simple and _historyMode turn off the motion effects, so
 * such cards are drawn statically at full opacity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        /// <summary>
        /// Draws a low fire glow and rising embers on a canvas placed behind the rest of the card.
        /// A fixed seed of 3 gives every broken card the same ember layout.
        /// </summary>
        void NcFire(VisualElement card) {
            var cv = new FxCanvas();
            // Inserting at index 0 puts the canvas first among the card's children, so it is
            // painted behind them.
            card.Insert(0, cv);
            float now = 0; var rnd = new System.Random(3); float last = 0;
            int P = 70;
            var x0 = new float[P]; var ph = new float[P]; var sp = new float[P]; var sz = new float[P];
            // Each of the 70 embers gets a horizontal position as a fraction of width, a phase
            // offset of up to 100, a rise speed of 16 to 34 and a starting radius of 7 to 15.
            for (int i = 0; i < P; i++) { x0[i] = (float)rnd.NextDouble(); ph[i] = (float)rnd.NextDouble() * 100; sp[i] = 16 + (float)rnd.NextDouble() * 18; sz[i] = 7 + (float)rnd.NextDouble() * 8; }
            var yellow = new Color(1f, 0.90f, 0.45f); var orange = new Color(1f, 0.50f, 0.12f); var red = new Color(0.85f, 0.15f, 0.05f);
            cv.Draw = (p, W, H) => {
                // Embers rise through 85% of the card height before wrapping back to the bottom.
                float tall = H * 0.85f;
                // 타오르는 아랫단 — 은은하게 일렁이는 5겹
                for (int l = 0; l < 5; l++) {
                    // Each of the 5 bands flickers in alpha between 0.03 and 0.09, with its phase
                    // offset by its index. Each band is shifted 3.5 px further down, so the strips
                    // overlap near the bottom edge.
                    float a = 0.06f + 0.03f * Mathf.Sin(now * 7 + l);
                    p.fillColor = new Color(1f, 0.35f, 0.08f, a);
                    FxRect(p, 0, H - 18 + l * 3.5f, W, 18);
                }
                // 불티들 — 작은 원이 바닥에서 떠오르며 식음
                for (int i = 0; i < P; i++) {
                    // Life is the ember's progress from 0 to 1 along its climb, wrapping through
                    // modulo. For example, with H=100 (tall=85), now=2, sp=20 and ph=50, the value
                    // is 90 % 85 = 5, so life is about 0.06 and the ember sits near the bottom.
                    float life = ((now * sp[i] + ph[i]) % tall) / tall;
                    // The sideways wobble grows with life, from about 0.9 px at the start to 3.9
                    // px at the top.
                    float x = x0[i] * W + Mathf.Sin(now * 2.5f + ph[i]) * 3f * (0.3f + life);
                    float y = H + 3 - life * tall;
                    // The radius shrinks to 25% of its starting size by the top and pulses by up
                    // to 15%.
                    float rr = sz[i] * (1f - 0.75f * life) * (0.85f + 0.15f * Mathf.Sin(now * 9 + ph[i]));
                    // Colour runs from yellow to orange over the first 35% of life and from orange
                    // to red over the rest. At life 0.7 the lerp factor is 0.35/0.65, about 0.54,
                    // between orange and red.
                    var col = life < 0.35f ? Color.Lerp(yellow, orange, life / 0.35f) : Color.Lerp(orange, red, (life - 0.35f) / 0.65f);
                    // Alpha fades on a square curve from 0.23 at birth to a floor of 0.03.
                    col.a = 0.2f * (1f - life) * (1f - life) + 0.03f;
                    p.fillColor = col;
                    p.BeginPath(); p.Arc(new Vector2(x, y), rr, Angle.Turns(0), Angle.Turns(1)); p.Fill();
                    if (life < 0.3f) { // 아직 뜨거운 동안 은은한 불빛 번짐
                        var g = yellow; g.a = 0.12f * (1f - life / 0.3f); p.fillColor = g;
                        p.BeginPath(); p.Arc(new Vector2(x, y + rr * 0.3f), rr * 0.55f, Angle.Turns(0), Angle.Turns(1)); p.Fill();
                    }
                }
            };
            // Each FxLoop callback stores t in now, which the Draw closure reads, and asks the
            // canvas to repaint.
            FxLoop(card, t => {
                now = t; cv.MarkDirtyRepaint();
                // A spark is emitted at most every 0.35 s. While the card has no laid-out width,
                // last is left unchanged, so the next tick tries again.
                if (t - last > 0.35f) { if (card.layout.width <= 0) return; last = t; float W = card.layout.width, H = card.layout.height;
                    // The spark starts at a random x, 4 px above the bottom, with a horizontal
                    // speed within ±5 and an upward speed of 14 to 30.
                    FxSpark(card, (float)rnd.NextDouble() * W, H - 4, (float)(rnd.NextDouble() - 0.5) * 10, -14 - (float)rnd.NextDouble() * 16, 1.1f, rnd.NextDouble() < 0.5 ? new Color(1f, 0.55f, 0.15f, 0.8f) : new Color(1f, 0.85f, 0.35f, 0.8f), 2f, true); }
            }, 40);
        }
        // 소식 카드 — 방송 한 줄. tileColor=타일 빛깔, headRich=머리글, itemId가 있으면 타일 아이콘, chips=꼬리표, sh=응원 대상
        VisualElement NewsCard(string kind, Color c, string itemId, string headRich, IList<VisualElement> chips, Shout sh, bool big = false, bool broken = false, bool small = false, Color? tileColor = null) {
            // The tile colour falls back to the card colour when no tileColor is given.
            Color tc = tileColor ?? c;
            var card = new VisualElement();
            card.AddToClassList("shout");
            card.AddToClassList("nc");
            if (big) card.AddToClassList("nc-big");
            if (broken) card.AddToClassList("nc-broken");
            if (small) card.AddToClassList("nc-small");
            if (broken) NcFire(card);
            // Big cards get a border in the card colour at 70% alpha. Other cards get a faint
            // white border.
            card.style.borderLeftColor = card.style.borderRightColor = card.style.borderBottomColor = card.style.borderTopColor = big ? new Color(c.r, c.g, c.b, 0.7f) : new Color(1f, 1f, 1f, 0.14f);
            // A fixed dark slate is used when IsLight(c) is true. Otherwise the dark background is
            // blended 28% toward c.
            if (big) card.style.backgroundColor = IsLight(c) ? new Color(0.16f, 0.19f, 0.26f, 0.9f) : Color.Lerp(new Color(0.04f, 0.07f, 0.12f, 0.8f), c, 0.28f);
            var bar = new VisualElement();
            bar.AddToClassList("nc-bar");
            bar.style.backgroundColor = c;
            bar.pickingMode = PickingMode.Ignore;
            card.Add(bar);
            if (!string.IsNullOrEmpty(kind)) {
                var k = new Label(kind);
                k.AddToClassList("nc-kind");
                k.style.backgroundColor = KindColor(kind);
                k.pickingMode = PickingMode.Ignore;
                card.Add(k);
            }
            var tileWrap = new VisualElement();
            tileWrap.AddToClassList("nc-tilewrap");
            if (small) tileWrap.AddToClassList("nc-tilewrap-s");
            tileWrap.pickingMode = PickingMode.Ignore;
            if (big) { // 빛깔의 네온 — 타일 뒤에 퍼지는 글로우
                var bloom = new VisualElement();
                bloom.AddToClassList("nc-tileglow");
                bloom.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
                bloom.pickingMode = PickingMode.Ignore;
                tileWrap.Add(bloom);
            }
            var tile = new VisualElement();
            tile.AddToClassList("nc-tile");
            if (small) tile.AddToClassList("nc-tile-s");
            tile.style.backgroundColor = Color.Lerp(NcDark, tc, 0.22f);
            tile.style.borderLeftColor = tile.style.borderRightColor = tile.style.borderBottomColor = tile.style.borderTopColor = tc;
            // An icon is added only when the item id resolves in Items. It is 18 or 24 in size,
            // and half transparent on broken cards.
            if (!string.IsNullOrEmpty(itemId) && Items.Get(itemId) != null) { var ia = new ItemArt(itemId, small ? 18 : 24); ia.pickingMode = PickingMode.Ignore; if (broken) ia.style.opacity = 0.5f; tile.Add(ia); }
            tileWrap.Add(tile);
            card.Add(tileWrap);
            var col = new VisualElement();
            col.AddToClassList("shout-col");
            col.AddToClassList("nc-txt");
            col.pickingMode = PickingMode.Ignore;
            var head = new Label(headRich);
            head.AddToClassList("nc-head");
            if (small) head.AddToClassList("nc-head-s");
            head.pickingMode = PickingMode.Ignore;
            col.Add(head);
            // Small cards drop the chip row even when chips are supplied.
            if (!small && chips != null && chips.Count > 0) {
                var cr = new VisualElement();
                cr.AddToClassList("nc-chips");
                cr.pickingMode = PickingMode.Ignore;
                foreach (var ch in chips) cr.Add(ch);
                col.Add(cr);
            }
            card.Add(col);
            // Small cards get no cheer controls, so the later search for a "cheer" button can
            // return null.
            if (!small) AddCheer(card, sh, broken);
            // A card without an item id counts as Rarity.일반, so it never receives the artefact
            // treatment below.
            Rarity srr = string.IsNullOrEmpty(itemId) ? Rarity.일반 : Items.RarityOf(itemId);
            // This branch runs after the base card is built because it overwrites the colours set
            // earlier: background, border, bar, tile, kind badge and glow.
            if (!small && (srr == Rarity.아티팩트 || srr == Rarity.태초)) {
                card.AddToClassList("nc-art");
                Color ga = srr == Rarity.태초 ? new Color32(255, 90, 31, 255) : new Color32(8, 145, 178, 255);
                Color ga2 = srr == Rarity.태초 ? new Color32(255, 154, 90, 255) : new Color32(95, 216, 240, 255);
                card.style.backgroundColor = new Color(0.027f, 0.043f, 0.086f, 0.97f);
                card.style.borderLeftColor = card.style.borderRightColor = card.style.borderBottomColor = card.style.borderTopColor = new Color(ga2.r, ga2.g, ga2.b, 0.7f);
                bar.style.backgroundColor = ga;
                // The kind badge, if one was added, is relabelled with the rarity name and
                // recoloured.
                var kc = card.Q<Label>(null, "nc-kind");
                if (kc != null) { kc.text = Rarities.Name(srr); kc.style.backgroundColor = ga2; }
                // Only chips whose text equals the rarity name take the accent colour.
                card.Query<Label>(null, "nc-chip").ForEach(ch => {
                    if (ch.text == Rarities.Name(srr)) { ch.style.color = ga2; ch.style.borderLeftColor = ch.style.borderRightColor = ch.style.borderTopColor = ch.style.borderBottomColor = new Color(ga2.r, ga2.g, ga2.b, 0.6f); }
                });
                tile.style.borderLeftWidth = tile.style.borderRightWidth = tile.style.borderTopWidth = tile.style.borderBottomWidth = 2;
                tile.style.borderLeftColor = tile.style.borderRightColor = tile.style.borderTopColor = tile.style.borderBottomColor = ga2;
                tile.style.backgroundColor = Color.Lerp(NcDark, ga, 0.3f);
                // The glow created for big cards is reused. Other cards get a new glow inserted
                // first in the wrapper, so it sits behind the tile.
                var glowEl = tileWrap.Q<VisualElement>(null, "nc-tileglow");
                if (glowEl == null) { glowEl = new VisualElement(); glowEl.AddToClassList("nc-tileglow"); glowEl.pickingMode = PickingMode.Ignore; tileWrap.Insert(0, glowEl); } // 타일 빛
                glowEl.style.backgroundColor = new Color(ga2.r, ga2.g, ga2.b, 0.22f);
                // 푸른 배경 — 부드럽게 물결치는 draw
                var sky = new FxCanvas();
                card.Insert(0, sky);
                // Seeding from the card's hash gives each card its own star field, and that field
                // stays the same across repaints because the arrays are filled once.
                var st = new System.Random(card.GetHashCode());
                var stx = new float[40]; var sty = new float[40]; var stp = new float[40];
                for (int i = 0; i < 40; i++) { stx[i] = (float)st.NextDouble(); sty[i] = (float)st.NextDouble(); stp[i] = (float)st.NextDouble() * 6; }
                // skyT is shared with the loop below. Under Simple it keeps its creation time, so
                // the sky is painted once as a still frame.
                float skyT = Time.realtimeSinceStartup;
                sky.Draw = (p, W, H) => {
                    float now = skyT;
                    // 날실 — 느리게 흐르는 비단결 파도 (겹쳐 얇게 번짐)
                    for (int b = 0; b < 3; b++) for (int i = 0; i < 5; i++) {
                        p.fillColor = new Color(ga2.r, ga2.g, ga2.b, 0.08f * (1f - i / 5f));
                        p.BeginPath();
                        // The curve is sampled every 6 px and runs one step past W, so the right
                        // edge is covered.
                        for (float px = 0; px <= W + 6; px += 6) {
                            float y = H * 0.5f + Mathf.Sin(px / 40f + now * (0.6f + b * 0.2f) + b) * H * 0.17f + b * H * 0.07f + i * H * 0.07f;
                            if (px == 0) p.MoveTo(new Vector2(px, y)); else p.LineTo(new Vector2(px, y));
                        }
                        // Closing the path down to the bottom corners fills the whole area under
                        // the wave.
                        p.LineTo(new Vector2(W + 6, H)); p.LineTo(new Vector2(0, H)); p.ClosePath(); p.Fill();
                    }
                    // 성단 — 반짝임
                    for (int i = 0; i < 40; i++) {
                        // Twinkle brightness varies between 0.3 and 1 with a 2-radian-per-second
                        // phase per star.
                        float tw = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(now * 2f + stp[i]));
                        p.fillColor = new Color(1f, 1f, 1f, 0.85f * tw);
                        FxRect(p, stx[i] * W, sty[i] * H, 1.5f, 1.5f);
                    }
                };
                var rings = new VisualElement[3];
                for (int i = 0; i < 3; i++) { // 타일에서 퍼져나가는 숨결
                    var ring = new VisualElement();
                    ring.AddToClassList("nc-ring");
                    ring.pickingMode = PickingMode.Ignore;
                    ring.style.borderLeftColor = ring.style.borderRightColor = ring.style.borderBottomColor = ring.style.borderTopColor = ga2;
                    // Each ring is inserted at index 0, so the rings end up before the glow and
                    // tile and are drawn behind them.
                    tileWrap.Insert(0, ring);
                    rings[i] = ring;
                }
                if (Simple) { sky.MarkDirtyRepaint(); }
                else FxLoop(card, t => {
                    skyT = t;
                    sky.MarkDirtyRepaint();
                    for (int i = 0; i < 3; i++) {
                        // Each ring repeats over 2.4 s, staggered by 0.8 s, so the three rings are
                        // a third of a cycle apart. At t=1, ring 0 has p2≈0.42, which gives scale
                        // 1.375 and opacity 0.47.
                        float p2 = ((t + i * 0.8f) % 2.4f) / 2.4f;
                        rings[i].style.scale = new StyleScale(new Scale(new Vector2(1 + 0.9f * p2, 1 + 0.9f * p2)));
                        rings[i].style.opacity = 0.8f * (1f - p2);
                    }
                    glowEl.style.opacity = 0.75f + 0.25f * Mathf.Sin(t * 2.6f);
                }, 40);
            }
            // Cards for Rarity.스페셜 items re-apply Rarities.Color(Rarity.스페셜) every 66 ms to the
            // bar, tile, glow, matching chips and, on big cards, the frame.
            if (!string.IsNullOrEmpty(itemId) && Items.RarityOf(itemId) == Rarity.스페셜)
            {
                var glowEl = tileWrap.Q<VisualElement>(null, "nc-tileglow");
                var rchips = new List<Label>();
                // Chips are matched only once, by an inline text colour equal to c. That inline
                // colour is replaced on the first tick, so matching later would find none.
                if (chips != null) foreach (var ce in chips) if (ce is Label ll && ll.style.color.value == c) rchips.Add(ll); // 카드 빛깔 꼬리표 = 무지개색 배지
                IVisualElementScheduledItem rj = null;
                // rj is declared before Execute so the closure can pause its own job once the card
                // has left its panel.
                rj = card.schedule.Execute(() => {
                    if (card.panel == null) { rj.Pause(); return; }
                    Color rc = Rarities.Color(Rarity.스페셜);
                    bar.style.backgroundColor = rc;
                    Rarities.RainbowBorder(tile);
                    tile.style.backgroundColor = Color.Lerp(NcDark, rc, 0.22f);
                    if (big) {
                        card.style.borderLeftColor = card.style.borderRightColor = card.style.borderBottomColor = card.style.borderTopColor = new Color(rc.r, rc.g, rc.b, 0.7f);
                        card.style.backgroundColor = Color.Lerp(new Color(0.04f, 0.07f, 0.12f, 0.8f), rc, 0.28f);
                    }
                    if (glowEl != null) glowEl.style.backgroundColor = new Color(rc.r, rc.g, rc.b, 0.35f);
                    foreach (var ch in rchips) { ch.style.color = rc; ch.style.borderLeftColor = ch.style.borderRightColor = ch.style.borderTopColor = ch.style.borderBottomColor = new Color(rc.r, rc.g, rc.b, 0.6f); }
                }).Every(66);
            }
            // This block adds a light sweep and a pulsing cheer button to big cards outside
            // history and Simple mode.
            if (big && !Simple && !_historyMode) {
                var sweep = new VisualElement();
                sweep.AddToClassList("nc-sweep");
                sweep.pickingMode = PickingMode.Ignore;
                card.Add(sweep);
                var cheer = card.Q<Button>(null, "cheer");
                float t0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem job = null;
                var cid = sh != null ? sh.id : null;
                job = card.schedule.Execute(() => {
                    if (card.panel == null) { job.Pause(); return; }
                    float t = Time.realtimeSinceStartup - t0;
                    float W = card.layout.width;
                    if (W <= 0) return;
                    // Each sweep cycle lasts 2.6 s. The sweep crosses in the first 45% of the
                    // cycle and then waits at the far side. With W=300 and ph=0.225, left = -70 +
                    // 390 × 0.5 = 125.
                    float ph = (t % 2.6f) / 2.6f;
                    sweep.style.left = -70 + (W + 90) * Mathf.Clamp01(ph / 0.45f);
                    // The sweep hides after 7.8 s, which is three full passes.
                    sweep.style.display = t < 7.8f ? DisplayStyle.Flex : DisplayStyle.None;
                    if (cheer != null) {
                        // hi is true once this shout's id is in _cheerDone. A card with no shout
                        // never counts as cheered.
                        bool hi = cid != null && _cheerDone.Contains(cid);
                        // Until the shout is cheered, and for at most 20 s, the button scales
                        // between 1 and 1.08 and its gold border alpha moves between 0.4 and 1.
                        if (!hi && t < 20) {
                            float pp = 0.5f + 0.5f * Mathf.Sin(t * 4.5f);
                            float sc = 1f + 0.08f * pp;
                            cheer.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                            cheer.style.borderLeftColor = cheer.style.borderRightColor = cheer.style.borderTopColor = cheer.style.borderBottomColor = new Color(1f, 0.85f, 0.3f, 0.4f + 0.6f * pp);
                        } else {
                            cheer.style.scale = new StyleScale(new Scale(Vector2.one));
                            // The border is reset to faint white only if the shout was not
                            // cheered, so any styling set elsewhere for a cheered button stays.
                            if (!hi) cheer.style.borderLeftColor = cheer.style.borderRightColor = cheer.style.borderTopColor = cheer.style.borderBottomColor = new Color(1, 1, 1, 0.3f);
                        }
                    }
                    // The job stops itself after 20 s, which leaves the last reset in place.
                    if (t > 20) job.Pause();
                }).Every(33);
            }
            // Cards built in history or Simple mode skip the entrance, and those skipped cards
            // keep full opacity because it is only zeroed here.
            if (!_historyMode && !Simple) {
                float e0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem ej = null;
                card.style.opacity = 0;
                ej = card.schedule.Execute(() => {
                    // The entrance takes 0.28 s. f goes from 0 to 1 and drives the opacity, a 10
                    // px upward slide and the scale.
                    float f = Mathf.Clamp01((Time.realtimeSinceStartup - e0) / 0.28f);
                    // The scale overshoots midway: at f=0.5 it is 0.98 × 1.06 ≈ 1.04 before it
                    // settles to 1.
                    float bounce = 1f + 0.06f * Mathf.Sin(f * Mathf.PI); // 착- (오버슈트)
                    float s = Mathf.Lerp(0.96f, 1f, f) * bounce;
                    card.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                    card.style.translate = new StyleTranslate(new Translate(0, (1f - f) * 10f));
                    card.style.opacity = f;
                    // At the end the exact final values are set and the job pauses, so no rounding
                    // is left in scale, position or opacity.
                    if (f >= 1f) { card.style.scale = new StyleScale(new Scale(Vector2.one)); card.style.translate = new StyleTranslate(new Translate(0f, 0f)); card.style.opacity = 1f; ej.Pause(); }
                }).Every(16);
            }
            return card;
        }
    }
}
