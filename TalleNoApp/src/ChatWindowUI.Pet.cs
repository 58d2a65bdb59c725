/*
 * Runs one frame of the rock-smash pet hatch on a real-time clock: three pickaxe hits, the rock
 * shattering, an egg that cracks and glows, then the pet, an info plate and buttons. Every event
 * fires once, when the previous frame's stage time `pvNow` was below its moment and the current
 * `now` has reached it. Chips, dust, sparks and shakes are queued into shared lists each frame.
 * The background and top canvases are repainted at the end of each frame, or early while the
 * reveal waits for the server result `res`.
 */
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>광석 바위 부화 연출: 곡괭이 타격 × 3 → 바위 쪼개짐 → 알 → 금/빛 → 펫</summary>
        private sealed partial class HatchStage
        {
            internal void Pump()
            {
                // With no panel the overlay is gone, so the stage ends instead of styling detached
                // elements.
                if (over.panel == null) { Finish(); return; }
                // dt is capped at 0.05 s so a long frame stall during a hitstop adds at most 0.05
                // s to `t0`.
                float tr = Time.realtimeSinceStartup; float dt = Mathf.Min(0.05f, tr - lastReal); lastReal = tr;
                // Pushing `t0` forward by the frame's dt keeps `now` frozen, so all stage events
                // pause for the hitstop while real time runs on.
                if (tr < stopUntil) t0 += dt; // 히트스톱 시간은 스테이지 시계에 더하지 않음
                float pvNow = now; now = tr - t0;
                // Adding `wait` to the threshold keeps the condition true once it is met, because
                // `wait` then grows by exactly the time `now` gains. `wait` measures how long the
                // stage has idled for a missing result; after 6 s of that it gives up and
                // finishes.
                if (res == null && now >= TC2 + 0.45f + wait) // 2번째 틱(알 울림) 뒤인데도 답이 없으면 대기
                {
                    wait += now - pvNow;
                    if (wait > 6f) { Finish(); return; }
                }
                float lx, ly;
                { var r = over.layout; lx = r.width; ly = r.height; }
                // Before the first layout pass the width is 0, so nothing is placed or drawn this
                // frame.
                if (lx <= 0) return;
                // The rock, egg and pet all centre on `cx` and on `cy` at 60% of the height; every
                // later offset is relative to this point.
                float cx = lx / 2, cy = ly * 0.6f;
                // Rock top-left corner. Hit points are converted into rock-local coordinates from
                // it when carving.
                float rx0 = cx - BW / 2, ry0 = cy - BH / 2 - 6;

                // 배경 — 흔들림은 스테이지 전체의 translate 로 건다.
                // 화면 전체 너비를 채우되 위로 넘치게 키우고, 이미지 아래쪽을 바위 아래쪽에 맞춘다.
                {
                    // 24 px of overflow on each side keeps the shaken stage from showing bare
                    // edges.
                    float BGW = lx + 48;
                    // The height follows the texture's aspect ratio, with 1.5 used when no texture
                    // is set.
                    float BGH = BGW * (bgT != null ? (float)bgT.height / bgT.width : 1.5f);
                    bg.style.left = -24; bg.style.width = BGW; bg.style.height = BGH;
                    // Puts the point 77% down the image 12 px above the rock's bottom edge,
                    // whatever the image height.
                    bg.style.top = cy + BH / 2 - 12 - 0.77f * BGH;
                    // 빛이 새어 나오는 단계에서 배경이 어두워짐
                    bg.style.unityBackgroundImageTintColor = Color.Lerp(new Color(0.8f, 0.8f, 0.8f), new Color(0.50f, 0.50f, 0.52f), Ramp(now, TGlow, 0.6f));
                }

                // 바위
                rock.style.left = rx0; rock.style.top = ry0; rock.style.width = BW; rock.style.height = BH;
                // `cr` is the eased crumble progress over 0.45 s. The shadow shrinks from 96% of
                // the rock's width to 96 px, thins from 22 to 14 px and rises 12 px.
                float cr = Ease(Ramp(now, TCrumble, 0.45f));
                float rsW = Mathf.Lerp(BW * 0.96f, 96, cr), rsH = Mathf.Lerp(22, 14, cr), rsT = Mathf.Lerp(0, 12, cr);
                rockShadow.style.left = cx - rsW / 2; rockShadow.style.top = cy + BH / 2 - 11 - rsH / 2 - rsT; // 위로 갈수록 그림자도 옅어짐
                rockShadow.style.width = rsW; rockShadow.style.height = rsH;
                rockShadow.style.backgroundColor = new Color(0, 0, 0, Mathf.Lerp(0.45f, 0.38f, cr));
                // A radius of 11, half the starting height of 22, makes the shadow a pill shape.
                rockShadow.style.borderTopLeftRadius = rockShadow.style.borderTopRightRadius = rockShadow.style.borderBottomLeftRadius = rockShadow.style.borderBottomRightRadius = 11;
                // 펫이 공개되면 그림자도 서서히 사라짐
                rockShadow.style.opacity = 1f - Ramp(now, RevealAt(), 0.3f);
                // Centres a 240 px caption 64 px above the bottom.
                cap.style.top = ly - 64; cap.style.left = (lx - 240) / 2; cap.style.right = StyleKeyword.Auto;

                // 곡괭이 — 타격 구간에만 보임
                pick.style.display = DisplayStyle.None;
                // 세 번의 타격 — 마지막 타격이 가장 세다
                for (int k = 0; k < 3; k++)
                {
                    // Hit `k` shows the pick from `t1`, which is `upFor[k]` plus a 0.08 s strike
                    // before the hit, until `t2`, 0.22 s after it.
                    float hit = hitAt[k];
                    float t1 = hit - upFor[k] - 0.08f, t2 = hit + 0.22f;
                    bool bigP = k == 2;
                    // Runs once per hit. It carves a crater (radius 44 on the last hit, 32
                    // otherwise) and spawns 12 chips, 7 dust puffs and 16 sparks.
                    if (pvNow < hit && now >= hit)
                    {
                        Vector2 p = new Vector2(cx, cy) + tgt[k];
                        CarveRock(p.x - rx0, p.y - ry0, bigP ? 44 : 32);
                        for (int i = 0; i < 12; i++)
                        {
                            float an = Rand01() * 6.283f, sp = 80 + Rand01() * 220;
                            // Chip speed is 80–300 in a random direction, with vertical speed
                            // scaled by 0.6 and lifted by 160. Every fifth chip (i = 0, 5, 10)
                            // gets the blue colour and the rest are grey-brown.
                            chips.Add((p.x, p.y, Mathf.Cos(an) * sp, Mathf.Sin(an) * sp * 0.6f - 160f, now, 3 + Rand01() * 4f, RandCentered() * 14,
                                (i % 5 == 0 ? new Color(0.23f, 0.56f, 0.91f) : new Color(0.54f + Rand01() * 0.1f, 0.51f + Rand01() * 0.08f, 0.48f + Rand01() * 0.06f))));
                        }
                        for (int i = 0; i < 7; i++) dust.Add((p.x + RandCentered() * 20, p.y, RandCentered() * 60f, -15 - Rand01() * 30, now, 8 + Rand01() * 8));
                        // 불꽃 입자: 세 개 중 하나는 흰색
                        for (int i = 0; i < 16; i++)
                            Emit(p.x, p.y, RandCentered() * 440, -(60f + Rand01() * 240), 0.35f + Rand01() * 0.3f,
                                i % 3 == 0 ? Color.white : new Color(1f, 0.85f + Rand01() * 0.1f, 0.45f), 1.4f + Rand01() * 1.6f, 700f);
                        // Shake strength is 5 on the last hit and 3 on the others, each lasting
                        // 0.2 s.
                        shakes.Add((bigP ? 5 : 3f, now, 0.2f));
                        // `stopUntil` is set on the real clock, so the pause takes place in real
                        // time.
                        stopUntil = tr + (bigP ? 0.08f : 0.05f); // 타격 순간 화면이 잠깐 멈춤(히트스톱)
                    }
                    // The pick is hidden once the rock has crumbled, even inside a swing window.
                    if (now >= t1 && now <= t2 && !rocksDown)
                    {
                        Vector2 p = new Vector2(cx, cy) + tgt[k] + new Vector2(50, 32);
                        float rest = bigP ? 80f : 60f;
                        float ang;
                        // Three phases. The windup eases from 10° to the rest angle (80° on the
                        // last hit, 60° otherwise) at 1.4× speed, so it reaches the rest angle at
                        // about 71% of the windup. The last hit then trembles ±2° after 70%.
                        if (now < hit - 0.08f)
                        {
                            float t = Ramp(now, t1, upFor[k]);
                            ang = Mathf.Lerp(10f, rest, Ease(Mathf.Min(1f, t * 1.4f))) + (bigP && t > 0.7f ? Mathf.Sin(now * 60f) * 2 : 0);
                        }
                        else if (now < hit)
                        {
                            ang = Mathf.Lerp(rest, 0, (now - (hit - 0.08f)) / 0.08f); // 내려찍기(임팩트)
                        }
                        else
                        {
                            ang = Mathf.Lerp(0, 18, Ease((now - hit) / 0.22f));      // 되튐
                        }
                        pick.style.display = DisplayStyle.Flex;
                        pick.style.left = p.x - 60f; pick.style.top = p.y - 62; pick.style.rotate = new Rotate(ang);
                        // The fade starts 0.14 s after the hit and lasts 0.08 s, reaching 0
                        // exactly at `t2`.
                        pick.style.opacity = now > hit + 0.14f ? 1f - (now - hit - 0.14f) / 0.08f : 1f;
                    }
                }
                // 타격 횟수
                int hits = 0;
                // Counts the hits landed so far for the "n / 3" caption.
                for (int k = 0; k < 3; k++) if (now >= hitAt[k]) hits++;

                // 광석 바위가 쪼개짐 → 파편·가루
                if (!rocksDown && now >= TCrumble)
                {
                    // The flag makes this run once, and it also stops the pick from showing.
                    rocksDown = true;
                    ShatterRock(rx0, ry0);
                    for (int i = 0; i < 24; i++)
                    {
                        float an = Rand01() * 6.283f, sp = 100 + Rand01() * 240;
                        chips.Add((cx + RandCentered() * 150, cy + RandCentered() * 130,
                            Mathf.Cos(an) * sp, Mathf.Sin(an) * sp * 0.6f - 150f, now, 4 + Rand01() * 5f, RandCentered() * 14,
                            new Color(0.50f + Rand01() * 0.12f, 0.47f + Rand01() * 0.10f, 0.44f + Rand01() * 0.08f)));
                    }
                    // Dust is spread wider and lower than on the hits, together with a 0.35 s
                    // shake of strength 5.
                    for (int i = 0; i < 12; i++) dust.Add((cx + RandCentered() * 180, cy + 40 + RandCentered() * 60f, RandCentered() * 80, -10 - Rand01() * 30, now, 14 + Rand01() * 12));
                    shakes.Add((5f, now, 0.35f));
                }
                // 쪼개짐 조각들 — 사방으로 퍼지며 떨어지고 서서히 사라진다
                if (rockShards.Count > 0)
                {
                    float u = now - TCrumble;
                    foreach (var kv in rockShards)
                    {
                        // Each shard flies out along its angle `Item4`, from 30 to 220 px over 0.8
                        // s. It fades between 0.45 and 0.9 s, and the `520*u*u` term pulls it
                        // downward like gravity.
                        float d = 30 + 190 * Ease(Ramp(u, 0, 0.8f));
                        float fa = 1 - Ramp(u, 0.45f, 0.45f);
                        kv.Item1.style.opacity = fa;
                        kv.Item1.style.display = fa > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                        kv.Item1.style.translate = new Translate(Mathf.Cos(kv.Item4) * d, Mathf.Sin(kv.Item4) * d * 0.6f + 520 * u * u);
                        // Spin grows with time and the shard's angle; 57.29578 converts radians to
                        // degrees.
                        kv.Item1.style.rotate = new Rotate(kv.Item4 * 2 * u * 57.29578f);
                    }
                    // Past 1 s every shard is fully faded, so both the elements and the list are
                    // dropped and this block stops running.
                    if (u > 1.0f) { shardBox.Clear(); rockShards.Clear(); } // 사라지고 정리
                }
                // A second, smaller dust puff and shake 0.32 s after the crumble, low at `cy +
                // 100`.
                if (pvNow < TCrumble + 0.32f && now >= TCrumble + 0.32f)
                {
                    for (int i = 0; i < 8; i++) dust.Add((cx + RandCentered() * 70, cy + 56 + 44, RandCentered() * 90, -8 - Rand01() * 14, now, 8 + Rand01() * 8));
                    shakes.Add((2.5f, now, 0.15f));
                }
                // 첫 번째 울림: 알에 금이 감
                if (pvNow < TC1 && now >= TC1)
                {
                    // The crack texture is optional, and the egg keeps its current image without
                    // it.
                    if (crackT != null) egg.style.backgroundImage = new StyleBackground(crackT);
                    for (int i = 0; i < 10; i++) Emit(cx + RandCentered() * 30, cy + 34, RandCentered() * 180, -(40 + Rand01() * 120), 0.6f, Color.Lerp(RarityColor(), Color.white, 0.5f), 2f, 300f);
                    shakes.Add((2f, now, 0.15f));
                }
                if (pvNow < TC2 && now >= TC2)
                {
                    // The second crack repeats the first with more particles and a stronger shake.
                    for (int i = 0; i < 16; i++) Emit(cx + RandCentered() * 30, cy + 34, RandCentered() * 240, -(50 + Rand01() * 160), 0.6f, Color.Lerp(RarityColor(), Color.white, 0.5f), 2.2f, 300f);
                    shakes.Add((3f, now, 0.2f));
                }
                // 빛 입자가 사방에서 알 쪽으로 빨려 들어감
                if (!host.Simple && now >= TC1 && !revealed && Rand01() < 0.6f)
                {
                    // Each particle starts 150–240 px from the centre. Its velocity is the
                    // distance divided by its lifetime and gravity is 0, so it reaches the centre
                    // exactly when it expires.
                    float an2 = Rand01() * 6.283f, start = 150 + Rand01() * 90, ltime = 0.42f + Rand01() * 0.12f;
                    float ox = cx + Mathf.Cos(an2) * start, oy = cy + Mathf.Sin(an2) * start;
                    Emit(ox, oy, (cx - ox) / ltime, (cy - oy) / ltime, ltime, Color.Lerp(GlowColor(now), Color.white, 0.4f), 1.6f + Rand01() * 1.6f, 0f);
                }

                // The wobble amplitude grows from 0 to 3° across TC1→reveal, but only shows after
                // TGlow.
                if (!revealed)
                {
                    // 빛이 새는 단계에서는 시간이 갈수록 알이 더 세게 떨리고 맥박치듯 커졌다 작아짐
                    float ang = now > TGlow ? Mathf.Sin(now * 30f) * 3f * Ramp(now, TC1, RevealAt() - TC1) : 0;
                    // The pulse frequency rises from 6 toward 16 as the
                    // reveal nears.
                    float sc = now > TGlow ? 1f + 0.03f * Mathf.Sin(now * (6f + 10f * Ramp(now, TGlow, RevealAt() - TGlow))) : 1;
                    egg.style.left = cx - 59; egg.style.top = cy - 62 + CrumbleDrop(now);
                    egg.style.rotate = new Rotate(ang);
                    // Width scales by `2 - sc` while height scales by `sc`, so the egg squashes
                    // and stretches rather than just growing. For example, sc = 1.03 gives 0.97 ×
                    // 1.03.
                    egg.style.scale = new Scale(new Vector2(2f - sc, sc));
                    // 공개 직전 알이 액센트색으로 은은하게 물듦
                    egg.style.unityBackgroundImageTintColor = now > TGlow ? Color.Lerp(Color.white, Color.Lerp(RarityColor(), Color.white, 0.55f), 0.35f * Ramp(now, TGlow, 0.6f)) : Color.white;
                }

                // Once the reveal time passes with no result and `wait` is above 0.3 s, the
                // caption changes to an ellipsis.
                cap.text = now < TCrumble ? "광석 바위 속에 뭔가 있다…  " + hits + " / 3"
                    : now < TGlow ? "알이다!"
                    : now < RevealAt() ? (res == null && wait > 0.3f ? "…" : "빛이 새어 나온다…")
                    : "";
                // An empty caption is hidden by opacity rather than removed, so its layout stays
                // put.
                cap.style.opacity = cap.text.Length > 0 ? 1f : 0f;

                if (now >= RevealAt()) // 펫 공개
                {
                    // Repaints the canvases so particles keep moving, but returns before the pet
                    // setup and the stage shake.
                    if (res == null) // 답이 오지 않음
                    {
                        cvBack.MarkDirtyRepaint(); cvTop.MarkDirtyRepaint(); return;
                    }
                    if (!revealed)
                    {
                        // Everything inside this block runs once: it builds the pet art, the
                        // plate, the optional banner and the buttons.
                        revealed = true;
                        egg.style.display = DisplayStyle.None; // 알 대신 펫이 등장
                        Color rc = RarityColor();
                        var pp = res.pet;
                        for (int i = 0; i < 16; i++) Emit(cx, cy + 40, RandCentered() * 340, -(80 + Rand01() * 220), 0.9f, new Color(0.86f, 0.88f, 0.93f), 2.5f + Rand01() * 2.5f, 900f);
                        bool hi = pp.r >= 5;
                        // Rarity 5 and up gets many more, faster particles with weaker gravity.
                        // For example, r = 5 gives 120 + 80 = 200 particles, and r = 3 gives 24 +
                        // 30 = 54.
                        int cnt = hi ? 120 + pp.r * 16 : 24 + pp.r * 10; // 높은 등급은 더 많이, 더 넓게 흩뿌림
                        for (int i = 0; i < cnt; i++)
                            Emit(cx, cy, RandCentered() * (hi ? 900 : 460), RandCentered() * (hi ? 900 : 460) - 40, 0.55f + Rand01() * (hi ? .9f : .5f),
                                i % 2 == 0 ? Color.white : Color.Lerp(rc, Color.white, 0.35f), 1.5f + Rand01() * (hi ? 3f : 2f), hi ? 120 : 240);
                        if (hi) confettiUntil = now + 3.2f;
                        shakes.Add((hi ? 7f : 4f, now, 0.35f));
                        var ptxt = PetTexBig(pp.sp);
                        petArt.style.display = DisplayStyle.Flex; petArt.style.width = 116; petArt.style.height = 116;
                        // 펫 큰 스프라이트
                        if (ptxt != null) { petArt.style.backgroundImage = new StyleBackground(ptxt); petArt.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain); }
                        // The pivot sits near the pet's feet, so the pop and breathing scale from
                        // the ground.
                        petArt.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(88));

                        plate.Clear(); plate.style.display = DisplayStyle.Flex;
                        // 펫 정보 플레이트 — 등장 순서: 펫 안착 → 플레이트 미끄러짐 → 버튼
                        plate.style.backgroundColor = Color.Lerp(NcDark, rc, 0.2f);
                        plate.style.borderTopColor = plate.style.borderBottomColor = plate.style.borderLeftColor = plate.style.borderRightColor = rc;
                        var namerow = new VisualElement(); namerow.style.flexDirection = FlexDirection.Row; namerow.style.alignItems = Align.Center; namerow.style.justifyContent = Justify.Center;
                        var nln = new Label(pp.name); nln.AddToClassList("hatch-name"); nln.style.color = rc; namerow.Add(nln);
                        // The index is clamped to 0–7 so an out-of-range rarity still finds a
                        // label.
                        var nlr = new Label(PetRarNames[Mathf.Clamp(pp.r, 0, 7)]); nlr.AddToClassList("forge-tag");
                        nlr.style.backgroundColor = rc;
                        nlr.style.color = pp.r == 6 ? new Color(0.12f, 0.14f, 0.18f) : Color.white; // 전설(금) 배지는 어두운 글씨
                        // Rarity 7 and up hands both the tag and the name to the host's
                        // special-rarity styling.
                        if (pp.r >= 7) host.RarityBg(nlr, Rarity.스페셜); namerow.Add(nlr);
                        if (pp.r >= 7) host.NameColor(nln, Rarity.스페셜);
                        plate.Add(namerow);
                        var skl = new Label(PetEffRich(pp)); skl.AddToClassList("hatch-skill"); plate.Add(skl);
                        // The level cap comes from the host's pet state and falls back to 10 when
                        // there is none.
                        var sub = new Label("Lv.1" + " · 먹이로 Lv." + (host._s.pet != null ? host._s.pet.lvMax : 10) + " 까지 · 최대 +" + PetPvMax(pp).ToString("0.#") + pp.unit + PetOffNote(pp)); sub.AddToClassList("hatch-sub");
                        plate.Add(sub);
                        // 슈퍼/얼티밋: 펫 등장 위에 임팩트 배너
                        if (pp.r >= 5)
                        {
                            banner.style.display = DisplayStyle.Flex;
                            banner.text = PetRarNames[Mathf.Clamp(pp.r, 0, 7)] + "!";
                            banner.style.color = pp.r >= 7 ? Color.white : rc;
                            // Starts the 0.7 s decaying extra shake that is applied further down
                            // each frame.
                            shakeUntil = now + 0.7f;
                        }

                        btnRow.Clear(); btnRow.style.display = DisplayStyle.Flex;
                        btnRow.style.alignItems = Align.Center;

                        // The uid is copied to a local before the button's lambda captures it.
                        string puid = pp.u;
                        // The stage stops before the equip action runs. The pet sheet opens
                        // through the `host.Act` callback.
                        var eqBtn = new Button(() => { Finish(); host.Act(() => host._chat.PetEquip(puid), () => host.OpenPetSheet()); });
                        // The label depends on whether the host's pet mode is "own".
                        eqBtn.text = (host._s.pet != null && host._s.pet.mode == "own") ? "대표로" : "데리고 다니기";
                        eqBtn.AddToClassList("reel-skip"); eqBtn.style.marginTop = 0; eqBtn.style.marginRight = 6; btnRow.Add(eqBtn);
                        var closeBtn = new Button(() => Finish());
                        closeBtn.text = "닫기";
                        closeBtn.AddToClassList("reel-skip"); closeBtn.AddToClassList("reel-skip-close");
                        closeBtn.style.marginTop = 0; closeBtn.style.marginLeft = 6;
                        closeBtn.style.height = 30; // 같은 줄의 .reel-skip(30px)과 맞춤 — 한쪽만 밀리지 않게
                        btnRow.Add(closeBtn);
                    }
                    // 펫이 알에서 튀어나와 자리잡음
                    float et = now - RevealAt();
                    // The pet rises 40 px into place over 0.32 s and fades in over 0.18 s.
                    float aR = Mathf.Clamp01(et / 0.32f), aT = Ease(aR);
                    // A sine bump scales the pet up to 1.35 at 0.225 s and back to 1 at 0.45 s.
                    float pf = et < 0.45f ? 1 + 0.35f * Mathf.Sin(Mathf.Clamp01(et / 0.45f) * 3.1415927f) : 1f; // 등장하며 들썩
                    // After 0.5 s the pet breathes ±3%, with the height scaled by `2 - fb` so the
                    // squash keeps its area.
                    float fb = 1 + 0.03f * Mathf.Sin(Mathf.Max(0, et - 0.5f) * 4.2f); // 이후 숨쉬듯 들썩
                    petArt.style.left = cx - 58; petArt.style.top = cy - 70 + (1 - aT) * 40; petArt.style.scale = new Scale(new Vector2(pf * fb, pf * (2f - fb))); petArt.style.opacity = Mathf.Clamp01(et / 0.18f);
                    // 플레이트 등장
                    float pr = Ease(Mathf.Clamp01((et - 0.22f) / 0.35f));
                    plate.style.left = cx - 118; plate.style.top = cy + 56 + (1 - pr) * 18; plate.style.opacity = pr;
                    // 버튼 — 플레이트와 겹치지 않도록 아래쪽에 둠
                    btnRow.style.top = cy + 172;
                    // The buttons fade in last, from 0.5 to 0.8 s.
                    btnRow.style.opacity = Ease(Mathf.Clamp01((et - 0.5f) / 0.3f));
                    if (banner.style.display == DisplayStyle.Flex)
                    {
                        // The banner drops 26 px into place while fading in over 0.4 s.
                        float bt = Ease(Mathf.Clamp01(et / 0.4f));
                        banner.style.top = cy - 180 - (1 - bt) * 26; banner.style.opacity = bt;
                        // The scale pulses ±6%, plus a burst that starts at +0.5 and decays to 0
                        // by 0.35 s.
                        float bs = 1 + 0.06f * Mathf.Sin(et * 4.4f) + (et < 0.35f ? 0.5f * (1 - et / 0.35f) : 0); // 등장 시 크게 튀었다가 줄어듦
                        banner.style.scale = new Scale(new Vector2(bs, bs));
                        // Rarity 7 and up makes the banner cycle through the glow colour each
                        // frame.
                        if (PetRarity() >= 7) banner.style.color = GlowColor(now);
                    }
                    // 슈퍼/얼티밋 폭죽
                    if (now < confettiUntil && Rand01() < 0.85f)
                    {
                        // Confetti spawns at a random x just above the top edge and falls slowly
                        // under a gravity of 26.
                        float x = Rand01() * lx;
                        Color c = Rand01() < 0.5f ? Color.white : Color.Lerp(GlowColor(now), Color.white, 0.25f);
                        Emit(x, -8, RandCentered() * 26, 60f + Rand01() * 70, 1.9f + Rand01() * .8f, c, 1.4f + Rand01() * 2.2f, 26);
                    }
                    // Each frame adds a short 0.05 s shake whose strength falls linearly from 10
                    // to 0 across the 0.7 s window.
                    if (now < shakeUntil) shakes.Add((10f * (shakeUntil - now) / .7f, now, 0.05f));
                }

                // 겹친 흔들림은 평균내지 않고 그중 가장 센 것을 씀
                float sh = 0;
                // Each shake decays linearly over its own duration. For example, (5, born 1.0 s,
                // 0.2 s) at now = 1.1 gives st = 0.5 and strength 2.5. Shakes not yet started or
                // already expired add nothing.
                foreach (var s in shakes) { float st = (now - s.Item2) / s.Item3; if (st >= 0 && st < 1) sh = sh > s.Item1 * (1 - st) ? sh : s.Item1 * (1 - st); }
                // 리스트가 무한히 커지지 않도록 오래된 흔들림을 버림
                if (shakes.Count > 40) shakes.RemoveRange(0, shakes.Count - 40);
                // The offset is a random jitter each frame scaled by the strongest current shake,
                // and it is 0 when none is active.
                stage.style.translate = new Translate(RandCentered() * 2 * sh, RandCentered() * 2 * sh);
                cvBack.MarkDirtyRepaint(); cvTop.MarkDirtyRepaint();
            }
        }
    }
}
