/*
 * Builds the chat window's two full-screen item effects, the appraisal reveal and the ascend
 * sequence, along with texture helpers for them. Each entry method returns at once while _gacha
 * already holds an overlay, then closes the toast and popup; in Simple mode it only invokes send.
 * Otherwise it builds a VisualElement tree, stores it in _gacha, adds it to _root, and copies the
 * elements and starting values into a scope object (ApShow or AscendFxScope). That object's Tick
 * is scheduled every 16 ms and its methods paint the FxCanvas layers. An ascend result enters
 * through AscendFxTake, AscendFxFail closes a running ascend through _ascAbort, and CraftResultUI
 * reports a craft as a system message and an optional toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Returns a copy of src with every pixel made white and its alpha kept, memoised per
        /// source in _fxWhite; a null src returns null without touching the cache.
        /// </summary>
        static Texture2D FxWhite(Texture2D src)
        {
            if (src == null) return null;
            Texture2D cached;
            // A cached null is ignored here, so a conversion that failed earlier is simply
            // attempted again.
            if (_fxWhite.TryGetValue(src, out cached) && cached != null) return cached;
            try
            {
                // GetPixels32 throws for textures that are not CPU-readable; the catch turns that
                // into a null result.
                var sp = src.GetPixels32();
                for (int k = 0; k < sp.Length; k++)
                    sp[k] = new Color32(255, 255, 255, sp[k].a);
                cached = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                // Point filtering keeps the alpha edges as hard as the source pixels instead of
                // blurring them when scaled.
                cached.filterMode = FilterMode.Point;
                cached.wrapMode = TextureWrapMode.Clamp;
                cached.SetPixels32(sp);
                cached.Apply();
            }
            catch { cached = null; }
            _fxWhite[src] = cached;
            return cached;
        }

        // 프리즘 텍스처를 S×S 격자의 조각들로 나눈다.
        // 좌표는 png 기준 비율(0..1, 왼쪽 위 기원)로 준다.
        // 결정 테두리 셀은 밝은 결정 색으로 물들인다.
        static List<FxShard> PrismShards(Texture2D src, int S, Color rim)
        {
            // Returns one FxShard per site that owns at least one visible cell, so the list can
            // hold fewer than eight entries; it is empty when src is null or unreadable.
            var outL = new List<FxShard>();
            if (src == null) return outL;
            Color32[] sp;
            try { sp = src.GetPixels32(); } catch { return outL; }
            int sw = src.width, sh = src.height;
            Color32 Src(int x, int y) // y는 격자(위→아래)
            {
                // Nearest-pixel sampling with integer division: for sw=64 and S=16, grid column 3
                // reads source column 3*64/16 = 12; the clamp keeps the index inside the texture.
                int X = Mathf.Clamp(x * sw / S, 0, sw - 1);
                int Y = Mathf.Clamp(y * sh / S, 0, sh - 1);
                // Unity pixel arrays start at the bottom row, so grid row Y, counted from the top,
                // is flipped to sh-1-Y.
                return sp[(sh - 1 - Y) * sw + X];
            }
            // Eight fixed site positions as fractions of width and height; every grid cell is
            // given to its nearest site, a Voronoi split into at most eight pieces.
            float[,] C = { { 0.50f, 0.18f }, { 0.28f, 0.34f }, { 0.72f, 0.34f },
                           { 0.22f, 0.62f }, { 0.50f, 0.50f }, { 0.78f, 0.62f },
                           { 0.36f, 0.84f }, { 0.64f, 0.84f } };
            int K = C.GetLength(0);
            // A byte per cell is enough because there are only eight sites.
            var owner = new byte[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    int w = 0; float best = float.MaxValue;
                    for (int k = 0; k < K; k++)
                    {
                        float dx = x - C[k, 0] * S, dy = y - C[k, 1] * S;
                        // Squared distance is enough to find the nearest site; on a tie the lower
                        // index wins because only a strictly smaller distance replaces best.
                        float d = dx * dx + dy * dy;
                        if (d < best) { best = d; w = k; }
                    }
                    owner[y * S + x] = (byte)w;
                }
            // Border colour is rim blended 55% toward white, e.g. pure red (1,0,0) becomes
            // (1,0.55,0.55).
            Color32 edge = Color.Lerp(rim, Color.white, 0.55f);
            // The fixed seed makes the spin values the same on every call.
            var rng = new System.Random(17);
            for (int k = 0; k < K; k++)
            {
                var cells = new Color32[S * S];
                bool any = false;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        if (owner[y * S + x] != k) continue;
                        Color32 s = Src(x, y);
                        // Source pixels with alpha under 20 stay transparent and do not count
                        // toward any.
                        if (s.a < 20) continue;
                        any = true;
                        // A cell is a border cell when one of its four neighbours inside the grid
                        // belongs to another site; the grid's outer edge does not count as a
                        // border.
                        bool rim2 =
                            (x + 1 < S && owner[y * S + x + 1] != k) ||
                            (x > 0     && owner[y * S + x - 1] != k) ||
                            (y + 1 < S && owner[(y + 1) * S + x] != k) ||
                            (y > 0     && owner[(y - 1) * S + x] != k);
                        // Rows are written flipped back (S-1-y) because SetPixels32 also expects
                        // bottom-up order.
                        cells[(S - 1 - y) * S + x] = rim2
                            ? new Color32(edge.r, edge.g, edge.b, 255) : s;
                    }
                if (!any) continue;
                var t = new Texture2D(S, S, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels32(cells); t.Apply();
                // The outward direction runs from the texture centre (0.5,0.5) to the site; the
                // middle site at (0.50,0.50) gets atan2(0,0)=0 and so moves along +x. sx and sy
                // are in grid units, e.g. S=32 puts site 0 at (16, 5.76).
                float ang = Mathf.Atan2(C[k, 1] - 0.5f, C[k, 0] - 0.5f);
                outL.Add(new FxShard { tex = t, sx = C[k, 0] * S, sy = C[k, 1] * S,
                    vx = Mathf.Cos(ang), vy = Mathf.Sin(ang),
                    w = ((float)rng.NextDouble() - 0.5f) * 2f + ang });
            }
            return outL;
        }

        /// <summary>
        /// reroll changes the progress caption and, with rrAt and rrSlot, is forwarded unchanged to
        /// the ApShow scope along with send.
        /// </summary>
        void AppraiseFx(string itemId, int count, Action send, bool reroll = false,
            int rrAt = -1, int rrSlot = -1)
        {
            // A non-null _gacha means another overlay is showing, so this request is dropped
            // rather than stacked.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            if (Simple) { send?.Invoke(); return; }
            // Clears the result state of any earlier appraisal before the new scope starts.
            _apRes = null; _apAll = null; _apHold = null; _apGot = false; _apFail = false;
            _apBefore = null;

            var tex = ItemArt.Tex(itemId);
            var sil = ItemArt.Silhouette(itemId);
            var over = new VisualElement(); over.AddToClassList("apfx");
            var backCv = new FxCanvas(); over.Add(backCv);
            var hero = ApBox(over, null);
            // Zero insets on all four sides stretch hero over the whole overlay.
            hero.style.left = 0; hero.style.top = 0; hero.style.right = 0; hero.style.bottom = 0;
            var heroCv = new FxCanvas(); hero.Add(heroCv);
            var ibox = ApBox(hero, null);
            ibox.style.width = 128; ibox.style.height = 128;
            // 4방향 외곽선 — 실루엣 에셋이 있을 때만
            var outl = new VisualElement[4];
            // Four silhouette copies shifted by 1.5 px: k=0 left, k=1 right, k=2 up, k=3 down;
            // tinted alike, they read as an outline around the black silhouette drawn over them.
            for (int k = 0; k < 4; k++)
            {
                outl[k] = ApArt(ibox, sil, itemId, 128f);
                outl[k].style.unityBackgroundImageTintColor =
                    new StyleColor(new Color(0.6f, 0.75f, 0.9f, 0.85f));
                outl[k].style.left = k == 0 ? -1.5f : k == 1 ? 1.5f : 0;
                outl[k].style.top = k == 2 ? -1.5f : k == 3 ? 1.5f : 0;
                if (sil == null) outl[k].style.display = DisplayStyle.None;
            }
            // Layer order inside ibox is outlines, then the black silhouette, then the colour art,
            // which starts fully transparent.
            var sil0 = ApArt(ibox, sil, itemId, 128f);
            sil0.style.unityBackgroundImageTintColor = new StyleColor(Color.black);
            if (sil == null) sil0.style.display = DisplayStyle.None;
            var col = ApArt(ibox, tex, itemId, 128f);
            col.style.opacity = 0f;
            // 물음표
            var q = ApLabel(over, "?", "ap-q");
            var pt = ApLabel(over, reroll ? "다시 굴리는 중…" : "살펴보는 중…", "ap-pt");
            var pb = ApBox(over, "ap-pb"); var pbi = ApBox(pb, "ap-pbi");
            var picks = new List<PickOption>();
            // Only options whose Items.Range yields a non-empty span (b > a) qualify, and at most
            // the first three get chips: five eligible options give three chips, none give zero.
            foreach (var p in PickOptions.All)
            { float a, b; Items.Range(itemId, p, out a, out b); if (b > a) picks.Add(p); }
            int NC = Mathf.Min(3, picks.Count);
            var chips = new Label[NC];
            for (int ci = 0; ci < NC; ci++)
            {
                // Each chip shows the option name plus a highlighted ??? placeholder and starts
                // invisible.
                chips[ci] = ApLabel(over, _s.Opt(picks[ci]).name + " <color=#FFE9A8>???</color>", "ap-chip");
                chips[ci].style.opacity = 0f;
            }
            // 돋보기
            var lens = ApBox(over, null); lens.style.width = 100; lens.style.height = 100;
            lens.style.display = DisplayStyle.None;
            var handle = ApBox(lens, "ap-handle"); handle.style.left = 78; handle.style.top = 85;
            var lensMask = ApBox(lens, "ap-lens-mask");
            var limg = ApArt(lensMask, tex, itemId, 128f);
            ApBox(lens, "ap-rim2"); ApBox(lens, "ap-rim"); ApBox(lens, "ap-glare");
            // 최종 선명 본체
            var rmask = ApBox(over, null); rmask.style.overflow = Overflow.Hidden;
            rmask.style.display = DisplayStyle.None;
            var rimg = ApArt(rmask, tex, itemId, 128f);
            var n1 = ApLabel(over, "", "ap-n1"); var n2 = ApLabel(over, "", "ap-n2");
            n1.style.opacity = 0f; n2.style.opacity = 0f;
            VisualElement card = null, shim = null, vrow = null;
            VisualElement vw = null, vp = null, hint = null;
            var rows = new List<ApRow>();
            // topCv is added after the item layers so its sparks paint over them; flash, the skip
            // tip and the buttons follow above it.
            var topCv = new FxCanvas(); over.Add(topCv);
            var flash = ApBox(over, null); flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0;
            flash.style.opacity = 0f;
            var skipTip = ApLabel(over, "화면을 누르면 바로 결과", "ap-skip");
            var btns = ApBox(over, "ap-btns"); btns.pickingMode = PickingMode.Ignore;
            btns.style.display = DisplayStyle.None;
            // Setting _gacha marks an overlay as active, which makes later AppraiseFx and AscendFx
            // calls return immediately.
            _gacha = over; _root.Add(over);
            var parts = new List<FxQ>(); var confs = new List<ApConf>(); var glints = new List<Vector3>();
            var rnd = new System.Random(); float t = 0f, speed = 1f, wait = 0f;
            float lastReal = Time.realtimeSinceStartup; float glT = -1f;
            bool sent = false, done = false, built = false, sparked = false, tierFx = false;
            int tier = 0; float top = 0f;
            string shownId = itemId;
            var rc = Rarities.Color(Items.RarityOf(itemId));
            // Layout in a 380×640 frame: the item box's top-left (IX, IY) = (190-64, 250-64) =
            // (126, 186), which centres the 128-pixel art on (CX, CY).
            float W = 380, H = 640, CX = W / 2f, CY = 250f, IX = CX - 64f, IY = CY - 64f;
            // 나머지(틱·결과 카드·버튼)는 ApShow가 이 값들을 넘겨받아 돌린다
            var fx = new ApShow
            {
                owner = this, send = send, itemId = itemId, reroll = reroll, rrAt = rrAt, rrSlot = rrSlot,
                over = over, backCv = backCv, hero = hero, heroCv = heroCv, ibox = ibox, outl = outl, sil = sil0,
                col = col, q = q, progText = pt, progBar = pb, progFill = pbi, chips = chips, NC = NC, lens = lens, handle = handle,
                limg = limg, rmask = rmask, rimg = rimg, n1 = n1, n2 = n2, rows = rows, topCv = topCv, flash = flash,
                skipTip = skipTip, btns = btns, parts = parts, confs = confs, glints = glints, rnd = rnd, t = t,
                speed = speed, wait = wait, lastReal = lastReal, glT = glT, sent = sent, done = done, built = built,
                sparked = sparked, tierFx = tierFx, tier = tier, top = top, shownId = shownId, rc = rc,
                W = W, H = H, CX = CX, CY = CY, IX = IX, IY = IY
            };
            // A tap during the animation asks for a skip; after the end it closes.
            over.RegisterCallback<ClickEvent>(fx.OnClick);
            // Three canvas layers, each painted by one scope method: dust behind everything, glow
            // inside hero, sparks on top.
            backCv.Draw = fx.DrawDust;
            heroCv.Draw = fx.DrawGlow;
            topCv.Draw = fx.DrawSparks;
            // Real time is used, so Time.timeScale has no effect; Tick caps dt at 0.05 s.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }

        // ── 승급 ─────────────────────────────────────────
        bool AscendFxRunning => _gacha != null && _gacha.ClassListContains("ascfx");

        /// <summary>
        /// Returns false when no ascend overlay is running, so the caller must deal with the result
        /// itself; otherwise the handler and result are parked for the running scope and _ascGot is
        /// set.
        /// </summary>
        bool AscendFxTake(Action handle, AscendResult r)
        {
            if (!AscendFxRunning) return false;
            _ascHold = handle; _ascRes = r; _ascGot = true;
            return true;
        }

        /// <summary>
        /// Acts only while an ascend overlay runs and before any result arrived; _ascAbort is the
        /// running scope's Finish.
        /// </summary>
        void AscendFxFail() { if (AscendFxRunning && !_ascGot) _ascAbort?.Invoke(); }

        /// <summary>
        /// tae selects the taecho variant: taecho chance, ore_moon art and a different palette;
        /// craft changes the material tint.
        /// </summary>
        void AscendFx(string[] mats, bool craft, Action send, bool tae = false)
        {
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            if (Simple) { send?.Invoke(); return; }
            // Clears result state from a previous run so AscendFxTake and AscendFxFail start
            // fresh.
            _ascHold = null; _ascRes = null; _ascGot = false;
            float chance0 = tae ? _s.taechoChance : _s.ascendChance;
            var bg = Resources.Load<Texture2D>("ascend/bg_crystal");
            var ped = Resources.Load<Texture2D>("ascend/pedestal");
            var prT = ItemArt.Tex(tae ? "ore_moon" : "prism");
            var prW = FxWhite(prT);
            var gl = FxSoft();

            // Pedestal height keeps the texture's aspect at 76 px width, e.g. a 152×120 image
            // gives 60; without the texture, 66 is used.
            float pH = ped != null ? 76f * ped.height / ped.width : 66f;
            // Centre points of the three pedestals in the 380×640 frame, with the middle one 30 px
            // lower than the outer two.
            var PEDS = new[] { new Vector2(74, 486), new Vector2(190, 516), new Vector2(306, 486) };
            float[] BEATS = { 0.90f, 1.45f, 2.00f };
            Color32 PINK = new Color32(0xE8, 0x36, 0x7D, 0xFF), PINKL = new Color32(0xFF, 0x96, 0xC4, 0xFF);
            var CYANL = tae ? new Color32(0xFF, 0x8A, 0x50, 0xFF) : new Color32(0x50, 0xD7, 0xF0, 0xFF);
            var GOLD = new Color32(0xFF, 0xD4, 0x78, 0xFF);
            // The tae variant swaps both pink tones for cyan ones, and CYANL above is orange in
            // that case.
            if (tae) { PINK = new Color32(0x08, 0x91, 0xB2, 0xFF); PINKL = new Color32(0x7F, 0xE6, 0xFA, 0xFF); }
            // Craft runs tint materials pale lavender; otherwise they take the light pink, or
            // light cyan under tae.
            var matC = craft ? new Color32(0xE8, 0xE0, 0xFF, 0xFF) : PINKL;
            var mats3 = new string[3];
            // Fills exactly three slots, repeating the last given id: {a, b} gives a, b, b; null
            // or empty gives "prism" in all three.
            for (int h = 0; h < 3; h++)
                mats3[h] = mats != null && mats.Length > 0 ? mats[Mathf.Min(h, mats.Length - 1)] : "prism";

            var over = new VisualElement();
            // The ascfx class is what AscendFxRunning checks to tell this overlay from the
            // appraisal one.
            over.AddToClassList("gacha"); over.AddToClassList("ascfx");
            over.style.backgroundColor = new StyleColor(new Color(.02f, .02f, .05f, 1f));
            over.style.overflow = Overflow.Hidden;

            // cam holds every layer that moves with the scene; its transform origin is the
            // top-left corner.
            var cam = FxEl(over); cam.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0, 0));
            FxPlace(cam, 0, 0, 380, 640);
            // The background overhangs the frame by 56 px left and right, 48 above and 50 below.
            FxPlace(FxEl(cam, bg), -56f, -48f, 492f, 738f);
            // Dark layer over the background spanning -400 to 780 horizontally and -400 to 1040
            // vertically.
            var dim = FxEl(cam); FxPlace(dim, -400f, -400f, 1180f, 1440f);
            dim.style.backgroundColor = new StyleColor(new Color(.016f, .024f, .063f, 1f));

            // 받침대: 불빛·그림자·단
            var pedGlow = new VisualElement[3]; var pedSh = new VisualElement[3]; var pedEl = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                // Glow is an 88 px square centred 4 px above the point, the shadow is 84×16
                // centred 0.42·pH below it, and the pedestal is 76 wide centred on it.
                pedGlow[i] = FxEl(cam, gl); FxPlace(pedGlow[i], PEDS[i].x - 44f, PEDS[i].y - 48f, 88f, 88f);
                pedSh[i] = FxEl(cam, gl); FxPlace(pedSh[i], PEDS[i].x - 42f, PEDS[i].y + pH * .42f - 8f, 84f, 16f);
                pedSh[i].style.unityBackgroundImageTintColor = new StyleColor(new Color(0f, 0f, 0f, .70f));
                pedEl[i] = FxEl(cam, ped); FxPlace(pedEl[i], PEDS[i].x - 38f, PEDS[i].y - pH / 2, 76f, pH);
            }

            var halo = FxEl(cam, gl);
            // Children of cam stack in the order added, so backCv sits above pedestals and halo
            // and below the materials.
            var backCv = new FxCanvas(); cam.Add(backCv);
            // 재료 아이콘
            var matGlow = new VisualElement[3]; var matEl = new VisualElement[3]; var matWhite = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                var mt = ItemArt.Tex(mats3[i]);
                matGlow[i] = FxEl(cam, gl);
                // A material without a texture falls back to a 50 px ItemArt element, made
                // absolute and click-transparent like the FxEl layers.
                if (mt != null) matEl[i] = FxEl(cam, mt);
                else
                {
                    matEl[i] = new ItemArt(mats3[i], 50f);
                    matEl[i].style.position = Position.Absolute;
                    matEl[i].pickingMode = PickingMode.Ignore;
                    cam.Add(matEl[i]);
                }
                matEl[i].style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(50)));
                // FxWhite(null) returns null, so the white layer for such a material has no image.
                matWhite[i] = FxEl(cam, FxWhite(mt));
                matWhite[i].style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, 0.8f, 0.9f, 1f));
            }
            // Prism box at (132,156), 116 px square, centred at (190,214), with its transform
            // origin at its own centre.
            var prBox = FxEl(cam); FxPlace(prBox, 132f, 156f, 116f, 116f);
            prBox.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(58f, 58f));
            // Prism art, two white copies and the crack canvas all sit inside prBox, so they
            // follow its transform.
            FxPlace(FxEl(prBox, prT), 0, 0, 116f, 116f);
            var prDark = FxEl(prBox, prW); FxPlace(prDark, 0, 0, 116f, 116f);
            var prHot = FxEl(prBox, prW); FxPlace(prHot, 0, 0, 116f, 116f);
            var crackCv = new FxCanvas(); prBox.Add(crackCv);
            // Empty full-frame container.
            var shardBox = FxEl(cam); FxPlace(shardBox, 0f, 0f, 380f, 640f);
            var coneCv = new FxCanvas(); cam.Add(coneCv);
            var coneGlow = FxEl(cam, gl); coneGlow.style.opacity = 0f;
            var pillar = FxEl(cam, gl); pillar.style.opacity = 0f;
            var revGlow = FxEl(cam, gl); revGlow.style.opacity = 0f;
            var raysCv = new FxCanvas(); cam.Add(raysCv);
            var revAura = FxEl(cam, gl); revAura.style.opacity = 0f;
            var revItem = FxEl(cam); revItem.style.display = DisplayStyle.None;
            var oreSh = FxEl(cam, gl); oreSh.style.unityBackgroundImageTintColor = new StyleColor(new Color(0f, 0f, 0f, .55f));
            oreSh.style.display = DisplayStyle.None;
            var oreEl = FxEl(cam, prT); oreEl.style.display = DisplayStyle.None;

            // frontCv is cam's last child; vignette, flash, confetti, caption, ui and skip tip are
            // on over, outside cam's transform.
            var frontCv = new FxCanvas(); cam.Add(frontCv);
            // 비네트
            var vig = FxEl(over, FxVignette());
            vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            var flash = FxEl(over);
            flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0;
            flash.style.opacity = 0f;
            var confCv = new FxCanvas(); over.Add(confCv);

            // 캡션
            var cap = new Label(""); cap.AddToClassList("fx-cap"); cap.AddToClassList("asc-cap");
            cap.pickingMode = PickingMode.Ignore; over.Add(cap); cap.style.opacity = 0f;
            var ui = FxEl(over); ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
            var skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip");
            skipTip.pickingMode = PickingMode.Ignore; over.Add(skipTip);

            _gacha = over; _root.Add(over);
            var rnd = new System.Random();
            var parts = new List<FxQ>(); var confs = new List<FxConf>();
            // 빛(색, 시작, 최대세기, 맺히는 시간)과 흔들림(가로, 세로, 시작)
            var flashes = new List<(Color c, float at, float peak, float rise)>();
            var shakes = new List<(float amp, float yamp, float at)>();
            // lastReal is read as a double here and narrowed to float when handed to the scope.
            float t = 0, wait = 0, stopUntil = 0; double lastReal = Time.realtimeSinceStartup;
            float rot = 0; bool sent = false, done = false, built = false, ok = false, skipReq = false;
            var fired = new HashSet<string>();
            AscendResult reward = null; VisualElement shards = null;
            var cracks = new List<Vector2[]>();
            {
                // Fixed seed 5 gives the same crack pattern every run; each of the six branches
                // starts at (56,54) in prBox coordinates.
                var r2 = new System.Random(5);
                for (int ci = 0; ci < 6; ci++)
                {
                    // 균열당 가지 하나
                    float ang = ci / 6f * 6.283f + (float)r2.NextDouble() * .5f, rd = 0f;
                    var pt = new Vector2[6]; pt[0] = new Vector2(56, 54);
                    for (int k = 1; k < 6; k++)
                    { rd += 7f + (float)r2.NextDouble() * 5f;
                      float a = ang + ((float)r2.NextDouble() - .5f) * .8f;
                      pt[k] = pt[0] + new Vector2(Mathf.Cos(a) * rd, Mathf.Sin(a) * rd * 1.1f); }
                    cracks.Add(pt);
                }
            }
            // 나머지(틱·결과·버튼)는 AscendFxScope가 이 값들을 넘겨받아 돌린다
            var fx = new AscendFxScope
            {
                owner = this, send = send, mats = mats, craft = craft, tae = tae, chance0 = chance0, prT = prT,
                peds = PEDS, beats = BEATS, PINK = PINK, PINKL = PINKL, CYANL = CYANL, GOLD = GOLD, matC = matC,
                over = over, cam = cam, dim = dim, pedGlow = pedGlow, pedSh = pedSh, pedEl = pedEl, halo = halo,
                matGlow = matGlow, matEl = matEl, matWhite = matWhite, prBox = prBox, prDark = prDark, prHot = prHot,
                shardBox = shardBox, coneGlow = coneGlow, pillar = pillar, revGlow = revGlow, revAura = revAura,
                revItem = revItem, oreSh = oreSh, oreEl = oreEl, flash = flash, cap = cap, ui = ui, skipTip = skipTip,
                backCv = backCv, crackCv = crackCv, coneCv = coneCv, raysCv = raysCv, frontCv = frontCv, confCv = confCv,
                rnd = rnd, parts = parts, confs = confs, flashes = flashes, shakes = shakes, t = t, wait = wait,
                stopUntil = stopUntil, lastReal = (float)lastReal, rot = rot, sent = sent, done = done, built = built,
                ok = ok, skipReq = skipReq, fired = fired, cracks = cracks
            };
            // 진행 중 타임아웃/만료 시 닫기
            _ascAbort = fx.Finish;
            over.RegisterCallback<ClickEvent>(fx.OnClick);
            // Six canvases, each painted by one scope method; confCv is the only one outside cam.
            backCv.Draw = fx.PaintCharge;
            crackCv.Draw = fx.PaintCracks;
            coneCv.Draw = fx.PaintBeam;
            raysCv.Draw = fx.PaintRays;
            frontCv.Draw = fx.PaintParticles;
            confCv.Draw = fx.PaintConfetti;
            // Same timing rule as the appraisal: real time, dt capped at 0.05 s, held while
            // waiting for the result.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }

        // 태초 승급 — 승급 연출의 태초판(월장석 · 용암빛)으로 보여 준다
        void TaechoFx(string[] mats, Action send) { AscendFx(mats, false, send, true); }

        void CraftResultUI(CraftResult r)
        {
            // Reports a prism craft: a system message with prismNeed and the item name, then a
            // toast in the artifact colour unless _ascQuiet is set.
            string nm = Items.NameOf(r.reward);
            Sys("프리즘 원석 " + _s.prismNeed + "개 합성 → " + nm + Josa.Ee(nm) + " 나왔습니다.\n" +
                "미감정 상태입니다. 가방에서 감정하세요.");
            if (!_ascQuiet) Toast("아티팩트!  " + nm, "프리즘 원석 " + _s.prismNeed + "개 합성 · 미감정", true,
                Rarities.Color(Rarity.아티팩트), r.reward);
        }
    }
}
