/*
 * Builds and plays a procedural casting animation overlay over the chat window, then hands its
 * running state to a FuseFxScope. FuseFx loads the forge, crucible and mold textures and adds a
 * layered UI Toolkit scene. It registers the overlay as _gacha, which blocks a second start,
 * copies every element and state value into the scope, wires the scope's draw methods to the
 * canvases, and schedules its Step every 16 ms. While that overlay exists and carries "fusefx",
 * FuseFxTake stores an incoming result callback and reward data in the _fuse* fields instead of
 * letting the caller run it. The static helpers supply cached textures, easing curves, colour
 * ramps, convex clipping, ellipse outlines, seeded crack paths and star shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
        /// <summary>
        /// Each pixel takes the target colour scaled by its own brightness, and alpha is kept. For
        /// example, a white pixel gives f = 1.2, so a channel of 0.5 becomes 153, while a black
        /// pixel gives f = 0.6. Any exception returns null, so callers must handle a null texture.
        /// </summary>
        static Texture2D RecolorTex(Texture2D src, Color c) { // 단색 틴트(밝기 반영). 실패 시 null
            if (src == null) return null;
            try {
                var px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++) {
                    // Weighted luminance in 0..1, with green weighted most. Pure red gives 0.3.
                    float lum = (px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f) / 255f;
                    // Maps luminance 0..1 to a factor of 0.6..1.2, so dark areas dim the tint and
                    // bright ones push it past full. The clamp below caps it at 255.
                    float f = 0.6f + 0.6f * lum;
                    px[i] = new Color32((byte)Mathf.Clamp(c.r * f * 255f, 0, 255), (byte)Mathf.Clamp(c.g * f * 255f, 0, 255),
                        (byte)Mathf.Clamp(c.b * f * 255f, 0, 255), px[i].a);
                }
                // A fresh RGBA32 texture without mipmaps, using point filtering, so pixel art
                // stays crisp. The source texture is left unchanged.
                var o = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                o.filterMode = FilterMode.Point; o.wrapMode = TextureWrapMode.Clamp;
                o.SetPixels32(px); o.Apply(); return o;
            } catch { return null; }
        }

        /// <summary>
        /// This is true only while an overlay exists and carries the "fusefx" class, so other
        /// overlays stored in _gacha do not count.
        /// </summary>
        bool FuseFxRunning => _gacha != null && _gacha.ClassListContains("fusefx");

        /// <summary>연출 중이면 결과를 잡아두고 true.</summary>
        /// <param name="groups">묶음 명세(없으면 null).</param>
        bool FuseFxTake(Action handle, string reward, int tier, bool burst,
            List<FuseAgg> groups = null) {
            // When no casting overlay is up, it returns false and the caller is expected to handle
            // the result itself.
            if (!FuseFxRunning) return false;
            _fuseHold = handle; _fuseReward = reward; _fuseTier = tier; _fuseBurst = burst;
            _fuseGroups = groups;
            // Set after all the fields, marking that a held result is now stored.
            _fuseGot = true;
            return true;
        }

        // ── 연출 에셋(전부 코드 합성) ─────────────────────────────
        static Texture2D FxSoft() { // 부드러운 방사형 텍스처
            // Built once and cached in a static field. Later calls return the same texture.
            if (_fxSoft != null) return _fxSoft;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    // Distance from the texture centre, normalised so the edge midpoints are 1 and
                    // the corners about 1.41. Both clamp to alpha 0.
                    float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                    float t = Mathf.Clamp01(1 - d);
                    // Smoothstep gives a soft falloff. At d = 0.5, t stays 0.5 and alpha is 127.
                    t = t * t * (3 - 2 * t);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(t * 255));
                }
            _fxSoft = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _fxSoft.wrapMode = TextureWrapMode.Clamp; _fxSoft.filterMode = FilterMode.Bilinear;
            _fxSoft.SetPixels32(px); _fxSoft.Apply(); return _fxSoft;
        }

        /// <summary>
        /// The texture is fully clear out to radius 0.55 and reaches its maximum at 1.15. For
        /// example, at d = 0.85, t = 0.5 and alpha = 0.25 × 190 = 47.
        /// </summary>
        static Texture2D FxVignette() { // 비넷 텍셀 — 바깥일수록 진하게(검정, 최대 190)
            if (_fxVig != null) return _fxVig;
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float dx = (x - 31.5f) / 32f, dy = (y - 31.5f) / 32f;
                    float t = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) - 0.55f) / 0.6f);
                    px[y * 64 + x] = new Color32(0, 0, 0, (byte)(t * t * 190));
                }
            _fxVig = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _fxVig.wrapMode = TextureWrapMode.Clamp; _fxVig.filterMode = FilterMode.Bilinear;
            _fxVig.SetPixels32(px); _fxVig.Apply(); return _fxVig;
        }

        /// <summary>
        /// Creates an absolutely positioned child that ignores picking, so taps fall through to the
        /// overlay's click handler. An optional texture is stretched to fill it.
        /// </summary>
        static VisualElement FxEl(VisualElement parent, Texture2D t = null) {
            var e = new VisualElement();
            e.style.position = Position.Absolute;
            e.pickingMode = PickingMode.Ignore;
            if (t != null) { e.style.backgroundImage = new StyleBackground(t); e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100))); }
            parent.Add(e); return e;
        }

        /// <summary>
        /// Sets left, top, width and height in pixels, in the parent's coordinate space.
        /// </summary>
        static void FxPlace(VisualElement e, float x, float y, float w, float h) {
            e.style.left = x; e.style.top = y; e.style.width = w; e.style.height = h;
        }

        /// <summary>
        /// Progress of time t through a window that starts at a and lasts d, clamped to 0..1. For
        /// example, t = 1.3, a = 1, d = 0.6 gives 0.5.
        /// </summary>
        static float FK(float t, float a, float d) => Mathf.Clamp01((t - a) / d);

        /// <summary>
        /// Cubic ease-out: k = 0.5 gives 0.875.
        /// </summary>
        static float FOut(float k) { k = Mathf.Clamp01(k); return 1 - Mathf.Pow(1 - k, 3); }

        /// <summary>
        /// Cubic ease-in-out: k = 0.25 gives 0.0625 and k = 0.75 gives 0.9375.
        /// </summary>
        static float FIO(float k) {
            k = Mathf.Clamp01(k);
            return k < 0.5f ? 4 * k * k * k : 1 - Mathf.Pow(-2 * k + 2, 3) / 2;
        }

        /// <summary>
        /// Back ease-out that starts at 0, overshoots and settles at 1. For example, k = 0.8 gives
        /// about 1.046.
        /// </summary>
        static float FBack(float k) { k = Mathf.Clamp01(k); return 1 + 2.7f * Mathf.Pow(k - 1, 3) + 1.7f * Mathf.Pow(k - 1, 2); }

        /// <summary>
        /// Smoothstep: k = 0.5 gives 0.5, with a flat slope at both ends.
        /// </summary>
        static float FSmooth(float k) { k = Mathf.Clamp01(k); return k * k * (3 - 2 * k); }

        /// <summary>스톱 위치(0~1)→색, 선형 보간.</summary>
        static Color Ramp((float at, Color c)[] r, float k) {
            // Stops must be in ascending order of at. The first stop whose position is at or past
            // k is blended with the one before it. For stops (0, red) and (1, blue), k = 0.25
            // gives a quarter of the way to blue.
            k = Mathf.Clamp01(k);
            for (int i = 1; i < r.Length; i++)
                if (k <= r[i].at) return Color.Lerp(r[i - 1].c, r[i].c, (k - r[i - 1].at) / (r[i].at - r[i - 1].at));
            return r[r.Length - 1].c;
        }

        /// <summary>
        /// Returns a copy with alpha replaced, because Color is a struct.
        /// </summary>
        static Color WithA(Color c, float a) { c.a = a; return c; }

        // ── 다각형/타원 유틸 ──────────
        static List<UnityEngine.Vector2> ClipConvex(List<UnityEngine.Vector2> subj, List<UnityEngine.Vector2> clip) {
            // Clips the polygon against each edge of the clip polygon in turn and keeps points
            // where Side is at least 0. The clip polygon's winding must put its interior on that
            // side. It stops early once nothing is left, and subj itself is never modified.
            var pts = subj;
            for (int k = 0; k < clip.Count && pts.Count > 0; k++) {
                var src = pts; pts = new List<UnityEngine.Vector2>();
                UnityEngine.Vector2 A = clip[k], B = clip[(k + 1) % clip.Count];
                float Side(UnityEngine.Vector2 p) => (B.x - A.x) * (p.y - A.y) - (B.y - A.y) * (p.x - A.x);
                for (int i = 0; i < src.Count; i++) {
                    var P = src[i]; var Q = src[(i + 1) % src.Count];
                    float sp = Side(P), sq = Side(Q);
                    if (sp >= 0) pts.Add(P);
                    // When the edge PQ crosses the clip line, the intersection is added. For
                    // example, sp = 2 and sq = -2 puts it at the midpoint.
                    if ((sp >= 0) != (sq >= 0)) pts.Add(P + (Q - P) * (sp / (sp - sq)));
                }
            }
            return pts;
        }

        /// <summary>
        /// n points evenly spaced around an ellipse with radii rx and ry, rotated by rot radians
        /// about c. The constant 6.2832 is about 2π.
        /// </summary>
        static List<UnityEngine.Vector2> EllipsePts(UnityEngine.Vector2 c, float rx, float ry, float rot, int n = 28) {
            var list = new List<UnityEngine.Vector2>(n);
            float cs = Mathf.Cos(rot), sn = Mathf.Sin(rot);
            for (int i = 0; i < n; i++) {
                float a = i * 6.2832f / n;
                float lx = Mathf.Cos(a) * rx, ly = Mathf.Sin(a) * ry;
                list.Add(new UnityEngine.Vector2(c.x + lx * cs - ly * sn, c.y + lx * sn + ly * cs));
            }
            return list;
        }

        static void FillPoly(Painter2D p, List<UnityEngine.Vector2> pts, Color c) {
            // Skips degenerate input, such as an empty result from ClipConvex.
            if (pts.Count < 3) return;
            p.fillColor = c; p.BeginPath(); p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
            p.ClosePath(); p.Fill();
        }

        // ── 균열 세그먼트 ─────────────────────────────
        static List<FxCrack> MakeCracks(int seed, float W, float H) {
            // A fixed seed always yields the same crack pattern, so every run looks identical.
            System.Random rnd = new System.Random(seed);
            var segs = new List<FxCrack>();
            float R() => (float)rnd.NextDouble();
            void Grow(float x, float y, float ang, float len, float w, int depth, int st, float t) { // 가지치는 무작위 산책
                // Each strand takes 3 to 5 steps.
                int steps = 3 + (int)(R() * 3);
                for (int i = 0; i < steps; i++) {
                    // The heading drifts by up to ±0.4 rad per step.
                    ang += (R() - 0.5f) * 0.8f;
                    float l = len * (0.65f + R() * 0.6f);
                    // Endpoints stay inside a margin of 3 px, or 6 px at the top, of the W × H
                    // area.
                    float nx = Mathf.Clamp(x + Mathf.Cos(ang) * l, 3, W - 3), ny = Mathf.Clamp(y + Mathf.Sin(ang) * l, 6, H - 3);
                    segs.Add(new FxCrack { x1 = x, y1 = y, x2 = nx, y2 = ny, w1 = w, w2 = w * 0.72f, st = st, t = t });
                    // Each step thins the strand by 0.72 and delays its t by 0.16. This t and st
                    // are stored on each segment for later use.
                    w *= 0.72f; t += 0.16f; x = nx; y = ny;
                    // Half the time, above depth 2, a thinner and shorter branch splits off 0.55
                    // to 1.15 rad to either side.
                    if (depth < 2 && R() < 0.5f) Grow(x, y, ang + (R() < 0.5f ? -1 : 1) * (0.55f + R() * 0.6f), len * 0.7f, w * 0.85f, depth + 1, st, t);
                    // A strand ends once it touches the margin or becomes thinner than 0.5.
                    if (x <= 3 || x >= W - 3 || y <= 6 || y >= H - 3 || w < 0.5f) break;
                }
            }
            // 6줄기 시작점: x, y, 단계, 각도, 길이, 굵기
            float[,] seeds = {
                {125, 48, 1, Mathf.PI / 2, 15, 3.6f},
                {20, 92, 2, 0, 17, 3.2f},
                {230, 78, 2, Mathf.PI, 17, 3.2f},
                {125, 166, 3, -Mathf.PI / 2, 16f, 3.4f},
                {26, 22, 3, 0.75f, 15, 2.8f},
                {224, 150, 3, -2.3f, 15, 2.8f},
            };
            // Each seed row starts 2 or 3 strands fanned around its angle. With n = 3, the offsets
            // are -1, 0 and +1 times the spacing. Column 2 becomes the segment's st.
            for (int s = 0; s < seeds.GetLength(0); s++) {
                int n = 2 + (int)(R() * 2);
                for (int j = 0; j < n; j++) Grow(seeds[s, 0], seeds[s, 1], seeds[s, 3] + (j - (n - 1) / 2f) * (1.1f + R() * 0.5f), seeds[s, 4], seeds[s, 5], 0, (int)seeds[s, 2], 0);
            }
            return segs;
        }

        /// <summary>
        /// It returns at once if any overlay already sits in _gacha. In Simple mode it sends
        /// without any animation.
        /// </summary>
        void FuseFx(string oreId, int lots, Action send) {
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            if (Simple) { send?.Invoke(); return; }
            // Clears any earlier held result so a stale one is not replayed by this run.
            _fuseHold = null; _fuseReward = null; _fuseGot = false; _fuseBurst = false; _fuseTier = 0; _fuseGroups = null;
            var crucSpr = Resources.Load<Texture2D>("fuse/crucible"); // 도가니
            var moldT = Resources.Load<Texture2D>("fuse/mold"); // 성형구
            var bgTex = Resources.Load<Texture2D>("fuse/forge_bg");
            var oreTex = ItemArt.Tex(oreId);
            var softT = FxSoft();

            // ── 구도 상수(씬 좌표) ──
            const float CW = 140f; float CH = crucSpr != null ? CW * crucSpr.height / crucSpr.width : 124f;
            // 도가니 피벗(px)
            float CPX = 70.72539f, CPY = 72.53886f;
            // The crucible sprite is placed so its pivot pixel lands on PV. The remaining points
            // are scene anchors passed to the scope.
            UnityEngine.Vector2 PV = new UnityEngine.Vector2(122, 212), LIP = new UnityEngine.Vector2(66, -47);
            UnityEngine.Vector2 SPRUE = new UnityEngine.Vector2(200, 374), MOLD = new UnityEngine.Vector2(75, 362), MC = new UnityEngine.Vector2(200, 470);
            var OPEN = new UnityEngine.Vector2(-6, -52);
            // Single lot: 10 ore sprites dropped 0.14 s apart. Multiple lots: 9 + lots, clamped to
            // 10..30, spaced 0.045 s apart, so lots = 5 gives 14 and lots = 25 gives 30.
            int N = lots > 1 ? Mathf.Clamp(9 + lots, 10, 30) : 10;
            float GAP = lots > 1 ? 0.045f : 0.14f;
            // _s.fuseCount counts as at least 1, so oreTotal is never below lots.
            int oreTotal = lots * Mathf.Max(1, _s.fuseCount);

            // 전체 오버레이
            var over = new VisualElement();
            // FuseFxRunning and FuseFxTake check for the "fusefx" class.
            over.AddToClassList("gacha"); over.AddToClassList("fusefx");
            over.style.backgroundColor = new Color(0.03f, 0.03f, 0.05f, 1);
            over.style.overflow = Overflow.Hidden;
            // Scene elements hang off cam, a 380×640 layer with a top-left transform origin, so
            // moving or scaling it acts on the whole scene. The vignette, flash, confetti, caption
            // and UI are added to over instead and stay fixed.
            var cam = FxEl(over); cam.style.transformOrigin = new TransformOrigin(0, 0);
            FxPlace(cam, 0, 0, 380, 640);
            var bgE = FxEl(cam, bgTex); FxPlace(bgE, -40, -15, 460, 690);
            bgE.style.unityBackgroundImageTintColor = new Color(0.8f, 0.8f, 0.8f); // 카메라 줌으로 가장자리 잘리므로 패딩
            VisualElement lightA = FxEl(cam, softT), lightB = FxEl(cam, softT);
            var moldSh = FxEl(cam, softT); FxPlace(moldSh, 130 - 66, 522, 272, 26);
            moldSh.style.unityBackgroundImageTintColor = new Color(0, 0, 0, 0.8f);
            var moldBox = FxEl(cam); FxPlace(moldBox, MOLD.x, MOLD.y, 250, 171);
            // The box's centre, so scaling or rotating the mold happens about its middle.
            moldBox.style.transformOrigin = new TransformOrigin(125, 85.5f);
            FxPlace(FxEl(moldBox, moldT), 0, 0, 250, 171);
            // 캐비티 외곽선 + 어두운 바닥
            var cavEdge = FxEl(moldBox); FxPlace(cavEdge, 71, 54, 108, 108);
            // The cavity layers start invisible and are revealed later by the scope.
            cavEdge.style.unityBackgroundImageTintColor = (Color)new Color32(122, 90, 56, 255); cavEdge.style.opacity = 0;
            var cavDark = FxEl(moldBox); FxPlace(cavDark, 68, 51, 108, 108);
            cavDark.style.unityBackgroundImageTintColor = (Color)new Color32(30, 19, 11, 255); cavDark.style.opacity = 0;
            var moldCv = new FxCanvas(); moldBox.Add(moldCv);
            var fillBox = FxEl(moldBox); fillBox.style.overflow = Overflow.Hidden;
            VisualElement fillSil = FxEl(fillBox), fillDet = FxEl(fillBox); // 용탕 실루엣 + 디테일
            var speckCv = new FxCanvas(); fillBox.Add(speckCv);
            var fillGlow = FxEl(moldBox, softT); FxPlace(fillGlow, 31, 14, 188, 188); fillGlow.style.opacity = 0;
            moldBox.Insert(1, fillGlow); // 성형구 그림 바로 위
            var coolArt = FxEl(moldBox); FxPlace(coolArt, 71, 54, 108, 108); coolArt.style.opacity = 0;
            var finGlow = FxEl(moldBox, softT); FxPlace(finGlow, -40, -60, 330, 291); finGlow.style.opacity = 0;

            // Children draw in the order they are added, so everything created after the ores
            // draws above them, and later layers cover the mold.
            var ores = new VisualElement[N];
            for (int i = 0; i < N; i++) {
                ores[i] = oreTex != null ? FxEl(cam, oreTex) : new ItemArt(oreId, 26);
                // FxEl attaches its element to cam itself, but an ItemArt does not, so this
                // fallback path positions and adds it by hand.
                if (oreTex == null) { ores[i].style.position = Position.Absolute; cam.Add(ores[i]); } // 텍스처 없을 때 폴백
                // Ores start hidden and off-screen until the drop phase shows them.
                FxPlace(ores[i], -100, -100, 26, 26); ores[i].style.display = DisplayStyle.None;
            }
            var hangCv = new FxCanvas(); cam.Add(hangCv); // 광석 위
            var cru = FxEl(cam, crucSpr);
            FxPlace(cru, PV.x - CPX, PV.y - CPY, CW, CH);
            // Rotation and scale pivot on the same pixel that was placed at PV, so tilting the
            // crucible keeps that point fixed.
            cru.style.transformOrigin = new TransformOrigin(CPX, CPY);
            var cruCv = new FxCanvas(); cru.Add(cruCv);
            var streamCv = new FxCanvas(); cam.Add(streamCv);
            // The dimming layer reaches far past the 380×640 scene on every side.
            var dim = FxEl(cam); FxPlace(dim, -300, -300, 1000, 1300);
            dim.style.backgroundColor = new Color(0.016f, 0.012f, 0.008f, 1); dim.style.opacity = 0;
            var shardBox = FxEl(cam); FxPlace(shardBox, 0, 0, 380, 640);
            var revGlow = FxEl(cam, softT); revGlow.style.opacity = 0;
            var pillar = FxEl(cam, softT); pillar.style.opacity = 0;
            var raysCv = new FxCanvas(); cam.Add(raysCv); // 방사광선(도가니 위)
            var revItem = FxEl(cam); revItem.style.display = DisplayStyle.None;
            var slagL = FxEl(cam); slagL.style.overflow = Overflow.Hidden;
            var slagLi = FxEl(slagL);
            var slagR = FxEl(cam); slagR.style.overflow = Overflow.Hidden;
            var slagRi = FxEl(slagR);
            slagL.style.display = slagR.style.display = DisplayStyle.None;
            var sparkCv = new FxCanvas(); cam.Add(sparkCv); // 도가니 위

            // The vignette is stretched to the overlay edges rather than the scene.
            var vig = FxEl(over, FxVignette()); // 비넷
            vig.style.left = vig.style.top = vig.style.right = vig.style.bottom = 0;
            var flash = FxEl(over); // 플래시 오버레이
            flash.style.left = flash.style.top = flash.style.right = flash.style.bottom = 0; flash.style.opacity = 0;
            var confCv = new FxCanvas(); over.Add(confCv); // 컨페티
            var cap = new Label("") { };
            cap.AddToClassList("fx-cap"); cap.pickingMode = PickingMode.Ignore; over.Add(cap);
            cap.style.opacity = 0;
            var ui = FxEl(over); ui.style.left = ui.style.top = ui.style.right = ui.style.bottom = 0;
            var skipTip = new Label("화면을 누르면 바로 결과") { };
            skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore; over.Add(skipTip);

            _gacha = over; // 중복 실행 방지
            _root.Add(over);

            // ── 상태 ──
            var rnd = new System.Random();
            var parts = new List<FxQ>(); var steam = new List<FxSteam>(); var beams = new List<FxBeam>();
            var confs = new List<FxConf>(); var glints = new List<UnityEngine.Vector3>(); var bubbles = new List<UnityEngine.Vector3>();
            var ripples = new List<UnityEngine.Vector2>();
            var flashes = new List<(Color c, float applied, float start, float dur)>(); // 동적 플래시 풀
            var shakes = new List<(float amp, float applied, float start)>(); // 카메라 흔들림 풀
            var cracks = MakeCracks(5, 250, 171); // 균열(250 × 171)
            List<FxShard> shards = null; // 결과 파편
            // These value-type locals are copied into the scope below. Afterwards, only the
            // scope's copies change, not these locals.
            float t = 0, speed = 1, wait = 0, stopUntil = 0, lastReal = Time.realtimeSinceStartup;
            float wob = 0, wobV = 0; bool sent = false, done = false, built = false, cavShown = false, skipReq = false;
            int landed = 0; string shapeId = null; Texture2D itemT = null, silT = null; Color rc = Color.white; bool up = false, burst = false;
            var fired = new HashSet<string>();
            // Time at which the last ore has dropped. With N = 10 and GAP = 0.14, this gives 0.6 +
            // 9 × 0.14 + 0.45 = 2.31 s, and with lots = 5 it gives 1.635 s.
            float TDrop = 0.6f, TDropEnd = TDrop + (N - 1) * GAP + 0.45f;
            var CAM = new List<float[]>();
            IVisualElementScheduledItem job = null;

            // 나머지(틱·그리기·결과·버튼)는 FuseFxScope가 이 상태를 받아 돌린다
            var fx = new FuseFxScope { owner = this, oreId = oreId, lots = lots, send = send, moldT = moldT,
                CPX = CPX, CPY = CPY, PV = PV, LIP = LIP, SPRUE = SPRUE, MOLD = MOLD, MC = MC, OPEN = OPEN, N = N, GAP = GAP, oreTotal = oreTotal,
                over = over, cam = cam, lightA = lightA, lightB = lightB, moldSh = moldSh, moldBox = moldBox, cavEdge = cavEdge, cavDark = cavDark,
                moldCv = moldCv, fillBox = fillBox, fillSil = fillSil, fillDet = fillDet, speckCv = speckCv, fillGlow = fillGlow, coolArt = coolArt,
                finGlow = finGlow, ores = ores, hangCv = hangCv, cru = cru, cruCv = cruCv, streamCv = streamCv, dim = dim, shardBox = shardBox,
                revGlow = revGlow, pillar = pillar, raysCv = raysCv, revItem = revItem, slagL = slagL, slagLi = slagLi, slagR = slagR, slagRi = slagRi,
                sparkCv = sparkCv, flash = flash, confCv = confCv, cap = cap, ui = ui, skipTip = skipTip,
                rnd = rnd, parts = parts, steam = steam, beams = beams, confs = confs, glints = glints, bubbles = bubbles, ripples = ripples,
                flashes = flashes, shakes = shakes, cracks = cracks, shards = shards, t = t, speed = speed, wait = wait, stopUntil = stopUntil,
                lastReal = lastReal, wob = wob, wobV = wobV, sent = sent, done = done, built = built, cavShown = cavShown, skipReq = skipReq,
                landed = landed, shapeId = shapeId, itemT = itemT, silT = silT, rc = rc, up = up, burst = burst, fired = fired,
                TDrop = TDrop, TDropEnd = TDropEnd, CAM = CAM };
            // Each canvas gets its drawing routine from the scope, which reads the shared state.
            hangCv.Draw = fx.DrawChains; cruCv.Draw = fx.DrawPour; moldCv.Draw = fx.DrawMold; speckCv.Draw = fx.DrawScorch;
            streamCv.Draw = fx.DrawMain; raysCv.Draw = fx.DrawHalo; sparkCv.Draw = fx.DrawStars; confCv.Draw = fx.DrawConfetti;
            // Before the result is up a tap only asks to skip; after it, a tap closes the overlay.
            over.RegisterCallback<ClickEvent>(fx.OnClick, TrickleDown.NoTrickleDown); // SKIP 평가는 프레임 시작에서(클릭·프레임 엇갈림 방지)
            // Step runs about every 16 ms, roughly 60 times a second. The handle is also stored in
            // the scope.
            fx.job = job = over.schedule.Execute(fx.Step).Every(16);
        }

        /// <summary>
        /// Eight vertices 45° apart alternate between r and 0.28r, which gives a four-pointed star.
        /// Radii of 0.2 or less are not drawn.
        /// </summary>
        static void FxStar(Painter2D p, float x, float y, float r, float rot, Color c) { // 8꼭짓점 별(외r, 내r=0.28r)
            if (r <= 0.2f) return;
            p.fillColor = c; p.BeginPath();
            for (int i = 0; i < 8; i++) {
                float ang = rot + i * Mathf.PI / 4, rr = i % 2 == 1 ? r * 0.28f : r;
                var pt = new UnityEngine.Vector2(x + Mathf.Cos(ang) * rr, y + Mathf.Sin(ang) * rr);
                if (i == 0) p.MoveTo(pt); else p.LineTo(pt);
            }
            p.ClosePath(); p.Fill();
        }
    }
}
