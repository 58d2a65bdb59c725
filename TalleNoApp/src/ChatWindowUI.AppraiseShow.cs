/*
 * Runs two timed overlay animations in the chat window: a zone-name banner, and the appraisal
 * result show ApShow. Every visual is computed from one elapsed time t. ApShow chains its phases
 * (reveal, name, card, option rows, verdict, buttons, done) by adding offsets to the previous
 * phase, so changing one offset shifts everything after it. Build turns the owner's appraisal
 * result into an option card, and the Draw methods paint dust, glow, sparks, particles and
 * confetti onto canvases from the same t. Close tears the overlay down, and the RerollAgain and
 * AppraiseNext buttons close it before starting a new appraisal effect on the owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
public partial class ChatWindowUI : MonoBehaviour {
private sealed partial class ZoneFxRun {
    /// <summary>
    /// Computes t from real time since t0. Once 3.6 s pass, or once the root has left its panel, it
    /// pauses the scheduled job and detaches the root, so later ticks never touch removed elements.
    /// </summary>
    internal void Tick() {
        t = Time.realtimeSinceStartup - t0;
        if (root.panel == null || t >= 3.6f) { job.Pause(); root.RemoveFromHierarchy(); return; }
        // The dark layer rises from 0 s and is cut by a cubed falling term from 2.8 s. show opens
        // at 0.35 s and closes from 2.7 s, and the lines, subtitle, letters, underline and
        // description all scale by show so they leave together.
        float fade = FOut(Progress(0f, 0.4f)) * (1f - Mathf.Pow(Progress(2.8f, 0.45f), 3f));
        float show = Progress(0.35f, 0.5f) * (1f - Progress(2.7f, 0.4f));
        dark.style.opacity = 0.8f * fade;
        band.style.opacity = show;
        l1.style.opacity = l2.style.opacity = 0.8f * show;
        // Slides the art left by its overflow past the log width over 3 s. With artW 600 and width
        // 400, left goes from 0 toward -200 as the eased value nears 1.
        art.style.left = -(artW - logRect.width) * FIO(Progress(0.3f, 3f));
        float sw = Progress(0.7f, 0.9f);
        // The highlight runs from -160 to width+160: -160 + (w+320)·1. Its tint alpha is 0.3 only
        // while sw is strictly between 0 and 1, so it is invisible before and after its pass.
        sweep.style.left = -160f + (logRect.width + 320f) * FIO(sw);
        sweep.style.unityBackgroundImageTintColor = new Color(1f, 0.86f, 0.55f, sw > 0f && sw < 1f ? 0.3f : 0f);
        sub.style.opacity = show * Progress(0.8f, 0.3f);
        // Each letter starts 0.08 s after the previous one, from 1 s, so index 5 starts at 1.4 s.
        // Over 0.3 s it fades in and settles from a -14 px offset to 0.
        for (int i = 0; i < chars.Count; i++) {
            float k = Progress(1f + i * 0.08f, 0.3f);
            chars[i].style.opacity = show * k;
            chars[i].style.translate = new Translate(0f, -14f * (1f - FOut(k)));
        }
        float line = FOut(Progress(1.4f, 0.5f));
        underline.style.left = logRect.width / 2f - 70f * line;
        underline.style.width = 140f * line;
        underline.style.opacity = show;
        desc.style.opacity = show * Progress(1.6f, 0.3f);
        // The popped latch makes BadgePop fire once at 3 s, although Tick keeps running until 3.6
        // s.
        if (!popped && t >= 3f) { popped = true; owner.BadgePop(owner._hdrFloor, FloorTeal); }
    }
}

private sealed partial class ApShow {
    public System.Random rnd;
    /// <summary>
    /// Extra delay added to the reveal time, which pushes every later phase back by the same
    /// amount.
    /// </summary>
    public float wait;
    public List<ApRow> rows;
    public int tier;
    public List<FxQ> parts;
    public float t;
    public VisualElement over;
    public bool done;
    public IVisualElementScheduledItem job;
    public ChatWindowUI owner;
    /// <summary>
    /// Set by clicks before DoneAt; it only records the request.
    /// </summary>
    public bool skipReq;
    public bool built;
    public string shownId;
    public Color rc;
    public string itemId;
    public VisualElement col;
    public VisualElement rimg;
    public Label n1;
    public Label n2;
    public bool reroll;
    public VisualElement card;
    public float top;
    public VisualElement vrow;
    public Label verdictWord;
    public Label verdictPct;
    public Label hint;
    public VisualElement shim;
    public VisualElement btns;
    /// <summary>
    /// Position and slot of the rerolled stack, handed to RerollAgain so a repeat reroll targets
    /// the same place.
    /// </summary>
    public int rrAt;
    public int rrSlot;
    public FxCanvas topCv;
    public VisualElement flash;
    public Label skipTip;
    public float CX;
    public float CY;
    /// <summary>
    /// Each entry holds a glint's x, y and, in z, its start time on t.
    /// </summary>
    public List<Vector3> glints;
    public List<ApConf> confs;
    public float lastReal;
    public bool sparked;
    public bool tierFx;
    public float speed;
    public float W;
    public float H;
    public float IX;
    public float IY;
    public bool sent;
    public Action send;
    public VisualElement ibox;
    public Label q;
    public Label progText;
    public VisualElement progBar;
    public VisualElement progFill;
    public VisualElement lens;
    public float glT;
    public VisualElement limg;
    public VisualElement handle;
    public Label[] chips;
    public int NC;
    public VisualElement rmask;
    public VisualElement sil;
    public VisualElement[] outl;
    public VisualElement hero;
    public FxCanvas backCv;
    public FxCanvas heroCv;

    /// <summary>
    /// Draws from rnd, giving [0,1); RandSigned shifts this to [-0.5,0.5).
    /// </summary>
    internal float Rand01() { return (float)rnd.NextDouble(); }
    internal float RandSigned() { return Rand01() - 0.5f; }
    /// <summary>
    /// With wait 0, the reveal is at 2.47 s, the name at 3.03 s and the card at 3.33 s.
    /// </summary>
    internal float RevealAt() { return 2.47f + wait; }
    internal float NameAt() { return RevealAt() + 0.56f; }
    internal float CardAt() { return NameAt() + 0.3f; }
    /// <summary>
    /// The last row lasts 0.95 s instead of 0.56 s only when tier is 2 or higher, giving a good
    /// final roll more time.
    /// </summary>
    internal float RowDur(int i) { return (i != rows.Count - 1 || tier < 2) ? 0.56f : 0.95f; }
    /// <summary>
    /// Each earlier row takes a 0.18 s lead, its duration and a 0.17 s gap. With wait 0 and short
    /// rows, row 0 starts at 3.63 s and row 1 at 4.54 s.
    /// </summary>
    internal float RowStart(int i) {
        float at = CardAt() + 0.3f;
        for (int k = 0; k < i; k++) at += 0.18f + RowDur(k) + 0.17f;
        return at;
    }
    internal float RowEnd(int i) { return RowStart(i) + 0.18f + RowDur(i); }
    /// <summary>
    /// With no rows the verdict comes 0.4 s after the card; otherwise it comes 0.26 s after the
    /// last row ends. Buttons follow 0.55 s later, and done 0.3 s after that.
    /// </summary>
    internal float VerdictAt() { return rows.Count <= 0 ? CardAt() + 0.4f : RowEnd(rows.Count - 1) + 0.26f; }
    internal float ButtonsAt() { return VerdictAt() + 0.55f; }
    internal float DoneAt() { return ButtonsAt() + 0.3f; }

    /// <summary>
    /// Emits n particles in random directions. Speed is picked between d0 and d1 and divided by
    /// 0.45. Colours alternate a/b, life is 0.5–0.8 s and gravity is 120. Each is stamped with the
    /// current t so DrawSparks can age it.
    /// </summary>
    internal void Burst(float x, float y, int n, Color a, Color b, float d0, float d1) {
        for (int i = 0; i < n; i++) {
            float ang = Rand01() * 6.283f;
            float spd = (d0 + Rand01() * (d1 - d0)) / 0.45f;
            parts.Add(new FxQ { x = x, y = y, vx = Mathf.Cos(ang) * spd, vy = Mathf.Sin(ang) * spd, life = 0.5f + Rand01() * 0.3f, at = t, g = 120f, c = i % 2 == 0 ? a : b, sz = 3f + Rand01() * 2.5f });
        }
    }

    /// <summary>
    /// Converts the element's world centre into coordinates relative to the overlay's top-left, the
    /// space the canvases draw in.
    /// </summary>
    internal Vector2 CenterOf(VisualElement e) {
        Rect o = over.worldBound;
        Rect r = e.worldBound;
        return new Vector2(r.center.x - o.x, r.center.y - o.y);
    }

    /// <summary>
    /// The done flag lets Close run once even when the OK button and a click both call it. _apHold
    /// is cleared before it is invoked, so the held action cannot be picked up again, and
    /// ReopenAfterFx runs last.
    /// </summary>
    internal void Close() {
        if (done) return;
        done = true;
        job?.Pause();
        over.RemoveFromHierarchy();
        owner._gacha = null;
        Action hold = owner._apHold;
        owner._apHold = null;
        hold?.Invoke();
        owner.ReopenAfterFx();
    }

    /// <summary>
    /// Returns the bag index and id of the first stack that is ungraded and appraisable. It returns
    /// -1 with a null id when there is none or no bag.
    /// </summary>
    internal int NextUnappraised(out string nid) {
        nid = null;
        int first = -1;
        if (owner._s?.bag == null) return -1;
        for (int i = 0; i < owner._s.bag.Count; i++) {
            ItemStack it = owner._s.bag[i];
            if (it != null && !it.graded && Items.CanAppraise(it.id)) {
                if (first < 0) { first = i; nid = it.id; }
            }
        }
        return first;
    }

    /// <summary>
    /// StopPropagation keeps clicks from reaching what lies under the overlay. Before DoneAt a
    /// click only requests a skip; after it, the click closes.
    /// </summary>
    internal void OnClick(ClickEvent e) {
        e.StopPropagation();
        if (t >= DoneAt()) { Close(); return; }
        skipReq = true;
    }

    /// <summary>
    /// With several results, keeps the lowest score. A positive top is used directly, so top 3
    /// beats top 12. Otherwise the score is 1000 minus the Gold, Crit and Farm rolls, so bigger
    /// rolls win. If every entry is null, the original result stays.
    /// </summary>
    internal void Build() {
        built = true;
        AppraiseResult r = owner._apRes;
        if (owner._apAll != null && owner._apAll.Length > 1) {
            float best = float.MaxValue;
            foreach (var a in owner._apAll) {
                if (a == null) continue;
                float score = (a.top > 0 ? a.top : 1000 - (RolledOf(a.roll, PickOption.Gold) + RolledOf(a.roll, PickOption.Crit) + RolledOf(a.roll, PickOption.Farm)));
                if (score < best) { best = score; r = a; }
            }
        }
        owner._apRes = r;
        shownId = r.id;
        rc = Rarities.Color(Items.RarityOf(shownId));
        // Art is replaced only when the chosen result differs from the item the show opened with.
        if (shownId != itemId) { ApSetArt(col, shownId); ApSetArt(rimg, shownId); }
        n1.text = Items.NameOf(shownId); n1.style.color = rc;
        n2.text = (owner._apAll != null && owner._apAll.Length > 1) ? (owner._apAll.Length + "개 중 가장 잘 나온 것") : (Rarities.Name(Items.RarityOf(shownId)) + (reroll ? " · 옵션 재설정 완료" : " · 감정 완료"));

        // ---- 옵션 바
        float sum = 0f;
        card = ApBox(over, "ap-card");
        card.style.opacity = 0f; card.pickingMode = PickingMode.Ignore;
        foreach (var o in PickOptions.All) {
            Items.Range(shownId, o, out float lo, out float hi);
            // Options with an empty range get no row, which also avoids dividing by zero in the
            // normalised value.
            if (hi <= lo) continue;
            // On a reroll, both bounds shift by the stored per-option offset, but only if the
            // array covers this option's index.
            if (reroll && owner._s.rerollShift != null && (int)o < owner._s.rerollShift.Length) { lo += owner._s.rerollShift[(int)o]; hi += owner._s.rerollShift[(int)o]; }
            var info = owner._s.Opt(o);
            float v = RolledOf(r.roll, o);
            // Position of the roll inside its range, clamped to 0..1. For lo 10, hi 20, v 17, this
            // gives 0.7.
            float t = Mathf.Clamp01((v - lo) / (hi - lo));
            var row = new ApRow { o = o, lo = lo, hi = hi, v = v, t = t, g = GradeOf(t), unit = info.unit, from = lo, fromT = 0f };
            // Without a previous roll, the row animates from lo at 0. With one, it starts from the
            // old value.
            if (owner._apBefore != null) { row.from = RolledOf(owner._apBefore, o); row.fromT = Mathf.Clamp01((row.from - lo) / (hi - lo)); }
            row.row = new VisualElement(); row.row.AddToClassList("ap-row"); row.row.pickingMode = PickingMode.Ignore;
            row.row.style.opacity = 0; card.Add(row.row);
            row.k = ApLabel(row.row, info.name, "ap-k"); row.k.style.opacity = 0;
            // The label first shows the starting value, not the new roll.
            row.val = ApLabel(row.row, "+" + PickOptions.Text(o, row.from, info.unit), "ap-v");
            if (owner._apBefore != null) { row.val.AddToClassList("ap-v-rr"); row.k.AddToClassList("ap-k-rr"); }

            row.bar = new VisualElement(); row.bar.AddToClassList("ap-bar"); row.bar.pickingMode = PickingMode.Ignore; row.row.Add(row.bar);
            var segs = new VisualElement(); segs.AddToClassList("ap-segs"); segs.pickingMode = PickingMode.Ignore; row.bar.Add(segs);
            row.segs = new VisualElement[5];
            // Five grade segments coloured from GradeColors. Only the outer ends are rounded, and
            // the last has no right margin.
            for (int i = 0; i < 5; i++) {
                var sg = new VisualElement(); sg.AddToClassList("ap-seg"); sg.pickingMode = PickingMode.Ignore;
                sg.style.backgroundColor = GradeColors[i];
                if (i == 4) sg.style.marginRight = 0;
                segs.Add(sg); row.segs[i] = sg;
            }
            row.segs[0].style.borderTopLeftRadius = row.segs[0].style.borderBottomLeftRadius = 4;
            row.segs[4].style.borderTopRightRadius = row.segs[4].style.borderBottomRightRadius = 4;
            // 원래 값 (재설정일 때만). 밑에 있어서 지나면 드러난다
            if (owner._apBefore != null) { var om = ApBox(row.bar, "ap-mk"); om.AddToClassList("ap-mk-old"); om.style.left = Length.Percent(row.fromT * 100f); }
            row.mk = ApBox(row.bar, "ap-mk");
            var range = new VisualElement(); range.AddToClassList("ap-lh"); range.pickingMode = PickingMode.Ignore; row.bar.Add(range);
            ApLabel(range, PickOptions.Text(o, lo, info.unit), "ap-lht");
            ApLabel(range, PickOptions.Text(o, hi, info.unit), "ap-lht");

            row.badge = new VisualElement(); row.badge.AddToClassList("ap-bd"); row.badge.pickingMode = PickingMode.Ignore;
            row.badge.style.backgroundColor = GradeColors[row.g];
            row.row.Add(row.badge);
            row.shine = ApBox(row.badge, "ap-shine");
            ApLabel(row.badge, GradeNames[row.g], "ap-bdt");

            rows.Add(row); sum += t;
        }
        top = r.top;
        // A positive top takes the given tier clamped to 0..3. Otherwise the mean of the row
        // values decides: ≥0.9 gives 3, ≥0.7 gives 2, ≥0.45 gives 1. For example, 0.8 and 0.6
        // average 0.7, giving 2.
        tier = top > 0 ? Mathf.Clamp(r.tier, 0, 3)
                 : (rows.Count > 0 ? sum / rows.Count >= .9f ? 3 : sum / rows.Count >= .7f ? 2 : sum / rows.Count >= .45f ? 1 : 0 : 0);

        vrow = new VisualElement(); vrow.AddToClassList("ap-vrow"); vrow.pickingMode = PickingMode.Ignore;
        vrow.style.opacity = 0; card.Add(vrow);
        ApLabel(vrow, "종합 평가", "ap-vk");
        verdictWord = ApLabel(vrow, ApWords[tier], "ap-vw"); verdictWord.style.color = ApWordCols[tier];
        // Tier 1 and up show the top percentage. Tier 0 shows the bottom percentage as 100-top,
        // floored at 0.1. The label is hidden when top is not positive.
        verdictPct = ApLabel(vrow, top > 0 ? (tier >= 1 ? "상위 " + ApPct(top) + "%" : "하위 " + ApPct(Mathf.Max(.1f, 100f - top)) + "%") : "", "ap-vp"); verdictPct.style.opacity = 0; if (top <= 0) verdictPct.style.display = DisplayStyle.None;

        // The reroll hint appears only for the lowest tier on a first appraisal.
        if (tier == 0 && !reroll) { hint = ApLabel(card, "옵션 재설정권으로 다시 굴릴 수 있어요", "ap-hint"); hint.style.opacity = 0; }

        shim = ApBox(card, "ap-shim"); shim.style.left = -80;

        // ---- 버튼
        var ok = new Button(Close); ok.text = "확인"; ok.AddToClassList("ap-btn"); ok.AddToClassList("ap-ok"); btns.Add(ok);
        // The next-item button is offered only for a single, non-reroll result.
        string mid = null; int nextAt = (owner._apAll != null && owner._apAll.Length > 1) || reroll ? -1 : NextUnappraised(out mid);
        // The repeat-reroll button appears only while tk_reroll tickets remain, and shows their
        // count.
        int rrN = reroll ? owner._s.CountItem("tk_reroll") : 0;
        if (reroll && rrN > 0) {
            var rr = new RerollAgain { show = this, itemId = shownId, at = rrAt, slot = rrSlot };
            var more = new Button(rr.Run); more.text = "한 번 더 재설정  <size=11>재설정권 " + rrN + "</size>"; more.AddToClassList("ap-btn"); more.AddToClassList("ap-more"); btns.Add(more);
        }
        // The count covers every unappraised stack, including the one the button will open.
        if (nextAt >= 0) { int cnt = 0; foreach (var it in owner._s.bag) if (it != null && !it.graded && Items.CanAppraise(it.id)) cnt++;
            var next = new AppraiseNext { show = this, at = nextAt, itemId = mid };
            var more = new Button(next.Run);
            more.text = "하나 더 감정  <size=11>미감정 " + cnt + "</size>"; more.AddToClassList("ap-btn"); more.AddToClassList("ap-more"); btns.Add(more);
        }

        // Raises the top canvas, flash, skip tip and buttons above the card just added, so the
        // card does not cover them.
        topCv.BringToFront(); flash.BringToFront(); skipTip.BringToFront(); btns.BringToFront();
    }

    /// <summary>
    /// Twelve motes sit at fixed x positions from i·97 mod 360. Each rises 180 px per cycle at its
    /// own rate and fades with a sine of its phase. All of them fade in over the first 0.4 s.
    /// </summary>
    internal void DrawDust(Painter2D p, float w, float h) {
        for (int i = 0; i < 12; i++) {
            float ph = (t * (0.3f + i * 37 % 10 / 40f) + i * 0.173f) % 1f;
            float x = i * 97 % 360 / 360f * w;
            float y = h * (0.5f + i * 53 % 50 / 100f) - ph * 180f;
            Color c = Color.white;
            c.a = 0.5f * Mathf.Sin(ph * Mathf.PI) * Mathf.Clamp01(t / 0.4f);
            p.fillColor = c;
            FxRect(p, x, y, 2f, 2f);
        }
    }

    /// <summary>
    /// Nothing is drawn before the reveal. The glow eases in over 0.42 s and then pulses between
    /// 0.84 and 1.
    /// </summary>
    internal void DrawGlow(Painter2D p, float w, float h) {
        if (t < RevealAt()) return;
        float glow = ApOut(ApK(t, RevealAt(), 0.42f)) * (0.92f + 0.08f * Mathf.Sin(t * 7f));
        // Rays start 0.2 s after the verdict, at full strength for tier 3 and 55% for tier 2, with
        // none below that.
        float rays = tier >= 3 ? ApK(t, VerdictAt() + 0.2f, 0.5f) : tier == 2 ? 0.55f * ApK(t, VerdictAt() + 0.2f, 0.5f) : 0f;
        if (rays > 0f) {
            int n = 18;
            float spin = t * 0.45f;
            for (int i = 0; i < n; i++) {
                for (int k = 0; k < 3; k++) {
                    float ang = spin + i * 6.283f / n;
                    float half = 0.045f;
                    float len = 70f + 65f * k + 10f * (i * 53 % 5);
                    p.fillColor = new Color(1f, 0.84f, 0.43f, 0.11f * rays);
                    p.BeginPath();
                    p.MoveTo(new Vector2(CX, CY));
                    p.LineTo(new Vector2(CX + Mathf.Cos(ang - half) * len, CY + Mathf.Sin(ang - half) * len));
                    p.LineTo(new Vector2(CX + Mathf.Cos(ang + half) * len, CY + Mathf.Sin(ang + half) * len));
                    p.ClosePath();
                    p.Fill(FillRule.NonZero);
                }
            }
        }
        // Fourteen stacked discs of radius 8–112 px, with inner ones tinted toward white. Each
        // adds alpha 0.05·glow, so the centre is brightest.
        for (int l = 14; l >= 1; l--) {
            Color c = Color.Lerp(rc, Color.white, 0.4f * (1f - l / 14f));
            c.a = 0.05f * glow;
            p.fillColor = c;
            p.BeginPath();
            p.Arc(new Vector2(CX, CY), 112f * l / 14f, 0f, 360f, ArcDirection.Clockwise);
            p.Fill(FillRule.NonZero);
        }
    }

    internal void DrawSparks(Painter2D p, float w, float h) {
        foreach (Vector3 g in glints) {
            // A glint lives 0.52 s from its z time. It grows to size 1.2 by 40% of its life, then
            // shrinks. Alternating long and short points make a four-armed star.
            float k = (t - g.z) / 0.52f;
            if (k < 0f || k >= 1f) continue;
            float size = k < 0.4f ? 1.2f * (k / 0.4f) : 1.2f * (1f - (k - 0.4f) / 0.6f);
            float longR = 8f * size;
            float shortR = 2.2f * size;
            float rot = k * Mathf.PI;
            p.fillColor = new Color(1f, 0.95f, 0.77f, 1f - k * 0.6f);
            p.BeginPath();
            for (int i = 0; i < 8; i++) {
                float ang = rot + i * Mathf.PI / 4f;
                float rad = i % 2 == 0 ? longR : shortR;
                var pt = new Vector2(g.x + Mathf.Cos(ang) * rad, g.y + Mathf.Sin(ang) * rad);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }
        if (t >= RevealAt()) {
            float burst = ApK(t, RevealAt(), 0.52f);
            if (burst < 1f) {
                // The flash grows from 2 px to about 90 px in radius as it fades over 0.52 s,
                // drawn as three nested discs.
                float rad = 20f * (0.2f + 8.8f * ApOut(burst)) / 2f;
                for (int r = 3; r >= 1; r--) {
                    p.fillColor = new Color(1f, 0.93f - 0.08f * r, 0.66f + 0.1f * (3 - r), (1f - burst) * 0.35f);
                    p.BeginPath();
                    p.Arc(new Vector2(CX, CY), rad * r / 3f, 0f, 360f, ArcDirection.Clockwise);
                    p.Fill(FillRule.NonZero);
                }
            }
            float ring = ApK(t, RevealAt(), 0.6f);
            if (ring < 1f) {
                p.strokeColor = new Color(1f, 0.91f, 0.66f, 1f - ring);
                p.lineWidth = 3f;
                p.BeginPath();
                p.Arc(new Vector2(CX, CY), 20f * (0.5f + 6.5f * ApOut(ring)) / 2f, 0f, 360f, ArcDirection.Clockwise);
                p.Stroke();
            }
        }
        // Iterating backward lets RemoveAt drop expired particles without skipping any. Particles
        // stamped in the future are kept but not drawn.
        for (int s = parts.Count - 1; s >= 0; s--) {
            FxQ fp = parts[s];
            float v = (t - fp.at) / fp.life;
            if (v >= 1f || v < 0f) {
                if (v >= 1f) parts.RemoveAt(s);
                continue;
            }
            float age = t - fp.at;
            float damp = Mathf.Exp(-3f * age);
            // Closed form of velocity decaying as e^(-3·age), plus a gravity term on y.
            float x = fp.x + fp.vx * (1f - damp) / 3f;
            float y = fp.y + fp.vy * (1f - damp) / 3f + 0.5f * fp.g * age * age;
            Color c = fp.c;
            c.a = 1f - v;
            p.fillColor = c;
            float sz = fp.sz * (1f - 0.7f * v);
            FxRect(p, x - sz / 2f, y - sz / 2f, sz, sz);
        }
        for (int i = confs.Count - 1; i >= 0; i--) {
            ApConf cf = confs[i];
            float age = t - cf.at;
            if (age < 0f) continue;
            if (age > cf.life) { confs.RemoveAt(i); continue; }
            // Confetti falls h+40 px over its life and is removed once its life ends.
            float y = cf.y + age / cf.life * (h + 40f);
            float x = cf.x + cf.vx * age;
            float rot = cf.rot + cf.vr * age;
            p.fillColor = cf.c;
            p.BeginPath();
            for (int j = 0; j < 4; j++) {
                float ang = rot + j * Mathf.PI / 2f + (j % 2 == 0 ? 0.55f : -0.55f);
                var pt = new Vector2(x + Mathf.Cos(ang) * 6.5f, y + Mathf.Sin(ang) * 6.5f);
                if (j == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }
    }
}

// 결과 버튼 — 같은 칸을 한 번 더 재설정
private sealed class RerollAgain {
    public ApShow show;
    public string itemId;
    public int at, slot;
    /// <summary>
    /// Closes the current show first, then starts a reroll effect on the same stack and slot. It
    /// passes an action that sends _chat.Reroll(at, slot) through Act, with OpenBag as Act's second
    /// argument.
    /// </summary>
    internal void Run() {
        show.Close();
        ChatWindowUI o = show.owner;
        o.AppraiseFx(itemId, 1, () => o.Act(() => o._chat.Reroll(at, slot), o.OpenBag), true, at, slot);
    }
}

// 결과 버튼 — 다음 미감정 하나를 감정
private sealed class AppraiseNext {
    public ApShow show;
    public string itemId;
    public int at;
    /// <summary>
    /// Closes the current show first, then starts a plain appraisal effect for the next unappraised
    /// stack. It passes an action that sends _chat.Appraise(at) through Act, with OpenBag as Act's
    /// second argument.
    /// </summary>
    internal void Run() {
        show.Close();
        ChatWindowUI o = show.owner;
        o.AppraiseFx(itemId, 1, () => o.Act(() => o._chat.Appraise(at), o.OpenBag), false, -1, -1);
    }
}
}
}
