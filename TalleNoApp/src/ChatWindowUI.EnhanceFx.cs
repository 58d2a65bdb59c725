/*
 * Builds several UI Toolkit pieces of the chat window: a horizontally scrolling tab strip, the
 * hammer animation that runs before an enhance request is sent, the reaction drawn after a result
 * arrives, and forge menu helpers that count bag contents to decide which entries get readiness
 * dots. The animations run on element schedulers that tick every 16 ms and measure time with
 * Time.realtimeSinceStartup, not by counting frames. EnhCharge keeps _enhCharging true until its
 * Finish runs, and the dim panel's fader reads that flag. Finish then invokes the send callback.
 * EnhFxDraw works from the pending _enhFx record, keeps at most one result stamp in _enhStamp, and
 * ends in FireBonus, which marks the record so the bonus roulette runs once. A Painter2D extension
 * supplies the ellipse path used by every particle drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.TextCore.Text;
using UnityEngine.TextCore.LowLevel;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>가로로 긴 탭을 한 줄에 놓는 공용 줄.
        /// 폭이 넘치면 끌기·화살표·휠로 넘기고, 바닥에 스크롤 막대(dg-sbar / dg-sbar-i)를 붙인다.
        /// 조금이라도 끌었으면 손을 뗄 때 탭이 눌리지 않는다.</summary>
        VisualElement DgStrip(List<Button> tiles, int selIdx, int key, bool fill = false)
        {
            // The returned element stacks wrap (view, row and the two arrow buttons) above the
            // scroll track. view is the visible window, and row slides inside it through a
            // negative style.left equal to the scroll offset.
            var wrap = new VisualElement();
            wrap.AddToClassList("dg-strip-wrap");
            var view = new VisualElement();
            view.AddToClassList("dg-strip-view");
            var row = new VisualElement();
            row.AddToClassList("dg-strip-row");
            foreach (var t in tiles) { t.AddToClassList(fill ? "dg-tab-wide" : "dg-tab-fix"); row.Add(t); }
            if (fill)
            {
                // 넓은 곳에서는 탭이 칸을 다 채운다 — 줄 전체가 늘어난다.
                row.style.alignSelf = Align.Stretch;
                row.style.flexGrow = 1f;
                row.style.flexShrink = 1f;
            }
            // The last tile gets no right margin, so the row's measured width ends at that tile
            // and MaxOff includes no trailing gap.
            if (tiles.Count > 0) tiles[tiles.Count - 1].style.marginRight = 0;
            view.Add(row);
            wrap.Add(view);
            // Creates one arrow button, adds it to wrap after view, and returns it so the caller
            // can wire its click and enable it or disable it later.
            Button Nav(bool right)
            {
                var b = new Button { text = right ? "›" : "‹" };   // 좌우 대칭 꺾쇠 — ▶◀는 기울어 보였다
                b.AddToClassList("dg-nav");
                b.AddToClassList(right ? "dg-nav-r" : "dg-nav-l");
                _tip.Attach(b, right ? "옆으로 넘깁니다." : "왼쪽으로 넘깁니다.");
                wrap.Add(b);
                return b;
            }
            var fl = Nav(false); var fr = Nav(true);
            var track = new VisualElement();
            track.AddToClassList("dg-sbar");
            var thumb = new VisualElement();
            thumb.AddToClassList("dg-sbar-i");
            track.Add(thumb);
            // This state is shared by every closure below. off is the current scroll offset in
            // pixels, where 0 shows the left edge. placed makes the first centering happen only
            // once.
            float off = 0f; bool placed = false;
            // downX of -1 means no press is being tracked. startOff is the offset at press time.
            // lastX and lastT are the last velocity sample, and vel is measured in pixels per
            // second.
            float downX = -1f, startOff = 0f, lastX = 0f, lastT = 0f, vel = 0f;
            bool dragging = false; int pid = -1;
            IVisualElementScheduledItem glide = null;
            // Returns how far the row overflows the view, or 0 before layout when the widths are
            // NaN. For example, a row 900 wide in a view 600 wide gives 300.
            float MaxOff()
            {
                float d = row.resolvedStyle.width - view.resolvedStyle.width;
                return float.IsNaN(d) ? 0f : Mathf.Max(0f, d);
            }
            // 스크롤 막대 손잡이의 폭과 자리
            void Region()
            {
                float vw = view.resolvedStyle.width, rw = row.resolvedStyle.width, tw = track.resolvedStyle.width;
                if (float.IsNaN(vw) || float.IsNaN(rw) || float.IsNaN(tw) || rw <= 0f) return;
                // The thumb width is the visible fraction of the track, with a 16 px minimum. With
                // a track of 200, a view of 600, a row of 900 and off at 150, the width is about
                // 133.3 and left is (200−133.3)×150/300 ≈ 33.3. When the row fits, the thumb fills
                // the track.
                float w = rw > vw ? Mathf.Max(16f, tw * vw / rw) : tw;
                thumb.style.width = w;
                thumb.style.left = (tw - w) * (rw > vw ? off / (rw - vw) : 0f);
            }
            // 끝에 닿은 쪽 화살표는 끈다
            void PaintStrip()
            {
                // The 0.5 px tolerance keeps rounding from leaving an arrow enabled when the strip
                // sits at an end.
                fl.SetEnabled(off > 0.5f);
                fr.SetEnabled(off < MaxOff() - 0.5f);
            }
            void Apply()
            {
                // Every input path goes through Apply. Clamping here lets callers add raw deltas
                // (±160, wheel steps, inertia) without checking bounds. The row, the thumb and the
                // arrows are then updated together.
                off = Mathf.Clamp(off, 0f, MaxOff());
                row.style.left = -off;
                Region();
                PaintStrip();
            }
            // 처음 폭이 잡히면 고른 탭이 가운데 오도록 한 번만 옮긴다
            void Fit()
            {
                // Runs on each geometry change. The first time the view has a width and selIdx is
                // a valid index, the selected tile is centred. For a tile at x 400 and width 80 in
                // a 300 px view, off = 440 − 150 = 290, which Apply then clamps.
                if (!placed && selIdx >= 0 && selIdx < tiles.Count && view.resolvedStyle.width > 0f)
                {
                    placed = true;
                    var r = tiles[selIdx].layout;
                    off = r.x + r.width * 0.5f - view.resolvedStyle.width * 0.5f;
                }
                // Apply still runs on every later geometry change, so the offset is clamped again
                // whenever the widths shrink.
                Apply();
            }
            // Cancels any running inertia. Each new input calls this first, so a glide never
            // competes with an arrow click, a drag or the wheel.
            void Stop() { glide?.Pause(); glide = null; }
            // Both the view and the row register this, because a change in either width changes
            // MaxOff.
            view.RegisterCallback<GeometryChangedEvent>(_ => Fit(), TrickleDown.NoTrickleDown);
            row.RegisterCallback<GeometryChangedEvent>(_ => Fit(), TrickleDown.NoTrickleDown);
            track.RegisterCallback<GeometryChangedEvent>(_ => Region(), TrickleDown.NoTrickleDown);
            fl.clicked += () => { Stop(); off -= 160f; Apply(); };
            fr.clicked += () => { Stop(); off += 160f; Apply(); };
            // Registered in the trickle-down phase, so presses that land on tab buttons reach the
            // view first. The press is only recorded and the pointer is not captured yet, so a
            // plain tap still clicks the tab.
            view.RegisterCallback<PointerDownEvent>(e =>
            {
                Stop();
                downX = e.position.x; startOff = off; pid = e.pointerId;
                lastX = e.position.x; lastT = Time.realtimeSinceStartup; vel = 0f;
                dragging = false;
            }, TrickleDown.TrickleDown);
            view.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Ignores other pointers and any move that has no press behind it.
                if (e.pointerId != pid || downX < 0f) return;
                float x = e.position.x;
                // Only horizontal travel of more than 8 px turns a press into a drag. The pointer
                // is captured at that moment.
                if (!dragging && Mathf.Abs(x - downX) > 8f) { dragging = true; view.CapturePointer(pid); }
                if (!dragging) return;
                float now = Time.realtimeSinceStartup, dt = now - lastT;
                // Velocity is sampled only after more than 5 ms, which avoids dividing by a tiny
                // interval. For example, 30 px in 0.02 s gives 1500 px/s.
                if (dt > 0.005f) { vel = (x - lastX) / dt; lastX = x; lastT = now; }
                // The offset moves opposite to the finger. Dragging 50 px left from startOff 100
                // gives off 150.
                off = startOff - (x - downX);
                Apply();
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            // Handles release, cancel and loss of capture. The pid check makes any further call
            // for the same press return at once, such as a capture-out that follows the release.
            void End(EventBase e)
            {
                if (pid < 0) return;
                // pid and dragging are copied before the shared state is reset, because the steps
                // below still need them.
                int p = pid; bool was = dragging;
                pid = -1; downX = -1f; dragging = false;
                if (view.HasPointerCapture(p)) view.ReleasePointer(p);
                if (!was) return;
                e.StopPropagation();   // 끌었던 손을 뗄 때는 탭이 눌리지 않게
                // A release slower than 300 px/s stops dead with no glide.
                if (Mathf.Abs(vel) < 300f) return;
                // 쏘아낸 만큼 관성을 붙이고 스르륵 멈춘다
                float v = -vel;
                // Each 16 ms tick keeps 90% of the speed and advances off by one 16 ms step.
                // Starting from 1000 px/s, the glide stops after 34 ticks, about 0.54 s, when the
                // speed drops below 30. Apply's clamp holds the strip at an end while the speed
                // decays.
                glide = view.schedule.Execute(() =>
                {
                    v *= 0.9f;
                    off += v * 0.016f;
                    Apply();
                    if (Mathf.Abs(v) < 30f) Stop();
                }).Every(16);
            }
            view.RegisterCallback<PointerUpEvent>(e => End(e), TrickleDown.TrickleDown);
            view.RegisterCallback<PointerCancelEvent>(e => End(e), TrickleDown.TrickleDown);
            view.RegisterCallback<PointerCaptureOutEvent>(e => End(e));
            // The wheel acts only once the track has a width above 10 px. Vertical delta is used
            // when present, otherwise horizontal. The event is consumed, so outer containers do
            // not scroll as well.
            view.RegisterCallback<WheelEvent>(e => { if (track.resolvedStyle.width > 10f) { Stop(); off += e.delta.y != 0f ? e.delta.y : e.delta.x; Apply(); e.StopPropagation(); } }, TrickleDown.TrickleDown);
            var outer = new VisualElement();
            outer.Add(wrap);
            outer.Add(track);
            return outer;
        }

        /// <summary>강화 연출 중 화면 주변을 어둡게 가리는 면을 만든다.</summary>
        void EnsureEnhDim()
        {
            // An existing dim layer is reused only while it is still attached to a panel.
            // Otherwise a new one is built.
            if (_enhDim != null && _enhDim.panel != null) return;
            _enhDim = new VisualElement();
            // Ignoring picking keeps the dim layer from ever blocking input.
            _enhDim.pickingMode = PickingMode.Ignore;
            _enhDim.style.position = Position.Absolute;
            _enhDim.style.left = 0; _enhDim.style.top = 0; _enhDim.style.right = 0; _enhDim.style.bottom = 0;
            // Four translucent segments are added as children. At creation only their colour and
            // absolute positioning are set.
            for (int i = 0; i < 4; i++)
            {
                var seg = new VisualElement();                                // 네 방향 면
                seg.pickingMode = PickingMode.Ignore;
                seg.style.position = Position.Absolute;
                seg.style.backgroundColor = new Color(0.03f, 0.05f, 0.07f, 0.55f);
                _enhDim.Add(seg);
            }
            _root.Add(_enhDim);
            _enhDimA = 0f;
            _enhDim.style.opacity = 0f;
            var dim = _enhDim;
            // This fader runs every 16 ms for the layer's lifetime. It moves opacity 0.08 per tick
            // toward 1 while _enhCharging is set and toward 0 otherwise, so a full fade takes 13
            // ticks, about 0.21 s.
            dim.schedule.Execute(() =>
            {
                _enhDimA = Mathf.MoveTowards(_enhDimA, _enhCharging ? 1f : 0f, 0.08f);
                dim.style.opacity = _enhDimA;
            }).Every(16);
        }

        /// <summary>장비 칸 위로 망치를 몇 번 내려친 뒤 강화를 보낸다 — 위험한 판은 한 번 더 치고,
        /// 마지막 한 번은 쥔 채 잠깐 멈춘다. 연출 중 다시 누르면 바로 넘긴다.</summary>
        void EnhCharge(VisualElement hero, VisualElement big, bool risky, Action send)
        {
            // A second press during the animation calls the stored Finish, which sends the request
            // at once.
            if (_enhCharging) { _enhSkip?.Invoke(); return; }
            CloseToast(); ClosePop();
            // In Simple mode, or when the target slot is missing or detached, the request is sent
            // immediately with no animation.
            if (Simple || big == null || big.panel == null || hero == null) { send?.Invoke(); return; }
            // Any stamp left from the previous result is removed before the new swing starts.
            _enhStamp?.RemoveFromHierarchy(); _enhStamp = null;
            _enhCharging = true;
            // This overlay covers the root and ignores picking. It holds the spark canvas and the
            // hammer.
            var ov = new VisualElement();
            ov.pickingMode = PickingMode.Ignore;
            ov.style.position = Position.Absolute;
            ov.style.left = 0; ov.style.top = 0; ov.style.right = 0; ov.style.bottom = 0;
            var cv = new FxCanvas();
            ov.Add(cv);
            var ham = new VisualElement();                                    // 망치
            ham.pickingMode = PickingMode.Ignore;
            ham.style.position = Position.Absolute;
            ham.style.width = 58; ham.style.height = 58;
            var hamTex = Resources.Load<Texture2D>("forge/hammer");
            if (hamTex != null)
            {
                ham.style.backgroundImage = new StyleBackground(hamTex);
                ham.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            }
            // Rotation pivots at 85% across and 85% down, near the hammer's lower-right corner.
            ham.style.transformOrigin = new TransformOrigin(Length.Percent(85), Length.Percent(85));
            ov.Add(ham);
            _root.Add(ov);
            // 칸 위에서 번쩍이는 섬광
            var flash = new VisualElement();
            flash.pickingMode = PickingMode.Ignore;
            flash.AddToClassList("enh-fx-layer");
            flash.style.opacity = 0f;
            hero.Add(flash);

            // Worked timeline: a normal charge (n=2) strikes at 0.45 s and 1.37 s and finishes at
            // 1.53 s. A risky charge (n=3) strikes at 0.45, 0.90 and 1.99 s and finishes at 2.15
            // s.
            int n = risky ? 3 : 2;
            float hold = risky ? 0.42f : 0.25f;                               // 마지막에 쥔 채 멈추는 시간
            var upAt = new float[n]; var swAt = new float[n]; var hitAt = new float[n];
            float t = 0.18f;
            for (int i = 0; i < n; i++)
            {
                bool last = i == n - 1;
                // The timeline is built in seconds from t0. Every swing lifts for 0.2 s (the last
                // one for 0.42 s plus hold), swings for 0.07 s and then waits 0.12 (plus 0.06
                // s when it is not the last swing).
                upAt[i] = t; t += last ? 0.42f : 0.2f;   // 들어올림
                if (last) t += hold;                      // 마지막 칸에서만 쥔 채 멈춤
                swAt[i] = t; t += 0.07f;                  // 휘두름
                hitAt[i] = t; t += 0.12f + (last ? 0f : 0.06f); // 부딪힘까지
            }
            float total = hitAt[n - 1] + 0.16f;
            // Each spark stores its origin, its velocity in px/s, its start time relative to t0,
            // its lifetime and its colour.
            var sparks = new List<(float dx, float dy, float vx, float vy, float at, float dur, Color col)>();
            var rnd = new System.Random();
            float t0 = Time.realtimeSinceStartup;
            int hits = 0;
            bool done = false;
            // The loop walks backwards so RemoveAt is safe. A spark's position moves linearly with
            // a 60·a² downward drop and fades out over its lifetime. Sparks whose start time has
            // not arrived are kept but not drawn.
            cv.Draw = (p, w, h) =>                                            // 칸 자리에서 튀는 불꽃
            {
                for (int i = sparks.Count - 1; i >= 0; i--)
                {
                    var s = sparks[i];
                    float a = (Time.realtimeSinceStartup - t0 - s.at) / s.dur;
                    if (a >= 0f && a <= 1f)
                    {
                        p.fillColor = new Color(s.col.r, s.col.g, s.col.b, (1f - a) * s.col.a);
                        p.BeginPath();
                        p.Ellipse(new Vector2(s.dx + s.vx * a, s.dy + s.vy * a + 60f * a * a), new Vector2(2.5f, 2.5f));
                        p.Fill();
                    }
                    else if (a > 1f) sparks.RemoveAt(i);
                }
            };
            IVisualElementScheduledItem job = null;
            // done makes Finish run once, whether it is reached by timeout, skip or detachment.
            // _enhCharging is cleared before send runs, so the dim layer fades and a new press is
            // treated as new.
            void Finish()
            {
                if (done) return;
                done = true;
                job?.Pause();
                ov.RemoveFromHierarchy();
                flash.RemoveFromHierarchy();
                _enhCharging = false;
                _enhSkip = null;
                send?.Invoke();
            }
            // A non-final strike emits 8 sparks and the final one 14, or 22 when risky. Speeds
            // range from 60 to 180 px/s, or 90 to 210 on the final strike. The −50 lifts the
            // sparks upward. The flash reaches 0.55 or 0.9 opacity and is cleared 140 ms later.
            void Strike(bool last, float at, Vector2 c)
            {
                int cnt = last ? (risky ? 22 : 14) : 8;
                for (int k = 0; k < cnt; k++)
                {
                    float j = (float)(rnd.NextDouble() * Math.PI * 2);
                    float sp = (last ? 90f : 60f) + (float)rnd.NextDouble() * 120f;
                    sparks.Add((c.x, c.y, Mathf.Cos(j) * sp, Mathf.Sin(j) * sp - 50f, at, 0.3f + (float)rnd.NextDouble() * 0.25f, last && risky ? FxOrange : FxGold));
                }
                flash.style.opacity = last ? 0.9f : 0.55f;
                flash.schedule.Execute(() => flash.style.opacity = 0f).ExecuteLater(140);
            }
            _enhSkip = Finish;
            // The slot rectangle is read again on each tick, so the hammer follows the slot if it
            // moves.
            job = ov.schedule.Execute(() =>
            {
                if (done) return;
                // If the slot or the overlay leaves the panel, the animation ends and the request
                // is still sent.
                if (big.panel == null || ov.panel == null) { Finish(); return; }
                float el = Time.realtimeSinceStartup - t0;
                var r = ov.WorldToLocal(big.worldBound);
                // After the last hit, hits equals n, so the index is clamped to keep the hammer on
                // its final pose.
                int i = Mathf.Min(hits, n - 1);
                float ang;
                // The angle stays at 0 until lift, reaches −45° after 0.2 s of lift, swings
                // linearly to 25° over the swing, then rests at 25°. On the final swing, −45° is
                // reached early and held through the remaining lift and the hold.
                if (el < upAt[i]) ang = 0f;
                else if (el < swAt[i]) ang = -45f * Mathf.Clamp01((el - upAt[i]) / 0.2f);                  // 들어올림
                else if (el < hitAt[i]) ang = Mathf.Lerp(-45f, 25f, (el - swAt[i]) / (hitAt[i] - swAt[i])); // 휘두름
                else ang = 25f;
                // The hammer sits over the slot's top-right corner, shifted by 55% of its 58 px
                // size, about 31.9 px.
                ham.style.left = r.xMax - 58f * 0.55f;
                ham.style.top = r.yMin - 58f * 0.55f;
                ham.style.rotate = new Rotate(new Angle(ang, AngleUnit.Degree));
                // A while loop lets one long tick fire every hit it passed. Each strike starts at
                // the current elapsed time and at the slot centre in overlay coordinates.
                while (hits < n && el >= hitAt[hits]) { Strike(hits == n - 1, el, r.center); hits++; }
                cv.MarkDirtyRepaint();
                if (el >= total) Finish();
            }).Every(16);
        }

        /// <summary>강화 결과 반응 — 바뀐 옵션 줄에 숫자를 달고, 칸에 입자를 뿌린 뒤 결과 도장을 띄운다.</summary>
        void EnhFxDraw(VisualElement hero, VisualElement big, Label plusLabel, Dictionary<int, VisualElement> lines)
        {
            // All timing is measured from fx.at. A call made partway through the reaction
            // therefore resumes at the current age instead of restarting.
            var fx = _enhFx;
            if (fx == null) return;
            float age = Time.realtimeSinceStartup - fx.at;
            // A record older than 600 s is cleared without any visuals or bonus.
            if (age > 600f) { _enhFx = null; return; }   // 오래된 반응은 버린다
            // 바뀐 옵션 줄에 곧장 숫자를 단다 — 연출이 늘어져도 어디가 움직였는지는 보인다
            if (fx.opt >= 0 && lines.TryGetValue(fx.opt, out var curLine))
            {
                // The class follows the sign of gain, with jackpot taking priority among gains.
                // The label shows the absolute change through PickOptions.Text.
                curLine.AddToClassList(fx.gain >= 0f ? (fx.jackpot ? "enh-line-jack" : "enh-line-up") : "enh-line-down");
                var gained = new Label((fx.gain >= 0f ? "▲" : "▼") + PickOptions.Text((PickOption)fx.opt, Mathf.Abs(fx.gain), fx.unit));
                gained.AddToClassList(fx.gain >= 0f ? "enh-hero-up" : "enh-hero-down");
                curLine.Add(gained);
            }
            if (fx.kind == 3) plusLabel.AddToClassList("enh-hero-plus-drop");
            bool hasStrip = fx.strip != null && fx.strip.Count > 0;
            // Each roll cell adds 0.08 s. For example, 10 cells give est 0.8 and dur 4.0 s, and no
            // strip gives 1.6 s.
            float est = hasStrip ? fx.strip.Count * 0.08f : 0f;   // 굴림 칸 하나에 0.08초
            float dur = hasStrip ? 3.2f + est : 1.6f;
            // When visuals are skipped or already over, only the bonus step runs. FireBonus's own
            // flag stops it from firing twice.
            if (Simple || age >= dur) { FireBonus(fx); return; }   // 연출이 이미 끝났다
            var col = fx.kind == 1 ? (fx.jackpot ? FxOrange : FxGold) : fx.kind == 3 ? FxRed : fx.kind == 4 ? FxBlue : FxGray;
            // Seeding from fx.at in milliseconds gives every redraw of the same result the same
            // particle pattern.
            var rnd = new System.Random((int)(fx.at * 1000f));
            // Particle counts are 34 for a jackpot, 22 for a success, 10 for kind 2, and 14
            // otherwise.
            int nP = fx.kind == 1 ? (fx.jackpot ? 34 : 22) : fx.kind == 2 ? 10 : 14;
            var pdir = new Vector2[nP]; var pspd = new float[nP]; var psz = new float[nP];
            for (int i = 0; i < nP; i++)
            {
                float j = (float)(rnd.NextDouble() * Math.PI * 2);
                pdir[i] = new Vector2(Mathf.Cos(j), Mathf.Sin(j));
                pspd[i] = 90f + (float)rnd.NextDouble() * 160f;
                psz[i] = 1.5f + (float)rnd.NextDouble() * 2.5f;
            }
            var layer = new VisualElement();
            layer.pickingMode = PickingMode.Ignore;
            layer.AddToClassList("enh-fx-layer");
            layer.generateVisualContent += ctx =>                                  // 칸 가운데서 퍼지는 입자
            {
                var p = ctx.painter2D;
                float ph = Time.realtimeSinceStartup - fx.at;
                float w = layer.resolvedStyle.width; float h = layer.resolvedStyle.height;
                if (fx.kind == 1 && ph <= 0.32f)                                   // 성공 순간 퍼지는 원
                {
                    // For a success, a ring grows from radius 14 to 66 over 0.16 s and fades to
                    // nothing at 0.32 s.
                    float k = Mathf.Clamp01(ph / 0.16f);
                    p.fillColor = new Color(1f, 0.7f, 0.2f, (fx.jackpot ? 0.5f : 0.35f) * (1f - ph / 0.32f));
                    p.BeginPath();
                    p.Ellipse(new Vector2(w * 0.5f, h * 0.5f), new Vector2(14 + 52f * k, 14 + 52f * k));
                    p.Fill();
                }
                for (int i = 0; i < nP; i++)
                {
                    // Every particle moves outward over 0.7 s with a 30·pa² drop and fades. After
                    // that it is drawn fully transparent.
                    float pa = Mathf.Clamp01(ph / 0.7f);
                    p.fillColor = new Color(col.r, col.g, col.b, col.a * (1f - pa));
                    p.BeginPath();
                    p.Ellipse(new Vector2(w * 0.5f + pdir[i].x * pspd[i] * pa, h * 0.5f + pdir[i].y * pspd[i] * pa + 30f * pa * pa), new Vector2(psz[i], psz[i]));
                    p.Fill();
                }
            };
            hero.Add(layer);
            string words = fx.kind == 1 ? (fx.jackpot ? "대박!" : "성공!") : fx.kind == 3 ? "하락 ▼" : fx.kind == 4 ? "방어!" : "실패";
            var stampBox = new VisualElement();
            stampBox.pickingMode = PickingMode.Ignore;
            stampBox.AddToClassList("enh-stamp-box");
            var stamp = new Label(words);
            stamp.AddToClassList("enh-stamp");
            stamp.AddToClassList("enh-stamp-" + fx.kind);       // 대박/성공/실패 색
            if (fx.jackpot) stamp.AddToClassList("enh-stamp-jack");
            stampBox.Add(stamp);
            var stampSub = new Label(fx.text ?? "");
            stampSub.AddToClassList("enh-stamp-sub");
            stampSub.AddToClassList("enh-stamp-sub-" + fx.kind); // 설명도 같은 색
            stampBox.Add(stampSub);
            VisualElement strip = null;
            Label stampSum = null;
            if (hasStrip)                                                          // 굴림 결과 줄
            {
                strip = new VisualElement();
                strip.AddToClassList("enh-strip");
                foreach (var outc in fx.strip)
                {
                    // Each outcome code gets a glyph and a matching enh-tk-{code} class. Codes
                    // without a mapping show a dash.
                    var tick = new Label(outc == 5 ? "방" : outc == 4 ? "★" : outc == 3 ? "▼" : outc == 1 ? "✓" : "−");
                    tick.AddToClassList("enh-tk");
                    tick.AddToClassList("enh-tk-" + outc);
                    strip.Add(tick);
                }
                stampBox.Add(strip);
                if (!string.IsNullOrEmpty(fx.summary))
                {
                    stampSum = new Label(fx.summary);
                    stampSum.AddToClassList("enh-sum");
                    stampBox.Add(stampSum);
                }
                stampBox.AddToClassList("enh-stamp-box-strip");
            }
            // The stamp is placed absolutely on the root and stays hidden until PlaceStamp can
            // measure its width.
            stampBox.style.position = Position.Absolute;
            stampBox.style.right = StyleKeyword.Auto; stampBox.style.bottom = StyleKeyword.Auto;
            stampBox.AddToClassList("enh-stamp-box-under");
            // Only one result stamp exists at a time. Replacing it here also lets EnhCharge remove
            // it later.
            _enhStamp?.RemoveFromHierarchy();                                     // 직전 연출의 도장은 지운다
            _enhStamp = stampBox;
            _root.Add(stampBox);
            stampBox.style.visibility = Visibility.Hidden;
            // 도장은 칸 바로 아래에 놓는다 — 폭이 잡힌 뒤에 보인다
            void PlaceStamp()
            {
                // The stamp is centred under the slot, 6 px below it. A slot centred at x 200 with
                // a stamp 120 wide gives left 140. Nothing happens until both elements are
                // attached and the width is known.
                if (hero.panel == null || stampBox.panel == null) return;
                float w = stampBox.resolvedStyle.width;
                if (float.IsNaN(w) || w <= 0f) return;
                var r = _root.WorldToLocal(hero.worldBound);
                stampBox.style.left = r.center.x - w * 0.5f;
                stampBox.style.top = r.yMax + 6f;
                stampBox.style.visibility = Visibility.Visible;
            }
            // The stamp is placed again whenever the slot's geometry changes, as well as on each
            // tick below.
            hero.RegisterCallback<GeometryChangedEvent>(_ => PlaceStamp());
            PlaceStamp();
            if (fx.jackpot || fx.kind == 1) hero.AddToClassList("enh-hero-hit");
            if (fx.kind == 3) hero.AddToClassList("enh-hero-hurt");
            IVisualElementScheduledItem job = null;
            job = stampBox.schedule.Execute(() =>
            {
                float ph = Time.realtimeSinceStartup - fx.at;
                // If the slot is gone, the tick stops. The stamp is removed only if it is still
                // the current one, so a newer stamp is left alone.
                if (hero.panel == null)
                {
                    job.Pause();
                    if (_enhStamp == stampBox) { stampBox.RemoveFromHierarchy(); _enhStamp = null; }
                    return;
                }
                PlaceStamp();
                layer.MarkDirtyRepaint();
                if (strip != null)                                                 // 굴림 칸을 하나씩 드러낸다
                {
                    for (int k = 0; k < strip.childCount; k++)
                        strip[k].style.opacity = ph >= 0.4f + k * 0.08f ? 1f : 0.15f;
                    if (stampSum != null) stampSum.style.opacity = ph >= 0.4f + strip.childCount * 0.08f ? 1f : 0f;
                }
                // At the end, the hit and hurt classes, the particle layer and the stamp are
                // removed before the bonus is fired.
                if (ph >= dur)
                {
                    job.Pause();
                    hero.RemoveFromClassList("enh-hero-hit");
                    hero.RemoveFromClassList("enh-hero-hurt");
                    layer.RemoveFromHierarchy();
                    stampBox.RemoveFromHierarchy();
                    if (_enhStamp == stampBox) _enhStamp = null;
                    FireBonus(fx);
                }
            }).Every(16);
        }

        /// <summary>강화 결과 연출이 끝난 뒤 보너스 룰렛을 한 번만 돌리고 알려준다.</summary>
        void FireBonus(EnhFx fx)
        {
            // bonusFired makes the roulette run at most once per result record, even though both
            // the early and the late paths of EnhFxDraw call this.
            if (fx == null || fx.bonus == null || fx.bonusFired) return;
            fx.bonusFired = true;
            var b = fx.bonus;
            // After a 200 ms delay, BonusRoulette runs with TellBonus as its completion callback.
            _root.schedule.Execute(() => BonusRoulette(b, () => TellBonus(b))).ExecuteLater(200);
        }

        /// <summary>방지권 상태의 한 줄 — 있으면 보유량과 토글, 없으면 채우는 법</summary>
        VisualElement GuardRow(int have, bool canBreak)
        {
            var row = new VisualElement();
            row.AddToClassList("enh-guard");
            var g = new ItemArt("tk_guard", 16f);
            g.style.marginRight = 5;
            row.Add(g);
            var t = new Label("파괴 방지권 " + have + "장");
            t.AddToClassList("enh-guard-t");
            row.Add(t);
            // The hint depends on whether the player holds any tickets and, if so, on whether this
            // enhance can break.
            var hint = new Label(have > 0 ? (canBreak ? "· 터질 때만 1장" : "· 지금은 안 터짐") : "· 파편 60개로 교환");
            hint.AddToClassList("enh-guard-s");
            row.Add(hint);
            _tip.Attach(row, have > 0 ? "켜 두면 강화가 터질 판에서만 1장을 써서 막습니다. 그 판은 그냥 실패로 끝납니다." : "상점 구매 칸에서 강화의 파편 60개로 바꿉니다. 파편은 강화가 터지면 나옵니다.");
            if (have > 0)
            {
                // The switch flips _enhGuard, stores it under the PlayerPrefs key "enhGuard" as 1
                // or 0, and rebuilds the sheet through OpenPickaxe.
                var sw = Switch(_enhGuard, () => { _enhGuard = !_enhGuard; PlayerPrefs.SetInt("enhGuard", _enhGuard ? 1 : 0); OpenPickaxe(); });
                sw.style.marginLeft = StyleKeyword.Auto;
                row.Add(sw);
            }
            return row;
        }
        /// <summary>글꼴 에셋의 글꼴 기능 옵션을 끈다.
        /// 뒤늦게 로드된 에셋도 잡도록 처음엔 2초마다 30번, 그 뒤로는 30초마다 다시 본다.</summary>
        void FontFeaturesOffSoon()
        {
            // Both schedules increment the same counter. The first runs every 2 s from 50 ms until
            // 30 scans are counted, ending near 58 s. The second starts at 60 s and repeats every
            // 30 s with no end.
            _fontOffScans = 0;
            _root.schedule.Execute(() => FontFeaturesOff()).StartingIn(50).Every(2000)
                .Until(() => _fontOffScans >= 30);
            _root.schedule.Execute(() => FontFeaturesOff()).StartingIn(60000).Every(30000);
        }
        void FontFeaturesOff()
        {
            _fontOffScans++;
            bool any = false;
            // Scans every loaded FontAsset and turns getFontFeatures off on any that still have it
            // on. Details are logged only when a snapshot directory is set.
            foreach (var f in Resources.FindObjectsOfTypeAll<FontAsset>())
            {
                if (f != null && f.getFontFeatures)
                {
                    if (_memSnapDir != null)
                        MemSnapLog("글꼴 에셋 " + f.name + " · " + f.atlasRenderMode + " · 샘플 " + f.faceInfo.pointSize + " · 여백 " + f.atlasPadding + " · " + f.atlasWidth + "x" + f.atlasHeight
                            + " · 다중 " + f.isMultiAtlasTexturesEnabled + " · " + f.atlasPopulationMode + " · 원본 " + (f.sourceFontFile != null ? f.sourceFontFile.name : "-"));
                    f.getFontFeatures = false;
                    any = true;
                }
            }
            // FontEngine.UnloadAllFontFaces runs only when at least one asset was changed.
            if (any) FontEngine.UnloadAllFontFaces();
        }

        // --- 제작 탭 (정제대·나누기·조합·제련) ------------------------------------

        void OpenForge() { OpenForgeAt(_forgeTab); }
        void OpenForgeHub() { OpenForgeAt(-1); }

        /// <summary>
        /// A tab value of −1 opens the hub list. Values 0 to 4 index ForgeTabNames and select a
        /// panel.
        /// </summary>
        void OpenForgeAt(int tab)
        {
            // 허브는 탭이 아니라 목록 — 조합의 방식 탭은 허브의 진입에서 바뀌지 않게 한다
            if (tab == 0) _combRecomb = false; else if (tab == 1) _combRecomb = true;
            // Moving to a different tab clears the fuse selection, so picks from one tab do not
            // carry into another.
            if (tab != _forgeTab) _fuseSel.Clear();
            _forgeTab = tab;
            OpenSheet(tab < 0 ? "조합" : ForgeTabNames[tab], null);
            // _reopen is set so a later rebuild returns to the hub or to the current tab.
            _reopen = tab < 0 ? OpenForgeHub : OpenForge;
            if (!_s.loaded) { _sheetBody.Add(HintRow("들어와야 볼 수 있습니다.")); return; }
            // The dots are in the order fuse, recombine, ore, ascend. Only the hub uses them.
            bool[] dot = { FuseLots().Count > 0, RecombReady(), OreLotsTotal() > 0, AscendReady() };
            switch (tab)
            {
                case 0: case 1: BuildFusePanel(); break;
                case 2: BuildOrePanel(); break;
                case 3: BuildAscendPanel(); break;
                case 4: BuildCraftPanel(); break;
                default: BuildForgeHub(dot); break;   // -1 — 각 탭으로 들어가는 목록
            }
        }

        void AddForgeTab(VisualElement tabs, string name, int tab, bool dot)
        {
            var wrap = new VisualElement();
            wrap.AddToClassList("tab-wrap");
            // Each button reopens the forge at its tab and is highlighted when that tab is
            // current. A dot element is appended next to it when requested.
            var b = new Button(() => OpenForgeAt(tab)) { text = name };
            b.AddToClassList("bag-tab");
            if (tab == _forgeTab) b.AddToClassList("bag-tab-on");
            wrap.Add(b);
            if (dot)
            {
                var d = new VisualElement();
                d.AddToClassList("tab-dot");
                wrap.Add(d);
            }
            tabs.Add(wrap);
        }

        /// <summary>허브 목록의 점 표시 — 나누기에 묶을 후보가 둘 이상인 등급이 있는지.</summary>
        bool RecombReady()
        {
            // Checks rarity indices 0 through 6 inclusive. It stops at the first index with at
            // least two fuse candidates.
            for (int i = 0; i <= 6; i++)
                if (FuseCandidates(i).Count >= 2) return true;
            return false;
        }

        /// <summary>떨어지는 재료(광석)마다 보유량과 굴림 묶음 수 — 등급 순.</summary>
        List<OreRow> OreFuseRows()
        {
            var rows = new List<OreRow>();
            // per is at least 1, so the division below cannot be by zero. lots is whole bundles
            // only: 25 ore with per 10 gives 2.
            int per = Math.Max(1, _s.fuseCount);
            foreach (var d in Items.All)
            {
                // Only materials with a positive drop value are listed. Rows are sorted by rarity
                // in ascending order.
                if (d.Kind != ItemKind.Material || d.drop <= 0f) continue;
                int n = BagCount(d.id);
                rows.Add(new OreRow { id = d.id, have = n, lots = n / per, rarity = (Rarity)d.rarity });
            }
            rows.Sort((a, b) => a.rarity.CompareTo(b.rarity));
            return rows;
        }

        /// <summary>
        /// Adds the bundle counts from OreFuseRows. Any positive total lights the ore dot.
        /// </summary>
        int OreLotsTotal() { int n = 0; foreach (var r in OreFuseRows()) n += r.lots; return n; }

        int BagCount(string id)
        {
            int n = 0;
            // Each stack counts as at least 1, even when its count is 0 or negative.
            foreach (var s in _s.bag) if (s != null && s.id == id) n += Math.Max(1, s.count);
            return n;
        }

        /// <summary>승격에 쓸 수 있는 신화 무기들 — 잠긴 것은 승격 제물로 오르지 않는다.</summary>
        List<int> MythicCandidates()
        {
            // Returns bag indexes, not item ids. Locked items are excluded.
            var idx = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var s = _s.bag[i];
                var d = s != null ? Items.Get(s.id) : null;
                if (d != null && d.Kind == ItemKind.Equip && Items.RarityOf(s.id) == Rarity.신화 && !s.@lock) idx.Add(i);
            }
            return idx;
        }
        /// <summary>
        /// Any one of three routes makes ascension ready. A need of 0 disables its route instead of
        /// making it always ready.
        /// </summary>
        bool AscendReady() => (_s.ascendNeed > 0 && MythicCandidates().Count >= _s.ascendNeed)
            || (_s.prismNeed > 0 && BagCount("prism") >= _s.prismNeed)
            || TaechoReady();

        /// <summary>태초 승격의 제물이 될 수 있는 아티팩트들 — 잠긴 것은 빠진다.</summary>
        List<int> ArtifactCandidates()
        {
            // Returns bag indexes of unlocked artifact-rarity equipment.
            var idx = new List<int>();
            for (int i = 0; i < _s.bag.Count; i++)
            {
                var s = _s.bag[i];
                var d = s != null ? Items.Get(s.id) : null;
                if (d != null && d.Kind == ItemKind.Equip && Items.RarityOf(s.id) == Rarity.아티팩트 && !s.@lock) idx.Add(i);
            }
            return idx;
        }
        /// <summary>
        /// Needs a positive artifact count, enough unlocked artifacts, and at least taechoOre of
        /// ore_moon.
        /// </summary>
        bool TaechoReady() => _s.taechoNeed > 0
                              && ArtifactCandidates().Count >= _s.taechoNeed
                              && BagCount("ore_moon") >= _s.taechoOre;
    }

    static class PainterEllipse
    {
        // 타원 하나를 경로에 더한다 — 가운데 c, 가로·세로 반지름 r. 네 개의 3차 곡선(κ≈0.5523)으로
        // 한 바퀴를 돌고 닫으며, 칠하기는 부른 쪽이 한다.
        public static void Ellipse(this Painter2D p, Vector2 c, Vector2 r)
        {
            // The constant is 4/3·(√2−1), which makes each cubic follow a quarter ellipse closely.
            // Since UI Toolkit's y axis points down, the path runs from the rightmost point
            // through the bottom, left and top, then back to the start.
            const float k = 0.5522848f;
            float ox = r.x * k, oy = r.y * k;
            p.MoveTo(new Vector2(c.x + r.x, c.y));
            p.BezierCurveTo(new Vector2(c.x + r.x, c.y + oy), new Vector2(c.x + ox, c.y + r.y), new Vector2(c.x, c.y + r.y));
            p.BezierCurveTo(new Vector2(c.x - ox, c.y + r.y), new Vector2(c.x - r.x, c.y + oy), new Vector2(c.x - r.x, c.y));
            p.BezierCurveTo(new Vector2(c.x - r.x, c.y - oy), new Vector2(c.x - ox, c.y - r.y), new Vector2(c.x, c.y - r.y));
            p.BezierCurveTo(new Vector2(c.x + ox, c.y - r.y), new Vector2(c.x + r.x, c.y - oy), new Vector2(c.x + r.x, c.y));
            p.ClosePath();
        }
    }
}
