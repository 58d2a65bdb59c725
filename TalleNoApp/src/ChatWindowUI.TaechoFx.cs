/*
 * Runs full-screen, frame-driven overlays that animate an item upgrade and then show its result in
 * a UI Toolkit chat window. RefineFxScope.Tick advances a timeline clock `t` from real time. It
 * fires the pending send once, waits for the owner's result flag, builds the outcome, honours skip
 * requests, then restyles every element from `t`. TaechoFxScope holds the same kind of shared
 * state (`t`, `wait`, `ok`, `built`, the `fired` set and the flash, shake and particle queues).
 * Its timing helpers derive the impact, reveal, settle and end times from `wait` and `ok`. Its
 * result-card and button builders stamp each new row's start time into `userData` for a per-frame
 * loop to fade in, and Close tears the overlay down and hands control back to the owner.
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
        private sealed partial class RefineFxScope
        {
            /// <summary>
            /// Per-frame update; every time-based visual below is recomputed from `t` on each call,
            /// so setting `t` directly (as the skip does) moves the whole scene consistently.
            /// </summary>
            internal void Tick()
            {
                // A null panel means the overlay element is no longer attached, so the effect
                // shuts itself down instead of animating a detached tree.
                if (this.over.panel == null)
                {
                    this.Close();
                    return;
                }
                float now = Time.realtimeSinceStartup;
                // Clamping the real-time step caps how far one frame can move the timeline: a 0.3s
                // hitch advances `t` by only 0.05s. `lastReal` is refreshed even during a hit
                // stop, so resuming does not produce one large step.
                float step = Mathf.Min(0.05f, now - this.lastReal);
                this.lastReal = now;
                // During a hit stop the real clock keeps running but the timeline is frozen by
                // feeding a zero delta.
                float dt = now < this.stopUntil ? 0f : step;
                // The send callback fires exactly once, at 0.3s of timeline. `sent` is set before
                // invoking it, so a callback that throws is not retried every frame.
                if (!this.sent && this.t >= 0.3f)
                {
                    this.sent = true;
                    Action send = this.send;
                    if (send != null)
                    {
                        send();
                    }
                }
                // When the timeline reaches the reveal point (RevealAt minus 0.05s) without a result,
                // time spent here is counted in wait. If it passes 6s, the overlay closes without
                // a result.
                if (!this.owner._rfxGot && this.t + dt >= this.RevealAt() - 0.05f)
                {
                    // `wait` grows only by timeline delta, so frozen hit-stop frames do not count
                    // toward the 6s limit.
                    this.wait += dt;
                    if (this.wait > 6f)
                    {
                        this.Close();
                        return;
                    }
                }
                // `built` guards Build so the outcome is read and applied at most once, on the
                // first frame after the result flag turns on.
                if (this.owner._rfxGot && !this.built)
                {
                    this.Build();
                }
                // A skip is held until the result is built, because the jump target ButtonsAt depends on
                // the outcome.
                if (this.skipReq && this.built)
                {
                    this.skipReq = false;
                    // A skip only moves time forward; once `t` is already past ButtonsAt the
                    // request is consumed with no effect. Pending particles, flashes, shakes and
                    // hit stop are dropped so none of them replay at the jump target, and `dt` is
                    // zeroed so this frame adds no extra time.
                    if (this.t < this.ButtonsAt())
                    {
                        this.t = this.ButtonsAt();
                        this.parts.Clear();
                        this.flashes.Clear();
                        this.shakes.Clear();
                        this.stopUntil = 0f;
                        dt = 0f;
                        this.fired.Add("skip");
                        // Shards are hidden here directly because the shard animation further down
                        // stops running once "skip" is in `fired`.
                        if (this.shards != null)
                        {
                            foreach (ChatWindowUI.FxShard shard in this.shards)
                            {
                                shard.el.style.display = DisplayStyle.None;
                            }
                        }
                    }
                }
                // Step gets the previous and new times so it can fire events whose trigger time
                // lies between them.
                float tPrev = this.t;
                this.t += dt;
                this.Step(tPrev, this.t, dt);
                Rect layout = this.over.layout;
                float width = layout.width;
                float height = layout.height;
                // Before the first layout pass the overlay has no size; the timeline has still
                // advanced and events still fired, but positioning is skipped for this frame.
                if (width <= 0f)
                {
                    return;
                }
                float x = 0f;
                float y = 0f;
                // Shakes add up and each decays linearly to zero over its duration. Example: amp 6
                // at shakeT 0.5 gives RandSigned (−0.5..0.5) × 2 × 6 × 0.5, up to ±3px per axis.
                foreach ((float amp, float t0, float dur) shake in this.shakes)
                {
                    float amp = shake.amp;
                    float t0 = shake.t0;
                    float dur = shake.dur;
                    float shakeT = (this.t - t0) / dur;
                    if (shakeT >= 0f && shakeT < 1f)
                    {
                        x += this.RandSigned() * 2f * amp * (1f - shakeT);
                        y += this.RandSigned() * 2f * amp * (1f - shakeT);
                    }
                }
                // Places the stage so that its point (190, 320) sits at the overlay centre, plus
                // the shake offset; the stage coordinates used below (ore at x 190, item glow at y
                // 318) are relative to this.
                this.cam.style.translate = new Translate(width / 2f - 190f + x, height / 2f - 320f + y, 0f);
                float fadeIn = ChatWindowUI.FK(this.t, 0f, 0.5f);
                // pulse ramps up over 0.2s at the socket fill (ResultAt) and fades out over 1.6s
                // starting 0.4s later. It is only non-zero on success.
                float pulse = this.built && this.ok ? ChatWindowUI.FK(this.t, this.ResultAt(), 0.2f) * (1f - ChatWindowUI.FK(this.t, this.ResultAt() + 0.4f, 1.6f)) : 0f;
                // The dim layer's opacity moves from 0.57 when `fadeIn` is 0 to 0.12 when it is 1.
                this.dim.style.opacity = 0.45f * (1f - fadeIn) + 0.12f;
                // The sky glow alpha rests at 0.25 and reaches 0.8 at full pulse.
                this.skyGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(this.MOONB, 0.25f + 0.55f * pulse);
                // The lit count switches to the second count only on success and only once `t`
                // reaches ResultAt; on failure the sockets keep their earlier count.
                int filled = this.built && this.ok && this.t >= this.ResultAt() ? this.to : this.from;
                // Exactly five sockets are assumed, so `gems`, `gemGlow` and `sock` must each hold
                // at least five entries.
                for (int i = 0; i < 5; i++)
                {
                    bool lit = i < filled;
                    this.gems[i].style.display = (lit ? DisplayStyle.Flex : DisplayStyle.None);
                    // Only the newly filled socket on success gets the pop scale, from 2.2 down to
                    // 1; every other gem stays at scale 1.
                    float pop = this.built && this.ok && i == this.to - 1 ? ChatWindowUI.FK(this.t, this.ResultAt(), 0.35f) : 1f;
                    float gemScale = pop < 1f ? Mathf.Lerp(2.2f, 1f, ChatWindowUI.FOut(pop)) : 1f;
                    this.gems[i].style.scale = new Scale(new Vector2(gemScale, gemScale));
                    // The target socket charges from 2.55s until the result is shown; charge grows
                    // its glow from 30px up to 110px across.
                    float charge = i == this.to - 1 && (!this.built || this.t < this.ResultAt()) ? ChatWindowUI.FK(this.t, 2.5500002f, 0.7f) : 0f;
                    // On failure, the target socket strobes hard and fades out over 0.2s, starting
                    // 0.2s after RevealAt.
                    float blink = this.built && !this.ok && i == this.to - 1 && this.t >= this.RevealAt() ? ((Mathf.Sin(this.t * 70f) > 0f) ? 1f : 0.15f) * (1f - ChatWindowUI.FK(this.t, this.RevealAt() + 0.2f, 0.2f)) : 1f;
                    // Lit gems shimmer in gold at alpha 0.3–0.6. Among unlit sockets only the
                    // target gets a faint flicker plus charge, scaled by the failure strobe; every
                    // other unlit socket gets alpha 0.
                    this.gemGlow[i].style.unityBackgroundImageTintColor = (lit ? ChatWindowUI.WithA(this.GOLD, 0.45f + 0.15f * Mathf.Sin(this.t * 4f + i)) : ChatWindowUI.WithA(this.OC, (0.15f * Mathf.Max(0f, Mathf.Sin(this.t * 5f)) * ((i == this.to - 1) ? 1 : 0) + charge * 0.9f) * blink));
                    float glowSize = lit ? 44f : (30f + 80f * charge);
                    ChatWindowUI.FxPlace(this.gemGlow[i], this.sock[i].x - glowSize / 2f, this.sock[i].y - glowSize / 2f, glowSize, glowSize);
                }
                // The item box bobs ±3px, and the item glow below adds the same `bob` so the two
                // move together.
                float bob = Mathf.Sin(this.t * 2f) * 3f;
                this.itemBox.style.translate = new Translate(0f, bob);
                this.itemBox.style.opacity = fadeIn;
                this.itemHot.style.unityBackgroundImageTintColor = new Color(1f, 0.93f, 0.7f, 0.7f * pulse);
                // At full pulse the glow grows by 30%, from 190px to 247px, staying centred on
                // (190, 318 + bob).
                float itemGlowSize = 190f * (1f + 0.3f * pulse);
                ChatWindowUI.FxPlace(this.itemGlow, 190f - itemGlowSize / 2f, 318f + bob - itemGlowSize / 2f, itemGlowSize, itemGlowSize);
                this.itemGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(Color.Lerp(this.MOONB, this.GOLD, pulse), (0.22f + 0.5f * pulse) * fadeIn);
                // The ore is shown only for the first 1.25s of timeline; from that point the shard
                // burst takes over.
                bool oreFlying = this.t < 1.25f;
                this.oreEl.style.display = (this.oreGlow.style.display = (oreFlying ? DisplayStyle.Flex : DisplayStyle.None));
                if (oreFlying)
                {
                    float rise = ChatWindowUI.FOut(ChatWindowUI.FK(this.t, 0.15f, 0.7f));
                    // `oreY` travels from 660 at rise 0 to 196 at rise 1. After 0.95s a horizontal
                    // jitter of up to ±2.5px is added.
                    float oreY = 660f - 464f * rise;
                    float jitter = (this.t > 0.95f) ? (this.RandSigned() * 5f) : 0f;
                    ChatWindowUI.FxPlace(this.oreEl, 164f + jitter, oreY - 26f, 52f, 52f);
                    this.oreEl.style.opacity = ChatWindowUI.FK(this.t, 0.15f, 0.2f);
                    float oreGlowSize = 110f;
                    ChatWindowUI.FxPlace(this.oreGlow, 190f - oreGlowSize / 2f, oreY - oreGlowSize / 2f, oreGlowSize, oreGlowSize);
                    this.oreGlow.style.unityBackgroundImageTintColor = ChatWindowUI.WithA(this.OC, 0.45f * rise + 0.4f * ChatWindowUI.FK(this.t, 0.95f, 0.3f));
                }
                // Shards animate on a clock starting at 1.25s and stop being driven once a skip
                // has hidden them.
                if (this.shards != null && !this.fired.Contains("skip"))
                {
                    float shardT = this.t - 1.25f;
                    float shardAlpha = 1f - ChatWindowUI.FK(shardT, 0.25f, 0.3f);
                    foreach (ChatWindowUI.FxShard shard in this.shards)
                    {
                        shard.el.style.display = ((shardAlpha <= 0f) ? DisplayStyle.None : DisplayStyle.Flex);
                        if (shardAlpha > 0f)
                        {
                            // Each shard flies outward along its own direction by 10–80px and
                            // turns by `w * 2 * shardT` radians, converted to degrees by 57.29578.
                            float spread = 10f + 70f * ChatWindowUI.FOut(ChatWindowUI.FK(shardT, 0f, 0.5f));
                            shard.el.style.opacity = shardAlpha;
                            shard.el.style.translate = new Translate(shard.vx * spread, shard.vy * spread, 0f);
                            shard.el.style.rotate = new Rotate(shard.w * 2f * shardT * 57.29578f);
                        }
                    }
                }
                // Flashes do not blend: the strongest one this frame wins, colour included. Each
                // rises linearly to `a` over the first 10% of its duration, then falls linearly to
                // 0. Example: a 0.8, dur 0.5 gives 0.4 at 0.025s, 0.8 at 0.05s, and 0.4 at 0.275s.
                float flashAlpha = 0f;
                Color flashColor = Color.white;
                foreach ((Color c, float a, float t0, float dur) fl in this.flashes)
                {
                    float flashT = (this.t - fl.t0) / fl.dur;
                    if (flashT >= 0f && flashT <= 1f)
                    {
                        float alpha = fl.a * ((flashT < 0.1f) ? (flashT / 0.1f) : (1f - (flashT - 0.1f) / 0.9f));
                        if (alpha > flashAlpha)
                        {
                            flashAlpha = alpha;
                            flashColor = fl.c;
                        }
                    }
                }
                this.flash.style.backgroundColor = flashColor;
                this.flash.style.opacity = flashAlpha;
                // Caption schedule: empty before 0.4s, the ore line until 1.25s, then the charging
                // line until the result. The longer variant appears only while no result has
                // arrived and `wait` exceeds 0.3s. After the result the caption is empty.
                this.Caption((this.t < 0.4f) ? "" : ((this.t < 1.25f) ? (Items.NameOf(this.oreId) + "을(를) 부순다") : ((!this.built || this.t < this.ResultAt()) ? ((this.owner._rfxGot || this.wait <= 0.3f) ? "별이 차오른다…" : "별이 차오른다… 거의 다 됐어요") : "")));
                // The caption sits 64px above the overlay bottom and is centred on an assumed
                // 240px width.
                this.cap.style.top = height - 64f;
                this.cap.style.left = (width - 240f) / 2f;
                this.cap.style.right = StyleKeyword.Auto;
                // `fired` makes the card and the buttons one-shot; when a skip jumps `t` to
                // ButtonsAt, whichever of them is due fires in that same frame.
                if (this.built && this.t >= this.TextAt() && !this.fired.Contains("card"))
                {
                    this.fired.Add("card");
                    this.ShowResultText();
                }
                if (this.built && this.t >= this.ButtonsAt() && !this.fired.Contains("btn"))
                {
                    this.fired.Add("btn");
                    this.AddButtons();
                }
                // Only children whose `userData` is a float take part: it is the `t` at which the
                // row was added. The button row tweens over 0.26s and other rows over 0.4s.
                foreach (VisualElement child in this.ui.Children())
                {
                    object userData = child.userData;
                    if (userData is float)
                    {
                        float start = (float)userData;
                        float appear = ChatWindowUI.FK(this.t, start, child.ClassListContains("ap-btns") ? 0.26f : 0.4f);
                        if (child.ClassListContains("asc-banner"))
                        {
                            // The banner starts 0.05s late. Its opacity reaches 1 at 70% of its
                            // tween, and its scale drops from 2 to 0.95 over that span, then
                            // settles to 1.
                            float bannerT = ChatWindowUI.FK(this.t, start + 0.05f, 0.4f);
                            child.style.opacity = Mathf.Clamp01(bannerT / 0.7f);
                            float bannerScale = (bannerT < 0.7f) ? Mathf.Lerp(2f, 0.95f, bannerT / 0.7f) : Mathf.Lerp(0.95f, 1f, (bannerT - 0.7f) / 0.3f);
                            child.style.scale = new Scale(new Vector2(bannerScale, bannerScale));
                        }
                        else
                        {
                            // After a skip, non-banner rows appear at once with no slide, while
                            // the banner still plays its tween.
                            if (this.fired.Contains("skip"))
                            {
                                appear = 1f;
                            }
                            child.style.opacity = appear;
                            child.style.translate = new Translate(0f, 10f * (1f - ChatWindowUI.FOut(appear)), 0f);
                        }
                    }
                }
                // The skip hint disappears once the buttons are due, since a click after that
                // point no longer skips.
                this.skipTip.style.opacity = ((this.built && this.t >= this.ButtonsAt()) ? 0f : 1f);
                // The canvases are repainted every frame because what they draw depends on `t`.
                this.beamCv.MarkDirtyRepaint();
                this.dustCv.MarkDirtyRepaint();
                this.frontCv.MarkDirtyRepaint();
            }
        }

        private sealed partial class TaechoFxScope
        {
            /// <summary>
            /// Random source for jitter, shakes and particles; Rand01 yields [0, 1) and RandSigned
            /// yields [−0.5, 0.5).
            /// </summary>
            public System.Random rnd;

            /// <summary>
            /// Waiting time is added to ImpactTime, so every later milestone shifts by the same
            /// amount.
            /// </summary>
            public float wait;

            /// <summary>
            /// Set only by Build; meaningless while `built` is false.
            /// </summary>
            public bool ok;

            /// <summary>
            /// A real-time deadline (realtimeSinceStartup), not timeline time; HitStop overwrites
            /// it.
            /// </summary>
            public float stopUntil;

            /// <summary>
            /// Each entry stores the `t` at which it was queued, so its envelope is measured from
            /// that moment.
            /// </summary>
            public List<(Color c, float a, float t0, float dur)> flashes;

            public float t;

            public List<(float amp, float t0, float dur)> shakes;

            public List<ChatWindowUI.FxQ> parts;

            public Label cap;

            /// <summary>
            /// PoolFill reads indices 0–2, so at least three pulse times are required.
            /// </summary>
            public float[] pulses;

            public bool built;

            /// <summary>
            /// Pedestal positions per material index, used as MatPos's resting point.
            /// </summary>
            public Vector2[] peds;

            public ChatWindowUI owner;

            public string reward;

            public VisualElement revItem;

            public VisualElement revHot;

            /// <summary>
            /// Makes Close idempotent.
            /// </summary>
            public bool done;

            /// <summary>
            /// Scheduled driver for the effect; paused on Close.
            /// </summary>
            public IVisualElementScheduledItem job;

            public VisualElement over;

            public List<ChatWindowUI.FxShard> shards;

            public bool skipReq;

            public VisualElement ui;

            public Color LAVAL;

            /// <summary>
            /// Success rate before this attempt; the failure card shows it and derives a fallback
            /// next rate from it.
            /// </summary>
            public float chance0;

            /// <summary>
            /// PaintCharge reads three entries, one per material streak.
            /// </summary>
            public float[] beats;

            public Color CYAN;

            public Color MOON;

            public Color LAVA;

            public Color GOLD;

            public Texture2D coreB;

            public VisualElement shardBox;

            public Texture2D coreA;

            public float lastReal;

            public bool sent;

            public Action send;

            /// <summary>
            /// Names of one-shot events ("skip", "card", "btn") that have already happened.
            /// </summary>
            public HashSet<string> fired;

            public VisualElement cam;

            public VisualElement dim;

            public VisualElement poolGlow;

            public VisualElement[] matEl;

            public VisualElement[] matGlow;

            public VisualElement coreBox;

            public VisualElement coreBEl;

            public VisualElement coreDark;

            public VisualElement coreGlow;

            public VisualElement haloEl;

            public VisualElement revGlow;

            public VisualElement oreEl;

            public VisualElement flash;

            public Label skipTip;

            public ChatWindowUI.FxCanvas backCv;

            public ChatWindowUI.FxCanvas raysCv;

            public ChatWindowUI.FxCanvas frontCv;
            internal float Rand01()
            {
                return (float)this.rnd.NextDouble();
            }
            internal float RandSigned()
            {
                return this.Rand01() - 0.5f;
            }
            /// <summary>
            /// Example: with `wait` 1.2, impact is at 4.95s. On success reveal is 5.5, settle 6.05
            /// and end 6.5; on failure reveal is 5.85, settle 6.45 and end 6.9.
            /// </summary>
            internal float ImpactTime()
            {
                return 3.75f + this.wait;
            }
            internal float RevealTime()
            {
                return (this.ok ? 0.55f : 0.9f) + this.ImpactTime();
            }
            internal float SettleTime()
            {
                return this.RevealTime() + (this.ok ? 0.55f : 0.6f);
            }
            internal float EndTime()
            {
                return this.SettleTime() + 0.45f;
            }
            /// <summary>
            /// Stores a real-time deadline; a tick loop like RefineFxScope.Tick keeps the timeline
            /// delta at zero until then. A later shorter call can shorten an earlier longer one.
            /// </summary>
            internal void HitStop(float s)
            {
                this.stopUntil = Time.realtimeSinceStartup + s;
            }
            /// <summary>
            /// The flash is timed from the current `t`, so it must be queued at the moment it
            /// should start.
            /// </summary>
            internal void Flash(Color c, float a, float d)
            {
                this.flashes.Add((c, a, this.t, d));
            }
            internal void Shake(float a, float d)
            {
                this.shakes.Add((a, this.t, d));
            }
            /// <summary>
            /// Emits `n` particles from one point in random directions (6.283 ≈ 2π) at speeds
            /// between s0 and s1. Subtracting 30% of speed from `vy` biases them upward in y-down
            /// UI space. Lifetimes vary from 0.6× to 1.2× `life`, sizes from 1.5 to 3.5, and
            /// colours alternate c1, c2.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life, bool dull = false)
            {
                for (int i = 0; i < n; i++)
                {
                    float angle = this.Rand01() * 6.283f;
                    float speed = s0 + this.Rand01() * (s1 - s0);
                    this.parts.Add(new ChatWindowUI.FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(angle) * speed,
                        vy = Mathf.Sin(angle) * speed - speed * 0.3f,
                        g = g,
                        life = life * (0.6f + this.Rand01() * 0.6f),
                        sz = 1.5f + this.Rand01() * 2f,
                        c = ((i % 2 == 0) ? c1 : c2),
                        dull = dull
                    });
                }
            }
            /// <summary>
            /// Skipping unchanged text avoids restyling every frame; null or empty text hides the
            /// label through opacity 0.
            /// </summary>
            internal void Caption(string s)
            {
                if (this.cap.text == s)
                {
                    return;
                }
                this.cap.text = s;
                this.cap.style.opacity = (string.IsNullOrEmpty(s) ? 0f : 1f);
            }
            /// <summary>
            /// Each pulse time contributes a linear decay from 1 to 0 over 0.38s, and overlaps take
            /// the maximum. From just before impact until the result is built, a repeating beat
            /// every 0.55s is added.
            /// </summary>
            internal float CoreBeat(float tt)
            {
                float result = 0f;
                foreach (float pulse in this.pulses)
                {
                    float since = tt - pulse;
                    if (since >= 0f && since < 0.38f)
                    {
                        result = Mathf.Max(result, 1f - since / 0.38f);
                    }
                }
                if (tt > this.ImpactTime() - 0.05f && !this.built)
                {
                    // C#'s `%` keeps the sign, so during the 0.05s before impact the phase is
                    // negative and adds nothing. Example: impact + 0.6 gives phase 0.05 and a beat
                    // of about 0.87.
                    float phase = (tt - this.ImpactTime()) % 0.55f;
                    if (phase >= 0f && phase < 0.38f)
                    {
                        result = Mathf.Max(result, 1f - phase / 0.38f);
                    }
                }
                return result;
            }
            internal float PoolFill(float tt)
            {
                // The three pulses contribute up to 0.3, 0.3 and 0.35, so the pool tops out at
                // 0.95 even after all have landed.
                return Mathf.Clamp01(ChatWindowUI.FK(tt, this.pulses[0], 0.2f) * 0.3f + ChatWindowUI.FK(tt, this.pulses[1], 0.2f) * 0.3f + ChatWindowUI.FK(tt, this.pulses[2], 0.2f) * 0.35f);
            }
            internal Vector2 MatPos(int i, float tt)
            {
                Vector2 ped = this.peds[i];
                // Each material lifts 22px off its pedestal, staggered by 0.12s per index, and
                // then keeps a ±3px bob with a per-index phase.
                return new Vector2(ped.x, ped.y - 22f * ChatWindowUI.FOut(ChatWindowUI.FK(tt, 0.1f + i * 0.12f, 0.6f)) + Mathf.Sin(tt * 2.2f + i * 2f) * 3f);
            }
            internal void Build()
            {
                this.built = true;
                AscendResult ascRes = this.owner._ascRes;
                // Success requires a result that exists, did not burst, and names a non-empty
                // reward; anything else is treated as failure.
                this.ok = (ascRes != null && !ascRes.burst && !string.IsNullOrEmpty(ascRes.reward));
                this.reward = (this.ok ? ascRes.reward : null);
                if (this.ok)
                {
                    // With a texture, the reveal uses it directly and layers a whitened copy as
                    // the hot overlay. Without one, an ItemArt element is added instead. On
                    // failure the reveal elements are left untouched.
                    Texture2D tex = ItemArt.Tex(this.reward);
                    if (tex != null)
                    {
                        this.revItem.style.backgroundImage = new StyleBackground(tex);
                        this.revItem.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                        this.revHot.style.backgroundImage = new StyleBackground(ChatWindowUI.FxWhite(tex));
                        this.revHot.style.backgroundSize = new BackgroundSize(Length.Percent(100f), Length.Percent(100f));
                        return;
                    }
                    this.revItem.Add(new ItemArt(this.reward, 132f));
                }
            }
            /// <summary>
            /// Teardown order: pause the driver, detach the overlay, clear the owner's references,
            /// and free the shard textures this effect owns.
            /// </summary>
            internal void Close()
            {
                if (this.done)
                {
                    return;
                }
                this.done = true;
                IVisualElementScheduledItem job = this.job;
                if (job != null)
                {
                    job.Pause();
                }
                this.over.RemoveFromHierarchy();
                this.owner._gacha = null;
                this.owner._ascAbort = null;
                if (this.shards != null)
                {
                    foreach (ChatWindowUI.FxShard shard in this.shards)
                    {
                        if (shard.tex != null)
                        {
                            UnityEngine.Object.Destroy(shard.tex);
                        }
                    }
                }
                // The held callback is cleared before it runs, so it runs at most once.
                // `_ascQuiet` is true only during that call and is reset in `finally` even if the
                // callback throws. After that the owner reopens its normal UI.
                Action ascHold = this.owner._ascHold;
                this.owner._ascHold = null;
                this.owner._ascQuiet = true;
                try
                {
                    if (ascHold != null)
                    {
                        ascHold();
                    }
                }
                finally
                {
                    this.owner._ascQuiet = false;
                }
                this.owner.ReopenAfterFx();
            }
            /// <summary>
            /// The click is stopped so it does not reach elements under the overlay. After EndTime
            /// a click closes; before that it only requests a skip, which the tick loop applies
            /// once the result is built.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (this.built && this.t >= this.EndTime())
                {
                    this.Close();
                    return;
                }
                this.skipReq = true;
            }
            /// <summary>
            /// Matches the −320 vertical centring of the stage, so card rows line up with the
            /// animated scene.
            /// </summary>
            internal float TopOffset()
            {
                return this.over.layout.height / 2f - 320f;
            }
            /// <summary>
            /// Builds the result card. Rows are positioned relative to the stage top (TopOffset) and
            /// start their entry tween at the current t.
            /// </summary>
            internal void ShowResultText()
            {
                // Only `oy` is set before the field-wise use, so all rows are offset from the same
                // stage top.
                ChatWindowUI.ResultTextOrigin frame;
                frame.oy = this.TopOffset();
                if (this.ok)
                {
                    Label banner = this.AddLabel("태초 승급!", "asc-banner", 86f, null, ref frame);
                    banner.AddToClassList("asc-pop");
                    banner.AddToClassList("asc-tae");
                    VisualElement tagRow = new VisualElement();
                    tagRow.AddToClassList("asc-tagrow");
                    tagRow.pickingMode = PickingMode.Ignore;
                    tagRow.style.top = frame.oy + 404f;
                    tagRow.userData = this.t;
                    this.ui.Add(tagRow);
                    Label tag = new Label(Rarities.Name(Rarity.태초));
                    tag.AddToClassList("asc-tag");
                    this.owner.RarityBg(tag, Rarity.태초);
                    tagRow.Add(tag);
                    this.AddLabel(Items.NameOf(this.reward), "fx-rname", 430f, new Color?(Color.Lerp(this.LAVAL, Color.white, 0.45f)), ref frame);
                    // The recipe counts come from the owner's state at the moment the card is
                    // built.
                    this.AddLabel(string.Concat(new string[]
                    {
                        "아티팩트 ",
                        this.owner._s.taechoNeed.ToString(),
                        "개 + 월장석 ",
                        this.owner._s.taechoOre.ToString(),
                        "개 → 태초 · 미감정"
                    }), "fx-rsub", 460f, new Color?(new Color(0.93f, 0.84f, 0.78f)), ref frame);
                    Label hint = this.AddLabel("가방에 넣었어요 · 감정하면 옵션이 정해져요", "fx-hint", 486f, null, ref frame);
                    // The hint is centred on an assumed 250px width instead of using the
                    // stylesheet's horizontal anchoring.
                    hint.style.left = (this.over.layout.width - 250f) / 2f;
                    hint.style.right = StyleKeyword.Auto;
                    return;
                }
                VisualElement failRow = new VisualElement();
                failRow.AddToClassList("asc-tagrow");
                failRow.pickingMode = PickingMode.Ignore;
                failRow.style.top = frame.oy + 384f;
                failRow.userData = this.t;
                this.ui.Add(failRow);
                Label failTag = new Label("실패");
                failTag.AddToClassList("asc-tag");
                failTag.style.backgroundColor = (Color)new Color32(91, 75, 72, byte.MaxValue);
                failRow.Add(failTag);
                this.AddLabel("승급 실패", "fx-rname", 410f, new Color?(Color.white), ref frame);
                string[] lines = new string[5];
                lines[0] = "아티팩트 ";
                lines[1] = this.owner._s.taechoNeed.ToString();
                lines[2] = "개가 사라지고 월장석 ";
                AscendResult ascRes = this.owner._ascRes;
                // If the result is missing, the refund shows 0.
                lines[3] = ((ascRes != null) ? ascRes.refund : 0).ToString();
                lines[4] = "개를 돌려받았어요";
                this.AddLabel(string.Concat(lines), "fx-rsub", 440f, new Color?(new Color(0.85f, 0.8f, 0.78f)), ref frame);
                // A positive rate from the result wins; otherwise the current rate plus 0.1,
                // capped at 1. Example: 0.35 gives 0.45, and 0.95 gives 1.
                float nextChance = (this.owner._ascRes != null && this.owner._ascRes.nextChance > 0f) ? this.owner._ascRes.nextChance : Mathf.Min(1f, this.chance0 + 0.1f);
                VisualElement pityRow = new VisualElement();
                pityRow.AddToClassList("asc-pity");
                pityRow.pickingMode = PickingMode.Ignore;
                pityRow.style.top = frame.oy + 468f;
                pityRow.userData = this.t;
                this.ui.Add(pityRow);
                // Rich text is enabled so only the new rate is coloured.
                Label pityLabel = new Label("다음 성공률 " + ChatWindowUI.Pct(this.chance0) + "  →  <color=#FF8A50>" + ChatWindowUI.Pct(nextChance) + "</color>");
                pityLabel.enableRichText = true;
                pityLabel.AddToClassList("asc-pity-t");
                pityLabel.AddToClassList("asc-tae");
                pityRow.Add(pityLabel);
            }
            /// <summary>
            /// Labels ignore picking so clicks fall through to the overlay's skip/close handler. A
            /// null colour keeps the stylesheet colour. `userData` = current `t` starts the row's
            /// fade-in from now.
            /// </summary>
            internal Label AddLabel(string txt, string cls, float y, Color? col, ref ChatWindowUI.ResultTextOrigin frame)
            {
                Label label = new Label(txt);
                label.AddToClassList(cls);
                label.pickingMode = PickingMode.Ignore;
                label.style.top = frame.oy + y;
                Color? color = col;
                if (color != null)
                {
                    label.style.color = color.GetValueOrDefault();
                }
                this.ui.Add(label);
                label.userData = this.t;
                return label;
            }
            internal void AddButtons()
            {
                VisualElement row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                this.ui.Add(row);
                Button okButton = new Button(new Action(this.Close));
                okButton.text = "확인";
                okButton.AddToClassList("ap-btn");
                okButton.AddToClassList("ap-ok");
                row.Add(okButton);
                int firstIdx = -1;
                int count = 0;
                // Counts unlocked equipment of artifact rarity in the bag, skipping null slots,
                // and remembers the first qualifying slot index.
                for (int i = 0; i < this.owner._s.bag.Count; i++)
                {
                    ItemStack stack = this.owner._s.bag[i];
                    ItemDef def = (stack == null) ? null : Items.Get(stack.id);
                    if (def != null && def.Kind == ItemKind.Equip && Items.RarityOf(stack.id) == Rarity.아티팩트 && !stack.@lock)
                    {
                        count++;
                        if (firstIdx < 0)
                        {
                            firstIdx = i;
                        }
                    }
                }
                // The retry button appears only when both the artifact count and the moon-ore
                // count meet the requirements. Its closure captures the first qualifying index,
                // closes this overlay, then starts a new confirmation.
                if (count >= this.owner._s.taechoNeed && this.owner.BagCount("ore_moon") >= this.owner._s.taechoOre)
                {
                    int idx = firstIdx;
                    Button againButton = new Button(delegate
                    {
                        this.Close();
                        this.owner.ConfirmTaecho(idx);
                    });
                    againButton.text = (this.ok ? "한 번 더 승급" : "다시 승급");
                    againButton.AddToClassList("ap-btn");
                    againButton.AddToClassList("ap-more");
                    row.Add(againButton);
                }
                // Stamped after both buttons are added, so the whole row fades in as one unit from
                // this moment.
                row.userData = this.t;
            }
            /// <summary>
            /// For each of the three materials, a streak flies over 0.55s (starting 0.05s before
            /// its beat) along a quadratic Bezier from the material's position to the core point
            /// (190, 262).
            /// </summary>
            internal void PaintCharge(Painter2D p, float w, float h)
            {
                for (int i = 0; i < 3; i++)
                {
                    float beat = this.beats[i];
                    float progress = ChatWindowUI.FK(this.t, beat - 0.05f, 0.55f);
                    if (progress > 0f && progress < 1f)
                    {
                        Vector2 from = this.MatPos(i, this.t);
                        Vector2 to = new Vector2(190f, 262f);
                        float midX = (from.x + to.x) / 2f;
                        float bend;
                        if (i == 0)
                        {
                            bend = -40f;
                        }
                        else
                        {
                            if (i != 1)
                            {
                                bend = 0f;
                            }
                            else
                            {
                                bend = 40f;
                            }
                        }
                        // The control point sits at the midpoint pushed 40px left, 40px right or
                        // not at all, and 30px above the higher endpoint, so the three arcs fan
                        // out.
                        Vector2 ctrl = new Vector2(midX + bend, Mathf.Min(from.y, to.y) - 30f);
                        float head = ChatWindowUI.FSmooth(progress);
                        // The visible segment runs from `head` back 0.45 of the curve and is
                        // sampled at 17 points.
                        float tail = Mathf.Max(0f, head - 0.45f);
                        for (int j = 0; j < 3; j++)
                        {
                            Color col;
                            if (j == 2)
                            {
                                col = Color.white;
                            }
                            else
                            {
                                col = Color.Lerp(this.CYAN, Color.white, j * 0.4f);
                            }
                            // Three passes per streak, from a wide faint halo to a thin white
                            // core, all fading as progress nears 1.
                            p.strokeColor = ChatWindowUI.WithA(col, (1f - progress) * ((j == 0) ? 0.25f : ((j == 1) ? 0.6f : 0.9f)));
                            p.lineWidth = ((j == 0) ? 14f : ((j == 1) ? 5f : 1.8f));
                            p.lineCap = LineCap.Round;
                            p.BeginPath();
                            for (int k = 0; k <= 16; k++)
                            {
                                float s = Mathf.Lerp(tail, head, k / 16f);
                                Vector2 pt = (1f - s) * (1f - s) * from + 2f * (1f - s) * s * ctrl + s * s * to;
                                if (k == 0)
                                {
                                    p.MoveTo(pt);
                                }
                                else
                                {
                                    p.LineTo(pt);
                                }
                            }
                            p.Stroke();
                        }
                    }
                }
                // After the streaks, 34 specks spiral inward from 170px, with starts staggered
                // from 0.6s to 1.4s. Their path is squashed vertically to 0.6 and rotates over
                // time.
                float swirl = ChatWindowUI.FK(this.t, 0.6f, 1.6f);
                if (swirl > 0f && swirl < 1f)
                {
                    for (int l = 0; l < 34; l++)
                    {
                        float frac = l / 34f;
                        float local = ChatWindowUI.FK(this.t, 0.6f + frac * 0.8f, 0.9f);
                        if (local > 0f && local < 1f)
                        {
                            float angle = frac * 6.283f * 2f + this.t * 3f;
                            float dist = 170f * (1f - ChatWindowUI.FOut(local));
                            p.fillColor = ChatWindowUI.WithA((l % 2 == 0) ? this.MOON : Color.white, 0.9f * (1f - local * 0.5f));
                            ChatWindowUI.FxRect(p, 190f + Mathf.Cos(angle) * dist - 1.5f, 262f + Mathf.Sin(angle) * dist * 0.6f - 1.5f, 3f, 3f);
                        }
                    }
                }
            }
        }
    }
}
