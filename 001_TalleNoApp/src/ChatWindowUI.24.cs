using System;
using System.Collections.Generic;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        void HatchFx(System.Action send, string eggId = "pet_egg")
        {
            // _gacha is non-null while any reveal overlay is on screen, so a second request during
            // one is dropped, including its send callback.
            if (_gacha != null) return;
            CloseToast();
            ClosePop();
            // In Simple mode the server call still goes out, but no animation is built.
            if (Simple) { send?.Invoke(); return; }
            {
                var big = Resources.Load<Texture2D>("pets/" + eggId) ??
                          Resources.Load<Texture2D>("pets/pet_egg");
                _pbCrackT = Resources.Load<Texture2D>("pets/" + eggId + "_crack") ??
                            Resources.Load<Texture2D>("pets/pet_egg_crack");
                _bgT = Resources.Load<Texture2D>("hatch/bg_tunnel");
                var rock = Resources.Load<Texture2D>("hatch/boulder");
                var pickT = ItemArt.Tex("eq_pick_basic");
                // Rock state is cleared first so a missing boulder texture leaves no pixels from a
                // previous run behind.
                _rockT = null;
                _rockPx = null;
                _rockW = 0; _rockH = 0;
                if (rock != null)
                {
                    // The boulder is copied into a private, writable texture so its pixels can be
                    // changed during the effect without touching the shared Resources asset.
                    _rockW = rock.width; _rockH = rock.height; _rockPx = rock.GetPixels32();
                    _rockT = new Texture2D(_rockW, _rockH, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    _rockT.SetPixels32(_rockPx); _rockT.Apply();
                }
                Texture2D pickR = null;
                if (pickT != null)
                {
                    var pp = pickT.GetPixels32();
                    var pq = new Color32[pp.Length];
                    int pw = pickT.width, ph2 = pickT.height;
                    // 기본 에셋이 반대 방향(\)이라 좌우 뒤집음
                    for (int y = 0; y < ph2; y++) for (int x = 0; x < pw; x++)
                            pq[y * pw + x] = pp[y * pw + (pw - 1 - x)];
                    pickR = new Texture2D(pw, ph2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                    pickR.SetPixels32(pq); pickR.Apply();
                }
                // Every texture created at runtime is listed here so it can be destroyed with the
                // overlay. Loaded assets are not added.
                _made = new List<Texture2D>();
                if (_rockT != null) _made.Add(_rockT);
                if (pickR != null) _made.Add(pickR);
                // ── 전체 화면 오버레이 ──
                _over = new VisualElement();
                _over.AddToClassList("gacha"); _over.AddToClassList("hatchfx");
                _over.style.backgroundColor = new StyleColor(new Color(0.02f, 0.02f, 0.03f, 1f));
                _over.style.overflow = Overflow.Hidden;
                _stage = new VisualElement();
                _stage.style.position = Position.Absolute;
                _stage.style.left = 0; _stage.style.top = 0; _stage.style.right = 0; _stage.style.bottom = 0;
                _stage.pickingMode = PickingMode.Ignore;
                _over.Add(_stage);
                _bgEl = MkImg(_bgT);
                _bgEl.style.unityBackgroundImageTintColor = new StyleColor(new Color(0.8f, 0.8f, 0.8f));
                _cvBack = new FxCanvas(); _stage.Add(_cvBack);
                _egg = MkImg(big); _egg.style.width = 118; _egg.style.height = 118; _egg.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(95f));
                _rock = MkImg(_rockT);
                _rockShadow = new VisualElement();
                _rockShadow.style.position = Position.Absolute; _rockShadow.pickingMode = PickingMode.Ignore;
                // The shadow is inserted just before the egg in the stage so it draws beneath it.
                _stage.Insert(_stage.IndexOf(_egg), _rockShadow);
                _shardBox = new VisualElement();
                _shardBox.style.position = Position.Absolute;
                _shardBox.style.left = 0; _shardBox.style.top = 0; _shardBox.style.right = 0; _shardBox.style.bottom = 0;
                _shardBox.pickingMode = PickingMode.Ignore;
                _stage.Add(_shardBox);
                _pick = MkImg(pickR); _pick.style.width = 72; _pick.style.height = 72; _pick.style.transformOrigin = new TransformOrigin(Length.Percent(83.3f), Length.Percent(86.1f));
                _pick.style.display = DisplayStyle.None;
                _petArt = new VisualElement();
                _petArt.style.position = Position.Absolute;
                _petArt.pickingMode = PickingMode.Ignore;
                _petArt.style.display = DisplayStyle.None;
                _stage.Add(_petArt);
                _cvTop = new FxCanvas(); _stage.Add(_cvTop);
                _plate = new VisualElement();
                _plate.AddToClassList("hatch-plate");
                _plate.style.position = Position.Absolute;
                _plate.style.display = DisplayStyle.None;
                _plate.pickingMode = PickingMode.Ignore;
                _over.Add(_plate);
                _banner = new Label("");
                _banner.AddToClassList("hatch-banner");
                _banner.style.position = Position.Absolute;
                _banner.style.left = 0; _banner.style.right = 0;
                _banner.style.unityTextAlign = TextAnchor.MiddleCenter;
                _banner.style.display = DisplayStyle.None;
                _banner.pickingMode = PickingMode.Ignore;
                _over.Add(_banner);
                _cap = new Label(""); _cap.AddToClassList("fx-cap"); _cap.pickingMode = PickingMode.Ignore; _over.Add(_cap);
                _btnRow = new VisualElement();
                _btnRow.style.position = Position.Absolute; _btnRow.style.left = 0; _btnRow.style.right = 0;
                _btnRow.style.flexDirection = FlexDirection.Row; _btnRow.style.justifyContent = Justify.Center; _btnRow.style.display = DisplayStyle.None;
                _over.Add(_btnRow);
                // From here on, the fx guards and PetFuseFxRunning see an active overlay.
                _gacha = _over;
                _root.Add(_over);
                _res = null; _done = false; _revealed = false; _rocksDown = false;
                _shakeUntil = 0; _confettiUntil = 0;
                // Time is measured from realtimeSinceStartup, so the effect keeps its own clock
                // apart from Time.timeScale.
                _t0 = Time.realtimeSinceStartup; _now = 0f; _lastReal = _t0; _stopUntil = 0f; _wait = 0f;
                _parts = new List<FxP>(); _rnd = new System.Random();
                _chips = new List<(float x, float y, float vy, float rot, float vr, float s, float a, Color col)>();
                _dust = new List<(float x, float y, float s, float a, float vx, float vy)>();
                _shakes = new List<(float start, float dur, float amp)>();
                _rockShards = new List<(VisualElement el, float x, float y, float rot)>();
                _hitAt = new float[3]; _upFor = new float[3];
                {
                    float u_ = 0.6f;
                    // Builds the three-strike timeline: each swing winds up for _upFor seconds
                    // (0.3, 0.3, then 0.5 for the last), lands 0.08 s later at _hitAt, then rests
                    // 0.22 s. Starting at 0.6 gives hits at 0.98, 1.58 and 2.38 seconds.
                    for (int h_ = 0; h_ < 3; h_++) { _upFor[h_] = h_ == 2 ? 0.5f : 0.3f; u_ += _upFor[h_] + 0.08f; _hitAt[h_] = u_; u_ += 0.22f; }
                }
                // Later phases chain off the final hit, so with the numbers above crumble is at
                // 2.72, glow at 3.07, and the two reveal cues at 3.57 and 4.02. Changing the swing
                // timing shifts all of them together.
                TCrumble = _hitAt[2] + 0.34f; TGlow = TCrumble + 0.35f; TC1 = TGlow + 0.5f; TC2 = TC1 + 0.45f;
                _tgt = new[] { new Vector2(-38f, -14f), new Vector2(38f, TickWatchingSeconds), new Vector2(-6f, 26f) }; // 3연격 목표
                _job = null;
                // The server result only gets stored here and pushed into the update loop through
                // UpdRes. The animation keeps running on its own clock and reads _res when it
                // reaches the reveal.
                _hatchHold = r => { _res = r; UpdRes(); };
                // On failure the wait timer is cleared and a flag is set instead of closing the
                // overlay, so the running sequence decides how to unwind.
                _hatchFail = () => { _wait = 0f; _resFail = true; UpdRes(); };
                // The overlay swallows every click so taps never reach the chat UI underneath.
                // After _done, clicks no longer request a skip.
                _over.RegisterCallback<ClickEvent>(e => { if (!_done) _skipReq = true; e.StopPropagation(); }, TrickleDown.NoTrickleDown);
                // The request goes out only once the overlay and all state are reset. A result
                // that arrives early then lands in a clean _res and isn't wiped by line 105.
                send?.Invoke();
                _BW = 236f; _BH = 231f;
                _hitFx(_BW / 2f + TickWatchingSeconds, _BH / 2f - 28f, 22f);
                _cvBack.Draw = PaintBackGfx; _cvTop.Draw = PaintTopGfx;
                // The 16 ms repeat drives the whole sequence at about 60 updates per second. It is
                // tied to _over's scheduler, so it stops when that element leaves the panel.
                _job = _over.schedule.Execute(Upd).Every(16);
            }
        }

        /// <summary>
        /// The class name tells the fuse overlay apart from the hatch overlay, since both are
        /// stored in _gacha.
        /// </summary>
        bool PetFuseFxRunning { get { return _gacha != null && _gacha.ClassListContains("petfusefx"); } }

        bool PetFuseTake(PetFuseResult r)
        {
            // Returns false when no fuse animation can take the result, so the caller can handle
            // it another way.
            if (!PetFuseFxRunning || _petFuseHold == null) return false;
            _petFuseHold(r);
            return true;
        }

        void PetFuseFxFail()
        {
            if (!PetFuseFxRunning) return;
            _petFuseAbort?.Invoke();
        }

        void PetFuseFx(string[] sps, int r, System.Action send)
        {
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            if (Simple) { send?.Invoke(); return; }

            var bg = Resources.Load<Texture2D>("petfuse/bg_den");
            var nest = Resources.Load<Texture2D>("petfuse/nest");
            var egg = Resources.Load<Texture2D>("pets/pet_egg");
            _crackT = Resources.Load<Texture2D>("pets/pet_egg_crack");
            var soft = FxSoft();
            var white = FxWhite(egg);
            // Keeps the nest 170 wide at its source aspect ratio; 121 is used when the texture is
            // missing.
            float nestH = nest != null ? 170f * nest.height / nest.width : 121f;
            EY = 412f;

            // 3종 착지 좌표.
            _home = new[] { new Vector2(70, 546), new Vector2(190, 572), new Vector2(310, 546) };
            _beats = new[] { 0.8f, 1.3f, 1.8f };
            _rc0 = CardColor(PetRar(r));

            _made = new List<Texture2D>();
            var sp = new string[3];
            // Always produces three species. Missing entries repeat the last given one, and a null
            // or empty array falls back to "mole".
            for (int i = 0; i < 3; i++) sp[i] = sps != null && sps.Length > 0 ? sps[Mathf.Min(i, sps.Length - 1)] : "mole";
            Texture2D bgC = null;
            if (bg != null)
            {
                try
                {
                    // Only the bottom three rows of the background are copied, then stretched
                    // under the scene at y 594 to extend the floor below the art. If reading
                    // fails, for example on a texture that isn't readable, the strip is just
                    // skipped.
                    var bp = bg.GetPixels(0, 0, bg.width, 3);
                    bgC = new Texture2D(bg.width, 3, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    bgC.SetPixels(bp); bgC.Apply(); _made.Add(bgC);
                }
                catch { bgC = null; }
            }
            var vignT = new Texture2D(1, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            {
                var pq = new Color32[32];
                // A 32-pixel vertical gradient whose alpha goes from 220 at the top to 0 at the
                // bottom (i/31). Bilinear filtering smooths it when it is stretched to 190 units.
                for (int i = 0; i < 32; i++) pq[i] = new Color32(6, 4, 3, (byte)(Mathf.Clamp01(1f - i / 31f) * 220f));
                vignT.SetPixels32(pq); vignT.Apply();
            }
            _made.Add(vignT);

            // ── 오버레이 + DOM ──
            _over = new VisualElement();
            _over.AddToClassList("gacha"); _over.AddToClassList("petfusefx");
            _over.style.backgroundColor = new StyleColor(new Color(0.024f, 0.016f, 0.012f, 1f));
            _over.style.overflow = Overflow.Hidden;

            // _cam holds the whole 380x640 scene and is pivoted at its top-left, so pans and zooms
            // transform every child together. Elements added to _over instead stay fixed on
            // screen.
            _cam = FxEl(_over); _cam.style.transformOrigin = new TransformOrigin(0, 0);
            FxPlace(_cam, 0, 0, 380, 640);
            FxPlace(FxEl(_cam, bg), -70, -95, 460, 690);
            FxPlace(FxEl(_cam, bgC), -70, 594, 460, 140);
            FxPlace(FxEl(_cam, vignT), -70, 545, 460, 190);
            _dim = FxEl(_cam);
            // The dim layer overhangs the scene by 400 units on each side so camera shakes and
            // zooms never show its edge.
            FxPlace(_dim, -400, -400, 380 + 800f, 640 + 800f);
            _dim.style.backgroundColor = new StyleColor(new Color(0.016f, 0.02f, 0.047f, 1f));
            _fire = FxEl(_cam, soft); FxPlace(_fire, -132, 302, 300, 300);
            _nestGlow = FxEl(_cam, soft);
            _nestSh = FxEl(_cam, soft); FxPlace(_nestSh, 105, 432 + nestH * 0.36f - TickWatchingSeconds, 170, 20);
            _nestSh.style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.7f));
            _nest = FxEl(_cam, nest); FxPlace(_nest, 105, 432 - nestH / 2, 170, nestH);
            _pool = FxEl(_cam, soft); FxPlace(_pool, 130, 358, 120, 120);
            _eggGlow = FxEl(_cam, soft);
            _eggBox = FxEl(_cam); FxPlace(_eggBox, 138, EY - 104, 104, 104);
            // The egg scales and squashes from its bottom-center so it stays planted on the nest.
            _eggBox.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            _egg = FxEl(_eggBox, egg); FxPlace(_egg, 0, 0, 104, 104);
            _eggTint = FxEl(_eggBox, white); FxPlace(_eggTint, 0, 0, 104, 104);
            _eggWhite = FxEl(_eggBox, white); FxPlace(_eggWhite, 0, 0, 104, 104);
            _backCv = new FxCanvas(); _cam.Add(_backCv);
            _shardBox = FxEl(_cam); FxPlace(_shardBox, 0, 0, 380, 640);
            _petSh = new VisualElement[3]; _petGlow = new VisualElement[3]; _petEl = new VisualElement[3]; _petTint = new VisualElement[3];
            for (int i = 0; i < 3; i++)
            {
                var pt = PetTex(sp[i]);
                _petSh[i] = FxEl(_cam, soft); _petSh[i].style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.6f));
                _petGlow[i] = FxEl(_cam, soft);
                _petEl[i] = FxEl(_cam, pt); _petEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                _petTint[i] = FxEl(_cam, FxWhite(pt)); _petTint[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            }
            _revGlow = FxEl(_cam, soft); _revGlow.style.opacity = 0;
            _raysCv = new FxCanvas(); _cam.Add(_raysCv);
            _revSh = FxEl(_cam, soft); _revSh.style.unityBackgroundImageTintColor = new StyleColor(new Color(0, 0, 0, 0.5f)); _revSh.style.display = DisplayStyle.None;
            _revAura = FxEl(_cam, soft); _revAura.style.opacity = 0;
            _revPet = FxEl(_cam); _revPet.style.display = DisplayStyle.None; _revPet.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
            _frontCv = new FxCanvas(); _cam.Add(_frontCv);

            var vig = FxEl(_over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            _flash = FxEl(_over); _flash.style.left = 0; _flash.style.top = 0; _flash.style.right = 0; _flash.style.bottom = 0; _flash.style.opacity = 0;
            _confCv = new FxCanvas(); _over.Add(_confCv);
            _cap = new Label(""); _cap.AddToClassList("fx-cap"); _cap.AddToClassList("pf-cap"); _cap.pickingMode = PickingMode.Ignore; _over.Add(_cap);
            _cap.style.opacity = 0;
            _ui = FxEl(_over); _ui.style.left = 0; _ui.style.top = 0; _ui.style.right = 0; _ui.style.bottom = 0;
            _skipTip = new Label("화면을 누르면 바로 결과"); _skipTip.AddToClassList("ap-skip"); _skipTip.pickingMode = PickingMode.Ignore; _over.Add(_skipTip);
            _gacha = _over; _root.Add(_over);

            _rnd = new System.Random();
            _pfParts = new List<FxQ>();
            _puffs = new List<Vector4>();
            _confs = new List<FxConf>();
            _flashes = new List<(Color col, float peakAt, float endAt, float penak)>();
            _shakes = new List<(float start, float dur, float amp)>();
            _t = 0; _wait = 0; _stopUntil = 0; _lastReal = Time.realtimeSinceStartup;
            _sent = false; _done = false; _built = false; _up = false; _skipReq = false;
            // _fired records which timed one-shot events have already run, so each fires only once
            // per sequence. _rc1 starts at the requested rarity's color until a result replaces
            // it.
            _fired = new HashSet<string>(); _pfRes = null; _rc1 = _rc0; _shards = null; _stamp = null; _job = null;
            // Unlike the hatch handler, this one only stores the result. UpdPetFuse picks it up on
            // its next tick.
            _petFuseHold = res => { _pfRes = res; };
            _petFuseAbort = () => { _wait = 0f; _resFail = true; };

            _over.RegisterCallback<ClickEvent>(e => { if (!_done) _skipReq = true; e.StopPropagation(); }, TrickleDown.NoTrickleDown);
            _backCv.Draw = PaintBack2; _raysCv.Draw = PaintRays2; _frontCv.Draw = PaintFront2; _confCv.Draw = PaintConf;
            _job = _over.schedule.Execute(UpdPetFuse).Every(16);
        }

        static VisualElement Pick3BackCard()
        {
            var el = new VisualElement();
            el.AddToClassList("p3-card"); el.AddToClassList("p3-back");
            var bt = Resources.Load<Texture2D>("ui/card_back");
            // Falls back to a "?" label when the card-back art isn't found.
            if (bt != null) { el.AddToClassList("p3-back-img"); el.Add(CardImg(bt)); }
            else { var q = new Label("?"); q.AddToClassList("p3-q"); q.pickingMode = PickingMode.Ignore; el.Add(q); }
            return el;
        }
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
