/*
 * Plays a one-shot "shattered glass" effect over the chat window. A red vignette and growing
 * cracks go into the back layer, while a flash, white glass triangles, gold shards and smoke puffs
 * go into the over layer. A 16 ms scheduled tick computes every element's style from the real time
 * elapsed since the start. At 1.5 s the tick removes the over layer, clears the shared `_wow` and
 * `_wowJob` references, and hands off to a slower 50 ms tail on the back layer that keeps the
 * vignette alive.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ===== 연출 3 — 유리창 : 크랙 + 파편 + 붉은 비네트 + 연기 =====
        // 단발 애니메이션으로 처리(끝나면 파편 패인 제거)
        void MournGlass(VisualElement back, VisualElement over, VisualElement toast, VisualElement art)
        {
            // The same random source seeds the particles here and also drives the per-tick shake
            // jitter.
            var rnd = _mournRnd;
            // Minimum sizes keep the fallback centre reasonable when the root has not been laid
            // out yet and reports zero.
            float w = Mathf.Max(380f, _root.layout.width);
            float h = Mathf.Max(640f, _root.layout.height);

            // 가장자리 붉은 비네트
            var vig = new Vignette(new Color(0.16f, 0, 0), 0.8f);
            vig.AddToClassList("wow-veil");
            vig.style.opacity = 1f;
            vig.pickingMode = PickingMode.Ignore;
            back.Add(vig);
            // 유리에 뻗는 금. back 에 깔아 파편 뒤로
            var cracks = new Cracks(rnd);
            cracks.AddToClassList("wow-full");
            cracks.pickingMode = PickingMode.Ignore;
            back.Add(cracks);
            // 섬광(충격 순간 화면 플래시)
            var flash = new VisualElement();
            flash.AddToClassList("wow-flash");
            flash.style.backgroundColor = new Color(0.9f, 0.16f, 0.16f);
            flash.pickingMode = PickingMode.Ignore;
            over.Add(flash);

            // These are the counts of glass triangles, gold shards and smoke puffs; every parallel
            // array below is sized by one of them.
            const int gN = 26, sN = 20, mN = 7;
            var glass = new Tri[gN];
            var gv = new Vector2[gN];
            var gs = new float[gN];
            var g0 = new Vector2[gN];
            for (int i = 0; i < gN; i++)
            {
                var t = new Tri(3f + (float)rnd.NextDouble() * 6f,
                    new Color(1, 1, 1, 0.85f), new Color(0.47f, 0.51f, 0.59f));
                t.pickingMode = PickingMode.Ignore;
                over.Add(t);
                glass[i] = t;
                // Start offsets spread ±60 px horizontally and ±45 px vertically around the impact
                // centre.
                g0[i] = new Vector2((float)(rnd.NextDouble() - 0.5) * 120f, (float)(rnd.NextDouble() - 0.5) * 90f);
                // Vertical speed is always negative (−80 to −340 px/s), so every piece first flies
                // upward before the 350·k² term pulls it down.
                gv[i] = new Vector2((float)(rnd.NextDouble() - 0.5) * 300f, -80f - (float)rnd.NextDouble() * 260f);
                gs[i] = (float)(rnd.NextDouble() - 0.5) * 700f;
            }
            var shards = new Tri[sN];
            var sv = new Vector2[sN];
            var ss = new float[sN];
            var s0 = new Vector2[sN];
            const float sGold = 0.78f, sBrown = 0.31f;
            for (int i = 0; i < sN; i++)
            {
                var t = new Tri(5f + (float)rnd.NextDouble() * 9f,
                    new Color(sGold, 0.55f, 0.16f), new Color(sBrown, 0.2f, 0.08f));
                t.pickingMode = PickingMode.Ignore;
                over.Add(t);
                shards[i] = t;
                // Gold shards start within ±20 px of the centre but get wider and faster launches
                // than the glass pieces.
                s0[i] = new Vector2((float)(rnd.NextDouble() - 0.5) * 40f, (float)(rnd.NextDouble() - 0.5) * 40f);
                sv[i] = new Vector2((float)(rnd.NextDouble() - 0.5) * 420f, -150f - (float)rnd.NextDouble() * 260f);
                ss[i] = (float)(rnd.NextDouble() - 0.5) * 800f;
            }
            var smoke = new VisualElement[mN];
            var m0 = new Vector2[mN];
            var mv = new float[mN];
            var msz = new float[mN];
            var md = new float[mN];
            for (int i = 0; i < mN; i++)
            {
                var m = new VisualElement();
                m.AddToClassList("wow-smoke");
                m.pickingMode = PickingMode.Ignore;
                over.Add(m);
                smoke[i] = m;
                m0[i] = new Vector2((float)(rnd.NextDouble() - 0.5) * 60f, (float)(rnd.NextDouble() - 0.5) * 30f);
                mv[i] = (float)(rnd.NextDouble() - 0.5) * 40f;
                msz[i] = 14f + (float)rnd.NextDouble() * 18f;
                md[i] = (float)rnd.NextDouble() * 0.4f; // 연기가 피어나기 시작하는 지연
            }

            // `c` is captured by the tick, so reassigning it once layout exists moves every
            // particle, since each one is positioned relative to it.
            var c = new Vector2(w / 2f, h * 0.36f + 60f); // 폴백(아직 레이아웃 전일 때)
            bool placed = false;
            float t0 = Time.realtimeSinceStartup;
            // The handle is stored so other code holding `_wowJob` can stop this animation.
            _wowJob = over.schedule.Execute(() =>
            {
                float k = Time.realtimeSinceStartup - t0;
                // 레이아웃이 잡힌 첫 프레임에 중심 = art 중심 — 없으면 토스트 중심
                if (!placed && toast.layout.width > 0)
                {
                    // This runs only once, gated by `placed`; `RootCenterOf` gives the centre in
                    // root coordinates, so particle left and top values line up with the root.
                    c = (art != null && art.layout.width > 0) ? RootCenterOf(art) : RootCenterOf(toast);
                    cracks.Center = c;
                    placed = true;
                }
                // 붉은 비네트 — 처음부터 짙게 깔리고 0.3 까지 서서히 옅어짐
                vig.style.opacity = Mathf.Max(0.3f, 1f - k * 0.3f);
                // 섬광은 처음 0.18초 동안 잠깐 터지고 사라짐
                flash.style.opacity = Mathf.Max(0f, (0.18f - k) / 0.18f * 0.6f);
                // 금은 0.35초에 걸쳐 끝까지 뻗음
                cracks.Grow = Mathf.Min(1f, k / 0.35f);
                // 흔들림 — 0.5초 동안 점점 약해지고, 그 뒤엔 제자리로
                if (k < 0.5f)
                {
                    // Amplitude falls linearly from 10 px to 0, for example 5 px at k = 0.25 s,
                    // and the offset is drawn uniformly in ±amp each tick.
                    float amp = (0.5f - k) / 0.5f * 10f;
                    _root.style.translate = new Translate((float)(rnd.NextDouble() - 0.5) * 2 * amp, (float)(rnd.NextDouble() - 0.5) * 2 * amp);
                }
                else _root.style.translate = new Translate(0, 0);
                // 유리 파편(흰 반투)
                float l = 1.5f;
                // Glass fades out by 1.2 s, before the 1.5 s end.
                for (int i = 0; i < gN; i++)
                {
                    float a = Mathf.Max(0f, 1f - k / 1.2f);
                    glass[i].style.left = c.x + g0[i].x + gv[i].x * k;
                    // Top grows downward, so 350·k² acts as gravity; for vy = −200 at k = 0.5 the
                    // result is −100 + 87.5, which leaves the piece 12.5 px above its start.
                    glass[i].style.top = c.y + g0[i].y + gv[i].y * k + 350f * k * k;
                    glass[i].style.rotate = new Rotate(new Angle(gs[i] * k));
                    glass[i].style.opacity = a;
                }
                // 금빛 파편 — 날아가며 회전
                for (int i = 0; i < sN; i++)
                {
                    // Shards stay visible a little longer than glass, fading out by 1.4 s.
                    float a = Mathf.Max(0f, 1f - k / 1.4f);
                    shards[i].style.left = c.x + s0[i].x + sv[i].x * k;
                    shards[i].style.top = c.y + s0[i].y + sv[i].y * k + 350f * k * k;
                    shards[i].style.rotate = new Rotate(new Angle(ss[i] * k));
                    shards[i].style.opacity = a;
                }
                // 피어오르는 연기(파티클 느낌)
                for (int i = 0; i < mN; i++)
                {
                    float t = k - md[i];
                    // Each puff stays hidden until its own random delay has passed.
                    if (t < 0f) { smoke[i].style.opacity = 0f; continue; }
                    float r = msz[i] + t * 30f;
                    smoke[i].style.width = smoke[i].style.height = r * 2f;
                    smoke[i].style.borderTopLeftRadius = smoke[i].style.borderTopRightRadius =
                    smoke[i].style.borderBottomLeftRadius = smoke[i].style.borderBottomRightRadius = r;
                    // Subtracting `r` keeps the growing circle centred on its drift point instead
                    // of its top-left corner.
                    smoke[i].style.left = c.x + m0[i].x + mv[i] * t - r;
                    smoke[i].style.top = c.y + m0[i].y - 60f * t - r;
                    // Opacity starts at 0.45 and would reach 0 at t = 1.5 s, so late puffs are
                    // still faint when the layer is removed.
                    smoke[i].style.opacity = Mathf.Max(0f, 0.45f - t * 0.3f);
                }
                if (k >= l)
                {
                    over.RemoveFromHierarchy();
                    // `_wow` is cleared only if it still refers to this layer, so a newer effect
                    // assigned in the meantime is left alone.
                    if (_wow == over) _wow = null;
                    _wowJob = null;
                    // 파편(over)만 걷히고, 비네트는 3초가 될 때까지 옅어지다 멈춤.
                    // 패널이 사라지면 바로 중단(50ms 간격)
                    IVisualElementScheduledItem tail = null;
                    // `b0` equals the original start time, so the tail's elapsed value continues
                    // from k without restarting the fade.
                    float b0 = Time.realtimeSinceStartup - k;
                    // `tail` is declared first so the callback can capture it and pause itself.
                    tail = back.schedule.Execute(() =>
                    {
                        if (back.panel == null) { tail.Pause(); return; }
                        float a = Time.realtimeSinceStartup - b0;
                        // With a floor of 0.3 the fade bottoms out at a ≈ 2.33 s, so the last
                        // stretch before the 3 s stop only re-applies 0.3.
                        vig.style.opacity = Mathf.Max(0.3f, 1f - a * 0.3f); // 0.3 까지 옅게
                        if (a > 3f) tail.Pause();
                    }).Every(50);
                    // The tail replaces the finished job as the current handle.
                    _wowJob = tail;
                }
            }).Every(16);
        }
    }
}
