/*
 * Plays a timed burn-to-ash animation over a toast and provides small colour and label helpers for
 * the chat window. MournAsh adds a dark veil and glow to the back layer and adds flash, char,
 * ember line, flame and four particle pools to the over layer. A single scheduled callback then
 * drives everything from the elapsed real time. It reads the shared _mournRnd and _root, and
 * stores its handle in _wowJob. That handle is paused and cleared once the sequence ends, 4.4
 * seconds after it starts.
 */
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
public partial class ChatWindowUI : MonoBehaviour {
    /// <summary>
    /// Returns six hex digits with no leading '#' and no alpha, because ToHtmlStringRGB drops the
    /// alpha channel.
    /// </summary>
    static string Hex(Color c) {
        return ColorUtility.ToHtmlStringRGB(c);
    }

    static Color CardColor(Rarity r) {
        return Rarities.Color(r);
    }

    /// <summary>
    /// Uses weighted luma with 0.299/0.587/0.114 weights and a 0.75 cutoff. White gives 1.0, which
    /// is light. Pure yellow gives 0.886, which is light. The orange (0.94, 0.55, 0) gives about
    /// 0.60, which is not light.
    /// </summary>
    static bool IsLight(Color c) {
        return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b > 0.75f;
    }

    /// <summary>
    /// Maps each fixed kind label to its own colour; any label not listed, including null, falls
    /// through to the neutral grey-blue.
    /// </summary>
    static Color KindColor(string kind) {
        switch (kind) {
            case "강화": return new Color(0.55f, 0.76f, 1f);
            case "터짐": return new Color(1f, 0.42f, 0.35f);
            case "상자": return new Color(0.94f, 0.63f, 0.19f);
            case "합성": return new Color(0.78f, 0.49f, 1f);
            case "던전": return new Color(0.24f, 0.81f, 0.70f);
            case "광산": return new Color(0.16f, 0.62f, 0.55f);
            case "펫":   return new Color(0.96f, 0.6f, 0.75f);
            case "레이드": return new Color(0.66f, 0.56f, 1f);
            case "거래소": return new Color(0.62f, 0.68f, 0.78f);
            case "칭호": return new Color(0.35f, 0.85f, 0.55f);
            case "시세": return new Color(0.84f, 0.87f, 0.91f);
            case "핫타임": return new Color(1f, 0.54f, 0.24f);
        }
        return new Color(0.6f, 0.66f, 0.71f);
    }

    /// <summary>
    /// With no colour, the chip keeps only its stylesheet look. A filled chip uses the colour for
    /// both background and border. An outline chip uses it for the text, with the border at 60%
    /// alpha.
    /// </summary>
    static Label Chip(string text, Color? col = null, bool fill = false) {
        var l = new Label(text);
        l.AddToClassList("nc-chip");
        l.pickingMode = PickingMode.Ignore;
        if (col.HasValue) {
            if (fill) {
                l.AddToClassList("nc-chip-fill");
                l.style.backgroundColor = col.Value;
                l.style.borderTopColor = l.style.borderRightColor = l.style.borderBottomColor = l.style.borderLeftColor = col.Value;
            } else {
                l.style.color = col.Value;
                l.style.borderTopColor = l.style.borderRightColor = l.style.borderBottomColor = l.style.borderLeftColor = new Color(col.Value.r, col.Value.g, col.Value.b, 0.6f);
            }
        }
        return l;
    }

    /// <summary>
    /// Any of card, big, art and itemId may be null; toast, back and over must not be, since they
    /// are dereferenced unconditionally.
    /// </summary>
    void MournAsh(VisualElement back, VisualElement over, VisualElement toast,
                  VisualElement art, VisualElement card, Label big, string itemId = null) {
        // All random draws, including the per-frame shake, come from this one shared generator.
        var rnd = _mournRnd;
        const float W = 380f, H = 640f;
        // Sets the size of the fallback centre used until the first real layout. Smaller roots are
        // treated as 380x640.
        float w = Mathf.Max(W, _root.layout.width), h = Mathf.Max(H, _root.layout.height);

        // The back layer holds the veil and glow behind the toast. The over layer holds every
        // element drawn on top of it.
        var veil = new VisualElement(); veil.AddToClassList("wow-veil");
        veil.style.backgroundColor = new Color(0.03f, 0.016f, 0.008f); veil.pickingMode = PickingMode.Ignore; back.Add(veil);
        var fire = new Glow(new Color(1f, 0.55f, 0.15f), 0.9f);
        fire.AddToClassList("wow-glow"); fire.style.scale = new Scale(new Vector2(1.6f, 1.6f)); fire.pickingMode = PickingMode.Ignore; back.Add(fire);
        var flash = new VisualElement(); flash.AddToClassList("wow-flash");
        flash.style.backgroundColor = new Color(1f, 0.5f, 0.12f); flash.pickingMode = PickingMode.Ignore; over.Add(flash);

        var orange = new Color(0.94f, 0.55f, 0f);
        if (card != null) {
            card.style.backgroundColor = new Color(0.09f, 0.086f, 0.10f);
            card.style.borderTopWidth = card.style.borderRightWidth = card.style.borderBottomWidth = card.style.borderLeftWidth = 2f;
        }
        if (big != null) big.style.color = orange;
        // ToList collects the matches before their styles are changed.
        foreach (var lb in toast.Query<Label>(className: "toast-small").ToList()) lb.style.color = new Color(0.6f, 0.6f, 0.6f);
        foreach (var lb in toast.Query<Label>(className: "toast-tap").ToList()) lb.style.color = new Color(0.45f, 0.42f, 0.40f);

        // The charred block covers the art from the burn line down to its bottom edge, growing
        // upward as the line rises.
        var burnt = new VisualElement(); burnt.AddToClassList("wow-burnt"); burnt.pickingMode = PickingMode.Ignore; over.Add(burnt);
        // With a silhouette, the char becomes a clipped window onto a dark-tinted copy of the item
        // shape instead of a flat fill.
        var sil = itemId != null ? ItemArt.Silhouette(itemId) : null;
        VisualElement silImg = null;
        if (sil != null) {
            burnt.style.backgroundColor = Color.clear; burnt.style.overflow = Overflow.Hidden;
            silImg = new VisualElement();
            silImg.style.position = Position.Absolute; silImg.style.left = 2f;
            silImg.style.backgroundImage = new StyleBackground(sil);
            silImg.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.12f, 0.09f, 0.09f));
            silImg.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            silImg.pickingMode = PickingMode.Ignore; burnt.Add(silImg);
        }
        var ember = new VisualElement(); ember.AddToClassList("wow-ember"); ember.pickingMode = PickingMode.Ignore; over.Add(ember);
        var flame = new Flame(rnd); flame.pickingMode = PickingMode.Ignore; over.Add(flame);

        // Sets the counts of embers, spark lines, smoke puffs and ash flakes. Each pool draws its
        // random parameters once here, so every frame is a pure function of elapsed time.
        const int eN = 70, kN = 12, mN = EmblemCount, aN = LupinKeep;
        var embers = new VisualElement[eN]; var ed = new float[eN]; var e0 = new float[eN]; var ev = new Vector2[eN]; var eph = new float[eN]; var elife = new float[eN];
        for (int i = 0; i < eN; i++) {
            var p = new VisualElement(); p.AddToClassList("wow-p");
            float sz = 2.4f + (float)rnd.NextDouble() * 4f; p.style.width = sz; p.style.height = sz;
            p.style.borderTopLeftRadius = p.style.borderTopRightRadius = p.style.borderBottomLeftRadius = p.style.borderBottomRightRadius = sz / 2f;
            p.style.opacity = 0f; p.pickingMode = PickingMode.Ignore; over.Add(p);
            embers[i] = p;
            // Gives each ember a start delay of 0–1.5 s and a lifetime of 0.7–1.5 s, so every
            // ember has finished by 3 s.
            ed[i] = (float)rnd.NextDouble() * 1.5f;
            e0[i] = ((float)rnd.NextDouble() - 0.5f) * 56f;
            // Sets the ember velocity: sideways drift of ±20 px/s and an upward speed of 70–180
            // px/s, since negative y is up.
            ev[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 40f, -70f - (float)rnd.NextDouble() * 110f);
            eph[i] = (float)rnd.NextDouble() * 6.28f;
            elife[i] = 0.7f + (float)rnd.NextDouble() * 0.8f;
        }
        var sparks = new VisualElement[kN]; var kd = new float[kN]; var kang = new float[kN]; var ksp = new float[kN];
        for (int i = 0; i < kN; i++) {
            var s = new VisualElement(); s.AddToClassList("wow-sparkline");
            float len = 10f + (float)rnd.NextDouble() * 12f; s.style.width = len; s.style.opacity = 0f; s.pickingMode = PickingMode.Ignore; over.Add(s);
            sparks[i] = s;
            kd[i] = 0.1f + (float)rnd.NextDouble() * 1.2f;
            // Gives each spark an angle of −90° ± 45°, so sparks fly upward in a 90° fan.
            kang[i] = -90f + ((float)rnd.NextDouble() - 0.5f) * 90f;
            ksp[i] = 120f + (float)rnd.NextDouble() * 160f;
        }
        var smoke = new VisualElement[mN]; var md = new float[mN]; var m0 = new float[mN]; var mv = new float[mN]; var msz = new float[mN]; var mph = new float[mN];
        for (int i = 0; i < mN; i++) {
            var m = new VisualElement(); m.AddToClassList("wow-smoke"); m.style.backgroundColor = new Color(0.20f, 0.17f, 0.17f);
            m.style.opacity = 0f; m.pickingMode = PickingMode.Ignore; over.Add(m);
            smoke[i] = m;
            md[i] = (float)rnd.NextDouble() * 1.6f;
            m0[i] = ((float)rnd.NextDouble() - 0.5f) * 40f; mv[i] = ((float)rnd.NextDouble() - 0.5f) * 18f;
            msz[i] = 6f + (float)rnd.NextDouble() * 8f; mph[i] = (float)rnd.NextDouble() * 6.28f;
        }
        var ash = new VisualElement[aN]; var a0 = new Vector2[aN]; var av = new Vector2[aN]; var ar = new float[aN]; var avr = new float[aN]; var aph = new float[aN];
        for (int i = 0; i < aN; i++) {
            var a = new VisualElement(); a.AddToClassList("wow-ash");
            float sz = 2f + (float)rnd.NextDouble() * 3.5f; a.style.width = sz; a.style.height = sz * 0.66f; a.style.opacity = 0f; a.pickingMode = PickingMode.Ignore; over.Add(a);
            ash[i] = a;
            a0[i] = new Vector2(((float)rnd.NextDouble() - 0.5f) * 50f, ((float)rnd.NextDouble() - 0.5f) * 46f);
            // Ash drifts right at 25–80 px/s and up at 15–60 px/s, tumbling at up to ±230°/s.
            av[i] = new Vector2(25f + (float)rnd.NextDouble() * 55f, -15f - (float)rnd.NextDouble() * 45f);
            ar[i] = (float)rnd.NextDouble() * 360f; avr[i] = ((float)rnd.NextDouble() - 0.5f) * 460f;
            aph[i] = (float)rnd.NextDouble() * 6.28f;
        }
        // Three small glowing dots pulse near the centre once the burn ends.
        var rest = new VisualElement[3];
        for (int i = 0; i < 3; i++) {
            var e = new VisualElement(); e.AddToClassList("wow-p");
            e.style.backgroundColor = new Color(1f, 0.4f, 0.08f); e.style.opacity = 0f; e.style.width = 4f; e.style.height = 4f;
            e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = 2f;
            e.pickingMode = PickingMode.Ignore; over.Add(e);
            rest[i] = e;
        }

        // Provides a provisional centre, replaced on the first tick where the toast has a layout.
        var c = new Vector2(w / 2f, h * 0.36f + 60f);
        float artTop = 0f, artBot = 0f, artW = 56f;
        bool placed = false;
        float t0 = Time.realtimeSinceStartup, burnDur = 1.4f;
        // Runs every 16 ms, about 60 Hz. Timing uses realtimeSinceStartup, so the animation keeps
        // running when Time.timeScale is zero.
        _wowJob = over.schedule.Execute(() => {
            float e = Time.realtimeSinceStartup - t0;
            // Placement is done once. Later layout changes do not move the effect. Without art, a
            // 56 px band centred on the toast is burned.
            if (!placed && toast.layout.width > 0f) {
                if (art != null && art.layout.width > 0f) { c = RootCenterOf(art); artW = art.layout.width; artTop = c.y - art.layout.height / 2f; artBot = c.y + art.layout.height / 2f; }
                else { c = RootCenterOf(toast); artTop = c.y - 28f; artBot = c.y + 28f; }
                placed = true;
            }
            // The flicker factor stays within 0.7–1.0 and scales the glow, the card border and the
            // ember-line colour.
            float flick = 0.85f + 0.15f * Mathf.Sin(e * 23f) * Mathf.Sin(e * 7.3f + 1f);
            // The burn line rises linearly from artBot to artTop over 1.4 s. With artTop 100 and
            // artBot 156, at e = 0.7 the fraction is 0.5 and the line sits at y = 128.
            float burnP = Mathf.Min(1f, e / burnDur), burnY = artBot - (artBot - artTop) * burnP;
            // The extra 0.1 s keeps the glow and char at full strength briefly after the line
            // reaches the top.
            bool burning = e < burnDur + 0.1f;
            veil.style.opacity = Mathf.Min(1f, e / 0.25f) * 0.6f;
            // After burning, the glow falls by 0.35 per second from 0.6, reaching zero about 1.7 s
            // later.
            float ringA = (burning ? 0.6f : Mathf.Max(0f, 0.6f - (e - burnDur) * 0.35f)) * flick;
            fire.style.opacity = ringA; fire.style.left = c.x - 170f; fire.style.top = burnY - 170f;
            // The flash starts at 0.55 and reaches zero at 0.15 s.
            flash.style.opacity = Mathf.Max(0f, (0.15f - e) / 0.15f * 0.55f);
            if (card != null) {
                var g = new Color(1f, 0.47f + 0.16f * flick, 0.08f, 0.6f + 0.4f * flick);
                card.style.borderTopColor = card.style.borderRightColor = card.style.borderBottomColor = card.style.borderLeftColor = g;
            }
            // Shakes the whole root by up to ±4 px at e = 0, decaying linearly to none at 0.35 s.
            // After that the translate is reset to zero on every tick.
            if (e < 0.35f) { float dk = (0.35f - e) / 0.35f * 4f; _root.style.translate = new Translate(((float)rnd.NextDouble() - 0.5f) * 2f * dk, ((float)rnd.NextDouble() - 0.5f) * 2f * dk); }
            else _root.style.translate = new Translate(0, 0);
            // Once burning ends at 1.5 s, this starts at 0.9 and falls 1 per second. It only
            // affects the ember line, because the char keeps a fixed 0.95 opacity.
            float burntOp = burning ? 1f : Mathf.Max(0f, 1f - (e - burnDur));
            burnt.style.left = c.x - artW / 2f - 2f; burnt.style.width = artW + 4f; burnt.style.top = burnY;
            burnt.style.height = Mathf.Max(0f, artBot - burnY + 2f); burnt.style.opacity = 0.95f;
            // The offset artTop − burnY counters the container moving down, so the clipped
            // silhouette stays aligned with the art while its upper part is hidden.
            if (silImg != null) { silImg.style.top = artTop - burnY; silImg.style.width = artW; silImg.style.height = artBot - artTop; }
            ember.style.left = c.x - artW / 2f - 2f; ember.style.width = artW + 4f; ember.style.top = burnY - 2f;
            ember.style.height = 6f; ember.style.backgroundColor = new Color(0.9f, 0.25f + 0.2f * flick, 0.05f);
            ember.style.opacity = burntOp * (burnP < 1f ? 1f : 0.7f);
            flame.style.left = c.x - 50f; flame.style.top = burnY - 68f; flame.style.display = burnP < 1f ? DisplayStyle.Flex : DisplayStyle.None; flame.T = e;

            for (int i = 0; i < eN; i++) {
                float t = e - ed[i];
                if (t < 0f || t > elife[i]) { embers[i].style.opacity = 0f; continue; }
                // Ember opacity falls linearly from 1 to 0 over its life. The green channel below
                // moves from 0.95 to 0.55, so each ember shifts from yellow to orange.
                float p = 1f - t / elife[i];
                float wob = Mathf.Sin(t * 8f + eph[i]) * 5f;
                // Each ember rises from where the burn line was at its own start time, not from
                // the current line.
                float by = artBot - (artBot - artTop) * Mathf.Min(1f, ed[i] / burnDur);
                embers[i].style.left = c.x + e0[i] + ev[i].x * t + wob;
                embers[i].style.top = by + ev[i].y * t;
                embers[i].style.backgroundColor = new Color(1f, 0.55f + 0.4f * p, 0.22f);
                embers[i].style.opacity = p;
            }
            for (int i = 0; i < kN; i++) {
                float t = e - kd[i];
                if (t < 0f || t > 0.35f) { sparks[i].style.opacity = 0f; continue; }
                float d = ksp[i] * t, rad = kang[i] * Mathf.Deg2Rad;
                // The 200·t² term pulls sparks back down. At the 0.35 s cutoff the drop is 24.5
                // px.
                sparks[i].style.left = c.x + Mathf.Cos(rad) * d + 0f; sparks[i].style.top = burnY + Mathf.Sin(rad) * d + 200f * t * t;
                sparks[i].style.rotate = new Rotate(new Angle(kang[i]));
                sparks[i].style.opacity = 1f - t / 0.35f;
            }
            for (int i = 0; i < mN; i++) {
                float t = e - md[i];
                // Smoke starts at 0.22 alpha and loses 0.07 per second, vanishing about 3.1 s
                // after its delay.
                float a = t < 0f ? 0f : Mathf.Max(0f, 0.22f - t * 0.07f);
                if (a <= 0f) { smoke[i].style.opacity = 0f; continue; }
                // The puff radius grows by 14 px/s. Subtracting sw from left and top keeps the
                // circle centred while it rises 60 px/s.
                float sw = msz[i] * 0.6f + t * 14f;
                smoke[i].style.width = sw * 2f; smoke[i].style.height = sw * 2f;
                smoke[i].style.borderTopLeftRadius = smoke[i].style.borderTopRightRadius = smoke[i].style.borderBottomLeftRadius = smoke[i].style.borderBottomRightRadius = sw;
                smoke[i].style.left = c.x + m0[i] + mv[i] * t + Mathf.Sin(t * 1.5f + mph[i]) * 10f - sw;
                smoke[i].style.top = burnY - 26f - t * 60f - sw;
                smoke[i].style.opacity = a;
            }
            // Ash and the resting dots only appear after the burn line has reached the top.
            if (e > burnDur) {
                float lt = e - burnDur;
                for (int i = 0; i < aN; i++) {
                    // The same opacity is applied to every flake, falling from 0.85 to zero about
                    // 2.8 s after the burn.
                    float a = Mathf.Max(0f, 0.85f - lt * 0.3f);
                    ash[i].style.left = c.x + a0[i].x + av[i].x * lt + Mathf.Sin(lt * 2f + aph[i]) * 6f;
                    ash[i].style.top = c.y + a0[i].y + av[i].y * lt + Mathf.Sin(lt * 3f + aph[i]) * 5f;
                    ash[i].style.rotate = new Rotate(new Angle(ar[i] + avr[i] * lt));
                    ash[i].style.opacity = a;
                }
                for (int i = 0; i < 3; i++) {
                    // Each dot pulses at its own rate of 9, 12 or 15 rad/s and fades out over 2.6
                    // s.
                    float p = 0.5f + 0.5f * Mathf.Sin(e * (9f + i * 3f) + i);
                    rest[i].style.left = c.x - 12f + i * 12f; rest[i].style.top = c.y + 20f - i * 6f;
                    rest[i].style.opacity = 0.55f * p * Mathf.Max(0f, 1f - lt / 2.6f);
                    float s = 2f + p * 2f; rest[i].style.height = s * 2f; rest[i].style.width = s * 2f;
                }
            }
            // At 4.4 s the embers, ash and resting dots are already fully transparent. The smoke,
            // ash, embers and dots are removed, while the veil, glow, flash, char, ember line and
            // flame stay attached.
            if (e >= burnDur + 3f) {
                for (int i = 0; i < aN; i++) ash[i].RemoveFromHierarchy();
                for (int i = 0; i < eN; i++) embers[i].RemoveFromHierarchy();
                for (int i = 0; i < mN; i++) smoke[i].RemoveFromHierarchy();
                for (int i = 0; i < 3; i++) rest[i].RemoveFromHierarchy();
                // Pausing stops further ticks, and clearing the field leaves no job recorded as
                // running.
                fire.style.opacity = 0f; _wowJob.Pause(); _wowJob = null;
            }
        }).Every(16);
    }
}
}
