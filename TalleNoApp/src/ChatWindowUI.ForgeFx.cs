/*
 * Builds the forge sheet's three upgrade boxes and plays the anvil effect overlay that wraps forge
 * requests. BuildAscendPanel reads counts and chances from _s and the bag, shows slots, gauges and
 * buttons, and each button hands off to AscendPop, TaechoPop or PrismPop. ForgeFx builds the
 * overlay, stores it in _gacha as a one-at-a-time lock, and gives all its elements and timing
 * values to a ForgeFxScope that ticks every 16 ms. While that overlay exists, ForgeFxTake holds an
 * incoming result in the _forge* fields instead of running it, and ForgeFx clears those fields
 * before each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // ==================== 승급 ====================
        void BuildAscendPanel()
        {
            // Mathf.Max keeps need at least 1, so a zero or negative setting still draws one slot.
            // cands holds bag indices in bag order, read as _s.bag[cands[i]].
            int need = Mathf.Max(1, _s.ascendNeed);
            var cands = MythicCandidates();

            // ── ① 아티팩트 승급 — 신화 → 아티팩트 1
            var a = new VisualElement();
            a.AddToClassList("forge-box");
            // The failure suffix appears only when ascendFail is above zero, next to the current
            // chance formatted by Pct.
            var a1 = ForgeSec("아티팩트 승급", $"신화 {need}개 → 아티팩트 · 성공 {Pct(_s.ascendChance)}{(_s.ascendFail > 0 ? $" (실패 {_s.ascendFail}번 → 올랐음)" : "")}");
            a1.style.marginTop = 0; a.Add(a1);
            var pick = new VisualElement(); pick.AddToClassList("fuse-picks");
            for (int i = 0; i < need; i++)     // 아직 모자라면 빈 칸
            {
                // Slots beyond the candidate list get null. With need 3 and two candidates, slot 2
                // is null and gets the fuse-pick-empty class below.
                var m = i < cands.Count ? _s.bag[cands[i]] : null;
                // The last argument is true only for an ungraded item whose id Items.CanAppraise
                // accepts. A null item passes false.
                var ci = MakeCell(m?.id, null, 0, 22, m?.plus ?? 0, m != null && !m.graded && Items.CanAppraise(m.id));
                ci.AddToClassList("fuse-pick");
                if (m == null) ci.AddToClassList("fuse-pick-empty");
                pick.Add(ci);
            }
            var fArr = new Label("→"); fArr.AddToClassList("fuse-txt"); fArr.style.flexGrow = 0; fArr.style.marginRight = 6; pick.Add(fArr);
            // The output slot shows Items.Unknown for the target rarity, because the resulting
            // item is not known until the reply.
            var fOut = MakeCell(Items.Unknown(Rarity.아티팩트), null, 0, 22); fOut.AddToClassList("fuse-pick");
            var ac = Rarities.Color(Rarity.아티팩트);
            fOut.style.borderTopColor = ac; fOut.style.borderBottomColor = ac; fOut.style.borderLeftColor = ac; fOut.style.borderRightColor = ac;
            fOut.style.borderTopWidth = fOut.style.borderBottomWidth = fOut.style.borderLeftWidth = fOut.style.borderRightWidth = 2;
            pick.Add(fOut);
            // Mathf.Min caps the shown count, so five candidates with need 3 read 3/3 rather than
            // 5/3.
            var mc = new Label($"신화 {Mathf.Min(cands.Count, need)}/{need}"); mc.AddToClassList("fuse-txt"); NameColor(mc, Rarity.신화); pick.Add(mc);
            a.Add(pick);
            var warn1 = new Label($"잠그지 않은 신화만 씁니다 (가방 순서로 {need}개). 실패하면 셋은 사라지고 프리즘 원석 1개 — 실패할 때마다 다음 성공률이 오르고, 성공하면 처음으로."); warn1.AddToClassList("fuse-warn"); a.Add(warn1);
            if (cands.Count > 0)
            {
                var grid = new VisualElement(); grid.AddToClassList("bag-grid"); grid.style.marginTop = 6;
                // Lists every candidate in the same order as the slots. With need 3 and five
                // candidates, indices 0–2 get cell-sel and 3–4 get cell-dim, matching the
                // tooltip's used-now or next-turn note.
                for (int x = 0; x < cands.Count; x++)
                {
                    var s = _s.bag[cands[x]];
                    var ck = MakeCell(s.id, null, 0, 28, s.plus, !s.graded && Items.CanAppraise(s.id));
                    ck.AddToClassList("bag-cell"); ck.AddToClassList(x < need ? "cell-sel" : "cell-dim");
                    _tip.Attach(ck, Items.NameOf(s.id) + (s.plus > 0 ? " +" + s.plus : "") + (x < need ? " · 이번에 씀" : " · 다음 차례"));
                    grid.Add(ck);
                }
                a.Add(grid);
            }
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // The label uses the same capped count as the material line above.
            var abtn = PopButton($"승급 ({Mathf.Min(cands.Count, need)}/{need})", () =>
            {
                if (_forgeHold != null) return;                   // 연출이 도는 동안엔 한 번에 하나씩
                // 제단 연출(AscendFx)을 띄우고 첫 후보로 _chat.Ascend를 보낸다 — 결과는 AscendFxTake가 받는다
                new AscendPop { owner = this, cands = cands, need = need }.Ascend();
            });
            // The button is enabled only when there are at least need candidates.
            abtn.SetEnabled(cands.Count >= need); btns.Add(abtn);
            a.Add(btns);
            _sheetBody.Add(a);

            // ── ② 태초 승급 — 아티팩트 + 월장석 → 태초 1
            int taechoNeed = Mathf.Max(1, _s.taechoNeed);
            int taechoOre = Mathf.Max(0, _s.taechoOre);
            // moon is the bag's current ore_moon count, read once when the panel is built.
            int moon = BagCount("ore_moon");
            var arts = ArtifactCandidates();
            var b = new VisualElement(); b.AddToClassList("forge-box");
            var b1 = ForgeSec("태초 승급", $"아티팩트 {taechoNeed}개 + 월장석 {taechoOre}개 → 태초 · 성공 {Pct(_s.taechoChance)}{(_s.taechoFail > 0 ? $" (실패 {_s.taechoFail}번 → 올랐음)" : "")}");
            b1.style.marginTop = 0; NameColor(b1.Q<Label>(null, "forge-sec-l"), Rarity.태초); b.Add(b1);
            var bpick = new VisualElement(); bpick.AddToClassList("fuse-picks");
            for (int i = 0; i < taechoNeed; i++)           // 아직 모자라면 빈 칸으로 채워 보여준다
            {
                var m = i < arts.Count ? _s.bag[arts[i]] : null;
                var ci = MakeCell(m?.id, null, 0, 22, m?.plus ?? 0, m != null && !m.graded && Items.CanAppraise(m.id));
                ci.AddToClassList("fuse-pick");
                if (m == null) ci.AddToClassList("fuse-pick-empty");
                bpick.Add(ci);
            }
            var bPlus = new Label("+"); bPlus.AddToClassList("fuse-txt"); bPlus.style.flexGrow = 0; bPlus.style.marginRight = 4; bpick.Add(bPlus);
            var bx = MakeCell("ore_moon", null, moon, 22);
            bx.AddToClassList("fuse-pick");
            // The ore cell is dimmed while the stock is below the cost, even if the artifacts are
            // sufficient.
            if (moon < taechoOre) bx.AddToClassList("cell-dim");
            bpick.Add(bx);
            var bArr = new Label("→"); bArr.AddToClassList("fuse-txt"); bArr.style.flexGrow = 0; bArr.style.marginRight = 6; bpick.Add(bArr);
            var tOut = MakeCell(Items.Unknown(Rarity.태초), null, 0, 22); tOut.AddToClassList("fuse-pick");
            bpick.Add(tOut);
            b.Add(bpick);
            var bmat = new Label($"아티팩트 {Mathf.Min(arts.Count, taechoNeed)}/{taechoNeed} · 월장석 {moon}/{taechoOre}");
            bmat.AddToClassList("fuse-txt"); bmat.style.marginTop = 4;
            b.Add(bmat);
            var bbar = new VisualElement(); bbar.AddToClassList("forge-bar");              // 월장석 수급 게이지
            var bbarFill = new VisualElement(); bbarFill.AddToClassList("forge-bar-fill");
            // Fill ratio is moon / taechoOre clamped to 0–1. With 4 of 10 the bar is 40%. A zero
            // cost shows a full bar, and the guard also avoids dividing by zero.
            bbarFill.style.width = Length.Percent(taechoOre > 0 ? Mathf.Clamp01((float)moon / taechoOre) * 100 : 100);
            RarityBg(bbarFill, Rarity.태초);
            bbar.Add(bbarFill); b.Add(bbar);
            var warn2 = new Label($"월장석은 광산 {Math.Max(1, _s.moonFloor)}층부터 캘 수 있어요. 잠그지 않은 아티팩트만 씁니다 (가방 순서로 {taechoNeed}개). 실패하면 아티팩트는 사라지고 월장석은 절반을 돌려받아요 — 실패할 때마다 다음 성공률이 오르고, 성공하면 처음으로. 여명 55% · 창세 35% · 태초 10%."); warn2.AddToClassList("fuse-warn"); b.Add(warn2);
            var bbtns = new VisualElement(); bbtns.AddToClassList("confirm-btns");
            var tcan = arts.Count >= taechoNeed && moon >= taechoOre;
            // When both are short, artifacts are checked first. With 1 of 2 artifacts, the label
            // asks for one more artifact even if ore is also missing.
            var taechoMsg = tcan ? "태초 승급" : (arts.Count < taechoNeed ? $"아티팩트 {taechoNeed - arts.Count}개 더" : $"월장석 {taechoOre - moon}개 더");
            var tbtn = PopButton(taechoMsg, () =>
            {
                if (_forgeHold != null) return;                   // 연출이 도는 동안엔 한 번에 하나씩
                // Re-checks the counts captured when the panel was built, not a fresh bag read.
                if (arts.Count < taechoNeed || moon < taechoOre) return;
                // 태초 연출(TaechoFx)을 띄우고 첫 아티팩트로 _chat.Taecho를 보낸다
                new TaechoPop { pop = new AscendPop { owner = this }, can = tcan, arts = arts }.Taecho();
            });
            tbtn.SetEnabled(tcan); bbtns.Add(tbtn);
            b.Add(bbtns);
            _sheetBody.Add(b);

            // ── ③ 프리즘 원석 → 아티팩트 1 (확정)
            int pn = Mathf.Max(1, _s.prismNeed);
            // own is the prism count in the bag at build time.
            int own = BagCount("prism");
            var c = new VisualElement(); c.AddToClassList("forge-box");
            var cHd = ForgeSec("프리즘 원석 합성", $"원석 {pn}개 → 아티팩트 하나 (확정)");
            cHd.style.marginTop = 0; c.Add(cHd);
            var mat = new VisualElement(); mat.AddToClassList("fuse-picks");
            var prismCell = MakeCell("prism", null, 0, 22); prismCell.AddToClassList("fuse-pick"); mat.Add(prismCell);
            var matLbl = new Label($"{own} / {pn}  ·  잊힌 55% · 고대 35% · 완전한 10%");
            matLbl.AddToClassList("fuse-txt");
            mat.Add(matLbl);
            c.Add(mat);
            var prog = new VisualElement(); prog.AddToClassList("forge-bar");
            var fill = new VisualElement(); fill.AddToClassList("forge-bar-fill");
            // Clamp01 caps the bar at full. Holding 3 of 5 gives 60%, and holding 7 of 5 gives
            // 100%.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)own / pn) * 100);
            prog.Add(fill); c.Add(prog);
            var warn3 = new Label("승급에 실패할 때마다 하나씩 모입니다. 출석 30일 보상으로도."); warn3.AddToClassList("fuse-warn"); c.Add(warn3);
            var btns2 = new VisualElement(); btns2.AddToClassList("confirm-btns");
            // When short, the label shows the remainder. 3 of 5 reads 합성 (2개 더).
            var cbtn = PopButton(own >= pn ? $"합성 ({pn}개)" : $"합성 ({pn - own}개 더)", () =>
            {
                if (_forgeHold != null) return;                   // 연출이 도는 동안엔 한 번에 하나씩
                // 합성 연출(AscendFx craft)을 띄우고 _chat.Craft를 보낸다
                new PrismPop { pop = new AscendPop { owner = this }, own = own, need = pn }.Prism();
            });
            cbtn.SetEnabled(own >= pn); btns2.Add(cbtn);
            c.Add(btns2);
            _sheetBody.Add(c);
        }

        // ==================== 강화 연출 ====================
        bool ForgeFxRunning => _gacha?.ClassListContains("forgefx") == true;

        // 결과 처리 — 연출이 도는 중이면 결과를 붙잡아 두고 true,
        // 연출 없이 돌아가는 강화면 false(기존 경로 그대로).
        bool ForgeFxTake(Action handle, string reward, bool burst, int tier = 0)
        {
            // With no overlay, the caller runs its own result path right away.
            if (!ForgeFxRunning) return false;
            // Parks the handler and reward in fields instead of invoking them. _forgeGot marks
            // that a result has arrived for this run.
            _forgeHold = handle; _forgeReward = reward;
            // An empty or null reward forces burst to true whatever the caller passed.
            _forgeBurst = burst || string.IsNullOrEmpty(reward);   // 등급 없는 결과도 폭발에 건다
            _forgeTier = tier;
            _forgeGot = true;
            return true;
        }

        // 연출 오버레이 — mats는 재료 아이콘 id(최대 6개), recomb은 합성, title은 헤더에 표시할 글씨
        void ForgeFx(string[] mats, bool recomb, Action send, string title = null, bool fast = false)
        {
            // _gacha doubles as the lock. A second call while any overlay is stored returns
            // without sending.
            if (_gacha != null) return;                 // 연출이 도는 동안 한 번에 하나씩
            CloseToast(); ClosePop();                   // 뽑는 동안엔 알림/팝업을 치운다
            // In Simple mode the request goes out with no overlay. _gacha stays null, so
            // ForgeFxTake returns false and the result is applied directly.
            if (Simple) { send?.Invoke(); return; }
            // Clears the previous run's held result, so an old handler or reward cannot be
            // replayed into this effect.
            _forgeHold = null; _forgeReward = null; _forgeGot = false; _forgeBurst = false; _forgeTier = 0;
            _forgeSub = null; _forgeBurstCap = null;
            var bg = Resources.Load<Texture2D>("fuse/forge_bg");     // 합성 맵
            var anvT = Resources.Load<Texture2D>("forge/anvil");     // 모루
            var hamT = Resources.Load<Texture2D>("forge/hammer");    // 망치
            var lumpT = Resources.Load<Texture2D>("forge/lump");     // 철 덩이
            // whiteT is built from the lump texture, and each material gets its own FxWhite copy
            // below.
            Texture2D glowT = FxSoft(), whiteT = FxWhite(lumpT);
            // Every position below is in this 380×640 frame inside cam.
            const float FW = 380f, FH = 640f;
            // The anvil keeps its texture's aspect at 206 wide. A texture twice as wide as tall
            // gives 103, and a missing texture falls back to 182.
            float anvH = anvT != null ? 206f * anvT.height / anvT.width : 182f;   // 모루는 제 비율로
            // Takes the anvil's top edge (centre 470 minus half its height) and moves down 16% of
            // its height. For anvH 103 that is 470 − 51.5 + 16.48 ≈ 435, and IY is then about 423.
            float FACE = 470f - anvH / 2f + anvH * 0.16f;                         // 모루면(윗면) y
            float IY = FACE - 12f;                                                // 철 덩이를 놓아 둔 자리(모루면 위)
            var hammerO = new Vector2(274f, IY - 42f);
            // N is always 1–6. A null or empty mats array gives one slot that uses a default id
            // below.
            int N = Mathf.Clamp(mats != null ? mats.Length : 0, 1, 6);   // 0이면 하나, 6 넘으면 6까지만
            float GAP = fast ? .14f : .25f;
            const float B0 = .55f, FLY = .45f;                           // 일격 시작·날아오는 시간
            // Arrival time after the last material starts flying. With three materials and no fast
            // flag, TM = .55 + 2×.25 + .45 + .05 = 1.55 s.
            float TM = B0 + (N - 1) * GAP + FLY + .05f;                  // 모두 모인 모루 도착
            float[] ups = fast ? new[] { .32f, .26f, .62f } : new[] { .42f, .32f, .78f };
            const float Ab = .25f, A1 = .08f;
            // Continuing that example, h0 = 1.55 + .25 + .42 + .08 = 2.30, h1 = 2.92, and h2b =
            // 2.92 + .25 + .78 + .08 + .18 = 4.21. Fast mode shortens every step.
            float h0 = TM + Ab + ups[0] + A1;                            // 첫 일격
            float h1 = h0 + (fast ? .5f : .62f);
            float h2b = h1 + Ab + ups[2] + A1 + (fast ? .1f : .18f);
            // The forgefx class is what ForgeFxRunning looks for.
            var over = new VisualElement(); over.AddToClassList("gacha"); over.AddToClassList("forgefx");
            over.style.backgroundColor = new Color(.03f, .03f, .05f);
            over.style.overflow = Overflow.Hidden;
            // A top-left origin lets the scene container be scaled or moved as one.
            var cam = FxEl(over); cam.style.transformOrigin = new TransformOrigin(0, 0); FxPlace(cam, 0, 0, FW, FH);
            FxPlace(FxEl(cam, bg), -20, -30, 420, 630);
            var stage = FxEl(cam); FxPlace(stage, -300, 598, 980, 400);
            stage.style.backgroundColor = new Color(.055f, .06f, .08f);
            // The dim layer extends far past the frame on every side, so it still covers the view
            // if cam is offset.
            var dim = FxEl(cam); FxPlace(dim, -400, -400, 1180, 1440); dim.style.backgroundColor = new Color(.016f, .016f, .03f);
            var fireA = FxEl(cam, glowT); FxPlace(fireA, -270, 300, 520, 520);
            var fireB = FxEl(cam, glowT); FxPlace(fireB, 230, 440, 320, 320);
            // The shadow strip is centred under the anvil near its lower part and tinted 75%
            // black.
            var anvSh = FxEl(cam, glowT); FxPlace(anvSh, FW / 2f - 206f / 2f, 470f + anvH * .46f - 12, 206f, 24f);
            anvSh.style.unityBackgroundImageTintColor = new Color(0, 0, 0, .75f);
            // The anvil is centred horizontally at x 190 − 103 = 87 and vertically on y 470.
            var anvil = FxEl(cam, anvT); FxPlace(anvil, FW / 2f - 206f / 2f, 470f - anvH / 2f, 206f, anvH);
            var faceGlow = FxEl(cam, glowT);
            // Children of cam stack in the order they are added, so this back canvas sits under
            // the materials and the later canvases sit over them.
            var backCv = new FxCanvas(); cam.Add(backCv);
            var matGlow = new VisualElement[N]; var matEl = new VisualElement[N]; var matHot = new VisualElement[N];
            var from = new Vector2[N];
            for (int i = 0; i < N; i++)
            {
                // The default id is used only when mats is empty. Otherwise i stays below
                // mats.Length because N was clamped to it.
                string mid = mats != null && mats.Length > 0 ? mats[i] : "eq_pick_basic";
                var tex = ItemArt.Tex(mid);
                matGlow[i] = FxEl(cam, glowT);
                // Without a texture, an ItemArt element of size 52 is placed absolutely and made
                // unclickable instead.
                if (tex != null) matEl[i] = FxEl(cam, tex);
                else { matEl[i] = new ItemArt(mid, 52f); matEl[i].style.position = Position.Absolute; matEl[i].pickingMode = PickingMode.Ignore; cam.Add(matEl[i]); }
                matEl[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                // A white copy of the material is tinted warm and stacked over it.
                matHot[i] = FxEl(cam, FxWhite(tex)); matHot[i].style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
                matHot[i].style.unityBackgroundImageTintColor = new Color(1f, .85f, .63f, 1f);
                // pos spreads materials evenly from 0 to 1, and a single material sits at the
                // centre (.5).
                float pos = N == 1 ? .5f : (float)i / (N - 1);
                // Start points lie on an arc. With three materials, x is 70, 190 and 310, and y is
                // 190, 150 and 190, so the middle one starts highest.
                from[i] = new Vector2(Mathf.Lerp(70f, 310f, pos), 190f - 40f * Mathf.Sin(pos * Mathf.PI));            // 위에서 흘러온다
            }
            var ingGlow = FxEl(cam, glowT);
            var ingot = FxEl(cam, lumpT);
            // The ingot stays hidden until the scope's tick shows it.
            ingot.style.display = DisplayStyle.None;
            // Both overlays stretch to the ingot's full box so their tints cover it exactly.
            var ingHot = FxEl(ingot, whiteT); ingHot.style.left = 0; ingHot.style.top = 0; ingHot.style.right = 0; ingHot.style.bottom = 0;
            var ingRar = FxEl(ingot, whiteT); ingRar.style.left = 0; ingRar.style.top = 0; ingRar.style.right = 0; ingRar.style.bottom = 0;
            var crackCv = new FxCanvas(); cam.Add(crackCv);
            var shardBox = FxEl(cam); FxPlace(shardBox, 0, 0, FW, FH);
            float hamW = 98.4f, hamH = 101.68f;
            var ghost = new VisualElement[2];
            for (int k = 0; k < 2; k++)
            {
                // Each ghost is placed so the pivot point (96.76, 106.6) inside the sprite lands
                // on hammerO, and rotations turn about that point.
                ghost[k] = FxEl(cam, hamT); FxPlace(ghost[k], hammerO.x - 96.76f, hammerO.y - 106.6f, hamW, hamH);
                ghost[k].style.transformOrigin = new TransformOrigin(96.76f, 106.6f);
                ghost[k].style.display = DisplayStyle.None;
            }
            var hammer = FxEl(cam, hamT); FxPlace(hammer, hammerO.x - 96.76f, hammerO.y - 106.6f, hamW, hamH);
            hammer.style.transformOrigin = new TransformOrigin(96.76f, 106.6f);
            hammer.style.display = DisplayStyle.None;
            var sparkCv = new FxCanvas(); cam.Add(sparkCv);
            var revGlow = FxEl(cam, glowT); revGlow.style.opacity = 0;
            var raysCv = new FxCanvas(); cam.Add(raysCv);
            var revAura = FxEl(cam, glowT); revAura.style.opacity = 0;
            var confCv = new FxCanvas(); cam.Add(confCv);
            var revItem = FxEl(cam); revItem.style.display = DisplayStyle.None;
            var revWhite = FxEl(revItem); revWhite.style.left = 0; revWhite.style.top = 0; revWhite.style.right = 0; revWhite.style.bottom = 0;
            var vig = FxEl(over, FxVignette()); vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
            var flash = FxEl(over); flash.style.left = 0; flash.style.top = 0; flash.style.right = 0; flash.style.bottom = 0; flash.style.opacity = 0;
            var cap = new Label(""); cap.AddToClassList("fx-cap"); cap.pickingMode = PickingMode.Ignore; over.Add(cap); cap.style.opacity = 0;
            // 연출 UI 층
            var ui = FxEl(over); ui.style.left = 0; ui.style.top = 0; ui.style.right = 0; ui.style.bottom = 0;
            var skipTip = new Label("화면을 누르면 바로 결과"); skipTip.AddToClassList("ap-skip"); skipTip.pickingMode = PickingMode.Ignore; over.Add(skipTip);
            // From here _gacha is set, which blocks further ForgeFx calls and makes ForgeFxRunning
            // true.
            _gacha = over; _root.Add(over);
            var rnd = new System.Random();
            // These lists and the set are handed to the scope by reference. The scalar locals only
            // supply starting values.
            var parts = new List<FxQ>(); var puffs = new List<Vector4>(); var confs = new List<FxConf>(); var made = new List<Texture2D>();
            var flashes = new List<(Color, float, float, float)>(); var shakes = new List<(float, float, float)>();
            float t = 0, wait = 0, stopUntil = 0, lastReal = Time.realtimeSinceStartup;
            bool sent = false, done = false, built = false, burst = false, up = false, down = false, skipReq = false;
            var fired = new HashSet<string>();
            var rc = Color.white;
            // 나머지(틱·그리기·결과·버튼)는 ForgeFxScope가 이 상태를 받아 돌린다
            var fx = new ForgeFxScope { owner = this, mats = mats, recomb = recomb, send = send, title = title, lumpT = lumpT,
                FACE = FACE, IY = IY, N = N, GAP = GAP, B0 = B0, FLY = FLY, TM = TM, ups = ups, h0 = h0, h1 = h1, h2b = h2b,
                over = over, cam = cam, dim = dim, fireA = fireA, fireB = fireB, anvSh = anvSh, anvil = anvil, faceGlow = faceGlow, backCv = backCv,
                matGlow = matGlow, matEl = matEl, matHot = matHot, from = from, ingGlow = ingGlow, ingot = ingot, ingHot = ingHot, ingRar = ingRar,
                crackCv = crackCv, shardBox = shardBox, ghost = ghost, hammer = hammer, sparkCv = sparkCv, revGlow = revGlow, raysCv = raysCv,
                revAura = revAura, confCv = confCv, revItem = revItem, revWhite = revWhite, flash = flash, cap = cap, ui = ui, skipTip = skipTip,
                rnd = rnd, parts = parts, puffs = puffs, confs = confs, made = made, flashes = flashes, shakes = shakes, t = t, wait = wait,
                stopUntil = stopUntil, lastReal = lastReal, sent = sent, done = done, built = built, burst = burst, up = up, down = down,
                skipReq = skipReq, fired = fired, rc = rc };
            // Each canvas draws through a delegate bound to the scope's state.
            backCv.Draw = fx.DrawBack; crackCv.Draw = fx.DrawCrack; sparkCv.Draw = fx.DrawSparks; raysCv.Draw = fx.DrawRays; confCv.Draw = fx.DrawConf;
            // A tap asks for a skip, honoured once the result is built (an early tap waits for the
            // reply, or the 6 s give-up); after the reveal a tap closes the effect.
            over.RegisterCallback<ClickEvent>(fx.OnClick);
            // The tick runs about every 16 ms, roughly 60 times a second. The scheduled job is
            // kept on the scope.
            fx.job = over.schedule.Execute(fx.Tick).Every(16);
        }
    }
}
