/*
 * Runs the refine (star engraving) result animation for ChatWindowUI and holds small click-handler
 * objects that carry their own state into UI callbacks. RefineFxScope keeps all of the effect's
 * state on one timeline value t. Step advances the particles and fires one-shot events when a
 * threshold is crossed between prev and tt. The Draw methods paint beams, sockets and front
 * particles from that state. Build reads the server result into ok, which unlocks the success or
 * failure branches. ShowResultText and AddButtons add the closing UI, and Close tears everything
 * down exactly once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using TalleNo.Net;
using TalleNo.Core;

using Mesh = UnityEngine.Mesh;
using Camera = UnityEngine.Camera;
namespace TalleNo.App
{
    // UITK
    [RequireComponent(typeof(UIDocument))]
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Particle record. x and y are the position, vx and vy the velocity per second, and g is
        /// added to vy each second. age counts up to life, which drives both fading and removal. sz
        /// is a half-size, and dull picks a plain square over a core-plus-halo look in DrawFront.
        /// </summary>
        public class FxQ{public float x,y,vx,vy;public Color c;public float sz,age,life,g;public bool dull;public float at;}

        /// <summary>
        /// Carries a rank key and its owner so that Select can be a parameterless callback.
        /// </summary>
        private sealed class RankPick
        {
            public string key;
            public ChatWindowUI owner;

            /// <summary>
            /// Stores the key and clears the cached _rank before asking _chat to rank by that key,
            /// then reopens the stats view.
            /// </summary>
            internal void Select()
            {
                owner._rankBy = key;
                owner._rank = null;
                owner._chat.Rank(key);
                owner.OpenStats();
            }
        }

        private sealed class ProfileClick
        {
            public bool me;
            public string who;
            public ChatWindowUI owner;

            /// <summary>
            /// Propagation is stopped even for the user's own entry, so parent handlers never see
            /// the click; a profile opens only for other users.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (!me)
                {
                    owner.OpenProfile(who);
                }
            }
        }

        private sealed class ProfileClickAlt
        {
            public bool me;
            public string who;
            public ChatWindowUI owner;

            /// <summary>
            /// Behaves exactly like ProfileClick.OnClick: it always stops propagation and opens a
            /// profile only when me is false.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (!me)
                {
                    owner.OpenProfile(who);
                }
            }
        }

        private sealed partial class RefineFxScope
        {
            /// <summary>
            /// Single random source behind Rand, so every random draw in the effect comes from this
            /// one generator.
            /// </summary>
            public System.Random rnd;
            /// <summary>
            /// Extra delay in seconds that shifts RevealAt and, through it, every later milestone.
            /// </summary>
            public float wait;
            /// <summary>
            /// Success flag. Build sets it, and it stays false until a result with success arrives.
            /// </summary>
            public bool ok;
            /// <summary>
            /// Realtime deadline written by HitStop, measured with realtimeSinceStartup rather than
            /// scaled game time.
            /// </summary>
            public float stopUntil;
            /// <summary>
            /// Each flash is stored as (color, alpha, start t, duration). Its start is stamped with
            /// the t current when Flash is called.
            /// </summary>
            public List<(Color c, float a, float t0, float d)> flashes;
            /// <summary>
            /// Effect timeline in seconds. Every schedule method (RevealAt, ResultAt and so on) and
            /// every draw compares against it.
            /// </summary>
            public float t;
            public List<(float a, float t0, float d)> shakes;
            /// <summary>
            /// Live particles. Step moves and expires them, and DrawFront paints them.
            /// </summary>
            public List<FxQ> parts;
            public Label cap;
            /// <summary>
            /// Point where orbiting dots converge and where the result flares, rays and bursts are
            /// centred.
            /// </summary>
            public Vector2 tgt;
            /// <summary>
            /// Set by Build. Until then the draw and step code takes the pre-result paths only.
            /// </summary>
            public bool built;
            public ChatWindowUI owner;
            /// <summary>
            /// Guard that makes Close run its teardown only once.
            /// </summary>
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public List<FxShard> shards;
            /// <summary>
            /// Set by a click that arrives before the buttons are due.
            /// </summary>
            public bool skipReq;
            public VisualElement ui;
            public string itemId;
            public int plus;
            /// <summary>
            /// Target star count on success. from is the unchanged star count shown on failure.
            /// </summary>
            public int to;
            public float[] roll;
            public int from;
            public float chance0;
            /// <summary>
            /// slot and at are passed back unchanged to RefineAgain when the player refines again.
            /// </summary>
            public int slot;
            public int at;
            public Color OC2;
            public Color OC;
            public Color GOLDL;
            public Texture2D oreT;
            public VisualElement shardBox;
            public Color GOLD;
            public float lastReal;
            public bool sent;
            public Action send;
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement skyGlow;
            public Color MOONB;
            public VisualElement[] gems;
            public VisualElement[] gemGlow;
            /// <summary>
            /// Socket centres that DrawSockets outlines, one star shape per entry.
            /// </summary>
            public Vector2[] sock;
            public VisualElement itemBox;
            public VisualElement itemHot;
            public VisualElement itemGlow;
            public VisualElement oreEl;
            public VisualElement oreGlow;
            public VisualElement flash;
            public string oreId;
            public Label skipTip;
            public FxCanvas beamCv;
            public FxCanvas dustCv;
            public FxCanvas frontCv;

            internal float Rand()
            {
                // Uniform value in [0, 1), converted from NextDouble.
                return (float)rnd.NextDouble();
            }

            internal float RandSigned()
            {
                // Uniform value in [-0.5, 0.5), used for symmetric jitter.
                return Rand() - 0.5f;
            }

            internal float RevealAt()
            {
                // Reveal moment is 3.2 s plus wait. With wait = 0.5 the reveal lands at 3.7 s.
                return 3.2f + wait;
            }

            internal float ResultAt()
            {
                // A failed result lands 0.35 s after the reveal, while success lands on it. With
                // wait = 0: success at 3.2 s, failure at 3.55 s.
                return ok ? RevealAt() : RevealAt() + 0.35f;
            }

            internal float TextAt()
            {
                // Text follows the result by 0.45 s, so with wait = 0 it appears at 3.65 s on
                // success and 4.0 s on failure.
                return ResultAt() + 0.45f;
            }

            internal float ButtonsAt()
            {
                // Buttons follow the text by another 0.45 s: 4.1 s on success or 4.45 s on failure
                // when wait = 0. Clicks after this time close the effect.
                return TextAt() + 0.45f;
            }

            internal void HitStop(float s)
            {
                // Overwrites rather than extends the deadline, so a later shorter hit-stop can cut
                // an earlier one short.
                stopUntil = Time.realtimeSinceStartup + s;
            }

            internal void Flash(Color c, float a, float d)
            {
                flashes.Add((c, a, t, d));
            }

            internal void Shake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            /// <summary>
            /// Spawns n particles at one point in uniform random directions (6.283 is about 2π).
            /// Speed falls in [s0, s1) and life is scaled by 0.6 to 1.2. Size ranges from 1.2 to
            /// 2.8. Colours alternate by index, so n = 40 gives 20 of c1 and 20 of c2.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life, bool dull = false)
            {
                for (int i = 0; i < n; i++)
                {
                    float ang = Rand() * 6.283f;
                    float speed = s0 + Rand() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(ang) * speed,
                        vy = Mathf.Sin(ang) * speed,
                        g = g,
                        life = life * (0.6f + Rand() * 0.6f),
                        sz = 1.2f + Rand() * 1.6f,
                        c = i % 2 == 0 ? c1 : c2,
                        dull = dull
                    });
                }
            }

            internal void Caption(string s)
            {
                // Skipping unchanged text avoids restyling the label on every call.
                if (cap.text == s)
                {
                    return;
                }
                cap.text = s;
                // A null or empty caption is hidden through opacity rather than removed.
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            /// <summary>
            /// Position of orbit dot i of n at time tt. frac = i/n staggers each dot. The angle
            /// wraps the dots three times around the ring and spins at 5.5 rad/s. The radius
            /// shrinks from 116 to 20 as gather progresses, and y is halved, which makes an ellipse
            /// around (190, 318). For i = 30 and n = 60, frac = 0.5, so gathering starts at 1.375 s
            /// and flying starts at 2.6 s.
            /// </summary>
            internal Vector2 OrbitPos(int i, int n, float tt)
            {
                float frac = (float)i / n;
                float gather = FK(tt, 1.25f + frac * 0.25f, 1.2f);
                float ang = frac * 6.283f * 3f + tt * 5.5f;
                float radius = 96f * (1f - FOut(gather)) + 20f;
                Vector2 pos = new Vector2(190f + Mathf.Cos(ang) * radius, 318f + Mathf.Sin(ang) * radius * 0.5f);
                float fly = FK(tt, 2.4f + frac * 0.4f, 0.5f);
                if (fly > 0f)
                {
                    // Once flying, the dot follows a quadratic Bézier curve from its orbit point
                    // to tgt. The control point lies 30% of the way toward tgt.x at y = 388, so
                    // the path dips before it arrives.
                    float s = FSmooth(fly);
                    Vector2 mid = new Vector2(190f + (tgt.x - 190f) * 0.3f, 388f);
                    pos = (1f - s) * (1f - s) * pos + 2f * (1f - s) * s * mid + s * s * tgt;
                }
                return pos;
            }

            internal void Build()
            {
                built = true;
                RefineResult res = owner._rfxRes;
                // A missing result counts as failure, so ok stays false and the failure branches
                // run.
                ok = res != null && res.success;
            }

            internal void Close()
            {
                if (done)
                {
                    return;
                }
                done = true;
                // Pausing the scheduled job stops further Step and draw updates after the overlay
                // is gone.
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                owner._rfxAbort = null;
                if (shards != null)
                {
                    // Each shard texture is destroyed here, since Close is where the effect lets
                    // go of its shards.
                    foreach (FxShard s in shards)
                    {
                        if (s.tex != null)
                        {
                            UnityEngine.Object.Destroy(s.tex);
                        }
                    }
                }
                // The held action is taken and cleared before it runs, so it fires at most once
                // even if it leads back into owner code.
                Action hold = owner._rfxHold;
                owner._rfxHold = null;
                hold?.Invoke();
                owner.ReopenAfterFx();
            }

            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                // A click after the buttons are due closes the effect; any earlier click only asks
                // for a skip.
                if (built && t >= ButtonsAt())
                {
                    Close();
                    return;
                }
                skipReq = true;
            }

            internal float OffsetY()
            {
                // Offset that centres a 640-unit-tall design in the overlay. A height of 900 gives
                // 450 − 320 = 130.
                return over.layout.height / 2f - 320f;
            }

            /// <summary>
            /// Every line is placed at oy plus a fixed design y. On success it adds a banner, the
            /// item name and a summary line. Each option whose rolled value is positive is scaled
            /// by refineMul and rounded to two decimals. On failure it adds the unchanged-star
            /// message and a pity panel.
            /// </summary>
            internal void ShowResultText()
            {
                float oy = OffsetY();
                string name = Items.NameOf(itemId) + (plus > 0 ? " +" + plus : "");
                if (ok)
                {
                    Label banner = AddText("★" + to + " 각인 성공", "asc-banner", 84f, null, oy);
                    banner.AddToClassList("asc-pop");
                    banner.AddToClassList("rfx-gold");
                    AddText(name, "fx-rname", 148f, new Color(1f, 0.85f, 0.6f), oy);
                    List<string> opts = new List<string>();
                    if (roll != null)
                    {
                        foreach (PickOption o in PickOptions.All)
                        {
                            float v = RolledOf(roll, o);
                            if (v <= 0f)
                            {
                                continue;
                            }
                            opts.Add(ShortOpt(o) + " +" + PickOptions.Text(o, Mathf.Round(v * owner._s.refineMul * 100f) / 100f, owner._s.Opt(o).unit).TrimStart('+'));
                        }
                    }
                    // Shown bonus is to × refineMul as a percentage, so to = 3 with refineMul 0.05
                    // gives 15%.
                    int pct = Mathf.RoundToInt(to * owner._s.refineMul * 100f);
                    AddText("감정값 +" + pct + "%  ·  " + string.Join(" · ", opts), "fx-rsub", 176f, new Color(0.9f, 0.9f, 1f), oy);
                    return;
                }
                AddText("각인 실패…", "fx-rname", 96f, new Color(1f, 0.6f, 0.55f), oy);
                AddText(name + " — 별은 ★" + from + " 그대로예요", "fx-rsub", 128f, new Color(0.85f, 0.87f, 0.92f), oy);
                // Next chance prefers the server's nextChance when it is positive. Otherwise it is
                // chance0 + refinePity capped at 1, so 0.3 and 0.1 give 0.4.
                float next = owner._rfxRes != null && owner._rfxRes.nextChance > 0f ? owner._rfxRes.nextChance : Mathf.Min(1f, chance0 + owner._s.refinePity);
                VisualElement pity = new VisualElement();
                pity.AddToClassList("asc-pity");
                pity.pickingMode = PickingMode.Ignore;
                pity.style.top = oy + 156f;
                // Each added element is stamped with the timeline time at which it was created.
                pity.userData = t;
                ui.Add(pity);
                Label pityText = new Label("다음 성공률 " + Pct(owner._rfxRes != null ? owner._rfxRes.chance : chance0) + "  →  <color=#FFD35A>" + Pct(next) + "</color>");
                pityText.enableRichText = true;
                pityText.AddToClassList("asc-pity-t");
                pity.Add(pityText);
            }

            internal Label AddText(string txt, string cls, float y, Color? col, float oy)
            {
                Label label = new Label(txt);
                label.AddToClassList(cls);
                // Ignoring picking lets clicks on the text fall through to the overlay's OnClick.
                label.pickingMode = PickingMode.Ignore;
                label.style.top = oy + y;
                if (col.HasValue)
                {
                    label.style.color = col.Value;
                }
                ui.Add(label);
                label.userData = t;
                return label;
            }

            internal void AddButtons()
            {
                VisualElement row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                ui.Add(row);
                Button okBtn = new Button(Close) { text = "확인" };
                okBtn.AddToClassList("ap-btn");
                okBtn.AddToClassList("ap-ok");
                row.Add(okBtn);
                // Next step starts from the new star after success or the unchanged star after
                // failure.
                int star = ok ? to : from;
                // max is at least 1. With refineMax 5 and star 5, no continue button is added.
                int max = Mathf.Max(1, owner._s.refineMax);
                if (star < max)
                {
                    // Ore id and amount are indexed by the current star. When an array is null or
                    // too short, the code falls back to "ore_moon" and a need of 0.
                    string ore = owner._s.refineOreId != null && star < owner._s.refineOreId.Length ? owner._s.refineOreId[star] : "ore_moon";
                    int need = owner._s.refineOreN != null && star < owner._s.refineOreN.Length ? owner._s.refineOreN[star] : 0;
                    // Continue button appears only when the bag holds enough ore and the gold
                    // covers RefineGold for this star.
                    if (owner.BagCount(ore) >= need && owner._s.gold >= owner.RefineGold(itemId, star))
                    {
                        Button moreBtn = new Button(RefineNext) { text = ok ? "★" + (star + 1) + " 이어서" : "다시 각인" };
                        moreBtn.AddToClassList("ap-btn");
                        moreBtn.AddToClassList("ap-more");
                        row.Add(moreBtn);
                    }
                }
                row.userData = t;
            }

            internal void RefineNext()
            {
                // Closing first releases the overlay and runs the held action before RefineAgain
                // starts the next refine.
                Close();
                owner.RefineAgain(itemId, slot, at);
            }

            /// <summary>
            /// Draws in layers. Orbit dots appear from 1.25 s until the result. Eight gathering
            /// wedges then form around tgt. After a success there is a cross flare, two expanding
            /// rings, twelve rotating rays and a streak back toward (190, 318). An opening ring at
            /// (190, 196) plays from 1.25 s for 0.45 s.
            /// </summary>
            internal void DrawBeams(Painter2D p, float w, float h)
            {
                if (t >= 1.25f && (!built || t < ResultAt()))
                {
                    // On failure, dots fade out over 0.3 s from the reveal. Before Build, or on
                    // success, fade stays 0.
                    float fade = built && !ok ? FK(t, RevealAt(), 0.3f) : 0f;
                    for (int i = 0; i < 60; i++)
                    {
                        // A dot whose fly progress has reached 1 has arrived at tgt and is no
                        // longer drawn.
                        if (FK(t, 2.4f + i / 60f * 0.4f, 0.5f) >= 1f)
                        {
                            continue;
                        }
                        Vector2 pos = OrbitPos(i, 60, t);
                        // Every third dot uses OC2. Each dot is a faint 5×5 halo under a bright
                        // 2×2 core.
                        Color col = i % 3 == 0 ? OC2 : OC;
                        p.fillColor = WithA(col, 0.25f * (1f - fade));
                        FxRect(p, pos.x - 2.5f, pos.y - 2.5f, 5f, 5f);
                        p.fillColor = WithA(col, 0.95f * (1f - fade));
                        FxRect(p, pos.x - 1f, pos.y - 1f, 2f, 2f);
                    }
                }
                // After the result, gather drops to 0, so the wedges vanish.
                float gather = !built || t < ResultAt() ? FK(t, 2.5500002f, 0.7f) : 0f;
                // On failure, the wedges stop 0.2 s after the reveal, before the failure result at
                // +0.35 s.
                if (gather > 0f && (!built || ok || t < RevealAt() + 0.2f))
                {
                    for (int i = 0; i < 8; i++)
                    {
                        float ang = t * 3f + i * 6.283f / 8f;
                        float r0 = 10f;
                        // Wedge tips reach out from 18 to 40 units as gather rises.
                        float r1 = 18f + 22f * gather;
                        float spread = 0.12f;
                        p.fillColor = WithA(OC2, 0.55f * gather);
                        p.BeginPath();
                        p.MoveTo(tgt + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r0);
                        p.LineTo(tgt + new Vector2(Mathf.Cos(ang - spread), Mathf.Sin(ang - spread)) * r1);
                        p.LineTo(tgt + new Vector2(Mathf.Cos(ang + spread), Mathf.Sin(ang + spread)) * r1);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                if (built && ok && t >= ResultAt())
                {
                    float since = t - ResultAt();
                    // glow fades over 1.2 s from the result and scales the cross flare from arms
                    // of 90 × 56 down to 20 × 12.
                    float glow = 1f - FK(since, 0f, 1.2f);
                    if (glow > 0f)
                    {
                        p.fillColor = WithA(GOLDL, 0.85f * glow);
                        FxRect(p, tgt.x - 70f * glow - 20f, tgt.y - 1.5f, (70f * glow + 20f) * 2f, 3f);
                        FxRect(p, tgt.x - 1.5f, tgt.y - 44f * glow - 12f, 3f, (44f * glow + 12f) * 2f);
                        for (int i = 0; i < 2; i++)
                        {
                            // The two rings are staggered by 0.12 s. Each one draws only while its
                            // progress is strictly between 0 and 1, growing to radius 158.
                            float q = FK(since, i * 0.12f, 0.8f);
                            if (q <= 0f || q >= 1f)
                            {
                                continue;
                            }
                            p.strokeColor = WithA(i == 0 ? GOLDL : OC, 1f - q);
                            p.lineWidth = 4f * (1f - q) + 0.8f;
                            p.BeginPath();
                            p.Arc(tgt, 8f + 150f * FOut(q), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Stroke();
                        }
                        for (int i = 0; i < 12; i++)
                        {
                            float ang = t * 0.8f + i * 6.283f / 12f;
                            float len = 110f * (0.6f + 0.4f * glow);
                            float spread = 0.05f;
                            p.fillColor = WithA(GOLDL, 0.35f * glow);
                            p.BeginPath();
                            p.MoveTo(tgt);
                            p.LineTo(tgt + new Vector2(Mathf.Cos(ang - spread), Mathf.Sin(ang - spread)) * len);
                            p.LineTo(tgt + new Vector2(Mathf.Cos(ang + spread), Mathf.Sin(ang + spread)) * len);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                    // Streak runs from 0.1 s to 0.55 s after the result. Its end point eases from
                    // tgt toward (190, 318), and a wide faint stroke sits beside a thin bright
                    // one.
                    float streak = FK(since, 0.1f, 0.45f);
                    if (streak > 0f && streak < 1f)
                    {
                        Vector2 end = tgt + (new Vector2(190f, 318f) - tgt) * FOut(streak);
                        p.strokeColor = WithA(GOLDL, 1f - streak);
                        p.lineWidth = 3f;
                        p.BeginPath();
                        p.MoveTo(tgt);
                        p.LineTo(end);
                        p.Stroke();
                        p.strokeColor = WithA(GOLDL, 0.3f * (1f - streak));
                        p.lineWidth = 10f;
                        p.BeginPath();
                        p.MoveTo(tgt);
                        p.LineTo(end);
                        p.Stroke();
                    }
                }
                float ring = FK(t, 1.25f, 0.45f);
                if (ring > 0f && ring < 1f)
                {
                    p.strokeColor = WithA(OC, 1f - ring);
                    p.lineWidth = 3f * (1f - ring) + 0.5f;
                    p.BeginPath();
                    // Opening ring grows from radius 10 to 80 and thins from 3.5 to 0.5 as it
                    // fades.
                    p.Arc(new Vector2(190f, 196f), 10f + 70f * FOut(ring), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                }
            }

            internal void DrawSockets(Painter2D p, float w, float h)
            {
                // 재련 시트의 별 칸과 같은 모양 — 다음에 새길 칸만 호박빛, 나머지는 희미하게. 새긴 별은 gems가 위에 덮는다.
                for (int i = 0; i < sock.Length; i++)
                {
                    StarRow.StarPath(p, sock[i], 15f, 6.5f);
                    // Socket index is 0-based, so to = 3 highlights sock[2].
                    p.fillColor = i == to - 1 ? new Color(1f, 0.72f, 0.2f, 0.22f) : new Color(1f, 1f, 1f, 0.07f);
                    p.Fill();
                }
            }

            internal void DrawFront(Painter2D p, float w, float h)
            {
                foreach (FxQ q in parts)
                {
                    // Opacity falls linearly from 1 at birth to 0 at the end of life.
                    float alpha = 1f - q.age / q.life;
                    p.fillColor = WithA(q.c, alpha);
                    if (q.dull)
                    {
                        FxRect(p, q.x - q.sz, q.y - q.sz, q.sz * 2f, q.sz * 2f);
                    }
                    else
                    {
                        // Bright particles are a 1.2·sz core plus a 3.2·sz halo at 20% opacity.
                        // Dull particles are one solid 2·sz square.
                        FxRect(p, q.x - q.sz * 0.6f, q.y - q.sz * 0.6f, q.sz * 1.2f, q.sz * 1.2f);
                        p.fillColor = WithA(q.c, alpha * 0.2f);
                        FxRect(p, q.x - q.sz * 1.6f, q.y - q.sz * 1.6f, q.sz * 3.2f, q.sz * 3.2f);
                    }
                }
                if (built && ok)
                {
                    // Success sheen starts 0.35 s after the result and lasts 0.5 s. It moves x
                    // from 120 to 260 across three slanted bands, with opacity rising and falling
                    // along a sine.
                    float sweep = FK(t, ResultAt() + 0.35f, 0.5f);
                    if (sweep > 0f && sweep < 1f)
                    {
                        float x = 120f + 140f * sweep;
                        for (int i = 0; i < 3; i++)
                        {
                            p.fillColor = new Color(1f, 1f, 1f, (0.35f - i * 0.1f) * Mathf.Sin(sweep * Mathf.PI));
                            p.BeginPath();
                            p.MoveTo(new Vector2(x - 6f - i * 5f, 262f));
                            p.LineTo(new Vector2(x + 6f + i * 5f, 262f));
                            p.LineTo(new Vector2(x - 14f + i * 5f, 374f));
                            p.LineTo(new Vector2(x - 26f - i * 5f, 374f));
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
            }

            /// <summary>
            /// prev and tt bracket the frame, so each one-shot event fires only on the step that
            /// crosses its threshold. Skipping straight past a threshold still triggers it once.
            /// </summary>
            internal void Step(float prev, float tt, float dt)
            {
                if (prev < 1.25f && tt >= 1.25f)
                {
                    HitStop(0.08f);
                    Shake(5f, 0.3f);
                    Burst(190f, 196f, 40, OC, OC2, 60f, 230f, 0f, 0.55f, false);
                    // At 1.25 s the ore texture is broken into 52 shard elements. Each one is
                    // placed in the 52×52 box at (164, 170), pivoting around its own point.
                    shards = PrismShards(oreT, 52, OC);
                    foreach (FxShard s in shards)
                    {
                        s.el = FxEl(shardBox, s.tex);
                        FxPlace(s.el, 164f, 170f, 52f, 52f);
                        s.el.style.transformOrigin = new TransformOrigin(new Length(s.sx), new Length(s.sy));
                    }
                }
                // Success impact at ResultAt: a hit-stop, a shake, a flash and two bursts. It also
                // adds 26 gold motes on an ellipse around (190, 318) that drift upward with no
                // gravity.
                if (built && ok && prev < ResultAt() && tt >= ResultAt())
                {
                    HitStop(0.14f);
                    Shake(9f, 0.45f);
                    Flash(new Color(1f, 0.95f, 0.85f), 0.42f, 0.4f);
                    Burst(tgt.x, tgt.y, 50, GOLDL, Color.white, 100f, 320f, 120f, 0.8f, false);
                    Burst(tgt.x, tgt.y, 20, OC, GOLD, 60f, 180f, 0f, 0.6f, false);
                    for (int i = 0; i < 26; i++)
                    {
                        float ang = Rand() * 6.283f;
                        parts.Add(new FxQ
                        {
                            x = 190f + Mathf.Cos(ang) * 50f,
                            y = 318f + Mathf.Sin(ang) * 40f,
                            vx = 0f,
                            vy = -20f - Rand() * 30f,
                            g = 0f,
                            life = 1f + Rand(),
                            sz = 1f + Rand(),
                            c = GOLDL
                        });
                    }
                }
                // For a failure, RevealAt + 0.35 equals ResultAt. Gray dull dust falls from around
                // tgt under a gravity of 40.
                if (built && !ok && prev < RevealAt() + 0.35f && tt >= RevealAt() + 0.35f)
                {
                    Shake(4f, 0.3f);
                    for (int i = 0; i < 50; i++)
                    {
                        parts.Add(new FxQ
                        {
                            x = tgt.x + RandSigned() * 40f,
                            y = tgt.y - 20f + RandSigned() * 40f,
                            vx = RandSigned() * 24f,
                            vy = 10f + Rand() * 30f,
                            g = 40f,
                            life = 1.4f + Rand(),
                            sz = 1f + Rand(),
                            c = Color.Lerp(new Color(0.4f, 0.42f, 0.48f), new Color(0.6f, 0.62f, 0.68f), Rand()),
                            dull = true
                        });
                    }
                }
                // Ambient motes spawn with a chance of dt × 5 per step, about five per second. At
                // 60 fps the chance is about 0.083, and with dt ≥ 0.2 one spawns every step.
                if (Rand() < dt * 5f)
                {
                    parts.Add(new FxQ
                    {
                        x = 60f + Rand() * 260f,
                        y = 580f,
                        vx = RandSigned() * 8f,
                        vy = -16f - Rand() * 20f,
                        g = 0f,
                        life = 4f + Rand() * 2f,
                        sz = 0.7f + Rand() * 0.8f,
                        c = new Color(0.6f, 0.72f, 1f, 0.6f)
                    });
                }
                // Iterating backwards keeps RemoveAt from shifting particles that have not been
                // visited yet.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Horizontal speed keeps 35% per second whatever the frame rate, because the
                    // decay is raised to the power dt.
                    q.vx *= Mathf.Pow(0.35f, dt);
                    // Vertical speed halves per second only for particles without gravity, so
                    // falling dust keeps accelerating.
                    q.vy *= q.g == 0f ? Mathf.Pow(0.5f, dt) : 1f;
                    if (q.age >= q.life)
                    {
                        parts.RemoveAt(i);
                    }
                }
            }
        }
    }
}
