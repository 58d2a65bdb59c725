/*
 * Drives the world-raid status shown among the dungeon tabs, the three-card chest pick popup, and
 * the quest-reward flight into the bag button. Raid updates arrive as JSON in OnRaid and are
 * stored in _raid, which RaidTab reads to label its button. A pick runs in order: Pick3Flip
 * reveals a card, Pick3Bio counts reveals until all are up, Pick3Select highlights one,
 * Pick3Resolve plays the server's result, and Pick3Close tears the popup down. These steps share
 * the _pick3* fields, and nulling _pick3 makes the guarded ones do nothing. Most motion runs
 * through Anim, a 16 ms scheduled tick; QfxMark records where a quest was stamped so QuestFx can
 * later fly its gifts from there.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// When no dungeon list is loaded the raid tab index falls back to 3; otherwise it sits
        /// right after the last dungeon tab.
        /// </summary>
        int RaidTabIndex => _s.dungeon?.list == null ? 3 : _s.dungeon.list.Length;
        /// <summary>
        /// A payload that fails to parse or parses to null is dropped and the previous _raid stays
        /// in place. Otherwise the raid bar is refreshed, and the sheet is rebuilt only if it is
        /// currently showing the raid tab (_dgTab 2, the value RaidTab sets).
        /// </summary>
        void OnRaid(string raw)
        {
            RaidView d;
            try { d = JsonUtility.FromJson<RaidView>(raw); } catch { return; }
            if (d == null) return;
            _raid = d; RefreshRaidBar();
            if (_sheetTitleText == "던전" && _dgTab == 2) OpenDungeons();
        }
        /// <summary>
        /// Formats the time left until untilMs, a UTC Unix-millisecond instant, clamping past times
        /// to zero. Example: 90,061,000 ms left is 1 day 1 h 1 min, giving "1일 1시간"; 3,700,000 ms
        /// gives "1시간 1분"; anything under a minute, including an expired time, shows "1분".
        /// </summary>
        static string RaidLeftText(long untilMs)
        {
            var t = TimeSpan.FromMilliseconds(Math.Max(0, untilMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            if (t.TotalDays >= 1) return ((int)t.TotalDays) + "일 " + t.Hours + "시간";
            if (t.TotalHours >= 1) return t.Hours + "시간 " + t.Minutes + "분";
            return Math.Max(1, t.Minutes) + "분";
        }
        /// <summary>
        /// Values under 10,000 keep full digits with group separators; up to a million they become
        /// thousands with one decimal (12,345 → "12.3k"); from a million on, millions (2,500,000 →
        /// "2.5M").
        /// </summary>
        static string RaidShort(long v) => v < 1000000 ? (v < 10000 ? v.ToString("N0") : (v / 1e3f).ToString("0.#") + "k") : (v / 1e6f).ToString("0.#") + "M";
        /// <summary>
        /// While the raid is alive the label shows remaining HP as a rounded percent (2,500 of
        /// 10,000 → "25%"), with hpMax floored at 1 so a zero maximum cannot divide by zero.
        /// Clicking selects tab 2 and raid entry 0, then rebuilds the sheet.
        /// </summary>
        Button RaidTab()
        {
            bool alive = _raid != null && _raid.alive;
            var b = DungeonTabButton("raid", "월드 레이드", alive ? Mathf.RoundToInt(100f * _raid.hp / Mathf.Max(1, _raid.hpMax)) + "%" : "잠듦", _raidSel == 0, () => { _dgTab = 2; _raidSel = 0; OpenDungeons(); }, alive ? "dg-tab-b-raid" : null);
            b.AddToClassList("dg-tab-raid");
            b.style.marginRight = 0;
            return b;
        }

        /// <summary>
        /// Only a card whose userData is still null can start a flip; setting it to false at once
        /// makes repeat taps during the animation return early. The code treats a string userData
        /// as a fully revealed card (see Pick3Select and Pick3Resolve). Tier is the rarity clamped
        /// to 0..6, and in Simple mode the face appears at once with no effects.
        /// </summary>
        void Pick3Flip(VisualElement over, VisualElement row, int i)
        {
            if (_pick3 == null || !_pick3Ready || _pick3Done) return;
            var card = _pick3Cards[i];
            if (card.userData != null) return;
            card.userData = false;
            string id = _pick3Cands[i];
            var rar = Items.RarityOf(id);
            int tier = Mathf.Clamp((int)rar, 0, 6);
            var c = Rarities.Color(rar);
            if (Simple) {
                Pick3ShowFront(card, id);
                Pick3Bio();
                return;
            }
            // Seconds the reveal lasts, indexed by tier: 1 s for tier 0 up to 4 s for tier 6.
            float[] hold = { 1f, 1.2f, 1.6f, 2f, 2.6f, 3.2f, 4f };
            // Colour ladder the card climbs during the hold: step 0 is pale, steps 1 to 5 use the
            // colours of those rarities, and step 6 uses the card's own rarity colour. For tier 3
            // there are four steps: pale, then the rarity 1, 2 and 3 colours.
            var steps = new Color[tier + 1];
            for (int s2 = 0; s2 <= tier; s2++)
                steps[s2] = s2 == 0 ? new Color(0.92f, 0.94f, 0.97f) : s2 >= 6 ? c : Rarities.Color((Rarity)s2);
            var center = over.WorldToLocal(card.worldBound.center);
            var fx = new VisualElement(); fx.AddToClassList("p3-fx"); fx.pickingMode = PickingMode.Ignore;
            // The effect layer goes just before the card row in the overlay, so glow and particles
            // draw behind the cards.
            over.Insert(over.IndexOf(row), fx);
            var glow = new Glow(steps[0], 0.6f);
            glow.pickingMode = PickingMode.Ignore;
            glow.style.position = Position.Absolute;
            // The glow is placed 170 units up and left of the card's centre, in overlay
            // coordinates.
            glow.style.left = center.x - 170f; glow.style.top = center.y - 170f;
            glow.style.opacity = 0f;
            fx.Add(glow);
            // Seeding with the id's hash gives every card showing the same item id the same crack
            // pattern within a run.
            var cracks = new CardCracks(new System.Random(id.GetHashCode()));
            cracks.pickingMode = PickingMode.Ignore;
            card.Add(cracks);
            // Clips the cracks to the card's bounds.
            card.style.overflow = Overflow.Hidden;
            // Tiers 4 and up darken the backdrop, and tier 5 and up darken it almost to black.
            if (tier >= 4 && _pick3Dim != null)
                _pick3Dim.style.backgroundColor = tier >= 5 ? new Color(0f, 0f, 0f, 0.97f) : new Color(0.016f, 0.024f, 0.047f, 0.94f);
            var rnd = new System.Random();
            // Each tick rebuilds the card face for step s = floor(t × (tier+1)), capped at tier.
            // For tier 3, t 0.3 gives 1.2, so step 1; t 1.0 gives 4, capped to 3.
            Anim(card, hold[tier], 0f, t => {
                int s = (int)(t * (tier + 1));
                if (s > tier) s = tier;
                var col = steps[s];
                card.Clear();
                var front = new VisualElement();
                front.AddToClassList("p3-front");
                front.style.backgroundColor = s == 0 ? new Color(0.06f, 0.07f, 0.09f) : new Color(0.95f, 0.96f, 0.98f);
                if (s > 0) {
                    var art = new ItemArt(id, 50f);
                    art.pickingMode = PickingMode.Ignore;
                    front.Add(art);
                }
                // The question-mark icon shows only on the step-0 face.
                var qm = new Icon(IconKind.Quest, 30f); qm.Tint = new Color(1f, 0.094f, 0.408f);
                qm.style.display = s == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                qm.pickingMode = PickingMode.Ignore;
                front.Add(qm);
                // The thumbnail holder starts as a 32-unit square centred on (44, 44) and stays
                // hidden on step 0.
                var thumb = new VisualElement();
                thumb.pickingMode = PickingMode.Ignore;
                thumb.style.display = s == 0 ? DisplayStyle.None : DisplayStyle.Flex;
                thumb.style.position = Position.Absolute;
                thumb.style.left = 44f; thumb.style.top = 44f;
                thumb.style.width = 32f; thumb.style.height = 32f;
                var chunk = new VisualElement();
                chunk.pickingMode = PickingMode.Ignore;
                chunk.style.position = Position.Absolute;
                chunk.style.width = 1f; chunk.style.height = 1f;
                chunk.style.opacity = 0f;
                thumb.Add(chunk);
                front.Add(thumb);
                card.Add(front);
                // Clear() took the cracks off as well, so they go back on top of the new face.
                card.Add(cracks);
                glow.Tint = col;
                // Crack growth follows overall progress t, not the step.
                cracks.Grow = t;
                // From step 1 on, the face is tinted to 22% of the step colour; steps 0 and 1 stop
                // here with no further motion.
                if (s > 0) front.style.backgroundColor = col * 0.22f;
                if (s <= 1) return;
                // g measures how far up the ladder the card is: ((s−1)/tier)^1.6. For tier 6 at
                // step 6 that is (5/6)^1.6 ≈ 0.75, so k = min(1, 0.75 × 1.8) = 1 and the face is
                // fully blended toward the light colour.
                float g = Mathf.Pow((s - 1f) / tier, 1.6f);
                float k = Mathf.Min(1f, g * 1.8f);
                front.style.backgroundColor = Color.Lerp(col * (0.22f + 0.04f * tier), s == 0 ? new Color(0.06f, 0.07f, 0.09f) : new Color(0.95f, 0.96f, 0.98f), k);
                // The question mark turns one full revolution per step and fades as k rises.
                qm.style.rotate = new StyleRotate(new Rotate(Angle.Degrees((s - 1) * 360f)));
                qm.style.opacity = 1f - k;
                // The thumbnail grows from 32 to 52 units with g. Its spin th is smoothstep(g)
                // turns multiplied by the step number.
                float size = Mathf.Lerp(32f, 52f, g);
                float th = g * g * (3f - 2f * g) * s;
                // Shifting left and top by half the size keeps the thumbnail centred on (44, 44);
                // at size 52 it sits at 18.
                thumb.style.left = 44f - size / 2f; thumb.style.top = 44f - size / 2f;
                thumb.style.width = size; thumb.style.height = size;
                thumb.style.scale = new StyleScale(new Scale(new Vector2(Mathf.Lerp(1f, 1.15f, g), Mathf.Lerp(1f, 1.15f, g))));
                thumb.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(th * 360f)));
                if (g > 0.92f) {
                    float sg = (g - 0.92f) / 0.08f;
                    chunk.style.left = (size - 1f) / 2f; chunk.style.top = (size - 1f) / 2f;
                    chunk.style.width = 1f + 51f * sg; chunk.style.height = 1f + 51f * sg;
                    chunk.style.opacity = 1f;
                    chunk.style.backgroundColor = new Color(0.95f, 0.96f, 0.98f);
                    return;
                }
                // A 16×2 bar turned 90° sits centred in the thumbnail and fades as 1 − 1.6g, so it
                // is gone once g reaches 0.625.
                chunk.style.left = (size - 16f) / 2f; chunk.style.top = (size - 2f) / 2f;
                chunk.style.width = 16f; chunk.style.height = 2f;
                chunk.style.backgroundColor = new Color(0.95f, 0.96f, 0.98f);
                chunk.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(90f)));
                chunk.style.opacity = 1f - g * 1.6f;
            }, () => {
                // The hold ends on the real face, which marks the card as flipped.
                Pick3ShowFront(card, id);
                Pick3Bio();
                // Falling particles accompany only tier 2 and up.
                if (tier >= 2) Pick3Rain(fx, tier, c);
                var flash = new VisualElement();
                flash.pickingMode = PickingMode.Ignore;
                flash.style.position = Position.Absolute;
                flash.style.left = 350f; flash.style.top = 350f;
                flash.style.width = 20f; flash.style.height = 20f;
                // The flash is the rarity colour moved 55% of the way to white, with opacity
                // scaled by its brightest channel. Example: (0.2, 0.4, 1.0) becomes (0.64, 0.73,
                // 1.0) at alpha 0.95.
                float hot = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                flash.style.backgroundColor = new Color(c.r + 0.55f * (1 - c.r), c.g + 0.55f * (1 - c.g), c.b + 0.55f * (1 - c.b), 0.95f * hot);
                fx.Add(flash);
                // The flash lasts 0.4 s plus 0.04 s per tier, scaling from 1 to 91 + 25 × tier
                // (241 at tier 6) while fading out, and is detached when it finishes.
                Anim(flash, 0.4f + tier * 0.04f, 0f, t => {
                    float sc = 1f + (90f + tier * 25f) * Mathf.Pow(t, 0.7f);
                    flash.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                    flash.style.left = 350f - 10f * sc; flash.style.top = 350f - 10f * sc;
                    flash.style.opacity = 1f - t;
                }, () => flash.RemoveFromHierarchy());
            });
        }
        /// <summary>
        /// Spawns 24 particles for tiers below 5, 40 for tier 5 and 60 for tier 6, spread across a
        /// field at least 380×640. Tier 6 cycles the rainbow colours, tier 5 alternates pink and
        /// white, and lower tiers use gold.
        /// </summary>
        void Pick3Rain(VisualElement fx, int tier, Color c)
        {
            int n = tier >= 6 ? 60 : tier >= 5 ? 40 : 24;
            var rnd = new System.Random();
            float fw = Mathf.Max(380f, _root.layout.width), fh = Mathf.Max(640f, _root.layout.height);
            var ps = new VisualElement[n];
            var x0 = new float[n]; var dur = new float[n]; var ph = new float[n];
            for (int i = 0; i < n; i++) {
                var p = new VisualElement();
                p.AddToClassList("wow-p");
                float s = 2f + (float)rnd.NextDouble() * 3f;
                p.style.width = s; p.style.height = s;
                p.pickingMode = PickingMode.Ignore;
                p.style.backgroundColor = tier >= 6 ? RainbowCols[i % 6] : tier >= 5 ? (i % 2 == 0 ? new Color(1f, 0.48f, 0.69f) : Color.white) : new Color(1f, 0.85f, 0.3f);
                x0[i] = (float)rnd.NextDouble() * fw;
                // Each particle takes 1.5 to 3 s to fall and has a random phase for its ±8
                // sideways sway.
                dur[i] = 1.5f + (float)rnd.NextDouble() * 1.5f;
                ph[i] = (float)rnd.NextDouble() * 6f;
                p.style.top = -10f;
                fx.Add(p);
                ps[i] = p;
            }
            // The rain starts 0.3 s after the call; earlier ticks return early.
            float t0 = Time.realtimeSinceStartup + 0.3f;
            IVisualElementScheduledItem job = null;
            job = fx.schedule.Execute(() => {
                // The job pauses itself once the effect layer is detached, so it never updates
                // orphaned elements.
                if (fx.panel == null) { job.Pause(); return; }
                float dt = Time.realtimeSinceStartup - t0;
                if (dt < 0) return;
                bool any = false;
                for (int i = 0; i < n; i++) {
                    float a = dt / dur[i];
                    // A finished particle is hidden rather than removed; the job pauses once every
                    // particle has finished.
                    if (a >= 1f) { ps[i].style.opacity = 0f; continue; }
                    any = true;
                    ps[i].style.left = x0[i] + Mathf.Sin(a * 6 + ph[i]) * 8f;
                    // Each particle falls from 10 above the field to 10 below it while fading as 1
                    // − a².
                    ps[i].style.top = -10f + a * (fh + 20f);
                    ps[i].style.opacity = 1f - a * a;
                }
                if (!any) job.Pause();
            }).Every(16);
        }
        // One more card is face up. Once every card is, the player may pick one.
        void Pick3Bio()
        {
            if (_pick3 == null || _pick3Done) return;
            // The count rises by one per call, so it relies on each card reaching this method only
            // once; Pick3Flip's userData guard provides that.
            _pick3Flipped++;
            if (_pick3Flipped < _pick3Cards.Length) { _pick3Hint.text = "남은 카드도 눌러 확인하세요"; return; }
            _pick3AllUp = true;
            _pick3Cap.text = "하나를 고르세요";
            _pick3Hint.text = "고른 카드로 [이걸로!]를 누르세요";
        }
        void Pick3Select(int i)
        {
            // Selection is refused until every card is up, and after the choice has been sent or
            // resolved.
            if (_pick3 == null || _pick3Done || _pick3Sent || !_pick3AllUp) return;
            if (!(_pick3Cards[i].userData is string)) return; // 뒤집힌 카드만
            _pick3Sel = i;
            // The chosen card is lifted by 10 units and scaled to 1.1; every other card is reset,
            // so re-choosing simply moves the highlight.
            for (int k = 0; k < _pick3Cards.Length; k++) {
                bool sel = k == i;
                var c = _pick3Cards[k];
                c.style.scale = new StyleScale(new Scale(new Vector2(sel ? 1.1f : 1f, sel ? 1.1f : 1f)));
                c.style.translate = new StyleTranslate(new Translate(0, sel ? -10 : 0));
            }
            _pick3Ok.style.display = DisplayStyle.Flex;
            _pick3Ok.SetEnabled(true);
            _pick3Hint.text = "";
        }
        /// <summary>
        /// Applies the server's pick result. The chat line is written even if the popup is gone (a
        /// null candidate list prints as empty), and in that case a toast stands in for the
        /// animation.
        /// </summary>
        void Pick3Resolve(Pick3Done r)
        {
            var rar = Items.RarityOf(r.reward);
            var col = Rarities.Color(rar);
            string reward = Items.NameOf(r.reward);
            Sys(Items.NameOf(_pick3Chest) + "에서 " + reward + Josa.Eul(reward) + " 골랐습니다. (후보: " + string.Join(" · ", Array.ConvertAll(r.cands ?? new string[0], Items.NameOf)) + ")");
            if (_pick3 == null || _pick3Cards == null) { Toast(reward, Rarities.Name(rar), true, col, r.reward, -1); return; };
            // Setting both flags blocks any further flips or selections while the result plays.
            _pick3Done = true; _pick3Sent = true;
            // The server's index is clamped into the card range.
            int wi = Mathf.Clamp(r.i, 0, _pick3Cards.Length - 1);
            if (!(_pick3Cards[wi].userData is string)) Pick3ShowFront(_pick3Cards[wi], r.reward); // 아직 안 뒤집힌 카드면 앞면을 보여준다
            var win = _pick3Cards[wi];
            float fw = win.parent.layout.width;
            // cx is the horizontal shift that centres the winner in its row. Example: row 300
            // wide, card at x 200 and 80 wide gives 150 − 240 = −90.
            float cx = fw / 2f - (win.layout.x + win.layout.width / 2f);
            for (int i = 0; i < _pick3Cards.Length; i++) { // ① 나머지 카드 퇴장
                var c = _pick3Cards[i];
                if (i == wi) continue;
                // Losing cards and their children stop taking input before they fade and drop 40
                // units over 0.6 s.
                c.pickingMode = PickingMode.Ignore;
                foreach (var ch in c.Children()) ch.pickingMode = PickingMode.Ignore;
                if (Simple) { c.style.opacity = 0f; continue; }
                Anim(c, 0.6f, 0f, t => {
                    c.style.opacity = 1 - t;
                    c.style.translate = new StyleTranslate(new Translate(0, 40 * t));
                });
            }
            if (Simple) {
                win.style.translate = new StyleTranslate(new Translate(cx, -4f)); // 바로 서
                win.style.scale = new StyleScale(new Scale(new Vector2(1.3f, 1.3f)));
            } else { // ② 선택 — 앞으로 솟는다
                // After 0.35 s the winner eases (cubic out) from its selected pose (scale 1.1,
                // lifted 10) to the row centre at scale 1.3 and lift 4, the same end state Simple
                // mode sets directly.
                Anim(win, 0.5f, 0.35f, t => {
                    float e = 1 - Mathf.Pow(1 - t, 3);
                    win.style.translate = new StyleTranslate(new Translate(cx * e, -10 + 6 * e));
                    float s = 1.1f + 0.2f * e;
                    win.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                });
            }
            _pick3Cap.text = "획득!";
            _pick3Cap.style.color = col;
            _pick3Cap.style.fontSize = 24;
            _pick3Sub.style.visibility = Visibility.Hidden;
            _pick3Hint.text = "";
            // The caption shrinks from 1.6× to 1× and stays hidden for the first 5% of the pop.
            if (!Simple) Anim(_pick3Cap, 0.35f, 0.35f, t => { // ③ 캡션 팝
                float e = 1 - Mathf.Pow(1 - t, 3);
                float s = 1.6f - 0.6f * e;
                _pick3Cap.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                _pick3Cap.style.opacity = t < 0.05f ? 0f : 1f;
            });
            _pick3Ok.text = "눌러서 닫기"; // ④ 확인 → 닫기
            _pick3Ok.RemoveFromClassList("p3-ok");
            _pick3Ok.AddToClassList("reel-skip");
            _pick3Ok.AddToClassList("reel-skip-close");
            _pick3Ok.SetEnabled(true);
            _pick3Ok.pickingMode = PickingMode.Ignore;
            _pick3Ok.style.display = DisplayStyle.Flex;
            _pick3Ok.style.marginTop = 46;
            if (!Simple && WowOfRarity(rar) > 0) {
                var o = new VisualElement();
                o.style.position = Position.Absolute;
                o.style.width = 2; o.style.height = 2;
                o.pickingMode = PickingMode.Ignore;
                // A 2×2 anchor is placed at the row's horizontal centre, where the winner ends up,
                // for Celebrate to emit from.
                o.style.left = fw / 2f - 1f; o.style.top = win.layout.y + win.layout.height / 2f - 4f;
                win.parent.Add(o);
                Celebrate(WowOfRarity(rar), col, o);
                // The rays are inserted into the root just before the popup, and the wow layer is
                // raised to the front.
                if (_wowRays != null) _root.Insert(_root.IndexOf(_pick3), _wowRays);
                _wow?.BringToFront();
            }
        }
        /// <summary>
        /// Nulling _pick3 is what makes the other pick methods' guards return, so late callbacks
        /// after closing do nothing.
        /// </summary>
        void Pick3Close()
        {
            if (_pick3 == null) return;
            _pick3.RemoveFromHierarchy();
            _pick3 = null; _pick3Cards = null; _pick3Dim?.RemoveFromHierarchy(); _pick3Dim = null;
            CloseWow();
        }
        /// <summary>
        /// Runs step(u) every 16 ms with u going from 0 to 1 over dur seconds (floored at 1 ms).
        /// Time is counted from the first tick, so a delay set with StartingIn postpones the start
        /// without eating into the duration. The last tick calls step(1) and then done. If the
        /// element leaves its panel the job pauses and done is never called.
        /// </summary>
        void Anim(VisualElement el, float dur, float delay, Action<float> step, Action done = null)
        {
            float t0 = -1;
            IVisualElementScheduledItem job = null;
            job = el.schedule.Execute(() => {
                if (el.panel == null) { job.Pause(); return; }
                if (t0 < 0) t0 = Time.realtimeSinceStartup;
                float u = Mathf.Clamp01((Time.realtimeSinceStartup - t0) / Mathf.Max(0.001f, dur));
                step(u);
                if (u >= 1f) { job.Pause(); done?.Invoke(); }
            }).Every(16);
            if (delay > 0) job.StartingIn((long)(delay * 1000f));
        }
        void QfxMark(VisualElement target, bool cell = false) {
            // An element that has not been laid out yet (NaN width) leaves the previous mark
            // untouched.
            if (target == null || float.IsNaN(target.worldBound.width)) return;
            _qfxRect = target.worldBound;
            _qfxAt = Time.realtimeSinceStartup;
            _qfxCell = cell;
        }
        /// <summary>
        /// A mark counts only within 12 seconds of QfxMark and never in Simple mode.
        /// </summary>
        bool QfxReady() => !Simple && _root != null && Time.realtimeSinceStartup - _qfxAt <= 12f;
        /// <summary>
        /// The mark is consumed (_qfxAt = −10) as soon as the first checks pass, so a missing or
        /// unlaid-out bag button still uses it up. Timeline: the stamp slams in over 0.26 s, the
        /// bag chip fades in from 0.32 s, gift i departs at 0.5 + 0.45i s and flies for 0.72 s, and
        /// its caption rises for 1.1 s. With 3 gifts, end = 0.5 + 0.9 + 0.72 + 1.1 = 3.22 s.
        /// </summary>
        bool QuestFx(string stampText, List<(string id, int n, string label, bool bonus)> gifts) // 스탬프 → 가방 3단계 연출. 성공 시 true
        {
            if (Simple || _root == null || Time.realtimeSinceStartup - _qfxAt > 12f || gifts == null || gifts.Count == 0) return false;
            _qfxAt = -10f;
            var bagBtn = _root.Q("btn-bag");
            if (bagBtn == null || float.IsNaN(bagBtn.worldBound.width) || bagBtn.worldBound.width <= 0) return false;
            var src = _qfxRect;
            var lay = new VisualElement { pickingMode = PickingMode.Ignore }; // 전용 층: replica 가 이벤트를 삼키지 않도록
            lay.style.position = Position.Absolute;
            lay.style.left = 0; lay.style.top = 0; lay.style.right = 0; lay.style.bottom = 0;
            _root.Add(lay);
            var st = new Label(stampText);
            st.AddToClassList("qfx-stamp");
            if (_qfxCell) st.AddToClassList("qfx-stamp-s");
            st.pickingMode = PickingMode.Ignore;
            // In cell mode the stamp is 40×20 and centred on the marked rect; otherwise it is
            // 64×28 and placed 86 units in from the rect's right edge.
            float sw = _qfxCell ? 40f : 64f, shh = _qfxCell ? 20f : 28f;
            var sp = _qfxCell ? new Vector2(src.center.x - sw / 2f, src.center.y - shh / 2f) : new Vector2(src.xMax - 64f - 22f, src.center.y - 14f);
            st.style.left = sp.x; st.style.top = sp.y;
            st.style.width = sw; st.style.height = shh; st.style.opacity = 0f;
            lay.Add(st);
            var bagRect = bagBtn.worldBound;
            // The target point is the bag button's horizontal centre, 40% of the way down its
            // height.
            var bc = new Vector2(bagRect.center.x, bagRect.yMin + bagRect.height * 0.4f);
            var chip = new VisualElement();
            chip.AddToClassList("qfx-bag"); chip.pickingMode = PickingMode.Ignore;
            chip.style.left = bc.x - 22f; chip.style.top = bc.y - 22f; chip.style.opacity = 0f;
            var bi = new Icon(IconKind.Inventory, 22f); bi.Tint = new Color32(43, 51, 61, 255);
            bi.pickingMode = PickingMode.Ignore; chip.Add(bi);
            lay.Add(chip);
            var flies = new List<(VisualElement replica, Label cap, float delay, bool bonus)>();
            for (int i = 0; i < gifts.Count; i++) {
                var g = gifts[i];
                // Gold flies as a coin and anything else as its item art, both 30 units across.
                var rep = g.id == "gold" ? GoldCoin(30f) : new ItemArt(g.id, 30f);
                rep.pickingMode = PickingMode.Ignore;
                rep.style.position = Position.Absolute; rep.style.opacity = 0f;
                lay.Add(rep);
                var cap = new Label(g.label);
                cap.AddToClassList("qfx-cap");
                if (g.bonus) cap.AddToClassList("qfx-cap-x");
                cap.pickingMode = PickingMode.Ignore;
                cap.style.opacity = 0f;
                lay.Add(cap);
                flies.Add((rep, cap, 0.5f + i * 0.45f, g.bonus));
            }
            float end = 0.5f + (gifts.Count - 1) * 0.45f + 0.72f + 1.1f;
            var from = new Vector2(sp.x + sw / 2f, sp.y);
            var rnd = new System.Random(); bool dusted = false;
            var bumps = new HashSet<int>();
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            job = lay.schedule.Execute(() => {
                float dt = Time.realtimeSinceStartup - t0;
                // The effect removes its own layer once end is passed or the layer is detached.
                if (dt > end || lay.panel == null) { job?.Pause(); lay.RemoveFromHierarchy(); return; }
                float sA = Mathf.Clamp01(dt / 0.26f);
                // The stamp scales from 2.6 down to 0.92 over the first 70% of its 0.26 s slam,
                // then settles at 1. It fades in by 0.13 s and fades out over the last 0.5 s.
                float sS = sA < 0.7f ? Mathf.Lerp(2.6f, 0.92f, sA / 0.7f) : Mathf.Lerp(0.92f, 1f, (sA - 0.7f) / 0.3f);
                st.style.scale = new StyleScale(new Scale(new Vector2(sS, sS)));
                st.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(-14f)));
                st.style.opacity = Mathf.Clamp01(sA / 0.5f) * Mathf.Clamp01((end - dt) / 0.5f);
                // At the moment of impact, 12 dust sparks are thrown once.
                if (!dusted && dt >= 0.26f) { // 쾅 — 먼지
                    dusted = true;
                    for (int d = 0; d < 12; d++) {
                        float an = (float)rnd.NextDouble() * Mathf.PI * 2f;
                        float spd = 30f + (float)rnd.NextDouble() * 40f;
                        FxSpark(lay, sp.x + sw / 2f, sp.y + shh / 2f, Mathf.Cos(an) * spd, Mathf.Sin(an) * spd * 0.6f + 8f, 0.5f, new Color(0.72f, 0.64f, 0.54f, 0.9f), 4f, true);
                    }
                }
                float cIn = Mathf.Clamp01((dt - 0.32f) / 0.2f), cOut = Mathf.Clamp01((end - dt) / 0.35f);
                chip.style.opacity = cIn * cOut;
                float cE = Mathf.Lerp(0.5f, 1f, 1f - Mathf.Pow(1f - cIn, 3));
                float cBump = 0f;
                // For 0.25 s after each gift lands, the chip gets a sine pulse of up to +28%
                // scale; overlapping pulses take the larger value.
                foreach (var fl in flies) { float dd = dt - (fl.delay + 0.72f); if (dd >= 0f && dd < 0.25f) cBump = Mathf.Max(cBump, Mathf.Sin(dd / 0.25f * Mathf.PI)); }
                float cS = cE * (1f + 0.28f * cBump);
                chip.style.scale = new StyleScale(new Scale(new Vector2(cS, cS)));
                for (int i = 0; i < flies.Count; i++) {
                    var f = flies[i];
                    float p = (dt - f.delay) / 0.72f;
                    if (p < 0f) continue;
                    if (p < 1f) {
                        // Smoothstepped progress drives a quadratic Bézier built from nested
                        // lerps. Its control point sits midway between the two ends, 80 units
                        // above the higher one.
                        float e = p * p * (3f - 2f * p);
                        var ctrl = new Vector2((from.x + bc.x) / 2f, Mathf.Min(from.y, bc.y) - 80f);
                        var pos = Vector2.Lerp(Vector2.Lerp(from, ctrl, e), Vector2.Lerp(ctrl, bc, e), e);
                        float s = (1f + 0.35f * Mathf.Sin(p * Mathf.PI)) * Mathf.Lerp(1f, 0.45f, e); // 30px→13px
                        f.replica.style.left = pos.x - 15f; f.replica.style.top = pos.y - 15f;
                        f.replica.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                        // Each gift fades out over the last 10% of its flight.
                        f.replica.style.opacity = p > 0.9f ? (1f - p) * 10f : 1f;
                        continue;
                    }
                    f.replica.style.opacity = 0f;
                    // The set makes the arrival sparks fire once per gift, even though this branch
                    // runs on every later tick.
                    if (bumps.Add(i)) { // 도착 — 그 자리에서 튀는 금가루
                        for (int k = 0; k < 8; k++) {
                            float an = (float)rnd.NextDouble() * Mathf.PI * 2f;
                            FxSpark(lay, bc.x, bc.y, Mathf.Cos(an) * 36f, Mathf.Sin(an) * 36f - 10f, 0.45f, f.bonus ? new Color(1f, 0.6f, 0.25f) : new Color(1f, 0.83f, 0.3f), 4f, true);
                        }
                    }
                    float cp = Mathf.Clamp01((dt - (f.delay + 0.72f)) / 1.1f); // 캡션이 위로 뜬다
                    f.cap.style.left = bc.x - 90f; f.cap.style.width = 180f;
                    f.cap.style.top = bc.y - 40f - (f.bonus ? 20f : 0f) - 22f * cp;
                    // The caption fades in over the first 20% of its rise, holds, and fades out
                    // over the last 40%.
                    f.cap.style.opacity = cp < 0.2f ? cp / 0.2f : 1f - Mathf.Clamp01((cp - 0.6f) / 0.4f);
                }
            }).Every(16);
            return true;
        }
        /// <summary>
        /// Gold reads "+골드 1,500" for 1,500; an item reads "+name", with "×n" appended only when n
        /// is above 1.
        /// </summary>
        string QfxLabel(string id, int n) => "+" + (id == "gold" ? "골드 " + n.ToString("N0") : Items.NameOf(id) + (n > 1 ? " ×" + n : ""));
    }
}
