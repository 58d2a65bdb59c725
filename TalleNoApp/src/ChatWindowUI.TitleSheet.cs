/*
 * Builds the title sheet of the chat window and animates title badges. OpenTitleSheet opens the
 * sheet, and OpenTitles reads _s.titles to lay out one tab per tier plus the rows of the selected
 * tier. Claim and equip actions go through Act and then rebuild the sheet. Badge animation runs on
 * each element's own scheduler: AnimateTag pulses tier colors, AnimateSpecial picks a per-title
 * effect by exact name, and FxLoop and FxSpark are the shared ticker and particle helpers. Every
 * scheduled job pauses itself once its badge is no longer in a panel.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Networking;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Matches the title name exactly against a fixed set of strings. Any name not listed falls
        /// to the generic AnimateSpecialTag burst. Each effect sets its own label color and usually
        /// the background, overriding earlier styling.
        /// </summary>
        void AnimateSpecial(VisualElement tg, Label lb, string name) {
            switch (name) {
            case "불사의 곡괭이": FxEmbers(tg, lb); break;
            case "광산의 유령": FxGhost(tg, lb); break;
            case "채굴 마스터": FxSweep(tg, lb); break;
            case "전설의 광부": FxRainbow(tg, lb); break;
            case "불타는 손": FxFire(tg, lb); break;
            case "행운아": FxLucky(tg, lb); break;
            case "천재": FxLightning(tg, lb); break;
            case "탐욕": FxCoins(tg, lb); break;
            case "블록 광부": FxSteve(tg, lb); break;
            case "자격": FxStorm(tg, lb); break;
            case "슈퍼스타": FxStars(tg, lb); break;
            case "완벽한 균형": FxEcg(tg, lb); break;
            case "4차원": FxWarp(tg, lb); break;
            case "용의 천적": FxDragon(tg, lb); break;
            case "보물에 홀린 자": FxRing(tg, lb); break;
            case "거래왕": FxAgamotto(tg, lb); break;
            case "탐굴가": FxAbyss(tg, lb); break;
            case "음속": FxSonic(tg, lb); break;
            case "명탐정": FxKick(tg, lb); break;
            case "해적왕 지망생": FxSea(tg, lb); break;
            case "바리스타": FxCoffee(tg, lb); break;
            default: AnimateSpecialTag(tg); break;
            }
        }
        // 칭호별 전용 연출 (찾아보지 않아도 레전드를 상상하게)
        static void FxLoop(VisualElement tg, System.Action<float> step, long everyMs = 33)
        {
            // job is declared before Execute so the closure can pause itself. Each tick passes
            // realtimeSinceStartup seconds to step, about 30 times a second at the default 33 ms,
            // until tg leaves its panel.
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() => { if (tg.panel == null) { job.Pause(); return; } step(Time.realtimeSinceStartup); }).Every(everyMs);
        }
        /// <summary>
        /// Adds one particle to tg that moves in a straight line at vx, vy pixels per second and
        /// fades as 1 - a², where a runs from 0 to 1 over life seconds. For example, vy = -18 with
        /// life = 0.9 lifts it 16.2 px. It is removed at the end of life or when tg leaves its
        /// panel. Setting round to false zeroes the corner radii for a square spark.
        /// </summary>
        static void FxSpark(VisualElement tg, float x, float y, float vx, float vy, float life, Color col, float size = 4f, bool round = true)
        {
            var s = new VisualElement();
            s.AddToClassList("tag-spark"); s.pickingMode = PickingMode.Ignore;
            s.style.width = size; s.style.height = size; s.style.backgroundColor = col;
            if (!round) { s.style.borderTopLeftRadius = 0; s.style.borderTopRightRadius = 0; s.style.borderBottomLeftRadius = 0; s.style.borderBottomRightRadius = 0; }
            tg.Add(s);
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem fly = null;
            fly = tg.schedule.Execute(() => {
                float a = (Time.realtimeSinceStartup - t0) / life;
                if (a >= 1f || tg.panel == null) { s.RemoveFromHierarchy(); fly.Pause(); return; }
                // a * life is the elapsed time in seconds, so each position is an absolute offset
                // from the start point, not an accumulated step.
                s.style.left = x + vx * a * life; s.style.top = y + vy * a * life; s.style.opacity = 1f - a * a;
            }).Every(16);
        }
        void FxEmbers(VisualElement tg, Label lb)
        {
            // Seeding with the element's hash ties the random sequence to this badge.
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.86f, 0.8f);
            float last = 0f;
            FxLoop(tg, (t) => {
                // The background breathes between dark and lighter red, with a period of about 3 s
                // (2π / 2.1).
                float p = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);
                tg.style.backgroundColor = Color.Lerp(new Color(0.23f, 0.06f, 0.06f), new Color(0.48f, 0.11f, 0.11f), p);
                // last starts at 0, so the first ember appears on the first laid-out tick. The
                // width check skips ticks where layout width is not yet positive.
                if (t - last > 0.22f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width, h = tg.layout.height;
                    // Embers start on the bottom edge at a random x, drift up to ±5 px/s sideways
                    // and rise 18 to 32 px/s for 0.9 s. Half are orange and half amber.
                    FxSpark(tg, (float)rnd.NextDouble() * w, h - 3f, (float)(rnd.NextDouble() - 0.5) * 10f, -18f - (float)rnd.NextDouble() * 14f, 0.9f,
                        rnd.NextDouble() < 0.5 ? new Color(1f, 0.45f, 0.1f) : new Color(1f, 0.75f, 0.2f), 3f, true);
                }
            });
        }
        void FxGhost(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(0.87f, 0.9f, 1f);
            float last = 0f;
            FxLoop(tg, (t) => {
                float p = 0.5f + 0.5f * Mathf.Sin(t * 1.4f);
                tg.style.backgroundColor = Color.Lerp(new Color(0.17f, 0.18f, 0.27f), new Color(0.3f, 0.33f, 0.5f), p);
                // Opacity follows the same pulse, from 0.55 to 1, so the whole badge fades with
                // the color.
                tg.style.opacity = 0.55f + 0.45f * p;
                if (t - last > 0.5f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width, h = tg.layout.height;
                    // Wisps start in the left 60% at 70% of the height and drift 14 px/s right and
                    // 9 px/s up for 1.4 s. That ends about 19.6 px right and 12.6 px up.
                    FxSpark(tg, (float)rnd.NextDouble() * w * 0.6f, h * 0.7f, 14f, -9f, 1.4f, new Color(1f, 1f, 1f, 0.55f), 6f, true);
                }
            });
        }
        void FxSweep(VisualElement tg, Label lb)
        {
            lb.style.color = new Color(1f, 0.95f, 0.7f);
            tg.style.backgroundColor = new Color(0.42f, 0.3f, 0.02f);
            // Hidden overflow clips the tilted band to the badge's box.
            tg.style.overflow = Overflow.Hidden;
            var band = new VisualElement();
            band.AddToClassList("tag-spark");
            band.pickingMode = PickingMode.Ignore; band.style.width = 10f; band.style.height = 40f; band.style.top = -10f;
            band.style.backgroundColor = new Color(1f, 1f, 0.85f, 0.35f); band.style.rotate = new Rotate(new Angle(18f));
            tg.Add(band);
            FxLoop(tg, (t) => {
                float w = tg.layout.width; if (w <= 0f) return;
                // p is the position within a 2.4 s cycle. Scaling by 1.6 and clamping makes the
                // band cross during the first 1.5 s and then rest at the far end.
                float p = (t % 2.4f) / 2.4f;
                // left runs from -14 to w + 10, so the band starts and ends just outside the
                // badge.
                band.style.left = -14f + (w + 24f) * Mathf.Clamp01(p * 1.6f);
                // Hiding the band from p = 0.62 on covers its resting phase, so it never shows
                // parked at the right edge.
                band.style.opacity = p < 0.62f ? 1f : 0f;
                tg.style.backgroundColor = Color.Lerp(new Color(0.42f, 0.3f, 0.02f), new Color(0.6f, 0.45f, 0.08f), 0.5f + 0.5f * Mathf.Sin(t * 1.8f));
            });
        }
        void FxRainbow(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = Color.white;
            float last = 0f;
            FxLoop(tg, (t) => {
                // The hue advances 0.12 per second, which is one full rainbow about every 8.3 s.
                tg.style.backgroundColor = Color.HSVToRGB((t * 0.12f) % 1f, 0.7f, 0.85f);
                if (t - last > 0.35f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width, h = tg.layout.height;
                    FxSpark(tg, (float)rnd.NextDouble() * w, (float)rnd.NextDouble() * h, 0f, -6f, 0.6f, Color.white, 3f, true);
                }
            });
        }
        void FxFire(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.97f, 0.85f);
            float last = 0f;
            FxLoop(tg, (t) => {
                // A fresh random value each tick gives an irregular flicker rather than a smooth
                // pulse. The color lands 40% to 100% of the way toward bright orange.
                float j = (float)rnd.NextDouble();
                tg.style.backgroundColor = Color.Lerp(new Color(0.76f, 0.25f, 0.05f), new Color(0.98f, 0.45f, 0.09f), 0.4f + 0.6f * j);
                if (t - last > 0.11f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width, h = tg.layout.height;
                    // Every 0.11 s a spark leaves the bottom edge, inset 2 px on each side. It
                    // rises 34 to 54 px/s for 0.5 s, and 40% of the sparks are yellow.
                    FxSpark(tg, 2f + (float)rnd.NextDouble() * (w - 4f), h - 2f, (float)(rnd.NextDouble() - 0.5) * 8f, -34f - (float)rnd.NextDouble() * 20f, 0.5f,
                        rnd.NextDouble() < 0.4 ? new Color(1f, 0.9f, 0.3f) : new Color(1f, 0.55f, 0.1f), 3f, true);
                }
            });
        }
        void FxLucky(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(0.95f, 1f, 0.9f);
            tg.style.backgroundColor = new Color(0.09f, 0.4f, 0.2f);
            float last = 0f;
            FxLoop(tg, (t) => {
                if (t - last > 0.45f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width, h = tg.layout.height;
                    // With zero velocity, these twinkles appear at a random spot and only fade,
                    // over 0.7 s.
                    FxSpark(tg, (float)rnd.NextDouble() * w, (float)rnd.NextDouble() * h, 0f, 0f, 0.7f, new Color(1f, 0.85f, 0.25f), 4f, true);
                }
            });
        }
        void FxLightning(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(0.9f, 0.95f, 1f);
            // next holds the time of the next strike and flashUntil the end of the current flash.
            // Both are realtime since startup, so a badge created after 1.2 s strikes on its first
            // tick.
            float next = 1.2f, flashUntil = 0f;
            FxLoop(tg, (t) => {
                if (t >= next)
                {
                    // Each strike lights the badge for 90 ms and schedules the next one 1.2 to 3.4
                    // s later.
                    flashUntil = t + 0.09f; next = t + 1.2f + (float)rnd.NextDouble() * 2.2f;
                    // A 2 px square bolt drops from just above the top edge at 22 px/s for 0.25 s.
                    if (tg.layout.width > 0f) { float w = tg.layout.width; FxSpark(tg, (float)rnd.NextDouble() * w, -3f, 0f, 22f, 0.25f, Color.white, 2f, false); }
                }
                // Colors are reassigned every tick, so the flash ends by itself once t passes
                // flashUntil. The label turns dark while the background is bright so the two stay
                // in contrast.
                bool on = t < flashUntil;
                tg.style.backgroundColor = on ? new Color(0.55f, 0.75f, 1f) : new Color(0.12f, 0.23f, 0.55f);
                lb.style.color = on ? new Color(0.1f, 0.15f, 0.35f) : new Color(0.9f, 0.95f, 1f);
            });
        }
        void FxCoins(VisualElement tg, Label lb)
        {
            var rnd = new System.Random(tg.GetHashCode());
            lb.style.color = new Color(1f, 0.83f, 0.3f);
            tg.style.backgroundColor = new Color(0.07f, 0.07f, 0.09f);
            float last = 0f;
            FxLoop(tg, (t) => {
                if (t - last > 0.3f && tg.layout.width > 0f)
                {
                    last = t; float w = tg.layout.width;
                    // Coins start above the top edge and fall 14 to 24 px/s for 1.1 s, with a
                    // slight sideways drift.
                    FxSpark(tg, (float)rnd.NextDouble() * w, -4f, (float)(rnd.NextDouble() - 0.5) * 6f, 14f + (float)rnd.NextDouble() * 10f, 1.1f, new Color(1f, 0.8f, 0.2f), 4f, true);
                }
            });
        }
        /// <summary>
        /// Every 380 ms this bursts 10 bits of one random hue outward from a random point inside
        /// the badge. Each burst lives 0.55 s, longer than the interval, so two bursts can be
        /// visible at once.
        /// </summary>
        void AnimateSpecialTag(VisualElement tg)
        {
            var rnd = new System.Random(tg.GetHashCode());
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() => {
                if (tg.panel == null) { job.Pause(); return; }
                float w = tg.layout.width, h = tg.layout.height;
                // Until layout gives a positive width the tick does nothing, and it retries 380 ms
                // later.
                if (w <= 0f) return;
                float cx = (float)rnd.NextDouble() * w, cy = (float)rnd.NextDouble() * h;
                Color col = Color.HSVToRGB((float)rnd.NextDouble(), 0.75f, 1f);
                const int N = 10;
                var bits = new VisualElement[N];
                var ang = new float[N];
                for (int i = 0; i < N; i++)
                {
                    var bit = new VisualElement();
                    bit.AddToClassList("tag-spark");
                    bit.style.backgroundColor = col; bit.pickingMode = PickingMode.Ignore;
                    // The angles are evenly spaced, 36° apart for N = 10, and each gets up to 0.4
                    // rad of jitter.
                    ang[i] = i * Mathf.PI * 2f / N + (float)rnd.NextDouble() * 0.4f;
                    bits[i] = bit;
                    tg.Add(bit);
                }
                float t0 = Time.realtimeSinceStartup;
                IVisualElementScheduledItem fly = null;
                fly = tg.schedule.Execute(() => {
                    float a = (Time.realtimeSinceStartup - t0) / 0.55f;
                    // When the burst ends or the badge detaches, all of its bits are removed
                    // together.
                    if (a >= 1f || tg.panel == null) { foreach (var bit in bits) bit.RemoveFromHierarchy(); fly.Pause(); return; }
                    // The radius grows from 4 to 20 px along a square-root curve, fast at first
                    // and then slowing.
                    float r = 4f + 16f * Mathf.Sqrt(a);
                    for (int i = 0; i < N; i++)
                    {
                        bits[i].style.left = cx + Mathf.Cos(ang[i]) * r - 2f;
                        bits[i].style.top = cy + Mathf.Sin(ang[i]) * r - 2f;
                        bits[i].style.opacity = 1f - a * a;
                    }
                }).Every(16);
            }).Every(380);
        }

        // 칭호 등급 배지: 은은하게 색이 흐르고 테두리가 반짝임. 등급 클래스 말고 스타일을 직접 움직인다.
        void AnimateTag(VisualElement tg, Label lb, int tier)
        {
            // Tiers 4 and above pulse toward gold and faster, at 4.2 rad/s instead of 3. Lower
            // tiers pulse toward violet.
            Color baseC = TierColor(tier);
            Color hi = tier >= 4 ? new Color(1f, 0.86f, 0.25f) : new Color(0.83f, 0.55f, 1f);
            // A 1 px border on every side gives the animated border color something to show on.
            tg.style.borderLeftWidth = tg.style.borderRightWidth = tg.style.borderTopWidth = tg.style.borderBottomWidth = 1f;
            // The phase is 0 to 0.99 s, taken from the hash of the label text. Null text counts as
            // empty.
            float ph = Mathf.Abs((lb.text ?? "").GetHashCode()) % 100 * 0.01f;   // 이름마다 박자가 다르게
            IVisualElementScheduledItem job = null;
            job = tg.schedule.Execute(() => {
                if (tg.panel == null) { job.Pause(); return; }
                float t = Time.realtimeSinceStartup + ph;
                float p = 0.5f + 0.5f * Mathf.Sin(t * (tier >= 4 ? 4.2f : 3f));
                // The background moves at most 35% of the way toward the highlight, so the tier
                // color stays dominant.
                tg.style.backgroundColor = Color.Lerp(baseC, hi, p * 0.35f);
                // Border alpha pulses from 0.25 to 0.9 in step with the background.
                var edge = new Color(1f, 1f, 1f, 0.25f + 0.65f * p);
                tg.style.borderLeftColor = tg.style.borderRightColor = tg.style.borderTopColor = tg.style.borderBottomColor = edge;
                if (tier >= 4) lb.style.color = Color.Lerp(Color.white, new Color(1f, 0.97f, 0.8f), p);
            }).Every(33);
        }

        /// <summary>
        /// Joins reward names with " + " and appends "×n" only for counts above 1. For example, id
        /// A with n = 1 and id B with n = 3 give "A + B ×3", with names from Items.NameOf. A null
        /// array yields "".
        /// </summary>
        static string RewardText(RewardItem[] rw) => rw == null ? "" : string.Join(" + ", Array.ConvertAll(rw,
            x => Items.NameOf(x.id) + (x.n > 1 ? " ×" + x.n : "")));

        /// <summary>
        /// Below 10,000 the full number prints with separators. Below 10^8 it is divided by 10^4
        /// and shown with at most one decimal and the 만 suffix; otherwise it is divided by 10^8
        /// with 억. For example, 123456 gives "12.3만" and 250000000 gives "2.5억". Negative values
        /// always take the first branch.
        /// </summary>
        static string Compact(long v) => v < 10000 ? v.ToString("N0") : v < 1e8 ? (v / 1e4f).ToString("0.#") + "만" : (v / 1e8f).ToString("0.#") + "억";

        static void FillEmptyCells(VisualElement grid, int shown, int minCells)
        {
            // Pads the grid to whole rows of 7 and to at least minCells. shown = 9 with minCells =
            // 21 gives a target of 21, so 12 empty cells are added. shown = 23 gives 28, so 5 are
            // added.
            int target = Math.Max(minCells, ((shown + 6) / 7) * 7);
            // Empty cells ignore picking, so clicks pass through them.
            for (int i = target - shown; i > 0; i--) { var c = new VisualElement(); c.AddToClassList("bag-cell2"); c.AddToClassList("bag-cell2-empty"); c.pickingMode = PickingMode.Ignore; grid.Add(c); }
        }

        void OpenTitleSheet()
        {
            // Stores itself as _reopen. Every tab click, claim and equip in OpenTitles calls back
            // into this method, so the sheet is rebuilt from _s.titles rather than patched.
            OpenSheet("칭호", null);
            _reopen = OpenTitleSheet;
            OpenTitles();
        }
        void OpenTitles()
        {
            var tv = _s.titles;
            // Until the title data arrives, only a loading hint is shown and no tabs are built.
            if (tv == null || tv.list == null) { _sheetBody.Add(HintRow("칭호를 불러오는 중…")); return; }
            var tabs = new VisualElement();
            tabs.AddToClassList("bag-tabs"); tabs.AddToClassList("rank-tabs"); tabs.style.marginTop = 2;
            bool any = false;
            // Tiers run from 5 down to 0, so tabs appear highest first, and tiers with no titles
            // get no tab.
            for (int tr = 5; tr >= 0; tr--)
            {
                int total = 0, got = 0;
                foreach (var t in tv.list) if (t.tier == tr) { total++; if (t.got) got++; }
                if (total == 0) continue;
                // When _titleTab is outside 0–5, the highest tier that has titles becomes
                // selected. An in-range value is kept even if that tier is empty, and then no
                // section is built below.
                if (!any) { any = true; if (_titleTab < 0 || _titleTab > 5) _titleTab = tr; }
                int tier = tr;
                // tier copies tr because the for variable is shared across iterations. The label
                // shows claimed/total, e.g. 3/7.
                var tb = new Button(() => { _titleTab = tier; OpenTitleSheet(); }) { text = TierNames[tr] + " " + got + "/" + total };
                tb.AddToClassList("bag-tab"); if (_titleTab == tr) tb.AddToClassList("bag-tab-on");
                tb.style.color = TierColor(tr);
                bool ready = false;
                // A tier with at least one earned but unclaimed title (ok && !got) gets a dot. Its
                // button is wrapped and given extra right padding to make room for the dot.
                foreach (var t in tv.list) if (t.tier == tr && t.ok && !t.got) { ready = true; break; }
                if (!ready) tabs.Add(tb);
                else
                {
                    tb.style.paddingRight = 15;
                    var wrap = new VisualElement(); wrap.style.flexShrink = 0;
                    wrap.Add(tb);
                    var dot = new VisualElement();
                    dot.AddToClassList("tier-dot"); dot.pickingMode = PickingMode.Ignore;
                    wrap.Add(dot);
                    tabs.Add(wrap);
                }
            }
            _sheetBody.Add(tabs);
            // Only the selected tier passes the check, so at most one section is built.
            for (int tr = 5; tr >= 0; tr--)
            {
                if (tr != _titleTab) continue;
                bool any2 = false;
                foreach (var t in tv.list) if (t.tier == tr) { any2 = true; break; }
                if (!any2) continue;
                var sec = new VisualElement();
                sec.AddToClassList("title-tier");
                var nm = new Label(TierNames[tr]);
                nm.AddToClassList("title-tier-name"); nm.style.color = TierColor(tr);
                sec.Add(nm);
                RewardItem[] rw = null;
                // The tier's reward line uses the reward of the first title found in that tier.
                foreach (var t in tv.list) if (t.tier == tr) { rw = t.reward; break; }
                var rwl = new Label("보상  " + RewardText(rw)); rwl.AddToClassList("title-tier-reward"); sec.Add(rwl);
                _sheetBody.Add(sec);
                var list = new VisualElement(); list.AddToClassList("title-list");
                foreach (var t in tv.list)
                {
                    if (t.tier != tr) continue;
                    var row = new VisualElement(); row.AddToClassList("title-row");
                    bool on = t.id == tv.title;
                    if (!t.ok && !t.got) row.AddToClassList("title-locked");
                    if (on) row.AddToClassList("title-on");
                    row.Add(TitleTag(t.name, t.tier, true, true));
                    // Locked titles of tier 3 and up are secret. Their description shows ???, and
                    // when goal is above 1 a percentage bar replaces the numbers.
                    bool secret = t.tier >= 3 && !t.ok && !t.got;
                    var col = new VisualElement(); col.AddToClassList("title-col");
                    var d = new Label(secret ? "???" : t.desc); d.AddToClassList("title-desc"); col.Add(d);
                    // cur is capped at goal, so overshoot reads as complete. For example, cur
                    // 15000 against goal 10000 shows "1만/1만".
                    if (!secret && !t.got && t.goal > 0) d.text += "  " + Compact(Math.Min(t.cur, t.goal)) + "/" + Compact(t.goal);
                    if (on) d.text += " · 달고 있음";
                    if (secret && t.goal > 1)
                    {
                        // For example, cur 3 of goal 8 gives 0.375, which is a 37.5% fill labelled
                        // "37%" because the percentage is floored.
                        float pct = Mathf.Clamp01(t.goal > 0 ? (float)t.cur / t.goal : 0f);
                        var bar = new VisualElement(); bar.AddToClassList("title-bar");
                        var fill = new VisualElement(); fill.AddToClassList("title-fill");
                        fill.style.width = Length.Percent(pct * 100f);
                        bar.Add(fill);
                        var pl = new Label(Mathf.FloorToInt(pct * 100f) + "%"); pl.AddToClassList("title-pct"); bar.Add(pl);
                        col.Add(bar);
                    }
                    row.Add(col);
                    string tn = t.id;
                    // Claimable rows get a button that sends TitleClaim through Act. Owned rows
                    // are clickable as a whole: clicking the equipped title sends "" to SetTitle,
                    // and any other owned title sends its own id. Both actions pass OpenTitleSheet
                    // to Act, and StopPropagation keeps the click from reaching parent elements.
                    // Locked rows get neither action.
                    if (t.ok && !t.got)
                    {
                        row.AddToClassList("title-ready");
                        var gb = new Button(() => Act(() => _chat.TitleClaim(tn), OpenTitleSheet)) { text = "받기" };
                        gb.AddToClassList("title-get"); row.Add(gb);
                    }
                    else if (t.got)
                        row.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); Act(() => _chat.SetTitle(on ? "" : tn), OpenTitleSheet); }, TrickleDown.NoTrickleDown);
                    list.Add(row);
                }
                _sheetBody.Add(list);
            }
        }
    }
}
