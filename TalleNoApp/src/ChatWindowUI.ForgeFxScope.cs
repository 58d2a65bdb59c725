/*
 * Holds small popup helpers that turn button presses into fuse, craft, ascend and prism calls on
 * the enclosing chat window, plus ForgeFxScope, the state and drawing code for a forge animation.
 * ForgeFxScope runs on a clock t. Three strike times (h0, h1, and h2b plus wait) set the ramp,
 * zoom and reveal deadlines. Glow, MetalDeg, Mat and SimF turn t into animation values. DrawCrack,
 * DrawRays and OnClick check built, so Build must run first for them to take effect. ShowResult
 * adds the result labels, and End tears the effect down and hands control back to the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Quantity picker for fusing: qty is kept within 1..maxN, and every change rewrites the
        /// cost and leftover labels from need (per unit) and have (owned).
        /// </summary>
        private sealed class FusePop
        {
            public ChatWindowUI owner;
            public int qty, maxN;
            public TextField @field;
            public Label costLine, leftLine;
            public string id;
            public int need, have;
            public void Refresh()
            {
                // The lower bound is applied first, so when maxN is below 1 the upper clamp wins
                // and qty ends at maxN (maxN 0 gives 0). Example: maxN 5 and a typed 9 gives 5.
                if (qty < 1) qty = 1; if (qty > maxN) qty = maxN;
                // Rewrites the field only when its text differs, and without notify, so the
                // correction does not fire OnInput again.
                if (@field.value != qty.ToString()) @field.SetValueWithoutNotify(qty.ToString());
                costLine.text = $"드는 것   {Items.NameOf(id)} {need * qty:N0}개   → 장비 {qty:N0}개";
                // Leftover is have minus need×qty; for example have 30, need 3 and qty 4 shows 18.
                // Above 400 a note about the 500-slot bag is appended.
                leftLine.text = $"조합하고 나면 {have - need * qty:N0}개 남습니다{(qty > 400 ? " · 가방이 500칸에 닿으면 거기서 멈춰요" : "")}";
                leftLine.style.color = new Color(0.11f, 0.60f, 0.29f);
            }
            public void Minus() { qty--; Refresh(); }
            public void Plus() { qty++; Refresh(); }
            public void ToMax() { qty = maxN; Refresh(); }
            /// <summary>
            /// Text that does not parse as an int is ignored and qty stays as it was; parsed values
            /// still go through the clamp in Refresh.
            /// </summary>
            public void OnInput(ChangeEvent<string> e) { if (int.TryParse(e.newValue, out int v)) { qty = v; Refresh(); } }
            public void Confirm()
            {
                // Copies id and qty into locals before ClosePop, so the deferred callback uses the
                // values chosen at confirm time instead of reading the popup's fields later.
                var id = this.id; var n = qty;
                owner.ClosePop();
                // The fuse call and OpenForge reach Act only when FuseFx invokes this callback.
                owner.FuseFx(id, n, () => owner.Act(() => owner._chat.Fuse(id, n), owner.OpenForge));
            }
        }

        /// <summary>
        /// Replays a fuse of n units of the popup's item through the owner's Act, with OpenForge as
        /// the second argument.
        /// </summary>
        private sealed class FuseRetry
        {
            public ChatWindowUI.FusePop pop;
            public int n;
            public Action fuse;
            /// <summary>
            /// ??= builds the delegate on the first Run and reuses the same Action instance on
            /// later runs.
            /// </summary>
            public void Run() => pop.owner.Act(fuse ??= DoFuse, pop.owner.OpenForge);
            public void DoFuse() => pop.owner._chat.Fuse(pop.id, n);
        }

        /// <summary>
        /// cands are candidate ids and need is how many are required; craft and craftAgain cache
        /// delegates so repeated calls reuse one instance.
        /// </summary>
        private sealed class AscendPop
        {
            public ChatWindowUI owner;
            public List<int> cands;
            public int need;
            public Action craft, craftAgain;
            /// <summary>
            /// Does nothing with fewer than need candidates; otherwise only the first candidate
            /// goes to ConfirmAscend.
            /// </summary>
            public void Ascend() { if (cands.Count >= need) owner.ConfirmAscend(cands[0]); }
            public void Craft() => owner.Act(craft ??= DoCraft, owner.OpenForge);
            public void DoCraft() => owner._chat.Craft();
        }

        private sealed class TaechoPop
        {
            public ChatWindowUI.AscendPop pop;
            public bool can;
            public List<int> arts;
            /// <summary>
            /// Only the first entry of arts is used, and only when can is true.
            /// </summary>
            public void Taecho() { if (can) pop.owner.ConfirmTaecho(arts[0]); }
        }

        private sealed class PrismPop
        {
            public ChatWindowUI.AscendPop pop;
            public int own, need;
            /// <summary>
            /// Requires own ≥ need. The callback is pop.craftAgain, created from pop.Craft on first
            /// use and reused afterwards.
            /// </summary>
            public void Prism() { if (own >= need) pop.owner.AscendFx(new[] { "prism", "prism", "prism" }, true, pop.craftAgain ??= pop.Craft); }
        }

        private sealed partial class ForgeFxScope
        {
            public ChatWindowUI owner;
            public System.Random rnd;
            /// <summary>
            /// h0, h1 and h2b are the three strike times on the t clock; wait delays the third
            /// strike and is added in both Times and MetalDeg.
            /// </summary>
            public float h0, h1, h2b, wait;
            /// <summary>
            /// burst, up and down are set from the owner in Build; up and down are both false
            /// whenever burst is true.
            /// </summary>
            public bool burst;
            public bool up;
            public bool down;
            /// <summary>
            /// Animation clock in seconds that every timing method compares against.
            /// </summary>
            public float t;
            public bool skipReq;
            public bool built;
            public Action send;
            public bool sent;
            public HashSet<string> fired;
            public Color rc;
            public float lastReal, stopUntil;
            public Texture2D itemT;
            public Texture2D lumpT;
            public VisualElement revItem, revWhite, ingRar;
            public VisualElement cam, dim, over, fireA, fireB, anvil, anvSh, faceGlow,
                ingot, ingGlow, ingHot, hammer, revGlow, revAura, flash;
            public VisualElement[] matEl, matHot, matGlow, ghost;
            public string[] mats;
            public VisualElement ui, shardBox;
            public string title;
            public Label cap, skipTip;
            public bool done;
            public IVisualElementScheduledItem job;
            public FxCanvas backCv, crackCv, sparkCv, raysCv, confCv;
            public List<FxShard> shards;
            public List<Texture2D> made;
            /// <summary>
            /// Each flash stores colour, alpha, start t and duration; each shake stores amplitude,
            /// start t and duration.
            /// </summary>
            public List<(Color, float, float, float)> flashes;
            public List<(float, float, float)> shakes;
            public List<FxQ> parts;
            /// <summary>
            /// A puff packs x, y, start time (z) and grey level (w), as read in DrawSparks.
            /// </summary>
            public List<Vector4> puffs;
            public List<FxConf> confs;
            public bool recomb;
            /// <summary>
            /// B0 is when material flight and the back glow begin, TM is when that glow reaches
            /// full, and FACE is the y where DrawCrack centres its rings.
            /// </summary>
            public float TM, B0, FACE;
            public float[] ups;
            /// <summary>
            /// GAP staggers each material's start and FLY is each flight's length. from holds start
            /// points, N is the material count and IY is the target y; the target x is fixed at
            /// 178.
            /// </summary>
            public float GAP, FLY;
            public Vector2[] from;
            public int N;
            public float IY;
            public float Rand01() => (float)rnd.NextDouble();
            public float RandSigned() => Rand01() - 0.5f;
            public void Stop(float s) => stopUntil = Time.realtimeSinceStartup + s;
            public void Flash(Color c, float a, float d) => flashes.Add((c, a, t, d));
            public void Shake(float a, float d) => shakes.Add((a, t, d));
            /// <summary>
            /// Spawns n particles heading dir ± spread/2 with speed in [s0, s1). Life is scaled by
            /// 0.6–1.2, and colours cycle through cols by index.
            /// </summary>
            public void Burst(float x, float y, int n, Color[] cols, float s0, float s1, float g, float life, float dir, float spread)
            {
                for (int i = 0; i < n; i++)
                {
                    float d = dir + RandSigned() * spread, s = s0 + Rand01() * (s1 - s0);
                    parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(d) * s, vy = Mathf.Sin(d) * s,
                        g = g, life = life * (0.6f + Rand01() * 0.6f), sz = 1.2f + Rand01() * 1.8f, c = cols[i % cols.Length] });
                }
            }
            /// <summary>
            /// Like Burst, but aimed upward (−π/2 ± 1.3 rad, since y grows downward), with fixed
            /// gravity 1100, life 0.9 and the dull flag, so DrawSparks draws them as small
            /// rectangles.
            /// </summary>
            public void Sparks(float x, float y, int n, Color[] cols, float s0, float s1)
            {
                for (int i = 0; i < n; i++)
                {
                    float d = -Mathf.PI / 2 + RandSigned() * 2.6f, s = s0 + Rand01() * (s1 - s0);
                    parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(d) * s, vy = Mathf.Sin(d) * s,
                        g = 1100, life = 0.9f, sz = 2 + Rand01() * 3, c = cols[i % cols.Length], dull = true });
                }
            }
            /// <summary>
            /// Skips work when the caption is unchanged; null or empty text hides the caption with
            /// opacity 0.
            /// </summary>
            public void Cap(string s)
            {
                if (cap.text == s) return;
                cap.text = s; cap.style.opacity = string.IsNullOrEmpty(s) ? 0 : 1;
            }
            /// <summary>
            /// The third entry includes wait, so every later deadline shifts with it. Example: h2b
            /// 2, wait 0.5 and no burst give rampEnd 3.3, ztEnd 3.75 and revEnd 4.15.
            /// </summary>
            public float[] Times() => new[] { h0, h1, h2b + wait };
            public float rampEnd() => Times()[2] + (burst ? 1.15f : 0.8f);
            public float ztEnd() => rampEnd() + 0.45f;
            public float revEnd() => ztEnd() + 0.4f;
            /// <summary>
            /// Linear 0 to 1 as t goes from a to a+d, clamped at both ends.
            /// </summary>
            public float ARamp(float a, float d) => Mathf.Clamp01((t - a) / d);
            /// <summary>
            /// Fraction of strikes already reached: 0, 1/3, 2/3 or 1.
            /// </summary>
            public float SimF()
            {
                int n = 0;
                foreach (float ht in Times()) if (t >= ht) n++;
                return n / 3f;
            }
            public float Glow()
            {
                float[] ht = Times();
                // Before TM the glow rises from 0.6 to 1 across B0..TM.
                float g = t < TM ? 0.6f + 0.4f * ARamp(B0, TM - B0) : 1f;
                // Later strikes overwrite earlier ones, so the latest passed strike sets a base of
                // 0.86, 0.72 or 0.58, plus a 0.25 flare that decays at rate 5 per second.
                for (int i = 0; i < 3; i++)
                {
                    if (t >= ht[i])
                        g = Mathf.Max(0.55f, 1 - 0.14f * (i + 1)) + 0.25f * Mathf.Exp(-(t - ht[i]) * 5);
                }
                // burst and down are never both true, so at most one override applies after the
                // third strike: burst fades from 0.35 to 0 over 0.6 s, and down holds 0.45.
                if (burst && t >= ht[2]) g = 0.35f * (1 - ARamp(ht[2], 0.6f));
                if (down && t >= ht[2]) g = 0.45f;
                return g;
            }
            /// <summary>
            /// Returns an angle in degrees around each strike time, or null between strikes; the
            /// first window that contains t wins.
            /// </summary>
            public float? MetalDeg()
            {
                float[] ht = Times();
                for (int i = 0; i < 3; i++)
                {
                    // A window opens ups[i]+0.08 s before the strike (plus wait for the third
                    // strike) and closes 0.25 s after it.
                    float h = ht[i], st = h - ups[i] - 0.08f - (i == 2 ? wait : 0f);
                    if (t < st || t >= h + 0.25f) continue;
                    float keep = i == 2 ? 34f : 18f;
                    if (t < h - 0.08f)
                    {
                        // u reaches 1 ups[i] after st. For the third strike that happens wait
                        // seconds before the swing, so the angle holds at keep with a ±2 jitter
                        // during the wait.
                        float u = Mathf.Clamp01((t - st) / ups[i]);
                        // Moves from −50 toward keep (18, or 34 on the third strike). The eased
                        // input saturates once u passes about 0.77 because of the ×1.3.
                        return Mathf.Lerp(-50, keep, FOut(Mathf.Min(1, u * 1.3f))) + (i == 2 && u > 0.7f ? Mathf.Sin(t * 70) * 2 : 0);
                    }
                    // The last 0.08 s before the strike swings from keep to −59.
                    if (t < h) return Mathf.Lerp(keep, -59, (t - (h - 0.08f)) / 0.08f);
                    // After the strike the angle recovers from −59 to −40 over 0.25 s.
                    return Mathf.Lerp(-59, -40, FOut((t - h) / 0.25f));
                }
                return null;
            }
            /// <summary>
            /// Position of material i at time tt along a quadratic Bézier curve ending at (178,
            /// IY); z carries launch progress u.
            /// </summary>
            public Vector3 Mat(int i, float tt)
            {
                // Starts are staggered by GAP, and cubing u gives a slow start: u 0.5 gives v
                // 0.125.
                float s = B0 + i * GAP, u = Mathf.Clamp01((tt - s) / FLY);
                float v = u * u * u;
                // The control point sits halfway in x, fanned 30 px per index around the middle (N
                // 3 gives −30, 0 and +30), and 70 above the higher of the start and the target.
                Vector2 p0 = from[i], ki = new Vector2((p0.x + 178) / 2f + (i - (N - 1) / 2f) * 30, Mathf.Min(p0.y, IY) - 70);
                Vector2 pt = (1 - v) * (1 - v) * p0 + 2 * (1 - v) * v * ki + v * v * new Vector2(178, IY);
                // Before launch (u is 0) the item bobs ±3 px in place.
                return new Vector3(pt.x, pt.y + (u == 0f ? Mathf.Sin(tt * 3 + i * 2) * 3 : 0f), u);
            }
            public void Build()
            {
                built = true;
                burst = owner._forgeBurst;
                // up and down follow the sign of the owner's tier and are both false on burst.
                up = !burst && owner._forgeTier > 0;
                down = !burst && owner._forgeTier < 0;
                // Burst uses a fixed red; otherwise this is the reward's rarity colour, which the
                // rays and the name line reuse.
                rc = burst ? (Color)new Color32(0xE0, 0x39, 0x39, 255) : Rarities.Color(Items.RarityOf(owner._forgeReward));
                if (!burst)
                {
                    itemT = ItemArt.Tex(owner._forgeReward);
                    if (itemT != null)
                    {
                        revItem.style.backgroundImage = new StyleBackground(itemT);
                        revItem.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                        // The white copy from FxWhite is applied to revWhite only when FxWhite
                        // returns one.
                        var wt = FxWhite(itemT);
                        if (wt != null)
                        {
                            revWhite.style.backgroundImage = new StyleBackground(wt);
                            revWhite.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                        }
                    }
                    else
                        revItem.Add(new ItemArt(owner._forgeReward, 130f));
                }
                ingRar.style.unityBackgroundImageTintColor = new Color(0, 0, 0, 0);
            }
            /// <summary>
            /// The done flag makes repeat calls do nothing.
            /// </summary>
            public void End()
            {
                if (done) return;
                done = true;
                job?.Pause();
                over.RemoveFromHierarchy();
                owner._gacha = null;
                // Textures held by shards and by made are destroyed here.
                if (shards != null) foreach (var s in shards) if (s.tex != null) Destroy(s.tex);
                foreach (var tx in made) if (tx != null) Destroy(tx);
                // _forgeHold is cleared before it runs, so a re-entrant End cannot run it twice.
                // _fuseQuiet is reset in finally even if the action throws, and ReopenAfterFx runs
                // after it.
                var hold = owner._forgeHold;
                owner._forgeHold = null;
                owner._fuseQuiet = true;
                try { hold?.Invoke(); }
                finally { owner._fuseQuiet = false; }
                owner.ReopenAfterFx();
            }
            public void AddOk()
            {
                var row = new VisualElement();
                row.AddToClassList("ap-btns");
                row.style.position = Position.Absolute;
                ui.Add(row);
                // The button runs End, the same teardown as a click after revEnd.
                var b = new Button(End) { text = "확인" };
                b.AddToClassList("ap-btn");
                b.AddToClassList("ap-ok");
                row.Add(b);
                row.userData = t;
            }
            /// <summary>
            /// Stops the click from reaching elements below. Before built is set and revEnd is
            /// reached, a click only requests a skip through skipReq.
            /// </summary>
            public void OnClick(ClickEvent e)
            {
                e.StopPropagation();
                if (built && t >= revEnd()) End(); else skipReq = true;
            }
            /// <summary>
            /// Offset that centres a 640-unit-tall layout vertically; an overlay height of 800
            /// gives 80.
            /// </summary>
            public float OffsetY() => over.layout.height / 2 - 320;
            public void ShowResult()
            {
                // Every result element is placed at oy plus a fixed y and stores its creation time
                // t in userData.
                var oy = OffsetY();
                // Burst shows a failure tag and two lines, then returns before any rarity content.
                // The tag text depends on whether _forgeBurstCap is set.
                if (burst)
                {
                    var tagRow2 = new VisualElement();
                    tagRow2.AddToClassList("asc-tagrow");
                    tagRow2.pickingMode = PickingMode.Ignore;
                    tagRow2.style.top = oy + 226;
                    tagRow2.userData = t;
                    ui.Add(tagRow2);
                    var burstTag = new Label(owner._forgeBurstCap != null ? "실패" : "터짐");
                    burstTag.AddToClassList("asc-tag");
                    burstTag.style.backgroundColor = (Color)new Color32(0x8A, 0x2B, 0x2B, 255);
                    tagRow2.Add(burstTag);
                    Line(owner._forgeBurstCap ?? "…터졌습니다", "fx-rname", 252, new Color32(0xFF, 0x8A, 0x7A, 255));
                    Line(owner._forgeSub ?? "재료가 사라졌습니다", "fx-rsub", 282);
                    return;
                }
                var rarity = Items.RarityOf(owner._forgeReward);
                if (up)
                {
                    var stamp = new VisualElement();
                    stamp.AddToClassList("fx-stamp");
                    stamp.pickingMode = PickingMode.Ignore;
                    stamp.style.top = oy + 104;
                    var ss = new Label("등급 상승!");
                    ss.AddToClassList("fx-stamp-t");
                    stamp.Add(ss);
                    // The previous rarity is the reward rarity minus the tier, floored at 0:
                    // rarity index 3 with tier 1 shows 2 → 3.
                    var es = new Label(Rarities.Name((Rarity)Mathf.Max(0, (int)rarity - owner._forgeTier)) + " → " + Rarities.Name(rarity));
                    es.AddToClassList("fx-stamp-s");
                    stamp.Add(es);
                    ui.Add(stamp);
                    stamp.userData = t;
                    stamp.AddToClassList("forge-stamp");
                }
                var tagRow = new VisualElement();
                tagRow.AddToClassList("asc-tagrow");
                tagRow.pickingMode = PickingMode.Ignore;
                tagRow.style.top = oy + 384;
                tagRow.userData = t;
                ui.Add(tagRow);
                var tag = new Label(Rarities.Name(rarity));
                tag.AddToClassList("asc-tag");
                owner.RarityBg(tag, rarity);
                tag.style.color = Color.white;
                tagRow.Add(tag);
                var rname = Line(Items.NameOf(owner._forgeReward), "fx-rname", 410, Color.Lerp(rc, Color.white, 0.35f));
                // 스페셜 rarity also gets owner.NameColor on top of the lerped colour.
                if (rarity == Rarity.스페셜) owner.NameColor(rname, rarity);
                // _forgeSub wins if set; otherwise the checks run in this order: recomb, up, down,
                // appraisable, then empty.
                Line(owner._forgeSub ?? (recomb ? "재조합 · 미감정" : up ? "한 등급 위! · 미감정" : down ? "한 등급 아래… · 미감정"
                    : Items.CanAppraise(owner._forgeReward) ? "미감정" : ""), "fx-rsub", 440);

                // Adds a non-pickable label at oy+y with an optional colour and stamps it with t,
                // like the other result elements.
                Label Line(string txt, string cls, float y, Color? col = null)
                {
                    var lb = new Label(txt);
                    lb.AddToClassList(cls);
                    lb.pickingMode = PickingMode.Ignore;
                    lb.style.top = oy + y;
                    if (col != null) lb.style.color = col.Value;
                    ui.Add(lb);
                    lb.userData = t;
                    return lb;
                }
            }
            /// <summary>
            /// Between B0+0.3 and TM, stacks four circles of 0.12 alpha at the target, so the
            /// overlap brightens the centre. Radii (14+16a)·r/2 run 7–28 at the start and 15–60 at
            /// TM.
            /// </summary>
            public void DrawBack(Painter2D p, float w, float h)
            {
                if (!(t < B0 + 0.3f) && t < TM)
                {
                    float a = ARamp(B0, TM - B0);
                    for (int r = 4; r >= 1; r--)
                    {
                        p.fillColor = new Color(1f, 0.78f, 0.47f, 0.12f);
                        p.BeginPath(); p.Arc(new Vector2(178, IY), (14 + 16f * a) * r / 2, 0f, 360f, ArcDirection.Clockwise); p.Fill();
                    }
                }
            }
            public void DrawCrack(Painter2D p, float w, float h)
            {
                if (!built) return;
                var ht = Times();
                for (int k = 0; k < 3; k++)
                {
                    float a = ARamp(ht[k], 0.35f);
                    // Each strike's ring shows for only 0.35 s after its time.
                    if (a <= 0 || a >= 1) continue;
                    // On burst, the third ring is dropped once shards exist.
                    if (burst && k == 2 && shards != null) continue;
                    // The third strike uses a gold stroke when up. Stroke width thins from 3.5 to
                    // 0.5 and alpha fades as a grows.
                    p.strokeColor = WithA(k == 2 && up ? new Color(1f, 0.86f, 0.47f) : new Color(1f, 0.78f, 0.55f), 1 - a); p.lineWidth = 3f * (1 - a) + 0.5f;
                    var ring = EllipsePts(new Vector2(178, FACE), 20 + 110 * FOut(a), 6 + 26 * FOut(a), 0f);
                    p.BeginPath(); p.MoveTo(ring[0]);
                    for (int i = 1; i < ring.Count; i++) p.LineTo(ring[i]); p.ClosePath(); p.Stroke();
                    // Four stacked fading discs just above the ring centre shrink to half their
                    // radius by the end.
                    for (int l = 4; l >= 1; l--)
                    {
                        p.fillColor = new Color(1f, 1f, 0.94f, 0.18f * (1 - a));
                        p.BeginPath(); p.Arc(new Vector2(178, FACE - 6), 15 * l * (1 - a * 0.5f), 0f, 360f, ArcDirection.Clockwise); p.Fill();
                    }
                }
                // Burst draws a jagged crack after the third strike until shards exist. Its height
                // iw is 50−16·SimF, and the last segment extends over 0.4 s starting 0.05 s after
                // the strike.
                if (burst && t >= ht[2] && shards == null)
                {
                    float df = ARamp(ht[2] + 0.05f, 0.4f), sk = SimF();
                    float iw = 50 - 16f * sk, y = FACE - iw / 2 + 2;
                    p.strokeColor = new Color(1f, 0.35f, 0.24f, 0.9f * ARamp(ht[2] + 0.05f, 0.2f)); p.lineWidth = 1.6f;
                    p.lineJoin = LineJoin.Round;
                    p.BeginPath();
                    p.MoveTo(new Vector2(174, y - iw / 2)); p.LineTo(new Vector2(181, y - iw / 4 + 2)); p.LineTo(new Vector2(173, y + 4));
                    p.LineTo(new Vector2(178 + 4 * df, y + iw / 2 * df)); p.Stroke();
                }
            }
            public void DrawSparks(Painter2D p, float w, float h)
            {
                p.lineCap = LineCap.Round;
                foreach (var q in parts)
                {
                    // Alpha falls linearly as age approaches life.
                    float al = 1 - q.age / q.life;
                    // Dull particles draw as rectangles 0.7 as tall as they are wide; the others
                    // draw as streaks trailing 0.025 s of velocity behind them.
                    if (q.dull) { p.fillColor = WithA(q.c, al); FxRect(p, q.x - q.sz / 2, q.y - q.sz / 2, q.sz, q.sz * 0.7f); }
                    else
                    {
                        p.strokeColor = WithA(q.c, al); p.lineWidth = q.sz;
                        p.BeginPath(); p.MoveTo(new Vector2(q.x, q.y)); p.LineTo(new Vector2(q.x - q.vx * 0.025f, q.y - q.vy * 0.025f)); p.Stroke();
                    }
                }
                foreach (var pf in puffs)
                {
                    // Each puff lives 1.6 s from its start time z, rising 50 px, growing from
                    // radius 14 to 44 and drifting sideways by up to 20.
                    float u = (t - pf.z) / 1.6f;
                    if (u < 0 || u > 1) continue;
                    for (int l = 5; l >= 1; l--)
                    {
                        p.fillColor = new Color(pf.w, pf.w, pf.w + 0.03f, 0.07f * Mathf.Sin(Mathf.Min(1, u * 2.2f) * Mathf.PI / 2) * (1 - u));
                        p.BeginPath(); p.Arc(new Vector2(pf.x + Mathf.Sin(pf.x) * 20 * u, pf.y - 50 * u), (14 + 30 * u) * l / 5, 0f, 360f, ArcDirection.Clockwise); p.Fill();
                    }
                }
                // The 22 ambient embers need no list: each loops every 1/0.12 ≈ 8.3 s from y 640
                // up to 80. Each ember's x is set by its index modulo 380, and its alpha peaks
                // mid-rise.
                for (int i = 0; i < 22; i++)
                {
                    float u = (t * 0.12f + i * 0.137f) % 1;
                    float x = (i * 97) % 380 + Mathf.Sin(t + i) * 10f, y = 640 - u * 560;
                    p.fillColor = new Color(1f, (140 + (i * 37) % 80) / 255f, 0.24f, 0.7f * Mathf.Sin(u * Mathf.PI));
                    FxRect(p, x, y, 2, 2);
                }
            }
            public void DrawRays(Painter2D p, float w, float h)
            {
                // Rays appear only after rampEnd and never on burst.
                if (!built || burst) return;
                if (t < rampEnd()) return;
                float ht = t - rampEnd();
                var Rays = new Vector2(190, 300);
                var radIn = FK(ht, 0.05f, 0.5f) * (up ? 1 : 0.65f);
                // Up gets 24 rays and faster rotation; otherwise 16 rays.
                int rays = up ? 24 : 16;
                float rot = t * (up ? 0.45f : 0.28f);
                for (int i = 0; i < rays; i++)
                {
                    // Each ray has three overlapping wedges of length 110, 180 and 250, so alpha
                    // builds toward the centre. Half-width cycles through 0.045, 0.065 and 0.085
                    // rad by index.
                    for (int g = 0; g < 3; g++)
                    {
                        float d = rot + i * 6.283f / rays, hw = 0.045f + 0.02f * (i % 3), l = 110 + 70 * g;
                        p.fillColor = WithA(Color.Lerp(rc, Color.white, 0.3f), 0.14f * radIn);
                        p.BeginPath(); p.MoveTo(Rays);
                        p.LineTo(Rays + new Vector2(Mathf.Cos(d - hw), Mathf.Sin(d - hw)) * l);
                        p.LineTo(Rays + new Vector2(Mathf.Cos(d + hw), Mathf.Sin(d + hw)) * l);
                        p.ClosePath(); p.Fill();
                    }
                }
                // ring burst
                for (int r = 0; r < (up ? 3 : 1); r++)
                {
                    // Up fires three rings 0.18 s apart, otherwise one. Each ring grows from
                    // radius 24 to 254 while fading.
                    float a = FK(ht, r * 0.18f, 0.85f);
                    if (a <= 0 || a >= 1) continue;
                    p.strokeColor = WithA(Color.Lerp(rc, Color.white, 0.5f), 1 - a);
                    p.lineWidth = 3f * (1 - a) + 1;
                    p.BeginPath(); p.Arc(Rays, 24 + 230 * FOut(a), 0f, 360f, ArcDirection.Clockwise); p.Stroke();
                }
                // 퍼지며 반짝이는 별 파편(★)
                for (int i = 0; i < 12; i++)
                {
                    // Each of the 12 stars loops every 1.5 s and is visible for the first 1 s of
                    // each loop. No stars show before 0.4 s past rampEnd. They sit at radius
                    // 84–133, with y flattened to 0.8.
                    float st = (t * 0.9f + i * 0.31f) % 1.5f;
                    if (st > 1 || ht < 0.4f) continue;
                    float d = i * 2.4f, r = 84 + (i * 17) % 50;
                    FxStar(p, Rays.x + Mathf.Cos(d) * r, Rays.y + Mathf.Sin(d) * r * 0.8f, 6 * Mathf.Sin(st * Mathf.PI), st * 2,
                        new Color(1f, 0.97f, 0.86f, Mathf.Sin(st * Mathf.PI)));
                }
            }
            public void DrawConf(Painter2D p, float w, float h)
            {
                foreach (var c in confs)
                {
                    // Skips confetti not yet launched (t < at) and pieces below y 700.
                    if (t < c.at || c.y > 700) continue;
                    float cs = Mathf.Cos(c.r), sn = Mathf.Sin(c.r);
                    var cp = new Vector2(c.x, c.y);
                    p.fillColor = c.c;
                    p.BeginPath();
                    // The corners are (±3.5, ±5.5) rotated by c.r, which gives a 7×11 rectangle.
                    p.MoveTo(cp + new Vector2(-3.5f * cs + 5.5f * sn, -3.5f * sn - 5.5f * cs));
                    p.LineTo(cp + new Vector2(3.5f * cs + 5.5f * sn, 3.5f * sn - 5.5f * cs));
                    p.LineTo(cp + new Vector2(3.5f * cs - 5.5f * sn, 3.5f * sn + 5.5f * cs));
                    p.LineTo(cp + new Vector2(-3.5f * cs - 5.5f * sn, -3.5f * sn + 5.5f * cs));
                    p.ClosePath(); p.Fill();
                }
            }
        }
    }
}
