/*
 * Shows reward feedback in a chat panel: a shaking reveal that runs before a send callback, pop-up
 * toasts that describe a result, and a layered celebration burst whose strength runs from 1 to 4.
 * Toast is the hub. It closes any previous toast and celebration, derives a celebration level from
 * item rarity unless one is given, builds the card, starts Celebrate for levels above zero, and
 * then scales the card in. Celebrate keeps its state in three fields: _wowRays holds the
 * background layer, _wow the front particles and _wowJob the running animation. CloseWow tears all
 * three down, and CloseToast always calls it first. All animations are scheduled UI Toolkit
 * callbacks timed from Time.realtimeSinceStartup, so Time.timeScale does not affect them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Plays a 1.45-second reveal overlay on _sheet and calls send when it ends, or at once
        /// when the skip button is pressed. In Simple mode send runs immediately and no overlay is
        /// shown.
        /// </summary>
        void Gacha(string itemId, string caption, Action send)
        {
            // _gacha stays set until the overlay finishes or is skipped. A call that arrives
            // meanwhile is ignored, and its send is never invoked.
            if (_gacha != null) return;
            // Any open toast or popup is closed first so the reveal stands alone; CloseToast also
            // runs a pending after-toast callback.
            CloseToast(); ClosePop();
            if (Simple) { send?.Invoke(); return; }
            var over = new VisualElement();
            over.AddToClassList("gacha");
            over.RegisterCallback<ClickEvent>(_ => _.StopPropagation());
            var art = new ItemArt(itemId, 72);
            art.AddToClassList("gacha-art");
            over.Add(art);
            var cap = new Label(caption);
            cap.AddToClassList("gacha-cap");
            over.Add(cap);
            var sparks = new VisualElement[8];
            for (int k = 0; k < sparks.Length; k++)
            {
                var sp = new VisualElement();
                sp.AddToClassList("gacha-spark");
                over.Add(sp);
                sparks[k] = sp;
            }

            _gacha = over;
            _sheet.Add(over);
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            // sent is shared by the skip button and the timer, so send fires once, whichever of
            // the two comes first.
            bool sent = false;
            var skip = new Button(() =>
            {
                if (sent) return;
                sent = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                _gacha = null;
                send();
            }) { text = "건너뛰기" };
            skip.AddToClassList("reel-skip");
            skip.AddToClassList("gacha-skip");
            over.Add(skip);
            job = over.schedule.Execute(() =>
            {
                float e = Time.realtimeSinceStartup - t0;
                // f is progress from 0 to 1 over 1.45 s. The swing amplitude grows quadratically
                // from 3 to 17 degrees and the wobble frequency rises from 18 to 58 rad/s, so the
                // item shakes harder and faster toward the end.
                float f = Mathf.Clamp01(e / 1.45f);
                float amp = 3f + 14f * f * f;
                float sw = Mathf.Sin(e * (18f + 40f * f)) * amp;
                // Scale grows slowly to 1.1275 at f = 0.85, then three times faster to about 1.58
                // at f = 1. Both branches give 1.1275 at 0.85, so the size never jumps.
                float scale = f < 0.85f ? 1f + 0.15f * f : 1.1275f + (f - 0.85f) * 3f;
                art.style.rotate = new StyleRotate(new Rotate(new Angle(sw)));
                art.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));
                var r = over.layout;
                // The spark orbit is centered 10 px above the overlay's middle, and its radius
                // widens from 46 to 76 as f rises.
                float cx = r.width / 2, cy = r.height / 2 - 10;
                float rd = 46 + 30 * f;
                for (int k = 0; k < sparks.Length; k++)
                {
                    // The eight sparks sit 45 degrees apart and orbit at 3 rad/s, each pulsing
                    // between 3 and 8 px. Subtracting sd / 2 keeps each spark centered on its
                    // orbit point.
                    float ang = e * 3 + k * Mathf.PI * 2 / sparks.Length;
                    float sd = 3 + 5 * Mathf.Abs(Mathf.Sin(e * 9 + k));
                    sparks[k].style.left = cx + Mathf.Cos(ang) * rd - sd / 2;
                    sparks[k].style.top = cy + Mathf.Sin(ang) * rd - sd / 2;
                    sparks[k].style.width = sd;
                    sparks[k].style.height = sd;
                    sparks[k].style.opacity = 0.35f + 0.65f * f;
                }
                // In the last 10% the backdrop turns white, with alpha climbing from 0 to 0.9 as a
                // flash before the result. Before that it is dark, with alpha rising from 0.55 to
                // about 0.78.
                over.style.backgroundColor = f > 0.9f
                    ? new Color(1, 1, 1, (f - 0.9f) * 9)
                    : new Color(.06f, .1f, .16f, .55f + .25f * f);
                // This is the same teardown as the skip button; the sent check stops a second
                // send.
                if (e >= 1.45f && !sent)
                {
                    sent = true;
                    job.Pause();
                    over.RemoveFromHierarchy();
                    _gacha = null;
                    send();
                }
            }).Every(16);
        }

        /// <summary>
        /// Any celebration always ends here, even when no toast is open. The after-toast callback
        /// is read and cleared before it is invoked, so it runs once, and a callback it sets for a
        /// new toast is kept.
        /// </summary>
        void CloseToast()
        {
            CloseWow();
            if (_toast == null) return;
            _toast.RemoveFromHierarchy();
            _toast = null;
            var after = _afterToast;
            _afterToast = null;
            after?.Invoke();
        }

        /// <summary>
        /// The bonus is always posted to the chat log, but a toast appears only while the sheet is
        /// open. That toast shows the equipped pickaxe and forces celebration level 2 rather than
        /// deriving it from rarity.
        /// </summary>
        void TellBonus(EnhanceBonus b)
        {
            string val = b.optName + " +" + PickOptions.Text((PickOption)b.opt, b.gain, b.unit);
            Sys($"+{b.plus} 보너스 — {val}");
            if (_sheet.ClassListContains("open"))
                Toast("보너스!", val + "\n곡괭이의 보너스 옵션에 쌓였습니다", true, new Color(1f, 0.6f, .1f),
                    _s.GetEquipped(EquipSlot.Pickaxe), 2);
        }

        /// <summary>
        /// Nothing is shown while _sheet lacks the open class. For wow, a negative value means
        /// derive the level from the item's rarity and 0 means no celebration. Passing list
        /// switches to a two-column layout with the lines on the right, and broken enables a
        /// mourning effect.
        /// </summary>
        void Toast(string big, string small, bool good, Color? tint = null,
            string itemId = null, int wow = -1, List<ToastLine> list = null, int auraPlus = 0,
            bool broken = false)
        {
            if (!_sheet.ClassListContains("open")) return;
            CloseToast();
            // For broken items a random draw picks one of two mourning styles, and style 1 also
            // rewrites two phrases in the text. Other toasts keep -1, which skips Mourn.
            int mourn = broken ? _mournRnd.Next(2) : -1;
            if (mourn == 1)
            {
                big = big.Replace("터졌다", "재가 되었다");
                small = small?.Replace("사라졌습니다", "타 버렸습니다");
            }

            // 자동 판정: 등급 → 축하 단계
            if (wow < 0)
            {
                // Only good results with an item get a derived level; for example, a Rarity.에픽
                // item gets 2. Bad results and toasts without an item stay at 0.
                wow = 0;
                if (good && !string.IsNullOrEmpty(itemId))
                    wow = WowOfRarity(Items.RarityOf(itemId));
            }

            // c colors the celebration. An explicit tint wins; otherwise the item's rarity color
            // is used, or gold when there is no item.
            var c = tint ?? (string.IsNullOrEmpty(itemId)
                ? new Color(1f, 0.85f, 0.3f) : Rarities.Color(Items.RarityOf(itemId)));
            var toast = new VisualElement();
            toast.AddToClassList("toast");
            toast.AddToClassList(good ? "toast-good" : "toast-bad");
            var card = new VisualElement();       // 실제 말풍선 (꼬리 포함)
            card.AddToClassList("toast-card");
            // The card and the other children ignore picking, so clicks land on the toast element
            // itself and reach its close handler.
            card.pickingMode = PickingMode.Ignore;
            toast.Add(card);
            toast.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                CloseToast();
            });
            // 캡처 단계에서 우클릭 닫기 (헤더 드래그 핸들러보다 먼저)
            toast.RegisterCallback<PointerDownEvent>(e =>
            {
                // Button 1 is the right mouse button; stopping propagation keeps the press from
                // going further.
                if (e.button != 1) return;
                e.StopPropagation();
                CloseToast();
            }, TrickleDown.TrickleDown);
            _toast = toast;
            // col receives the art and labels. It is the toast itself by default, or the left
            // column when a line list is given.
            VisualElement col = toast;
            if (list != null)
            {
                toast.AddToClassList("toast-wide");
                var cols = new VisualElement();         // 본체(좌) | 재료(우)
                cols.AddToClassList("toast-cols");
                cols.pickingMode = PickingMode.Ignore;
                toast.Add(cols);
                col = new VisualElement();
                col.AddToClassList("toast-left");
                col.pickingMode = PickingMode.Ignore;
                cols.Add(col);
                var scroll = new ScrollView(ScrollViewMode.Vertical);  // 재료 겹 일람
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                scroll.AddToClassList("toast-right");
                foreach (var line in list)
                {
                    var row = new VisualElement();
                    row.AddToClassList("toast-line-row");
                    row.pickingMode = PickingMode.Ignore;
                    if (!string.IsNullOrEmpty(line.id))
                    {
                        var lart = new ItemArt(line.id, 16f);
                        lart.AddToClassList("toast-line-art");
                        lart.pickingMode = PickingMode.Ignore;
                        row.Add(lart);
                    }
                    var lab = new Label(line.text);
                    lab.AddToClassList("toast-line");
                    lab.style.color = line.color;
                    lab.pickingMode = PickingMode.Ignore;
                    if (line.rainbow)
                    {
                        lab.AddToClassList("toast-line-rainbow");
                        // Rainbow lines cycle hue about every 1.67 s and pulse in scale by ±6%.
                        // Each timer pauses itself once its label leaves the panel, which is how
                        // it stops after the toast closes.
                        float r0 = Time.realtimeSinceStartup;
                        IVisualElementScheduledItem rj = null;
                        rj = lab.schedule.Execute(() =>
                        {
                            if (lab.panel == null) { rj.Pause(); return; }
                            float r = Time.realtimeSinceStartup - r0;
                            lab.style.color = Color.HSVToRGB((r * 0.6f) % 1f, 0.85f, 1f);
                            float rs = 1f + 0.06f * Mathf.Sin(r * 5f);
                            lab.style.scale = new StyleScale(new Scale(new Vector2(rs, rs)));
                        }).Every(33);
                    }
                    row.Add(lab);
                    scroll.Add(row);
                }
                cols.Add(scroll);
            }
            ItemArt art = null;
            if (!string.IsNullOrEmpty(itemId))
            {
                art = new ItemArt(itemId, 56);
                art.AddToClassList("toast-art");
                // Bad results show the item at 55% opacity, and only good results can get an aura,
                // which is added to col before the art.
                if (!good) art.style.opacity = 0.55f;
                if (good && AuraOn(itemId, auraPlus))
                    AddAura(col, art, auraPlus);
                col.Add(art);
            }
            var big_ = new Label(big);
            big_.AddToClassList("toast-big");
            if (tint.HasValue) big_.style.color = tint.Value;
            bool rainbow = !string.IsNullOrEmpty(itemId) && Items.RarityOf(itemId) == Rarity.스페셜;
            // NameColor runs after the tint, so the Rarity.스페셜 styling is applied last.
            if (rainbow) NameColor(big_, Rarity.스페셜);
            big_.pickingMode = PickingMode.Ignore;
            col.Add(big_);
            if (!string.IsNullOrEmpty(small))
            {
                var l2 = new Label(small);
                l2.AddToClassList("toast-small");
                l2.pickingMode = PickingMode.Ignore;
                col.Add(l2);
            }
            var tap = new Label("눌러서 닫기");
            tap.AddToClassList("toast-tap");
            tap.pickingMode = PickingMode.Ignore;
            toast.Add(tap);
            if (Simple) wow = 0;               // 통나무방=연출없음
            // Celebrate runs before the toast is added to _root, so its background layer ends up
            // beneath the toast.
            if (wow > 0) Celebrate(wow, c, toast);
            // For Rarity.스페셜 items, the first Rays in the background layer is retinted with the
            // rarity color every 66 ms until that layer leaves the panel. Mourn runs only when
            // this branch does not, so the two effects never play together.
            if (wow > 0 && rainbow && _wowRays != null)
            {
                var rayEl = _wowRays.Q<Rays>();          // 스페셜: 무지개 광선으로
                IVisualElementScheduledItem rj = null;
                if (rayEl != null) rj = rayEl.schedule.Execute(() =>
                {
                    if (rayEl.panel == null) { rj.Pause(); return; }
                    rayEl.Tint = Rarities.Color(Rarity.스페셜);
                }).Every(66);
            }
            else if (mourn >= 0)
                Mourn(mourn, toast, art, card, big_, itemId);
            _root.Add(toast);
            // BringToFront lifts the particle layer back above the toast that was just added.
            _wow?.BringToFront();
            float t0 = Time.realtimeSinceStartup;
            // The pop-in lasts 0.32 s with a celebration, 0.18 s without, and almost nothing in
            // Simple mode. The peak scale, over, is 1.22 for level 2 and up, 1.12 for level 1, and
            // 1 (no overshoot) otherwise.
            float dur = Simple ? 0.001f : (wow > 0 ? 0.32f : 0.18f);
            float over = wow >= 2 ? 1.22f : wow == 1 ? 1.12f : 1f;
            IVisualElementScheduledItem job = null;
            job = toast.schedule.Execute(() =>
            {
                float e = Time.realtimeSinceStartup - t0;
                float pr = Mathf.Clamp01(e / dur);
                // The first 60% eases from 0.6 to the peak along a sine quarter, and the rest
                // falls linearly back to 1. With wow 2, the scale at pr 0.3 is 0.6 + 0.62 ×
                // sin(π/4) ≈ 1.04, and at pr 0.8 it is halfway from 1.22 to 1, which is 1.11.
                float s = pr < 0.6f
                    ? Mathf.Lerp(0.6f, over, Mathf.Sin(pr / 0.6f * Mathf.PI * 0.5f))
                    : Mathf.Lerp(over, 1f, (pr - 0.6f) / 0.4f);
                toast.style.scale = new StyleScale(new Scale(new Vector2(s, s)));
                // The job stops at full progress, leaving the scale at exactly 1.
                if (pr >= 1f) job.Pause();
            }).Every(16);
        }

        // ---------- 축하 연출 ----------

        static bool HasBonus(EnhanceBonus b) => b != null && b.plus > 0 && b.gain > 0;

        /// <summary>
        /// Maps an enhancement from plusFrom to plusTo to a level from 1 to 4. The biggest
        /// milestone is checked first, so the highest one crossed wins. For example, 29→30 gives 4,
        /// 45→47 gives 1, and 5→25 gives 3 because 20 is checked before 10.
        /// </summary>
        static int WowOfPlus(int plusFrom, int plusTo)
        {
            // RULES §15.1: 10·20·30강 강화 좋다. 레벨의 보상(40·50…)은 10의 배수라 별개로 강하다
            if (plusTo >= 30 && plusFrom < 30) return 4;       // 30강 합격
            // Crossing a new tens digit at or above 40 counts as a level reward. For
            // example, going from 39 to 40 gives 4.
            if (plusTo >= 40 && plusTo / 10 > plusFrom / 10) return 4;  // 레벨 보상
            if (plusTo >= 20 && plusFrom < 20) return 3;       // 20강 합격
            if (plusTo >= 10 && plusFrom < 10) return 2;       // 10강 합격
            return 1;
        }

        /// <summary>
        /// The comparison uses enum order, so every rarity at or above a threshold shares that
        /// level. Anything below Rarity.레어 gets 0, which means no celebration.
        /// </summary>
        static int WowOfRarity(Rarity r)
        {
            if (r >= Rarity.스페셜) return 4;
            if (r >= Rarity.황금) return 3;
            if (r >= Rarity.에픽) return 2;
            if (r >= Rarity.레어) return 1;
            return 0;
        }

        /// <summary>
        /// Builds two layers on _root. The background holds a veil, rays, glow, twinkling stars and
        /// drifting dust; the front holds bursting particles, expanding rings and an optional
        /// flash. level is clamped to 1..4 and indexes the Wow* tables. The front layer lasts 1.5
        /// s, after which the background keeps animating slowly until CloseWow removes it.
        /// </summary>
        void Celebrate(int level, Color tint, VisualElement toast)
        {
            // Starting a celebration ends any previous one, so only one pair of layers and one job
            // exist at a time.
            CloseWow();
            level = Mathf.Clamp(level, 1, 4);
            var gold = new Color(1f, 0.85f, 0.3f);
            // 뒷판(안개+광선+별) — 토스트보다 뒤
            var back = new VisualElement();
            back.AddToClassList("wow-back");
            back.pickingMode = PickingMode.Ignore;
            var veil = new VisualElement();              // 어둡게
            veil.AddToClassList("wow-veil");
            veil.pickingMode = PickingMode.Ignore;
            back.Add(veil);
            float veilA = WowVeil[level];
            var rays = new Rays(WowRayN[level], WowRayA[level], tint);
            rays.AddToClassList("wow-rays");
            rays.pickingMode = PickingMode.Ignore;
            back.Add(rays);
            Rays rays2 = null;
            if (level >= 2)
            {
                rays2 = new Rays(16, WowRay2A[level], gold);   // 안쪽 금빛 광선
                rays2.AddToClassList("wow-rays");
                rays2.pickingMode = PickingMode.Ignore;
                back.Add(rays2);
            }
            var glow = new Glow(gold, WowGlowA[level]);
            glow.AddToClassList("wow-glow");
            glow.pickingMode = PickingMode.Ignore;
            back.Add(glow);
            int nStars = WowStars[level];
            var stars = new Spark[nStars];
            var starPh = new float[nStars];
            var starSp = new float[nStars];
            int nDust = WowDust[level];
            var dust = new VisualElement[nDust];
            var dustX = new float[nDust];
            var dustY = new float[nDust];
            var dustV = new float[nDust];
            var dustPh = new float[nDust];
            // Stars and dust use a fixed seed, so their layout is the same in every celebration;
            // the burst particles use an unseeded generator and differ each time.
            var sparkRnd = new System.Random(7);
            const float A = 380f, B = 640f;
            // The 380 × 640 minimum keeps the scatter area usable when _root has not been laid out
            // yet and reports zero size.
            float w = Mathf.Max(A, _root.layout.width), h = Mathf.Max(B, _root.layout.height);
            for (int k = 0; k < nStars; k++)
            {
                var s = new Spark(2f + (float)sparkRnd.NextDouble() * 3f);
                s.AddToClassList("wow-star");
                s.pickingMode = PickingMode.Ignore;
                s.style.left = (float)sparkRnd.NextDouble() * w;
                s.style.top = (float)sparkRnd.NextDouble() * h;
                starPh[k] = (float)sparkRnd.NextDouble() * 6.28f;
                starSp[k] = 1.5f + (float)sparkRnd.NextDouble() * 2f;
                back.Add(s);
                stars[k] = s;
            }
            for (int k = 0; k < nDust; k++)
            {
                var d = new VisualElement();
                d.AddToClassList("wow-p");
                d.pickingMode = PickingMode.Ignore;
                float ds = 3f + (float)sparkRnd.NextDouble() * 4f;
                d.style.width = ds;
                d.style.height = ds;
                d.style.borderBottomLeftRadius = d.style.borderBottomRightRadius =
                    d.style.borderTopLeftRadius = d.style.borderTopRightRadius = ds / 2;
                d.style.backgroundColor = gold;
                dustX[k] = (float)sparkRnd.NextDouble() * w;
                dustY[k] = (float)sparkRnd.NextDouble() * h;
                dustV[k] = 12f + (float)sparkRnd.NextDouble() * 20f;
                dustPh[k] = (float)sparkRnd.NextDouble() * 6.28f;
                back.Add(d);
                dust[k] = d;
            }
            // _wowRays lets CloseWow remove the background layer and lets Toast find its Rays for
            // retinting.
            _wowRays = back;
            _root.Add(back);

            // 파편·링 (토스트보다 앞 — 화려하게 분사하고 사라진다)
            var over = new VisualElement();
            over.AddToClassList("wow");
            over.pickingMode = PickingMode.Ignore;
            _wow = over;
            _root.Add(over);
            var rnd = new System.Random();
            int nParts = WowParts[level];
            var parts = new VisualElement[nParts];
            var vel = new Vector2[nParts];
            var spin = new float[nParts];
            var palette = new[] { tint, gold, new Color(1f, 1f, 1f), tint, new Color(1f, 0.55f, 0.25f) };
            for (int k = 0; k < nParts; k++)
            {
                var p = new VisualElement();
                p.AddToClassList("wow-p");
                float ds = 4f + (float)rnd.NextDouble() * (3f + level * 1.2f);
                p.style.width = ds;
                p.style.height = ds;
                // tint appears twice among the five palette entries, so each piece has a 2-in-5
                // chance of taking the celebration color.
                p.style.backgroundColor = palette[rnd.Next(palette.Length)];
                if (rnd.Next(3) == 0)  // 일부는 둥근 별빛
                    p.style.borderBottomLeftRadius = p.style.borderBottomRightRadius =
                        p.style.borderTopLeftRadius = p.style.borderTopRightRadius = ds / 2;
                p.pickingMode = PickingMode.Ignore;
                over.Add(p);
                parts[k] = p;
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2;   // 전방향 분사
                // Speed rises with level: 250–550 px/s at level 1 and 400–880 px/s at level 4.
                float sp = 200f + level * 50f + (float)rnd.NextDouble() * (240f + level * 60f);
                vel[k] = new Vector2(Mathf.Cos(ang) * sp, Mathf.Sin(ang) * sp - 120f);  // 살짝 위로
                spin[k] = ((float)rnd.NextDouble() - 0.5f) * 720f;    // 돌며 날아감
            }
            int ringN = WowRings[level];
            var rings = new VisualElement[ringN];
            for (int k = 0; k < ringN; k++)
            {
                var ring = new VisualElement();
                ring.AddToClassList("wow-ring");
                ring.style.borderLeftColor = ring.style.borderRightColor =
                    ring.style.borderBottomColor = ring.style.borderTopColor = k % 2 == 0 ? tint : gold;
                ring.pickingMode = PickingMode.Ignore;
                over.Add(ring);
                rings[k] = ring;
            }
            VisualElement flash = null;
            float flashA = WowFlash[level];
            if (flashA > 0f)  // 하얀 섬광 → 사라짐
            {
                flash = new VisualElement();
                flash.AddToClassList("wow-flash");
                flash.pickingMode = PickingMode.Ignore;
                over.Add(flash);
            }

            // This center is provisional, because the toast joins _root only after this call and
            // may have no layout on the first tick.
            var center = new Vector2(_root.layout.width / 2f, _root.layout.height * 0.36f + 80f);
            bool placed = false;
            float t0 = Time.realtimeSinceStartup;
            _wowJob = over.schedule.Execute(() =>
            {
                float e = Time.realtimeSinceStartup - t0;
                // 토스트가 배치되면 그 중심에서 터진다
                if (!placed && toast.layout.width > 0)
                {
                    center = RootCenterOf(toast);
                    placed = true;
                }
                // 뒷판: 안개 스르륵 → 광선·별 회전/반짝임 → 사라짐
                BackStep(e, center, veilA, rays, rays2, glow, stars, starPh, starSp,
                    dust, dustX, dustY, dustV, dustPh, level);
                // 파편 분사 (튕김 없이 사라짐)
                const float dur = 1.5f;
                float f = Mathf.Clamp01(e / dur);
                for (int k = 0; k < nParts; k++)
                {
                    var p = parts[k];
                    float x = center.x + vel[k].x * e;
                    // Each piece follows straight-line motion plus 450·e² downward, which is a
                    // constant gravity of 900 px/s². Opacity falls as 1 − f², so pieces stay
                    // bright early and vanish at 1.5 s.
                    float y = center.y + vel[k].y * e + 450f * e * e;     // 중력
                    p.style.left = x;
                    p.style.top = y;
                    p.style.rotate = new StyleRotate(new Rotate(new Angle(spin[k] * e)));
                    p.style.opacity = 1f - f * f;
                }
                for (int k = 0; k < ringN; k++)
                {
                    // Ring k starts 0.14 s after the previous ring and grows over 0.9 s from 0.15
                    // to 2.55 + 0.6 × level. Its opacity is 0 before it starts and then fades down
                    // from 0.9.
                    float rt = Mathf.Clamp01((e - k * 0.14f) / 0.9f);
                    float sc = 0.15f + rt * (2.4f + level * 0.6f);
                    rings[k].style.left = center.x - 60f;
                    rings[k].style.top = center.y - 60f;
                    rings[k].style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
                    rings[k].style.opacity = rt <= 0f ? 0f : (1f - rt) * 0.9f;
                }
                if (flash != null)  // 하얗게 잠깐 → 사라짐
                    flash.style.opacity = Mathf.Max(0f, flashA - e * 1.6f);
                if (level >= 3 && e < 0.4f)  // 화면 흔들림 (단계 3·4)
                {
                    // The shake decays linearly over 0.4 s from 7 px at level 4 or 5 px at level
                    // 3, with a fresh random offset within ±mag on each tick. In all other cases
                    // the translate is reset to zero on every tick.
                    float mag = (0.4f - e) / 0.4f * (level >= 4 ? 7f : 5f);
                    _root.style.translate = new StyleTranslate(new Translate(
                        (float)(rnd.NextDouble() - 0.5) * 2f * mag,
                        (float)(rnd.NextDouble() - 0.5) * 2f * mag));
                }
                else
                    _root.style.translate = new StyleTranslate(new Translate(0, 0));
                if (e >= dur)
                {
                    over.RemoveFromHierarchy();
                    // _wow is cleared only if it still refers to this layer, so a newer layer's
                    // reference is left in place.
                    if (_wow == over) _wow = null;
                    _wowJob = null;
                    // 광선·별은 잠깐 천천히 돌다 사라짐 (끊지 않음)
                    IVisualElementScheduledItem spinJob = null;
                    // s0 is set back by the elapsed time, so BackStep keeps receiving continuous
                    // time and the background does not jump when the slower 33 ms job takes over.
                    // That job stops once the background is detached.
                    float s0 = Time.realtimeSinceStartup - e;
                    spinJob = back.schedule.Execute(() =>
                    {
                        if (back.panel == null) { spinJob.Pause(); return; }
                        BackStep(Time.realtimeSinceStartup - s0, center, veilA, rays, rays2, glow, stars, starPh, starSp,
                            dust, dustX, dustY, dustV, dustPh, level);
                    }).Every(33);
                    // Storing the new job in _wowJob lets CloseWow pause it.
                    _wowJob = spinJob;
                }
            }).Every(16);
        }

        /// <summary>
        /// Pauses the running job and detaches both layers. The translate reset returns _root to
        /// rest if a shake was cut off midway. Each step accepts fields that are already null, so
        /// it can be called when nothing is active.
        /// </summary>
        void CloseWow()
        {
            _wowJob?.Pause();
            _wowJob = null;
            _wow?.RemoveFromHierarchy();
            _wow = null;
            _wowRays?.RemoveFromHierarchy();
            _wowRays = null;
            _root.style.translate = new StyleTranslate(new Translate(0, 0));
        }
    }
}
