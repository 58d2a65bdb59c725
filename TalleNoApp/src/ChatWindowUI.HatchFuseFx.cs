/*
 * Plays two full-screen UI Toolkit sequences and provides two card-face helpers. The first is an
 * egg hatch, where a pick strikes a boulder three times; the second fuses three pets around a nest
 * and egg. Both follow the same pattern. They refuse to start while _gacha holds an overlay, close
 * the toast and popup, and in Simple mode only invoke send. Otherwise they load textures, build a
 * layered element tree and store the overlay in _gacha. They also hand their scope's result and
 * failure handlers to fields on this class, register a click handler, and start a 16 ms repeating
 * tick on the overlay's scheduler. PetFuseTake and PetFuseFxFail pass server outcomes to the fuse
 * sequence only while its overlay is the one in _gacha.
 */
using System;
using System.Collections.Generic;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// eggId picks the egg art through "pets/&lt;eggId&gt;" and "pets/&lt;eggId&gt;_crack",
        /// with the pet_egg textures as the fallback for either one. All animation state lives in a
        /// HatchStage object whose members the 16 ms Pump tick reads.
        /// </summary>
        void HatchFx(System.Action send, string eggId = "pet_egg")
        {
            // Only one overlay can exist at a time. A second call while _gacha is set returns at
            // once and does not invoke send either.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            // Simple mode skips every visual and just sends the request.
            if (Simple) { send?.Invoke(); return; }
            {
                var fx = new HatchStage { host = this };
                var big = Resources.Load<Texture2D>("pets/" + eggId) ??
                          Resources.Load<Texture2D>("pets/pet_egg");
                fx.crackT = Resources.Load<Texture2D>("pets/" + eggId + "_crack") ??
                            Resources.Load<Texture2D>("pets/pet_egg_crack");
                fx.bgT = Resources.Load<Texture2D>("hatch/bg_tunnel");
                var rock = Resources.Load<Texture2D>("hatch/boulder");
                var pickT = ItemArt.Tex("eq_pick_basic");
                fx.rockT = null;
                fx.rockPx = null;
                fx.RW = 0; fx.RH = 0;
                if (rock != null)
                {
                    // rockT is a new point-filtered texture built from the boulder's pixels, so
                    // any change made to rockT leaves the loaded asset untouched. If the boulder
                    // is missing, RW and RH stay 0 and rockT stays null.
                    fx.RW = rock.width; fx.RH = rock.height; fx.rockPx = rock.GetPixels32();
                    fx.rockT = new Texture2D(fx.RW, fx.RH, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    fx.rockT.SetPixels32(fx.rockPx); fx.rockT.Apply();
                }
                Texture2D pickR = null;
                if (pickT != null)
                {
                    // Builds a mirrored copy, where pixel x in each row reads source column
                    // pw-1-x. For example, with a width of 4, column 0 takes column 3 and column 3
                    // takes column 0.
                    var pp = pickT.GetPixels32();
                    var pq = new Color32[pp.Length];
                    int pw = pickT.width, ph2 = pickT.height;
                    // 기본 에셋이 반대 방향(\)이라 좌우 뒤집음
                    for (int y = 0; y < ph2; y++) for (int x = 0; x < pw; x++)
                            pq[y * pw + x] = pp[y * pw + (pw - 1 - x)];
                    pickR = new Texture2D(pw, ph2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                    pickR.SetPixels32(pq); pickR.Apply();
                }
                // Only the textures created here go into made. Textures loaded through Resources
                // are never added.
                fx.made = new List<Texture2D>();
                if (fx.rockT != null) fx.made.Add(fx.rockT);
                if (pickR != null) fx.made.Add(pickR);
                // ── 전체 화면 오버레이 ──
                fx.over = new VisualElement();
                fx.over.AddToClassList("gacha"); fx.over.AddToClassList("hatchfx");
                fx.over.style.backgroundColor = new StyleColor(new Color(0.02f, 0.02f, 0.03f, 1f));
                fx.over.style.overflow = Overflow.Hidden;
                // The stage fills the overlay and ignores picking, so clicks land on fx.over. UI
                // Toolkit draws later children on top, so the add order below sets the layers from
                // back to front: background, back canvas, egg, rock, shard box, pick, pet art,
                // then top canvas.
                fx.stage = new VisualElement();
                fx.stage.style.position = Position.Absolute;
                fx.stage.style.left = 0; fx.stage.style.top = 0; fx.stage.style.right = 0; fx.stage.style.bottom = 0;
                fx.stage.pickingMode = PickingMode.Ignore;
                fx.over.Add(fx.stage);
                fx.bg = fx.AddLayer(fx.bgT);
                fx.bg.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f));
                fx.cvBack = new FxCanvas(); fx.stage.Add(fx.cvBack);
                // The egg is 118 px square, pivoted at its horizontal centre and 95% down, so
                // rotation and scale act around a point near its base.
                fx.egg = fx.AddLayer(big); fx.egg.style.width = 118; fx.egg.style.height = 118; fx.egg.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(95f));
                fx.rock = fx.AddLayer(fx.rockT);
                fx.rockShadow = new VisualElement();
                fx.rockShadow.style.position = Position.Absolute; fx.rockShadow.pickingMode = PickingMode.Ignore;
                // Inserting at the egg's current index puts the shadow directly behind the egg and
                // the rock.
                fx.stage.Insert(fx.stage.IndexOf(fx.egg), fx.rockShadow);
                fx.shardBox = new VisualElement();
                fx.shardBox.style.position = Position.Absolute;
                fx.shardBox.style.left = 0; fx.shardBox.style.top = 0; fx.shardBox.style.right = 0; fx.shardBox.style.bottom = 0;
                fx.shardBox.pickingMode = PickingMode.Ignore;
                fx.stage.Add(fx.shardBox);
                // The pivot works out to about 60,62 px inside the 72 px box. The pick stays
                // hidden until the tick shows it.
                fx.pick = fx.AddLayer(pickR); fx.pick.style.width = 72; fx.pick.style.height = 72; fx.pick.style.transformOrigin = new TransformOrigin(Length.Percent(83.3f), Length.Percent(86.1f));
                fx.pick.style.display = DisplayStyle.None;
                fx.petArt = new VisualElement();
                fx.petArt.style.position = Position.Absolute;
                fx.petArt.pickingMode = PickingMode.Ignore;
                fx.petArt.style.display = DisplayStyle.None;
                fx.stage.Add(fx.petArt);
                fx.cvTop = new FxCanvas(); fx.stage.Add(fx.cvTop);
                // The plate, banner, caption and button row go on fx.over rather than the stage,
                // so they sit above every stage layer.
                fx.plate = new VisualElement();
                fx.plate.AddToClassList("hatch-plate");
                fx.plate.style.position = Position.Absolute;
                fx.plate.style.display = DisplayStyle.None;
                fx.plate.pickingMode = PickingMode.Ignore;
                fx.over.Add(fx.plate);
                fx.banner = new Label("");
                fx.banner.AddToClassList("hatch-banner");
                fx.banner.style.position = Position.Absolute;
                fx.banner.style.left = 0; fx.banner.style.right = 0;
                fx.banner.style.unityTextAlign = TextAnchor.MiddleCenter;
                fx.banner.style.display = DisplayStyle.None;
                fx.banner.pickingMode = PickingMode.Ignore;
                fx.over.Add(fx.banner);
                fx.cap = new Label(""); fx.cap.AddToClassList("fx-cap"); fx.cap.pickingMode = PickingMode.Ignore; fx.over.Add(fx.cap);
                fx.btnRow = new VisualElement();
                fx.btnRow.style.position = Position.Absolute; fx.btnRow.style.left = 0; fx.btnRow.style.right = 0;
                fx.btnRow.style.flexDirection = FlexDirection.Row; fx.btnRow.style.justifyContent = Justify.Center; fx.btnRow.style.display = DisplayStyle.None;
                fx.over.Add(fx.btnRow);
                // _gacha is set before the element joins the root. From here on, the guard at the
                // top of this method and PetFuseFxRunning both see this overlay.
                _gacha = fx.over;
                _root.Add(fx.over);
                fx.res = null; fx.done = false; fx.revealed = false; fx.rocksDown = false;
                fx.shakeUntil = 0; fx.confettiUntil = 0;
                // t0 and lastReal use unscaled real time, so the sequence still runs when
                // Time.timeScale is changed.
                fx.t0 = Time.realtimeSinceStartup; fx.now = 0f; fx.lastReal = fx.t0; fx.stopUntil = 0f; fx.wait = 0f;
                fx.parts = new List<FxQ>(); fx.rnd = new System.Random();
                fx.chips = new List<(float x, float y, float vy, float rot, float vr, float s, float a, Color col)>();
                fx.dust = new List<(float x, float y, float s, float a, float vx, float vy)>();
                fx.shakes = new List<(float start, float dur, float amp)>();
                fx.rockShards = new List<(VisualElement el, float x, float y, float rot)>();
                fx.hitAt = new float[3]; fx.upFor = new float[3];
                {
                    float u_ = 0.6f;
                    // Builds the three-strike timeline: each swing winds up for fx.upFor seconds
                    // (0.3, 0.3, then 0.5 for the last), lands 0.08 s later at fx.hitAt, then rests
                    // 0.22 s. Starting at 0.6 gives hits at 0.98, 1.58 and 2.38 seconds.
                    for (int h_ = 0; h_ < 3; h_++) { fx.upFor[h_] = h_ == 2 ? 0.5f : 0.3f; u_ += fx.upFor[h_] + 0.08f; fx.hitAt[h_] = u_; u_ += 0.22f; }
                }
                // These are the phase start times after the last hit at 2.38: crumble at 2.72,
                // glow at 3.07, first reveal step at 3.57 and second at 4.02 seconds.
                fx.TCrumble = fx.hitAt[2] + 0.34f; fx.TGlow = fx.TCrumble + 0.35f; fx.TC1 = fx.TGlow + 0.5f; fx.TC2 = fx.TC1 + 0.45f;
                // One offset per strike, in the same order as hitAt.
                fx.tgt = new[] { new Vector2(-38f, -14f), new Vector2(38f, 10f), new Vector2(-6f, 26f) }; // 3연격 목표
                fx.job = null;
                // The server result is only stored. The animation keeps running on its own clock
                // and reads res when it reaches the reveal.
                _hatchHold = fx.OnResult;
                // A failure closes the overlay only while no result has arrived; a result already
                // in plays to the end.
                _hatchFail = fx.FinishIfNoResult;
                // The overlay swallows every click so taps never reach the chat UI underneath.
                // Once a result is in, a click skips to just after the reveal.
                fx.over.RegisterCallback<ClickEvent>(fx.OnSkipClick, TrickleDown.NoTrickleDown);
                // The request goes out only once the overlay and all state are reset. A result
                // that arrives early then lands in a clean res and isn't wiped by the resets above.
                send?.Invoke();
                // The boulder is treated as 236 by 231. The first carve is centred at 128,87.5
                // (half the width plus 10, half the height minus 28) with 22 as the size argument.
                fx.BW = 236f; fx.BH = 231f;
                fx.CarveRock(fx.BW / 2f + 10f, fx.BH / 2f - 28f, 22f);
                // The draw callbacks are assigned only after all particle lists exist.
                fx.cvBack.Draw = fx.DrawBack; fx.cvTop.Draw = fx.DrawFront;
                // The 16 ms repeat drives the whole sequence at about 60 updates per second. It is
                // tied to fx.over's scheduler, so it stops when that element leaves the panel.
                fx.job = fx.over.schedule.Execute(fx.Pump).Every(16);
            }
        }

        /// <summary>
        /// Hatch and fuse overlays both use _gacha, so only the "petfusefx" class tells the fuse
        /// overlay apart.
        /// </summary>
        bool PetFuseFxRunning { get { return _gacha != null && _gacha.ClassListContains("petfusefx"); } }

        /// <summary>
        /// Returns true when the result went to the running fuse scope. Returns false when no fuse
        /// overlay is up or no handler is set, and in that case r is not used here.
        /// </summary>
        bool PetFuseTake(PetFuseResult r)
        {
            if (!PetFuseFxRunning || _petFuseHold == null) return false;
            _petFuseHold(r);
            return true;
        }

        /// <summary>
        /// Failures are ignored unless the fuse overlay is the current overlay.
        /// </summary>
        void PetFuseFxFail()
        {
            if (!PetFuseFxRunning) return;
            _petFuseAbort?.Invoke();
        }

        /// <summary>
        /// sps lists the species for the three pets and r is the requested rarity. The same guard
        /// and Simple shortcut apply as in HatchFx.
        /// </summary>
        void PetFuseFx(string[] sps, int r, System.Action send)
        {
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            if (Simple) { send?.Invoke(); return; }
            // send goes out from the tick, 0.3 s into the timeline.
            var fx = new PetFuseFxScope { owner = this, send = send, r = r };

            var bg = Resources.Load<Texture2D>("petfuse/bg_den");
            var nest = Resources.Load<Texture2D>("petfuse/nest");
            var egg = Resources.Load<Texture2D>("pets/pet_egg");
            fx.crackT = Resources.Load<Texture2D>("pets/pet_egg_crack");
            var soft = FxSoft();
            var white = FxWhite(egg);
            // Keeps the nest's aspect ratio at a width of 170. For example, a 200 by 140 nest
            // gives a height of 119. With no nest texture the height is 121.
            float nestH = nest != null ? 170f * nest.height / nest.width : 121f;
            fx.EY = 412f;

            // 3종 착지 좌표.
            fx.home = new[] { new Vector2(70, 546), new Vector2(190, 572), new Vector2(310, 546) };
            // Timeline times in seconds, three entries matching the three home slots.
            fx.beats = new[] { 0.8f, 1.3f, 1.8f };
            // rc0 is the colour for the requested rarity. It is used until a result supplies its
            // own.
            fx.rc0 = CardColor(PetRar(r));

            fx.made = new List<Texture2D>();
            var sp = new string[3];
            // Missing entries repeat the last species given. For example, {"a","b"} becomes a, b,
            // b, and a null or empty array gives "mole" for all three.
            for (int i = 0; i < 3; i++) sp[i] = sps != null && sps.Length > 0 ? sps[Mathf.Min(i, sps.Length - 1)] : "mole";
            Texture2D bgC = null;
            if (bg != null)
            {
                try
                {
                    // Copies the bottom three rows of the background into a separate strip
                    // texture, which is stretched to 140 px below the background. GetPixels throws
                    // on an unreadable texture, and the catch then leaves bgC null.
                    var bp = bg.GetPixels(0, 0, bg.width, 3);
                    bgC = new Texture2D(bg.width, 3, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    bgC.SetPixels(bp); bgC.Apply(); fx.made.Add(bgC);
                }
                catch { bgC = null; }
            }
            // This is a 1 by 32 alpha ramp. Row i has alpha (1 - i/31) * 220, so row 0 gets 220,
            // row 15 about 113 and row 31 gets 0. Bilinear filtering smooths it when stretched to
            // 190 px.
            var vignT = new Texture2D(1, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            {
                var pq = new Color32[32];
                for (int i = 0; i < 32; i++) pq[i] = new Color32(6, 4, 3, (byte)(Mathf.Clamp01(1f - i / 31f) * 220f));
                vignT.SetPixels32(pq); vignT.Apply();
            }
            fx.made.Add(vignT);

            // ── 오버레이 + DOM ──
            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha"); fx.over.AddToClassList("petfusefx");
            fx.over.style.backgroundColor = new StyleColor(new Color(0.024f, 0.016f, 0.012f, 1f));
            fx.over.style.overflow = Overflow.Hidden;

            // fx.cam holds the whole 380x640 scene and is pivoted at its top-left, so pans and zooms
            // transform every child together. Elements added to fx.over instead stay fixed on
            // screen.
            fx.cam = FxEl(fx.over); fx.cam.style.transformOrigin = new TransformOrigin(0, 0);
            FxPlace(fx.cam, 0, 0, 380, 640);
            // The background extends 70 px past both sides and 95 px above the 380 by 640 camera
            // frame.
            FxPlace(FxEl(fx.cam, bg), -70, -95, 460, 690);
            FxPlace(FxEl(fx.cam, bgC), -70, 594, 460, 140);
            FxPlace(FxEl(fx.cam, vignT), -70, 545, 460, 190);
            fx.dim = FxEl(fx.cam);
            // The dim layer spans 400 px beyond every edge of the frame, 1180 by 1440 in all.
            FxPlace(fx.dim, -400, -400, 380 + 800f, 640 + 800f);
            fx.dim.style.backgroundColor = new StyleColor(new Color(0.016f, 0.02f, 0.047f, 1f));
            fx.fire = FxEl(fx.cam, soft); FxPlace(fx.fire, -132, 302, 300, 300);
            fx.nestGlow = FxEl(fx.cam, soft);
            // The nest is centred vertically at y 432. Its shadow sits 0.36 of the nest height
            // below that centre, less 10 px.
            fx.nestSh = FxEl(fx.cam, soft); FxPlace(fx.nestSh, 105, 432 + nestH * 0.36f - 10f, 170, 20);
            fx.nestSh.style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.7f));
            fx.nest = FxEl(fx.cam, nest); FxPlace(fx.nest, 105, 432 - nestH / 2, 170, nestH);
            fx.pool = FxEl(fx.cam, soft); FxPlace(fx.pool, 130, 358, 120, 120);
            fx.eggGlow = FxEl(fx.cam, soft);
            // The egg box's bottom edge is at EY, with its top at 412 - 104 = 308. It is pivoted
            // at bottom centre, and the egg, tint and white layers inside it all move with it.
            fx.eggBox = FxEl(fx.cam); FxPlace(fx.eggBox, 138, fx.EY - 104, 104, 104);
            fx.eggBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            fx.egg = FxEl(fx.eggBox, egg); FxPlace(fx.egg, 0, 0, 104, 104);
            fx.eggTint = FxEl(fx.eggBox, white); FxPlace(fx.eggTint, 0, 0, 104, 104);
            fx.eggWhite = FxEl(fx.eggBox, white); FxPlace(fx.eggWhite, 0, 0, 104, 104);
            fx.backCv = new FxCanvas(); fx.cam.Add(fx.backCv);
            fx.shardBox = FxEl(fx.cam); FxPlace(fx.shardBox, 0, 0, 380, 640);
            fx.petSh = new VisualElement[3]; fx.petGlow = new VisualElement[3]; fx.petEl = new VisualElement[3]; fx.petTint = new VisualElement[3];
            // Each pet gets a shadow, a glow, its sprite and a white copy of the sprite, added in
            // that order. A later pet's elements therefore draw over earlier ones.
            for (int i = 0; i < 3; i++)
            {
                var pt = PetTex(sp[i]);
                fx.petSh[i] = FxEl(fx.cam, soft); fx.petSh[i].style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.6f));
                fx.petGlow[i] = FxEl(fx.cam, soft);
                fx.petEl[i] = FxEl(fx.cam, pt); fx.petEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                fx.petTint[i] = FxEl(fx.cam, FxWhite(pt)); fx.petTint[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            }
            fx.revGlow = FxEl(fx.cam, soft); fx.revGlow.style.opacity = 0;
            fx.raysCv = new FxCanvas(); fx.cam.Add(fx.raysCv);
            fx.revSh = FxEl(fx.cam, soft); fx.revSh.style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.5f)); fx.revSh.style.display = DisplayStyle.None;
            fx.revAura = FxEl(fx.cam, soft); fx.revAura.style.opacity = 0;
            fx.revPet = FxEl(fx.cam); fx.revPet.style.display = DisplayStyle.None; fx.revPet.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            fx.frontCv = new FxCanvas(); fx.cam.Add(fx.frontCv);

            // The vignette, flash, confetti canvas, caption, ui layer and skip tip are children of
            // fx.over, not fx.cam, so camera moves don't shift them.
            var vig = FxEl(fx.over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            fx.flash = FxEl(fx.over); fx.flash.style.left = 0; fx.flash.style.top = 0; fx.flash.style.right = 0; fx.flash.style.bottom = 0; fx.flash.style.opacity = 0;
            fx.confCv = new FxCanvas(); fx.over.Add(fx.confCv);
            fx.cap = new Label(""); fx.cap.AddToClassList("fx-cap"); fx.cap.AddToClassList("pf-cap"); fx.cap.pickingMode = PickingMode.Ignore; fx.over.Add(fx.cap);
            fx.cap.style.opacity = 0;
            fx.ui = FxEl(fx.over); fx.ui.style.left = 0; fx.ui.style.top = 0; fx.ui.style.right = 0; fx.ui.style.bottom = 0;
            fx.skipTip = new Label("화면을 누르면 바로 결과"); fx.skipTip.AddToClassList("ap-skip"); fx.skipTip.pickingMode = PickingMode.Ignore; fx.over.Add(fx.skipTip);
            // From this point PetFuseFxRunning returns true, because the overlay carries the
            // "petfusefx" class.
            _gacha = fx.over; _root.Add(fx.over);

            fx.rnd = new System.Random();
            fx.parts = new List<FxQ>();
            fx.puffs = new List<Vector4>();
            fx.confs = new List<FxConf>();
            fx.flashes = new List<(Color col, float amp, float start, float dur)>();
            fx.shakes = new List<(float amp, float start, float dur)>();
            // t is the sequence clock, and lastReal is the real-time reference the tick measures
            // elapsed time from.
            fx.t = 0; fx.wait = 0; fx.stopUntil = 0; fx.lastReal = Time.realtimeSinceStartup;
            fx.sent = false; fx.done = false; fx.built = false; fx.up = false; fx.skipReq = false;
            // fx.fired records which timed one-shot events have already run, so each fires only once
            // per sequence. fx.rc1 starts at the requested rarity's color until a result replaces
            // it.
            fx.fired = new HashSet<string>(); fx.res = null; fx.rc1 = fx.rc0; fx.shards = null; fx.stamp = null; fx.job = null;
            // The handler only stores the result. UpdPetFuse picks it up on its next tick.
            _petFuseHold = fx.OnResult;
            _petFuseAbort = fx.OnFail;

            // Registered on the overlay itself, so clicks on any picking child bubble up to
            // OnClick.
            fx.over.RegisterCallback<ClickEvent>(fx.OnClick, TrickleDown.NoTrickleDown);
            fx.backCv.Draw = fx.DrawBack; fx.raysCv.Draw = fx.DrawRays; fx.frontCv.Draw = fx.DrawFront; fx.confCv.Draw = fx.DrawConfetti;
            fx.job = fx.over.schedule.Execute(fx.UpdPetFuse).Every(16);
        }

        /// <summary>
        /// Uses the "ui/card_back" image when it exists. Otherwise it shows a "?" label that
        /// doesn't take clicks.
        /// </summary>
        static VisualElement Pick3BackCard()
        {
            var el = new VisualElement();
            el.AddToClassList("p3-card"); el.AddToClassList("p3-back");
            var bt = Resources.Load<Texture2D>("ui/card_back");
            if (bt != null) { el.AddToClassList("p3-back-img"); el.Add(CardImg(bt)); }
            else { var q = new Label("?"); q.AddToClassList("p3-q"); q.pickingMode = PickingMode.Ignore; el.Add(q); }
            return el;
        }
        /// <summary>
        /// Contain scales the texture to fit inside the element while keeping its aspect ratio.
        /// </summary>
        static VisualElement CardImg(Texture2D t)
        {
            var el = new VisualElement();
            el.AddToClassList("p3-cardimg"); el.pickingMode = PickingMode.Ignore;
            el.style.backgroundImage = new StyleBackground(t);
            el.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            return el;
        }
    }
}
