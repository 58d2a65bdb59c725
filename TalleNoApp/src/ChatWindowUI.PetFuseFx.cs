/*
 * Holds the state and per-frame logic of a pet fusion scene: three pets fly into an egg, the egg
 * cracks and bursts, and the fused pet is revealed with its rarity, effect text and buttons. Step
 * receives the previous and new clock values, so each timed event fires once when the clock
 * crosses it, and it moves particles and confetti. The Draw methods then paint four Painter2D
 * layers from that shared state and the clock t. The result arrives through OnResult and must be
 * applied by Build before any built-gated crack, burst or reveal can run. Close tears down the
 * scene once and returns control to the owner window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===================== 합성 연출 — 세 마리가 알로 모여 새 펫이 터져 나옴 =====================
        // 시계: realtime (멈춤 판정은 realtimeSinceStartup 기준).
        private sealed partial class PetFuseFxScope
        {
            /// <summary>
            /// Sole random source for Rand01 and RandSigned, so every burst, puff and confetti draw
            /// goes through it.
            /// </summary>
            public System.Random rnd;
            /// <summary>
            /// Extra delay added to every timeline point from UpgradeAt onward; the per-pet beats
            /// and the fixed 2.35 s egg burst in Step are not shifted by it.
            /// </summary>
            public float wait;
            public bool up;
            public Color rc0;
            public Color rc1;
            /// <summary>
            /// Start time of each pet's flight, indexed 0 to 2; Step, DrawBack and DrawFront always
            /// read exactly three entries, as does home below.
            /// </summary>
            public float[] beats;
            public Vector2[] home;
            public float EY;
            /// <summary>
            /// Realtime deadline set by HitStop, measured on Time.realtimeSinceStartup rather than
            /// on the effect clock t.
            /// </summary>
            public float stopUntil;
            /// <summary>
            /// Start times are stored as the current t when added, so flashes and shakes age on the
            /// effect clock.
            /// </summary>
            public List<(Color col, float amp, float start, float dur)> flashes;
            public float t;
            public List<(float amp, float start, float dur)> shakes;
            public List<FxQ> parts;
            /// <summary>
            /// Each puff is packed as x, y, start time on t, and base radius.
            /// </summary>
            public List<Vector4> puffs;
            public Label cap;
            /// <summary>
            /// Set only by Build; every crack, burst, reveal and upgrade event in Step and the Draw
            /// methods checks it.
            /// </summary>
            public bool built;
            public PetFuseResult res;
            public VisualElement revPet;
            public bool done;
            public IVisualElementScheduledItem job;
            public VisualElement over;
            public ChatWindowUI owner;
            /// <summary>
            /// Every non-null texture collected here is destroyed in Close.
            /// </summary>
            public List<Texture2D> made;
            public List<FxShard> shards;
            public bool skipReq;
            public VisualElement stamp;
            public int r;
            public VisualElement ui;
            public List<FxConf> confs;
            public Texture2D crackT;
            public VisualElement shardBox;
            public float lastReal;
            public bool sent;
            public Action send;
            public HashSet<string> fired;
            public VisualElement cam;
            public VisualElement dim;
            public VisualElement fire;
            public VisualElement nest;
            public VisualElement nestSh;
            public VisualElement nestGlow;
            public VisualElement pool;
            public VisualElement eggBox;
            public VisualElement eggGlow;
            public VisualElement egg;
            public VisualElement eggWhite;
            public VisualElement eggTint;
            public VisualElement[] petEl;
            public VisualElement[] petTint;
            public VisualElement[] petSh;
            public VisualElement[] petGlow;
            public VisualElement revSh;
            public VisualElement revGlow;
            public VisualElement revAura;
            public VisualElement flash;
            public Label skipTip;
            public FxCanvas backCv;
            public FxCanvas raysCv;
            public FxCanvas frontCv;
            public FxCanvas confCv;

            internal float Rand01()
            {
                return (float)rnd.NextDouble();
            }

            /// <summary>
            /// Range is [-0.5, 0.5), so callers that multiply by a spread get a jitter of half that
            /// spread either way.
            /// </summary>
            internal float RandSigned()
            {
                return Rand01() - 0.5f;
            }

            /// <summary>
            /// Timeline chain with wait = 0 and up = true: upgrade 3.25, crack 3.75, second crack
            /// 4.07, burst 4.45, reveal 4.95, done 5.35.
            /// </summary>
            internal float UpgradeAt()
            {
                return 3.25f + wait;
            }

            internal float CrackAt()
            {
                // An upgrade pushes the first crack 0.3 s later (3.75 instead of 3.45), leaving
                // 0.5 s after UpgradeAt for the upgrade beat; without an upgrade the chain runs
                // crack 3.45, burst 4.15, done 5.05.
                return (up ? 3.75f : 3.45f) + wait;
            }

            internal float Crack2At()
            {
                return CrackAt() + 0.32f;
            }

            internal float BurstAt()
            {
                return Crack2At() + 0.38f;
            }

            internal float RevealAt()
            {
                return BurstAt() + 0.5f;
            }

            internal float DoneAt()
            {
                return RevealAt() + 0.4f;
            }

            /// <summary>
            /// Stays on the starting colour rc0 until the upgrade moment, and always when there is
            /// no upgrade; afterwards it blends toward rc1 by FK over a 0.25 s window from
            /// UpgradeAt.
            /// </summary>
            internal Color RarColorAt(float tt)
            {
                if (!up || !(tt >= UpgradeAt()))
                {
                    return rc0;
                }
                return Color.Lerp(rc0, rc1, FK(tt, UpgradeAt(), 0.25f));
            }

            /// <summary>
            /// The flight runs on a 0.45 s window from the pet's beat, and the same 0.45 marks the
            /// landing burst in Step. The sine term lifts the path into an arc, 120 px above the
            /// straight line when k is 0.5. z returns raw k, and callers treat z &gt;= 1 as landed.
            /// </summary>
            internal Vector3 PetArc(int i, float tt)
            {
                float k = FK(tt, beats[i], 0.45f);
                float e = FIO(k);
                Vector2 h = home[i];
                return new Vector3(
                    Mathf.Lerp(h.x, 190f, e),
                    Mathf.Lerp(h.y - 10f, EY - 10f, e) - Mathf.Sin(k * Mathf.PI) * 120f,
                    k);
            }

            internal void HitStop(float s)
            {
                // A later call replaces the deadline rather than extending it, so a short stop
                // issued during a longer one cuts that stop short.
                stopUntil = Time.realtimeSinceStartup + s;
            }

            internal void AddFlash(Color c, float a, float d)
            {
                flashes.Add((c, a, t, d));
            }

            internal void AddShake(float a, float d)
            {
                shakes.Add((a, t, d));
            }

            /// <summary>
            /// Angles cover a full turn (6.283 is about 2π), speeds fall between s0 and s1, and vy
            /// loses 0.3 of the speed, which biases the spray upward. Life varies between 0.6 and
            /// 1.2 times life. Colours cycle by index: for n = 16 that gives 6 white, 5 c1 and 5
            /// c2. dull is never set here, so these particles draw round.
            /// </summary>
            internal void Burst(float x, float y, int n, Color c1, Color c2, float s0, float s1, float g, float life)
            {
                for (int i = 0; i < n; i++)
                {
                    float ang = Rand01() * 6.283f;
                    float sp = s0 + Rand01() * (s1 - s0);
                    parts.Add(new FxQ
                    {
                        x = x,
                        y = y,
                        vx = Mathf.Cos(ang) * sp,
                        vy = Mathf.Sin(ang) * sp - sp * 0.3f,
                        g = g,
                        life = life * (0.6f + Rand01() * 0.6f),
                        sz = 1.5f + Rand01() * 2f,
                        c = i % 3 == 0 ? Color.white : i % 3 == 1 ? c1 : c2
                    });
                }
            }

            internal void Puff(float x, float y, int n, float spread)
            {
                // x is jittered by up to half of spread on either side, y stays fixed, and the
                // base radius falls between 5 and 11.
                for (int i = 0; i < n; i++)
                {
                    puffs.Add(new Vector4(x + RandSigned() * spread, y, t, 5f + Rand01() * 6f));
                }
            }

            internal void SetCaption(string s)
            {
                // An unchanged text returns early without restyling; a null or empty caption is
                // hidden by opacity 0 rather than removed.
                if (cap.text == s)
                {
                    return;
                }
                cap.text = s;
                cap.style.opacity = string.IsNullOrEmpty(s) ? 0f : 1f;
            }

            /// <summary>
            /// Reads res without a null check, so it may run only after OnResult has stored a
            /// result. up and rc1 come from the result; if PetTexBig returns null, revPet keeps
            /// whatever background it already had.
            /// </summary>
            internal void Build()
            {
                built = true;
                up = res.up;
                rc1 = CardColor(PetRar(res.pet.r));
                Texture2D tex = PetTexBig(res.pet.sp);
                if (tex != null)
                {
                    revPet.style.backgroundImage = new StyleBackground(tex);
                    revPet.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
                }
            }

            internal void Close()
            {
                // done is set before any teardown, so a second call from a button, click or
                // failure returns immediately.
                if (done)
                {
                    return;
                }
                done = true;
                // Pausing the scheduled job first stops further frames from touching elements and
                // textures that are released below.
                job?.Pause();
                over.RemoveFromHierarchy();
                // Clearing these owner references releases the owner's hold on this scene before
                // ReopenAfterFx runs.
                owner._gacha = null;
                owner._petFuseHold = null;
                owner._petFuseAbort = null;
                foreach (Texture2D tex in made)
                {
                    if (tex != null)
                    {
                        UnityEngine.Object.Destroy(tex);
                    }
                }
                if (shards != null)
                {
                    foreach (FxShard sh in shards)
                    {
                        if (sh.tex != null)
                        {
                            UnityEngine.Object.Destroy(sh.tex);
                        }
                    }
                }
                owner.ReopenAfterFx();
            }

            /// <summary>
            /// Only stores the result; it takes effect when Build runs.
            /// </summary>
            internal void OnResult(PetFuseResult rr)
            {
                res = rr;
            }

            /// <summary>
            /// A failure after a result has arrived is ignored, and the scene plays on.
            /// </summary>
            internal void OnFail()
            {
                if (res == null)
                {
                    Close();
                }
            }

            /// <summary>
            /// The click is consumed so it does not reach elements under the overlay. Before the
            /// reveal has finished (DoneAt), a click only raises skipReq; once built and past
            /// DoneAt, it closes.
            /// </summary>
            internal void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (built && t >= DoneAt())
                {
                    Close();
                    return;
                }
                skipReq = true;
            }

            /// <summary>
            /// Created at most once. Each element this scope adds to ui records the current t in
            /// userData, including this one.
            /// </summary>
            internal void ShowStamp()
            {
                if (stamp != null)
                {
                    return;
                }
                stamp = new VisualElement();
                stamp.AddToClassList("fx-stamp");
                stamp.pickingMode = PickingMode.Ignore;
                var title = new Label("등급 상승!");
                title.AddToClassList("fx-stamp-t");
                stamp.Add(title);
                // Both rarity indices are clamped to 0..7 before indexing PetRarNames.
                var sub = new Label(PetRarNames[Mathf.Clamp(r, 0, 7)] + " → " + PetRarNames[Mathf.Clamp(res.pet.r, 0, 7)]);
                sub.AddToClassList("fx-stamp-s");
                stamp.Add(sub);
                stamp.userData = t;
                ui.Add(stamp);
            }

            /// <summary>
            /// Anchors the result block so a 640 px tall design sits centred in the overlay: a
            /// height of 900 gives 900/2 − 320 = 130.
            /// </summary>
            internal float TopOffset()
            {
                return over.layout.height / 2f - 320f;
            }

            /// <summary>
            /// Result rows stack at fixed offsets below TopOffset: tag row 396, name 422, effect
            /// text 452, hint 478. The effect text uses rc1 lightened 60% toward white.
            /// </summary>
            internal void ShowResultText()
            {
                float oy = TopOffset();
                PetRow pet = res.pet;
                var tagRow = new VisualElement();
                tagRow.AddToClassList("asc-tagrow");
                tagRow.pickingMode = PickingMode.Ignore;
                tagRow.style.top = oy + 396f;
                tagRow.userData = t;
                ui.Add(tagRow);
                var tag = new Label(PetRarNames[Mathf.Clamp(pet.r, 0, 7)]);
                tag.AddToClassList("asc-tag");
                tag.style.backgroundColor = rc1;
                tagRow.Add(tag);
                AddLabel(pet.name, "fx-rname", 422f, Color.white);
                AddLabel(PetEffRich(pet), "fx-rsub", 452f, Color.Lerp(rc1, Color.white, 0.6f));
                VisualElement hint = AddLabel(
                    "Lv.1 · 먹이로 Lv." + (owner._s.pet != null ? owner._s.pet.lvMax : 10).ToString()
                    + " 까지 · 최대 +" + PetPvMax(pet).ToString("0.#") + pet.unit + PetOffNote(pet),
                    "fx-hint", 478f);
                // Centres the 250 px wide hint by hand: an overlay 400 wide gives left = 75. right
                // is set to auto so the class styling does not stretch it.
                hint.style.left = (over.layout.width - 250f) / 2f;
                hint.style.right = StyleKeyword.Auto;

                // Rich text is on for every label, which the effect string from PetEffRich may
                // rely on. Colour is applied only when given.
                Label AddLabel(string txt, string cls, float y, Color? col = null)
                {
                    var lb = new Label(txt) { enableRichText = true };
                    lb.AddToClassList(cls);
                    lb.pickingMode = PickingMode.Ignore;
                    lb.style.top = oy + y;
                    if (col.HasValue)
                    {
                        lb.style.color = col.Value;
                    }
                    ui.Add(lb);
                    lb.userData = t;
                    return lb;
                }
            }

            /// <summary>
            /// The confirm button always closes. The second button retries a fusion when any fuse
            /// group exists, preferring the group whose r matches this scope's r and otherwise
            /// taking the first one listed.
            /// </summary>
            internal void ShowButtons()
            {
                var row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                ui.Add(row);
                var ok = new Button(Close) { text = "확인" };
                ok.AddToClassList("ap-btn");
                ok.AddToClassList("ap-ok");
                row.Add(ok);
                PetGroup? grp = null;
                foreach (PetGroup g in owner.PetFuseGroups())
                {
                    if (g.r == r)
                    {
                        grp = g;
                        break;
                    }
                }
                if (!grp.HasValue)
                {
                    foreach (PetGroup g in owner.PetFuseGroups())
                    {
                        grp = g;
                        break;
                    }
                }
                if (grp.HasValue)
                {
                    var again = new PetFuseRetry();
                    again.show = this;
                    PetGroup g = grp.Value;
                    // The retry takes the first three ids and species of the chosen group.
                    again.us = g.us.GetRange(0, 3).ToArray();
                    again.sp3 = g.sps.GetRange(0, 3).ToArray();
                    again.rarity = g.r;
                    var more = new Button(again.Run) { text = "한 번 더 합성" };
                    more.AddToClassList("ap-btn");
                    more.AddToClassList("ap-more");
                    row.Add(more);
                }
                else
                {
                    // The id is captured before Close, so the equip callback does not read res
                    // after teardown.
                    string u = res.pet.u;
                    var equip = new Button(() =>
                    {
                        Close();
                        // Close runs before the equip request, so the sheet opens after the
                        // overlay is gone.
                        owner.Act(() => owner._chat.PetEquip(u), owner.OpenPetSheet);
                    });
                    // The label reads differently when the current pet mode is "own".
                    equip.text = owner._s.pet != null && owner._s.pet.mode == "own" ? "대표로" : "데리고 다니기";
                    equip.AddToClassList("ap-btn");
                    equip.AddToClassList("ap-more");
                    row.Add(equip);
                }
                row.userData = t;
            }

            /// <summary>
            /// Bottom layer. It draws glowing trails behind flying pets, the crack light fan, and
            /// the upgrade ring.
            /// </summary>
            internal void DrawBack(Painter2D p, float w, float h)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 cur = PetArc(i, t);
                    // Skips pets that have not started or have landed (z >= 1).
                    if (t < beats[i] || cur.z >= 1f)
                    {
                        continue;
                    }
                    float fade = FK(cur.z, 0f, 0.5f);
                    // The pet shrinks with the cube of progress: at z = 1 the size is 76 × 0.25 =
                    // 19.
                    float size = 76f * (1f - 0.75f * cur.z * cur.z * cur.z);
                    // Eight trail samples 0.025 s apart, each fainter than the last. Each sample
                    // is three stacked circles of radius 18, 12 and 6, so the centre builds up the
                    // most alpha.
                    for (int k = 1; k <= 8; k++)
                    {
                        Vector3 trail = PetArc(i, t - k * 0.025f);
                        float alpha = 0.3f * (1f - k / 9f) * fade;
                        for (int ring = 3; ring >= 1; ring--)
                        {
                            p.fillColor = WithA(Color.Lerp(rc0, Color.white, 0.3f), alpha * 0.35f);
                            p.BeginPath();
                            p.Arc(new Vector2(trail.x, trail.y - size * 0.4f), 6f * ring, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // Light leaks from the egg only between the first crack and the burst, with 4 rays
                // and then 7 after the second crack.
                if (built && t >= CrackAt() && t < BurstAt())
                {
                    Color col = RarColorAt(t);
                    int n = t >= Crack2At() ? 7 : 4;
                    float len = 70f + 40f * FK(t, CrackAt(), 0.4f);
                    var c = new Vector2(190f, EY - 46.8f);
                    for (int i = 0; i < n; i++)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            // Rays fan around straight up (−π/2) at 0.36 rad spacing, centred on
                            // the middle index; with n = 7 the outer rays sit at ±1.08 rad. A
                            // small sine wobble keeps them alive.
                            float ang = -Mathf.PI / 2f + (i - (n - 1) / 2f) * 0.36f + Mathf.Sin(t * 3f + i) * 0.04f;
                            // Three nested wedges per ray at 0.45, 0.725 and 1.0 of len, each
                            // narrower and less whitened than the one before.
                            float l = len * (0.45f + 0.275f * j);
                            float hw = 0.05f - 0.012f * j;
                            p.fillColor = WithA(Color.Lerp(col, Color.white, 0.65f - j * 0.2f), 0.24f + 0.06f * Mathf.Sin(t * 20f + i));
                            p.BeginPath();
                            p.MoveTo(c);
                            p.LineTo(c + new Vector2(Mathf.Cos(ang - hw), Mathf.Sin(ang - hw)) * l);
                            p.LineTo(c + new Vector2(Mathf.Cos(ang + hw), Mathf.Sin(ang + hw)) * l);
                            p.ClosePath();
                            p.Fill(FillRule.NonZero);
                        }
                    }
                }
                // Upgrade shockwave on a 0.9 s window from UpgradeAt; it is drawn only while k <
                // 1, thinning and fading as it grows.
                if (built && up && t >= UpgradeAt())
                {
                    float k = FK(t, UpgradeAt(), 0.9f);
                    if (k < 1f)
                    {
                        p.strokeColor = WithA(Color.Lerp(rc1, Color.white, 0.5f), 1f - k);
                        p.lineWidth = 4f * (1f - k) + 1f;
                        p.BeginPath();
                        p.Arc(new Vector2(190f, EY - 41.6f), 30f + 200f * FOut(k), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Stroke();
                    }
                }
            }

            /// <summary>
            /// Sunburst behind the revealed pet from the burst on, centred at a fixed (190, 252).
            /// An upgrade gives 24 faster-turning rays at full strength instead of 16 at 0.75.
            /// </summary>
            internal void DrawRays(Painter2D p, float w, float h)
            {
                if (!built || t < BurstAt())
                {
                    return;
                }
                float since = t - BurstAt();
                var c = new Vector2(190f, 252f);
                float a = FK(since, 0.05f, 0.5f) * (up ? 1f : 0.75f);
                int n = up ? 24 : 16;
                float rot = t * (up ? 0.45f : 0.3f);
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        float ang = rot + i * 6.283f / n;
                        // Ray width cycles over three values with i % 3, so neighbouring rays
                        // differ.
                        float hw = 0.045f + 0.02f * (i % 3);
                        float len = 100f + 65f * j;
                        p.fillColor = WithA(Color.Lerp(rc1, Color.white, 0.3f), 0.14f * a);
                        p.BeginPath();
                        p.MoveTo(c);
                        p.LineTo(c + new Vector2(Mathf.Cos(ang - hw), Mathf.Sin(ang - hw)) * len);
                        p.LineTo(c + new Vector2(Mathf.Cos(ang + hw), Mathf.Sin(ang + hw)) * len);
                        p.ClosePath();
                        p.Fill(FillRule.NonZero);
                    }
                }
                // Shock rings start 0.18 s apart, three with an upgrade and one without; each is
                // drawn only while its k is strictly between 0 and 1.
                for (int i = 0; i < (up ? 3 : 1); i++)
                {
                    float k = FK(since, i * 0.18f, 0.85f);
                    if (k <= 0f || k >= 1f)
                    {
                        continue;
                    }
                    p.strokeColor = WithA(Color.Lerp(rc1, Color.white, 0.5f), 1f - k);
                    p.lineWidth = 3f * (1f - k) + 1f;
                    p.BeginPath();
                    p.Arc(c, 20f + 230f * FOut(k), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                }
            }

            /// <summary>
            /// Top layer. It draws smoke puffs, sparkle trails, particles, and twinkles around the
            /// revealed pet.
            /// </summary>
            internal void DrawFront(Painter2D p, float w, float h)
            {
                foreach (Vector4 pf in puffs)
                {
                    float age = t - pf.z;
                    // Puffs live one second on t, rising 26 px, swaying by a phase taken from
                    // their radius, and fading linearly.
                    if (age < 0f || age > 1f)
                    {
                        continue;
                    }
                    for (int ring = 3; ring >= 1; ring--)
                    {
                        p.fillColor = new Color(0.75f, 0.67f, 0.59f, 0.07f * (1f - age));
                        p.BeginPath();
                        p.Arc(new Vector2(pf.x + Mathf.Sin(pf.w * 7f) * 24f * age, pf.y - 26f * age), (pf.w + 12f * age) * ring / 3f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                for (int i = 0; i < 3; i++)
                {
                    Vector3 cur = PetArc(i, t);
                    if (t < beats[i] || cur.z >= 1f)
                    {
                        continue;
                    }
                    float fade = FK(cur.z, 0f, 0.5f);
                    for (int j = 0; j < 5; j++)
                    {
                        // Five stars sampled 0.04 s and then every 0.035 s back along the flight
                        // path, each smaller and dimmer.
                        Vector3 trail = PetArc(i, t - 0.04f - j * 0.035f);
                        FxStar(p, trail.x + Mathf.Sin(j * 2.3f + i) * 8f, trail.y - 24f + Mathf.Cos(j * 1.7f) * 8f, 4f - j * 0.5f, t * 3f + j, new Color(1f, 0.96f, 0.86f, 0.8f * (1f - j / 5f) * fade));
                    }
                }
                foreach (FxQ q in parts)
                {
                    // k is the remaining fraction of life, used for both alpha and dot size, which
                    // shrinks to half at death.
                    float k = 1f - q.age / q.life;
                    if (q.dull)
                    {
                        p.fillColor = WithA(q.c, k);
                        FxRect(p, q.x - q.sz / 2f, q.y - q.sz / 2f, q.sz, q.sz);
                    }
                    else
                    {
                        p.fillColor = WithA(q.c, k);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + k * 0.5f), Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                        // The faint halo at 2.2 times the size gives round particles a glow that
                        // square ones lack.
                        p.fillColor = WithA(q.c, k * 0.14f);
                        p.BeginPath();
                        p.Arc(new Vector2(q.x, q.y), q.sz * 2.2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                        p.Fill(FillRule.NonZero);
                    }
                }
                if (built && t >= BurstAt())
                {
                    float since = t - BurstAt();
                    var c = new Vector2(190f, 252f);
                    for (int i = 0; i < 12; i++)
                    {
                        // Each twinkle loops every 1.5/0.9 ≈ 1.67 s of t but shows only while ph ≤
                        // 1, and none appear before 0.5 s after the burst.
                        float ph = (t * 0.9f + i * 0.31f) % 1.5f;
                        if (ph > 1f || since < 0.5f)
                        {
                            continue;
                        }
                        float ang = i * 2.4f;
                        // Integer precedence: (i * 17) % 50 is taken first, so distances run 80 to
                        // 129; for i = 3, 51 % 50 = 1 gives 81.
                        float dist = 80f + i * 17 % 50;
                        // The 0.8 factor squashes the ring of twinkles vertically into an ellipse.
                        FxStar(p, c.x + Mathf.Cos(ang) * dist, c.y + Mathf.Sin(ang) * dist * 0.8f, 6f * Mathf.Sin(ph * Mathf.PI), ph * 2f, new Color(1f, 0.97f, 0.86f, Mathf.Sin(ph * Mathf.PI)));
                    }
                }
            }

            internal void DrawConfetti(Painter2D p, float w, float h)
            {
                foreach (FxConf cf in confs)
                {
                    // Pieces are skipped until their release time and once they fall 20 px below
                    // the bottom; they are never removed from the list.
                    if (t < cf.at || cf.y > h + 20f)
                    {
                        continue;
                    }
                    float cs = Mathf.Cos(cf.r);
                    float sn = Mathf.Sin(cf.r);
                    var c = new Vector2(cf.x, cf.y);
                    p.fillColor = cf.c;
                    p.BeginPath();
                    // The corners are a 7 × 11 rectangle rotated by cf.r, using the standard
                    // rotation (x·cos − y·sin, x·sin + y·cos).
                    p.MoveTo(c + new Vector2(-3.5f * cs + 5.5f * sn, -3.5f * sn - 5.5f * cs));
                    p.LineTo(c + new Vector2(3.5f * cs + 5.5f * sn, 3.5f * sn - 5.5f * cs));
                    p.LineTo(c + new Vector2(3.5f * cs - 5.5f * sn, 3.5f * sn + 5.5f * cs));
                    p.LineTo(c + new Vector2(-3.5f * cs - 5.5f * sn, -3.5f * sn + 5.5f * cs));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }

            /// <summary>
            /// Every event here is edge-triggered on prev &lt; mark ≤ tt, so it fires once even if
            /// a frame skips past it. It fires again only if the clock moves backwards, and not at
            /// all when prev equals tt.
            /// </summary>
            internal void Step(float prev, float tt, float dt)
            {
                for (int i = 0; i < 3; i++)
                {
                    float beat = beats[i];
                    // A dust puff at the pet's home 0.18 s before its flight starts.
                    if (prev < beat - 0.18f && tt >= beat - 0.18f)
                    {
                        Puff(home[i].x, home[i].y, 5, 30f);
                    }
                    // beat + 0.45 is when PetArc reaches the egg, so each landing gets a burst, a
                    // shake and a short hit stop.
                    if (prev < beat + 0.45f && tt >= beat + 0.45f)
                    {
                        Burst(190f, EY, 16, rc0, new Color(1f, 0.91f, 0.66f), 60f, 220f, 300f, 0.55f);
                        AddShake(2.5f, 0.16f);
                        HitStop(0.05f);
                    }
                }
                // Fixed-time egg flare that is not gated on built, so it plays even while the
                // result is still pending.
                if (prev < 2.35f && tt >= 2.35f)
                {
                    Burst(190f, EY - 30f, 24, rc0, Color.white, 60f, 200f, 100f, 0.6f);
                    AddShake(3f, 0.2f);
                }
                if (built && up && prev < UpgradeAt() && tt >= UpgradeAt())
                {
                    Burst(190f, EY - 20f, 36, rc1, new Color(1f, 0.91f, 0.66f), 100f, 300f, 200f, 0.8f);
                    AddShake(5f, 0.3f);
                    HitStop(0.12f);
                    AddFlash(Color.Lerp(rc1, Color.white, 0.6f), 0.3f, 0.4f);
                    ShowStamp();
                }
                if (built && prev < CrackAt() && tt >= CrackAt())
                {
                    Burst(190f, EY - 30f, 10, rc1, Color.white, 30f, 110f, 300f, 0.4f);
                    AddShake(2f, 0.14f);
                }
                if (built && prev < Crack2At() && tt >= Crack2At())
                {
                    Burst(190f, EY - 30f, 14, rc1, Color.white, 40f, 150f, 300f, 0.45f);
                    AddShake(3f, 0.18f);
                }
                // The burst swaps the egg for shards cut from crackT, placed in a 104 px box
                // starting at x 138, which centres it on x = 190. Each shard scales from its own
                // origin.
                if (built && prev < BurstAt() && tt >= BurstAt())
                {
                    shards = PrismShards(crackT, 104, rc1);
                    foreach (FxShard sh in shards)
                    {
                        sh.el = FxEl(shardBox, sh.tex);
                        FxPlace(sh.el, 138f, EY - 104f, 104f, 104f);
                        sh.el.style.transformOrigin = new TransformOrigin(sh.sx, sh.sy);
                    }
                    AddShake(5f, 0.3f);
                    HitStop(0.06f);
                    AddFlash(Color.white, 0.8f, 0.45f);
                    Burst(190f, EY - 40f, 30, rc1, new Color(1f, 0.91f, 0.66f), 80f, 280f, 400f, 0.8f);
                    // Confetti appears only with an upgrade: 70 pieces across the overlay width,
                    // starting 20 to 100 px above the top. They are released up to 0.4 s apart and
                    // coloured in order from the six-colour palette.
                    if (up)
                    {
                        Color32[] pal =
                        {
                            new Color32(255, 201, 60, 255),
                            new Color32(224, 57, 57, 255),
                            new Color32(79, 179, 232, 255),
                            new Color32(47, 168, 79, 255),
                            new Color32(155, 107, 224, 255),
                            new Color32(232, 54, 125, 255)
                        };
                        float width = over.layout.width;
                        for (int i = 0; i < 70; i++)
                        {
                            confs.Add(new FxConf
                            {
                                x = Rand01() * width,
                                y = -20f - Rand01() * 80f,
                                vx = RandSigned() * 60f,
                                vy = 130f + Rand01() * 160f,
                                r = Rand01() * 6f,
                                w = RandSigned() * 12f,
                                c = pal[i % 6],
                                at = tt + Rand01() * 0.4f
                            });
                        }
                    }
                }
                // BurstAt + 0.5 equals RevealAt, where a dust puff below the pet and a small shake
                // mark the landing.
                if (built && prev < BurstAt() + 0.5f && tt >= BurstAt() + 0.5f)
                {
                    Puff(190f, 312f, 6, 40f);
                    AddShake(2f, 0.12f);
                }
                // Iterating backwards lets RemoveAt drop expired particles without skipping the
                // next one.
                for (int i = parts.Count - 1; i >= 0; i--)
                {
                    FxQ q = parts[i];
                    q.age += dt;
                    q.vy += q.g * dt;
                    q.x += q.vx * dt;
                    q.y += q.vy * dt;
                    // Horizontal drag scaled by frame time: vx keeps 30% of its value per second,
                    // whatever the frame rate; vertical motion gets gravity only.
                    q.vx *= Mathf.Pow(0.3f, dt);
                    parts[i] = q;
                    if (q.age >= q.life)
                    {
                        parts.RemoveAt(i);
                    }
                }
                // Unreleased confetti stays still until its release time; released pieces fall,
                // drift and spin at constant rates.
                for (int i = 0; i < confs.Count; i++)
                {
                    FxConf cf = confs[i];
                    if (tt >= cf.at)
                    {
                        cf.x += cf.vx * dt;
                        cf.y += cf.vy * dt;
                        cf.r += cf.w * dt;
                        confs[i] = cf;
                    }
                }
                // Only the newest 60 puffs are kept; the oldest are dropped from the front.
                if (puffs.Count > 60)
                {
                    puffs.RemoveRange(0, puffs.Count - 60);
                }
            }
        }
    }
}
