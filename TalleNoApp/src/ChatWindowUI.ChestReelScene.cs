/*
 * Builds and runs the chest-opening reel scene inside the chat window's reel overlay. ReelScene
 * layers a tunnel background, two dim layers, a back particle canvas, a stage holding an optional
 * chest, up to five spill icons and a front canvas, then schedules ReelSceneTick every 16 ms. The
 * tick animates the chest shake and opening, the spill flight, the prize fly-in and the particle
 * physics, then repaints the canvases through ReelBackDraw and ReelFrontDraw. ChestReelLand plants
 * the reward cell in the spinning strip and hands off to a ReelRun, ReelReveal starts the prize
 * effects, and ReelSceneStop pauses the tick and drops the shared _reel* references.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ====== v3 翻牌舞台 ======
        void ReelScene(VisualElement over, VisualElement frame, string chestId, System.Collections.Generic.IList<string> spillIds)
        {
            // Resets the shared state first. _reelT0 is the time origin for every phase in the
            // tick, -1 means no reveal yet, and a null chestId counts as already opened, so the
            // chest sequence is skipped. The three lists are cleared so particles and confetti
            // from an earlier scene do not carry over.
            _reelChestId = chestId;
            _reelT0 = UnityEngine.Time.realtimeSinceStartup;
            _reelRevealAt = -1f;
            _reelOpened = chestId == null;
            _reelParts.Clear(); _reelConf.Clear(); _reelSpill.Clear();
            over.AddToClassList("reel3");
            // ---- 矿道背景 + 暗角 ----
            var tunnel = UnityEngine.Resources.Load<UnityEngine.Texture2D>("hatch/bg_tunnel");
            // The background layers go in at fixed indices 0 to 3, ahead of the overlay's existing
            // children, so they draw behind them. If the tunnel texture is missing, the layer
            // keeps only its class styling.
            var bg0 = new VisualElement { pickingMode = PickingMode.Ignore };
            bg0.AddToClassList("reel3-bg");
            if (tunnel != null)
            {
                bg0.style.backgroundImage = new StyleBackground(tunnel);
                bg0.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            over.Insert(0, bg0);
            var dimVel = new VisualElement { pickingMode = PickingMode.Ignore };
            dimVel.AddToClassList("reel3-dim");
            over.Insert(1, dimVel);
            var dimVig = new VisualElement { pickingMode = PickingMode.Ignore };
            dimVig.AddToClassList("reel3-dim");
            // The second dim layer drops the class background colour and stretches the FxVignette
            // texture over the whole overlay instead.
            dimVig.style.backgroundColor = StyleKeyword.Null;
            dimVig.style.backgroundImage = new StyleBackground(FxVignette());
            dimVig.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
            over.Insert(2, dimVig);
            // ---- 底层粒子画布（彩纸/光芒/光环）----
            _reelBack = new FxCanvas();
            over.Insert(3, _reelBack);
            // ---- 舞台（卡带之下）----
            _reelStage = new VisualElement { pickingMode = PickingMode.Ignore };
            _reelStage.AddToClassList("reel3-stage");
            // Inserting at the frame's index pushes the frame up by one, so the stage draws under
            // it.
            over.Insert(over.IndexOf(frame), _reelStage);

            // 开场：宝箱入场，开箱前抖动
            _reelChestEl = null;
            if (chestId != null)
            {
                var isHero = chestId == "chest";
                // Only the id "chest" uses the dedicated closed/open textures and the larger hero
                // sizing. Any other id uses its item texture.
                var chestTex = isHero ? UnityEngine.Resources.Load<UnityEngine.Texture2D>("chest/closed") : ItemArt.Tex(chestId);
                _reelChestEl = new VisualElement { pickingMode = PickingMode.Ignore };
                _reelChestEl.style.position = Position.Absolute;
                _reelChestEl.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100));
                // With no texture found, an ItemArt child at 110 is drawn in place of a background
                // image.
                if (chestTex != null)
                {
                    _reelChestEl.style.backgroundImage = new StyleBackground(chestTex);
                    _reelChestEl.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
                }
                else _reelChestEl.Add(new ItemArt(chestId, 110f));
                ReelChestSize(isHero, false);
                // The chest glow is a fixed 260 px square at (40, -10) inside the stage. Its tint
                // and alpha are set every tick.
                _reelChestGlow = FxEl(_reelStage, FxSoft());
                _reelChestGlow.style.left = 40f; _reelChestGlow.style.top = -10f;
                _reelChestGlow.style.width = 260f; _reelChestGlow.style.height = 260f;
                _reelStage.Add(_reelChestEl);
                // The frame starts transparent while the chest plays, and the tick fades the reel
                // frame in around the opening.
                frame.style.opacity = 0f;
            }
            // 开箱爆出的奖励小图标（位置在 tick 里算）
            if (chestId != null && spillIds != null)
            {
                // At most five spill icons are made. Each one stores its index in userData so the
                // tick can stagger its launch and pick its target slot. All start hidden.
                for (var i = 0; i < Mathf.Min(5, spillIds.Count); i++)
                {
                    var st = ItemArt.Tex(spillIds[i]);
                    var m = FxEl(over, st);
                    m.style.width = 30f; m.style.height = 30f; m.style.display = DisplayStyle.None;
                    m.userData = i;
                    _reelSpill.Add(m);
                }
            }
            // ---- 前层粒子画布（火花/星光）----
            _reelFront = new FxCanvas();
            // The front canvas is appended last, so sparks and stars draw over the stage and the
            // frame.
            over.Add(_reelFront);
            _reelBack.Draw = ReelBackDraw;
            _reelFront.Draw = ReelFrontDraw;
            // The tick also pauses itself once the reel is gone or detached from its panel.
            _reelSceneJob = over.schedule.Execute(ReelSceneTick).Every(16);
        }

        /// <summary>
        /// Non-hero chests are a fixed 110 px square at (115, 64). Hero art is scaled by k =
        /// 150/284 ≈ 0.528, centred on x = 170 with its bottom at y = 174. Closed gives 150 ×
        /// 135.2, so left 95 and top ≈ 38.8. Open gives ≈ 157.4 × 163.7, shifted right by 9k ≈
        /// 4.75, so left ≈ 96.1 and top ≈ 10.3.
        /// </summary>
        void ReelChestSize(bool big, bool open)
        {
            if (_reelChestEl == null) return;
            if (!big) { _reelChestEl.style.width = 110f; _reelChestEl.style.height = 110f; _reelChestEl.style.left = 115f; _reelChestEl.style.top = 64f; return; }
            var k = 150f / 284f;
            var w = open ? 298f * k : 150f;
            var h = open ? 310f * k : 256f * k;
            var dx = open ? 9f * k : 0f;
            _reelChestEl.style.width = w; _reelChestEl.style.height = h;
            _reelChestEl.style.left = 170f - w / 2f + dx; _reelChestEl.style.top = 174f - h;
        }

        void ReelSceneTick()
        {
            if (_reel == null || _reel.panel == null) { _reelSceneJob?.Pause(); return; }
            float t = UnityEngine.Time.realtimeSinceStartup;
            // dt is a fixed 16 ms, not measured, so particle motion follows the tick count rather
            // than wall time. el is seconds since ReelScene.
            float el = t - _reelT0, dt = 0.016f;
            var isHero = _reelChestId == "chest";
            if (_reelChestEl != null)
            {
                // The chest opens by itself 0.8 s in unless ReelReveal has already opened it.
                if (!_reelOpened && el >= 0.8f) ReelOpenChest();
                // Shake ramps from 0 to 1 between 0.15 s and 0.75 s and stops once the chest is
                // open. Open ramps over 0.8 to 1.1 s. Example: at el = 0.45, shake is 0.5, so
                // rotation swings up to ±3.25° and the bob reaches 2 px.
                var shake = !_reelOpened ? Mathf.Clamp01((el - 0.15f) / 0.6f) : 0f;
                var open = _reelOpened ? Mathf.Clamp01((el - 0.8f) / 0.3f) : 0f;
                float rot = shake > 0 ? Mathf.Sin(el * 42f) * (1.5f + 3.5f * shake) : 0f;
                float bob = shake > 0 ? Mathf.Abs(Mathf.Sin(el * 21f)) * 4f * shake : 0f;
                // While opening, the chest squashes and stretches. Y scale peaks at 1.14 at open =
                // 0.5 (el 0.95) and X scale is its reciprocal, so their product stays 1.
                float sc = (open > 0 && open < 1) ? 1f + 0.14f * Mathf.Sin(open * Mathf.PI) : 1f;
                _reelChestEl.style.rotate = new Rotate(rot);
                _reelChestEl.style.translate = new Translate(0f, -bob);
                _reelChestEl.style.scale = new Scale(new Vector2(1f / sc, sc));
                // After a reveal, the chest and its glow fade out over 0.35 s. The chest's first
                // 0.15 s is a fade-in.
                var gone = _reelRevealAt > 0f ? Mathf.Clamp01((t - _reelRevealAt) / 0.35f) : 0f;
                _reelChestEl.style.opacity = Mathf.Clamp01(el / 0.15f) * (1f - gone);
                // Glow alpha is 0.16 before opening. At opening it jumps to 0.77, then decays
                // toward 0.42 at rate 3 per second.
                if (_reelChestGlow != null)
                    _reelChestGlow.style.unityBackgroundImageTintColor = new Color(1f, 0.8f, 0.48f,
                        (_reelOpened ? 0.42f + 0.35f * Mathf.Exp(-(el - 0.8f) * 3f) : 0.16f)
                        * Mathf.Clamp01(el / 0.3f) * (1f - gone));
                // Frame and pointers fade in over 0.25 s, starting 0.05 s before the 0.8 s
                // opening. Once a reveal happens they stay fully shown.
                var showFrame = _reelRevealAt < 0f ? Mathf.Clamp01((el - 0.8f + 0.05f) / 0.25f) : 1f;
                if (_reelFrame != null) _reelFrame.style.opacity = showFrame;
                if (_reelPtrTop != null) { _reelPtrTop.style.opacity = showFrame; _reelPtrBot.style.opacity = showFrame; }
                if (_reelOpened)
                {
                    // Early ticks can run before layout, so a zero stage width skips spill
                    // placement.
                    if (_reelStage.worldBound.width > 0f && _reelFrame != null)
                    {
                        var sl = ReelLocal(_reelStage);
                        var fl = ReelLocal(_reelFrame);
                        // The spill origin is the chest mouth. It sits above the stage floor by
                        // 16 px plus a lid height that depends on the chest art. The same
                        // formula is used for the spark burst in ReelOpenChest.
                        Vector2 o = new Vector2(sl.x + 170f, sl.y + 190f - 16f - (isHero ? 96f : 70f));
                        foreach (var m in _reelSpill)
                        {
                            int i = (int)m.userData;
                            // Icon i launches at 0.82 s + 0.07 s × i and flies for 0.5 s. Outside
                            // that window it is hidden, so icons vanish on arrival.
                            var phase = Mathf.Clamp01((el - 0.8f - 0.02f - i * 0.07f) / 0.5f);
                            if (phase <= 0f || phase >= 1f) { m.style.display = DisplayStyle.None; continue; }
                            // Targets sit on the frame's vertical centre at 18, 34, 50, 66 and 82
                            // percent of its width. Starts are offset 10 px per index around the
                            // mouth, and the path arcs up to 70 px above the straight line at
                            // mid-flight.
                            Vector2 to = new Vector2(fl.x + fl.width * (0.18f + 0.16f * i), fl.center.y);
                            var u = FIO(phase);
                            var px = Mathf.Lerp(o.x + (i - 2) * 10f, to.x, u);
                            var py = Mathf.Lerp(o.y, to.y, u) - Mathf.Sin(phase * Mathf.PI) * 70f;
                            m.style.display = DisplayStyle.Flex;
                            // The 15 px offset centres the 30 px icon. Opacity falls to zero over
                            // the last 20 percent of the phase.
                            m.style.left = px - 15f; m.style.top = py - 15f;
                            m.style.rotate = new Rotate(phase * 340f);
                            m.style.opacity = phase < 0.8f ? 1f : (1f - (phase - 0.8f) / 0.2f);
                        }
                    }
                }
            }
            // 大奖物品弹出（揭晓后）
            if (_reelRevealAt > 0f && _reelBigItem != null)
            {
                // The big item waits 0.12 after the reveal, then flies from the landing cell
                // to the stage centre over 0.55 s. The overshooting ease makes its size swell past
                // 112 px before settling.
                var rT = Mathf.Clamp01((t - _reelRevealAt - 0.12f) / 0.55f);
                // Position uses FOut. After arrival, a 3 px sine bob at 2.4 rad/s keeps the item
                // moving.
                var p = FBack(rT);
                // userData holds the landing cell's centre, set by ReelReveal.
                var src = (Vector2)_reelBigItem.userData;
                var sl = ReelLocal(_reelStage);
                // The prize settles at stage point (170, 92), the same centre the back rays and
                // front stars use.
                var o = new Vector2(sl.x + 170f, sl.y + 92f);
                var x = Mathf.Lerp(src.x, o.x, FOut(rT));
                var y = Mathf.Lerp(src.y, o.y, FOut(rT)) + (rT >= 1f ? Mathf.Sin((t - _reelRevealAt) * 2.4f) * 3f : 0f);
                var sc = Mathf.Lerp(36f, 112f, p);
                // The item stays hidden during the 0.12 s wait.
                _reelBigItem.style.display = rT > 0f ? DisplayStyle.Flex : DisplayStyle.None;
                _reelBigItem.style.left = x - sc / 2f; _reelBigItem.style.top = y - sc / 2f;
                _reelBigItem.style.width = sc; _reelBigItem.style.height = sc;
                // The glow reaches its full 280 px at rT ≈ 0.71 (1/1.4). Base alpha is 0.6 for
                // Legend or higher and 0.35 otherwise, scaled between 0.7 and 1.0 by a 5 rad/s
                // pulse.
                var gS = 280f * Mathf.Clamp01(rT * 1.4f);
                _reelBigGlow.style.left = o.x - gS / 2f; _reelBigGlow.style.top = o.y - gS / 2f;
                _reelBigGlow.style.width = gS; _reelBigGlow.style.height = gS;
                _reelBigGlow.style.unityBackgroundImageTintColor = WithA(Color.Lerp(_reelRevCol, Color.white, 0.25f),
                    (_reelRevRar >= Rarity.Legend ? 0.6f : 0.35f) * (0.85f + 0.15f * Mathf.Sin(t * 5f)));
            }

            // 粒子物理
            for (var i = _reelParts.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not skip the next particle. Gravity
                // updates vy before the move, vx decays to 40 percent per second, and the updated
                // copy is stored back before the age check.
                var q = _reelParts[i];
                q.age += dt; q.vy += q.g * dt; q.x += q.vx * dt; q.y += q.vy * dt;
                q.vx *= Mathf.Pow(0.4f, dt);
                _reelParts[i] = q;
                if (q.age >= q.life) _reelParts.RemoveAt(i);
            }
            for (var i = 0; i < _reelConf.Count; i++)
            {
                // Confetti waits until its own start time. It has no gravity and is never removed
                // here, and pieces below the canvas are only skipped when drawn.
                var c = _reelConf[i];
                if (t < c.at) continue;
                c.x += c.vx * dt; c.y += c.vy * dt; c.r += c.w * dt;
                _reelConf[i] = c;
            }
            // Both canvases repaint on every tick because particles move every frame.
            _reelBack?.MarkDirtyRepaint();
            _reelFront?.MarkDirtyRepaint();
        }

        void ReelOpenChest()
        {
            // Opened is set even with no chest element, so neither the tick nor ReelReveal
            // retries.
            _reelOpened = true;
            if (_reelChestEl == null) return;
            var isHero = _reelChestId == "chest";
            // Only the hero chest swaps to the open texture and resizes. Other chests keep their
            // art.
            if (isHero)
            {
                var op = UnityEngine.Resources.Load<UnityEngine.Texture2D>("chest/open");
                if (op != null) _reelChestEl.style.backgroundImage = new StyleBackground(op);
                ReelChestSize(true, true);
            }
            // Sparks are skipped while the stage has no layout.
            if (_reelStage != null && _reelStage.worldBound.width > 0f)
            {
                var sl = ReelLocal(_reelStage);
                // This is the same mouth point as the spill origin: stage y + 78 for the hero
                // chest, + 104 otherwise.
                var ox = sl.x + 170f; var oy = sl.y + 190f - 16f - (isHero ? 96f : 70f);
                var rng = new System.Random();
                for (var i = 0; i < 26; i++)
                {
                    // Sparks go upward within about ±69° (±1.2 rad) of vertical, spread across
                    // 60 px.
                    var a = -Mathf.PI / 2f + ((float)rng.NextDouble() - 0.5f) * 2.4f;
                    // 26 sparks at 80 to 300 px/s live 0.5 to 0.9 s under gravity 520, so they
                    // rise and fall back. Every third spark is white; the rest have red 1, blue
                    // 0.5 and green randomised between 0.86 and 0.96.
                    var sp = 80f + (float)rng.NextDouble() * 220f;
                    _reelParts.Add(new FxQ
                    {
                        x = ox + ((float)rng.NextDouble() - 0.5f) * 60f, y = oy,
                        vx = Mathf.Cos(a) * sp, vy = Mathf.Sin(a) * sp, g = 520f,
                        life = 0.5f + (float)rng.NextDouble() * 0.4f,
                        sz = 1.4f + (float)rng.NextDouble() * 1.6f,
                        c = i % 3 == 0 ? Color.white : new Color(1f, 0.86f + (float)rng.NextDouble() * 0.1f, 0.5f)
                    });
                }
            }
        }

        void ReelReveal(VisualElement landing, string reward, Color col, Rarity rar)
        {
            // Nothing happens without a reel. Otherwise the chest is forced open, the frame is
            // shown, and the reveal time, colour and rarity are stored for the tick and draw
            // callbacks. Spill icons still in flight are hidden.
            if (_reel == null) return;
            if (!_reelOpened) ReelOpenChest();
            if (_reelFrame != null) _reelFrame.style.opacity = 1f;
            _reelRevealAt = UnityEngine.Time.realtimeSinceStartup;
            _reelRevCol = col; _reelRevRar = rar;
            foreach (var m in _reelSpill) m.style.display = DisplayStyle.None;
            // 大奖
            _reelBigGlow = FxEl(_reel, FxSoft());
            _reelBigGlow.style.opacity = 1f;
            // The glow sits just above the back canvas, so it stays behind the stage and frame.
            // The front canvas is then raised so particles cover the new big item.
            _reel.Insert(_reel.IndexOf(_reelBack) + 1, _reelBigGlow);
            var bigTex = ItemArt.Tex(reward);
            _reelBigItem = FxEl(_reel, bigTex);
            // Without a texture, an ItemArt child at 112 draws the reward.
            if (bigTex == null) _reelBigItem.Add(new ItemArt(reward, 112f));
            _reelBigItem.style.display = DisplayStyle.None;
            _reelFront.BringToFront();
            // The landing cell's centre, in reel-local coordinates, is both the fly-in start and
            // the burst origin.
            var lb = ReelLocal(landing);
            _reelBigItem.userData = new Vector2(lb.center.x, lb.center.y);
            // 散射 + 爆发着色
            var rng = new System.Random();
            // Myth gets 50 burst particles and Legend 30. Lower rarities use 16.
            var n = rar >= Rarity.Myth ? 50 : rar >= Rarity.Legend ? 30 : 16;
            for (var i = 0; i < n; i++)
            {
                // The burst spreads in every direction with an upward bias of 30 percent of speed.
                // Even particles use the rarity colour; odd ones use a 60 percent white blend.
                var a = (float)rng.NextDouble() * 6.283f;
                var sp = 90f + (float)rng.NextDouble() * 260f;
                _reelParts.Add(new FxQ
                {
                    x = lb.center.x, y = lb.center.y, vx = Mathf.Cos(a) * sp, vy = Mathf.Sin(a) * sp - sp * 0.3f,
                    g = 380f, life = 0.6f + (float)rng.NextDouble() * 0.5f,
                    sz = 1.5f + (float)rng.NextDouble() * 2f,
                    c = i % 2 == 0 ? col : Color.Lerp(col, Color.white, 0.6f)
                });
            }
            // Myth or higher adds 70 confetti pieces across the reel width. They start 20 to 100
            // px above the top, fall at 120 to 280 px/s, spin, and are released 0.3 to 0.7 s after
            // the reveal. Colours cycle through the six-entry table.
            if (rar >= Rarity.Myth)
            {
                var FCC = new UnityEngine.Color32[] { new UnityEngine.Color32(255, 201, 60, 255), new UnityEngine.Color32(224, 57, 57, 255), new UnityEngine.Color32(79, 179, 232, 255), new UnityEngine.Color32(47, 168, 79, 255), new UnityEngine.Color32(155, 107, 224, 255), new UnityEngine.Color32(232, 54, 125, 255) };
                var w = _reel.layout.width; var t0 = (float)Time.realtimeSinceStartup;
                for (var i = 0; i < 70; i++)
                    _reelConf.Add(new FxConf { x = (float)rng.NextDouble() * w, y = -20f - (float)rng.NextDouble() * 80f,
                        vx = ((float)rng.NextDouble() - 0.5f) * 60f, vy = 120f + (float)rng.NextDouble() * 160f,
                        r = (float)rng.NextDouble() * 6f, w = ((float)rng.NextDouble() - 0.5f) * 12f,
                        c = (Color)FCC[i % 6], at = t0 + 0.3f + (float)rng.NextDouble() * 0.4f });
            }
        }

        void ReelBackDraw(UnityEngine.UIElements.Painter2D p, float w, float h)
        {
            // Returns while the stage has no layout, which also holds back the confetti.
            if (_reel == null || _reelStage == null || _reelStage.worldBound.width <= 0f) return;
            var t = (float)UnityEngine.Time.realtimeSinceStartup;
            var sl = ReelLocal(_reelStage);
            foreach (var c in _reelConf)
            {
                if (t < c.at || c.y > h + 20f) continue;
                // Each confetti piece is a 7 × 11 rectangle whose corners (±3.5, ±5.5) are rotated
                // by r around its centre.
                var cs = Mathf.Cos(c.r); var sn = Mathf.Sin(c.r);
                Vector2 ce = new Vector2(c.x, c.y);
                p.fillColor = c.c;
                p.BeginPath();
                p.MoveTo(ce + new Vector2(-3.5f * cs + 5.5f * sn, -3.5f * sn - 5.5f * cs));
                p.LineTo(ce + new Vector2(3.5f * cs + 5.5f * sn, 3.5f * sn - 5.5f * cs));
                p.LineTo(ce + new Vector2(3.5f * cs - 5.5f * sn, 3.5f * sn + 5.5f * cs));
                p.LineTo(ce + new Vector2(-3.5f * cs - 5.5f * sn, -3.5f * sn + 5.5f * cs));
                p.ClosePath(); p.Fill();
            }
            if (_reelRevealAt > 0f)
            {
                var eL = t - _reelRevealAt;
                Vector2 o = new Vector2(sl.x + 170f, sl.y + 92f);
                var b = _reelRevRar >= Rarity.Legend; var m = _reelRevRar >= Rarity.Myth;
                // Rays fade in from 0.2 s to 0.6 s after the reveal, capped at 1 for Myth, 0.75
                // for Legend and 0.45 below. Myth gets 24 rays and others 16. Each ray is three
                // overlapping wedges of length 100, 170 and 240, so the centre is brighter, and
                // the fan turns at 0.45 or 0.3 rad/s.
                var fr = Mathf.Clamp01((eL - 0.2f) / 0.4f) * (m ? 1f : b ? 0.75f : 0.45f);
                int rn = m ? 24 : 16;
                var rot = t * (m ? 0.45f : 0.3f);
                for (var i = 0; i < rn; i++) for (var k = 0; k < 3; k++)
                {
                    var a = rot + i * 6.283f / rn;
                    // Wedge half-width cycles through 0.045, 0.065 and 0.085 rad by index.
                    var rx = 0.045f + 0.02f * (i % 3);
                    var ln = 100f + 70f * k;
                    p.fillColor = WithA(Color.Lerp(_reelRevCol, Color.white, 0.3f), 0.14f * fr);
                    p.BeginPath(); p.MoveTo(o);
                    p.LineTo(o + new Vector2(Mathf.Cos(a - rx), Mathf.Sin(a - rx)) * ln);
                    p.LineTo(o + new Vector2(Mathf.Cos(a + rx), Mathf.Sin(a + rx)) * ln);
                    p.ClosePath(); p.Fill();
                }
                // Myth gets three shock rings staggered by 0.18 s, others get one. Each ring grows
                // from 24 to 224 px radius over 0.85 s, thinning from 4 to 1 px as it fades.
                for (var s = 0; s < (m ? 3 : 1); s++)
                {
                    var cyR = Mathf.Clamp01((eL - 0.2f - s * 0.18f) / 0.85f);
                    if (cyR <= 0f || cyR >= 1f) continue;
                    p.strokeColor = WithA(Color.Lerp(_reelRevCol, Color.white, 0.5f), 1f - cyR);
                    p.lineWidth = 3f * (1f - cyR) + 1f;
                    p.BeginPath(); p.Arc(o, 24f + 200f * FOut(cyR), 0f, 360f); p.Stroke();
                }
            }
        }

        void ReelFrontDraw(UnityEngine.UIElements.Painter2D p, float w, float h)
        {
            if (_reel == null) return;
            var t = (float)UnityEngine.Time.realtimeSinceStartup;
            foreach (var q in _reelParts)
            {
                // Each particle is a core circle that shrinks to half size as its life runs out,
                // plus a 2.2× halo at 15 percent of its alpha.
                var la = 1f - q.age / q.life;
                p.fillColor = WithA(q.c, la);
                p.BeginPath(); p.Arc(new Vector2(q.x, q.y), q.sz * (0.5f + 0.5f * la), 0f, 360f); p.Fill();
                p.fillColor = WithA(q.c, la * 0.15f);
                p.BeginPath(); p.Arc(new Vector2(q.x, q.y), q.sz * 2.2f, 0f, 360f); p.Fill();
            }
            if (_reelRevealAt > 0f && _reelStage != null && _reelStage.worldBound.width > 0f)
            {
                var eL2 = t - _reelRevealAt;
                var sl = ReelLocal(_reelStage);
                Vector2 o = new Vector2(sl.x + 170f, sl.y + 92f);
                // Myth gets 12 twinkle stars, Legend 8, others 5. Each runs a 1.5 s cycle offset
                // 0.31 s per index, shows for the first 1 s of it, and appears only 0.6 s after
                // the reveal. Positions are fixed: angle 2.4 rad × index, distance 74 to 119 px,
                // squashed to 80 percent vertically.
                int stN = _reelRevRar >= Rarity.Myth ? 12 : _reelRevRar >= Rarity.Legend ? 8 : 5;
                for (var i = 0; i < stN; i++)
                {
                    var ph = (t * 0.9f + i * 0.31f) % 1.5f;
                    if (ph > 1f || eL2 < 0.6f) continue;
                    var a = i * 2.4f;
                    var d = 74f + ((i * 17) % 46);
                    FxStar(p, o.x + Mathf.Cos(a) * d, o.y + Mathf.Sin(a) * d * 0.8f, 6f * Mathf.Sin(ph * Mathf.PI), ph * 2f, new Color(1f, 0.97f, 0.86f, Mathf.Sin(ph * Mathf.PI)));
                }
            }
        }

        void ReelSceneStop()
        {
            // Pauses the tick and clears the references and lists, so a later ReelScene starts
            // from empty state. Setting _reelRevealAt back to -1 stops the reveal drawing.
            _reelSceneJob?.Pause(); _reelSceneJob = null;
            _reelStage = null; _reelChestEl = null; _reelChestGlow = null; _reelBigItem = null; _reelBigGlow = null;
            _reelBack = null; _reelFront = null; _reelRevealAt = -1f;
            _reelSpill.Clear(); _reelParts.Clear(); _reelConf.Clear();
        }

        /// 돌던 띠를 보상 칸에 세운다 — 보상을 앞쪽 칸에 깔고, ReelRun이 감속해 그 칸에 멈춘 뒤
        /// 닫힐 때 then을 부른다.
        void ChestReelLand(string reward, int count, Action then)
        {
            // With no reel or strip, the continuation runs at once so the caller still proceeds.
            // Otherwise the spinning job is paused and replaced by the landing run.
            if (_reel == null || _reelStrip == null) { then?.Invoke(); return; }
            _reelJob?.Pause();
            _reelLandN = count;
            float now = Time.realtimeSinceStartup;
            // The strip scrolls by negative translate, so x is the current scroll distance.
            float x = -_reelStrip.resolvedStyle.translate.x;
            // The prize goes 14 cells past the one under the marker, farther than the glide needs.
            int target = Mathf.Clamp(Mathf.FloorToInt((x + ReelMarkOffset()) / ReelStep) + 14, 0, _reelStrip.childCount - 1);
            var landing = ReelCell(reward, count);
            // Strip and ghost both get a fresh reward cell at target, keeping the two in step.
            // Only the strip's cell is kept as the landing element.
            _reelStrip.RemoveAt(target); _reelStrip.Insert(target, landing);
            _reelGhost.RemoveAt(target); _reelGhost.Insert(target, ReelCell(reward, count));
            // The marker stops somewhere inside the cell, at least 8 px from either edge.
            float inCell = 8f + (float)new System.Random().NextDouble() * (ReelCellW - 16f);
            // The near-miss flag is used once. The first Myth pickaxe in Items.All goes into the
            // cell after target, and the stop point moves to 4 px before the landing cell's right
            // edge. If target is the last cell, nothing changes.
            if (_reelNearMiss)
            {
                // 튜토리얼 상자: 바로 다음 칸에 신화 곡괭이를 두고, 그 칸 바로 앞에서 멈춘다.
                _reelNearMiss = false;
                foreach (var d in Items.All)
                    if (d.Kind == ItemKind.Equip && d.Slot == EquipSlot.Pickaxe && d.Rarity == Rarity.Myth && target + 1 < _reelStrip.childCount)
                    {
                        _reelStrip.RemoveAt(target + 1); _reelStrip.Insert(target + 1, ReelCell(d.id));
                        _reelGhost.RemoveAt(target + 1); _reelGhost.Insert(target + 1, ReelCell(d.id));
                        inCell = ReelCellW - 4f;
                        break;
                    }
            }
            var rar = Items.RarityOf(reward);
            // The glide starts where the quintic ease-out's opening speed (5 × distance / dur)
            // equals the spin speed, so the strip slows without a jolt.
            float dur = 2.4f;
            // end is the scroll offset that puts target's inCell point under the marker. decelDist
            // = ReelSpeed × 2.4 / 5; for example, 1000 px/s gives 480 px. Colour and rarity ride
            // along for the reveal.
            var run = new ReelRun
            {
                owner = this, strip = _reelStrip, ghost = _reelGhost, landing = landing, reward = reward, count = count,
                target = target, end = target * ReelStep + inCell - ReelMarkOffset(), x = x, last = now, tLand = now,
                dur = dur, decelDist = ReelSpeed * dur / 5f, col = Rarities.Color(rar), rar = rar, done = then
            };
            // The run's Step is stored in _reelJob so the next landing call can pause it.
            _reelJob = _reel.schedule.Execute(run.Step).Every(16);
        }


        /// <summary>
        /// Any rarity other than 7 passes through unchanged; 7 becomes 99.
        /// </summary>
        static int CodexOrder(int rarity)
        {
            if (rarity != 7) return rarity;
            return 99;
        }

        HashSet<string> OwnedIds()
        {
            var s = new HashSet<string>();
            if (_s.got != null) foreach (var id in _s.got) if (!string.IsNullOrEmpty(id)) s.Add(id);
            foreach (var it in _s.bag) if (it != null && !string.IsNullOrEmpty(it.id)) s.Add(it.id);
            if (_s.equipped != null)
                foreach (var e in _s.equipped) if (e != null && !string.IsNullOrEmpty(e.itemId)) s.Add(e.itemId);
            return s;
        }
    }
}
