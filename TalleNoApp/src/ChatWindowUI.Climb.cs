/*
 * Handles the server's pet growth results, the mine and pet lines in the shout section, and the
 * level-up and floor-up effects drawn over the notice bar. GrowthResult turns each pet packet into
 * a system line, and into a toast when no hatch or fusion scene takes the result. FloorCard and
 * PetCard build news cards and push them into _talkRows. LevelUpFx and FloorUpFx draw on the
 * shared overlay from GrowLayer, using root-local rectangles from RootRect. Both set
 * _growBusyUntil, so the queue pumped by GrowEnqueue holds its next step until the effect ends or
 * while _gacha is set. When the growth sheet is open, the on-screen bands are skipped or replaced
 * by toasts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI
    {
        /// <summary>
        /// Returns true for all five pet acts, even when the payload is null or not ok, in which
        /// case nothing is shown; returns false for any other act.
        /// </summary>
        private bool GrowthResult(ProgPacket p)
        {
            switch (p.act)
            {
                case "hatched": {
                    var h = p.hatched;
                    if (h == null || !h.ok || h.pet == null) return true;
                    // An empty egg id falls back to "pet_egg". Rarity is clamped to 0–7 before it
                    // indexes PetRarNames.
                    Sys(Items.NameOf(string.IsNullOrEmpty(h.egg) ? "pet_egg" : h.egg) + "에서 " + h.pet.name
                        + " (" + PetRarNames[Mathf.Clamp(h.pet.r, 0, 7)] + ")이(가) 나왔습니다! " + PetEffText(h.pet));
                    // 부화 연출이 결과를 건네받으면 끝 — 못 받았을 때만 간이 토스트로 흐른다.
                    if (HatchTake(h)) return true;
                    var ht = h.pet;
                    Toast(ht.name + " 부화!",
                        PetRarNames[Mathf.Clamp(ht.r, 0, 7)] + " · " + PetEffText(ht),
                        true,
                        Rarities.Color(PetRar(ht.r)),
                        null,
                        ht.r >= 6 ? 4 : ht.r >= 4 ? 3 : ht.r >= 3 ? 2 : ht.r >= 2 ? 1 : 0);
                    return true;
                }
                case "petEquipped": {
                    var r = p.petEquipped;
                    if (r == null || !r.ok) return true;
                    // A pet with own set becomes the representative pet, any other pet is taken
                    // along with its effect text, and a null pet means it was left in the pen.
                    if (r.pet != null) Sys(r.pet.own
                        ? r.pet.name + "을(를) 대표 펫으로 정했습니다."
                        : r.pet.name + "을(를) 데리고 다닙니다. " + PetEffText(r.pet));
                    else Sys("펫을 사육장에 두고 갑니다.");
                    return true;
                }
                case "petFed": {
                    var r = p.petFed;
                    if (r == null || !r.ok || r.pet == null) return true;
                    // Level-up is detected only by lvTo exceeding lvFrom. Otherwise the remaining
                    // XP is need − xp, so need 1000 and xp 250 shows 750.
                    if (r.lvTo > r.lvFrom)
                    {
                        Sys(r.pet.name + " Lv." + r.lvFrom + " → Lv." + r.lvTo + "! " + PetEffText(r.pet));
                        // 레벨업이면 짧은 토스트도 띄운다.
                        Toast(r.pet.name + " Lv." + r.lvTo + "!", PetEffText(r.pet), true,
                            Rarities.Color(PetRar(r.pet.r)));
                    }
                    else Sys(r.pet.name + "에게 광석 " + r.value.ToString("N0")
                         + " 골드치를 먹였습니다. 다음 레벨까지 " + (r.pet.need - r.pet.xp).ToString("N0"));
                    return true;
                }
                case "petFused": {
                    var r = p.petFused;
                    if (r == null || !r.ok || r.pet == null) return true;
                    Sys(r.up ? "펫 합성 성공! " + r.pet.name + " (" + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")"
                        : "펫 합성… 등급은 그대로 (" + r.pet.name + " " + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")");
                    // 합성대 연출이 결과를 건네받으면 끝 — 못 받았을 때만 간이 토스트로 흐른다.
                    if (PetFuseTake(r)) return true;
                    // The toast's flag and last argument follow r.up, giving 1 on a rank-up and 0
                    // otherwise.
                    Toast(r.up ? "한 등급 위!" : "그대로…", r.pet.name + " (" + PetRarNames[Mathf.Clamp(r.pet.r, 0, 7)] + ")", r.up,
                        Rarities.Color(PetRar(r.pet.r)), null, r.up ? 1 : 0);
                    return true;
                }
                case "petFreed": {
                    var r = p.petFreed;
                    if (r == null || !r.ok || r.pet == null) return true;
                    Sys(r.pet.name + "을(를) 보냈습니다.");
                    return true;
                }
            }
            // Tells the caller that this act is not a growth result.
            return false;
        }

        // 함성 섹션의 한 층 카드 — 난이도 팔레트의 시안 고정색.
        private void FloorCard(Shout sh)
        {
            // Floors 6 and up are highlighted: they get an exclamation mark, and the flag is
            // passed to NewsCard.
            bool bt = sh.floor >= 6;
            var chips = new List<VisualElement>();
            chips.Add(Chip(sh.floor + "층", FloorTeal, true));
            if (!string.IsNullOrEmpty(sh.text))
                chips.Add(Chip(sh.text, new Color(0.84f, 0.87f, 0.91f), false));
            // Only the floor and title are wrapped in a rich-text color tag built from
            // Hex(FloorTeal).
            var c = NewsCard("광산", FloorTeal, null,
                sh.name + " 님이 <color=#" + Hex(FloorTeal) + ">" + sh.floor + "층 " + sh.title + "</color>에 도달" + (bt ? "!" : ""),
                chips, sh, bt);
            // 타일에는 채굴 아이콘.
            var til = c.Q(null, "nc-tile");
            // If NewsCard produced no "nc-tile" child, the card simply has no icon.
            if (til != null) til.Add(new Icon(IconKind.Mine, 20) { Tint = ToColor32(FloorTeal), pickingMode = PickingMode.Ignore });
            _lastTalkSender = null; // 뭉침 끊김 — 다른 라인이 사이에 있으니 같은 발신이어도 새 묶음.
            Push(_talkRows, c);
        }

        // 함성 섹션의 펫 라인 — 뽑기 팔레트, 그림은 등급 무늬 원판.
        private void PetCard(Shout sh)
        {
            var col = CardColor(PetRar(sh.rarity));
            // Pets of rarity 4 and up are highlighted, in the headline and in the chip.
            bool bt = sh.rarity >= 4;
            var c = NewsCard("펫", col, null,
                sh.name + " 님이 <color=#" + Hex(col) + ">" + sh.title + "</color> 부화" + (bt ? "!" : ""),
                new List<VisualElement> { Chip(PetRarNames[Mathf.Clamp(sh.rarity, 0, 7)] + " 펫", col, bt) }, sh, bt);
            var til = c.Q(null, "nc-tile");
            // The tile shows a 30px pet picture drawn from the species and rarity.
            if (til != null) til.Add(PetPic(sh.sp, sh.rarity, 30));
            _lastTalkSender = null;
            Push(_talkRows, c);
        }

        // ══════════════════ 레벨업 · 층 상승 ══════════════════

        // 성장 창이 열려 있는지.
        private bool GrowSheetOpen { get { return _sheet != null && _sheet.ClassListContains("open"); } }

        // 줄세움 — 뽑기 연출 중이거나 성장 연출이 자리를 차지하고 있으면 대기열에 두고 한 걸음씩 내준다.
        private void GrowEnqueue(System.Action a)
        {
            // _growQ is first in, first out. Only the first call creates the pump, which then
            // keeps ticking every 200ms. Later calls only append, and each tick runs at most one
            // action, and only when no gacha is active and the time has passed _growBusyUntil.
            _growQ.Add(a);
            if (_growPump != null) return;
            _growPump = _root.schedule.Execute(() =>
            {
                if (_growQ.Count == 0 || _gacha != null || Time.realtimeSinceStartup < _growBusyUntil) return;
                var fn = _growQ[0]; _growQ.RemoveAt(0); fn();
            }).Every(200);
        }

        VisualElement GrowLayer()
        {
            // The overlay is created once, covers the whole root and ignores picking. It is
            // re-added if detached and brought to the front on each call, so effects draw above
            // the other root children.
            if (_growLayer == null)
            {
                _growLayer = new VisualElement();
                _growLayer.pickingMode = PickingMode.Ignore;
                _growLayer.style.position = Position.Absolute;
                _growLayer.style.left = _growLayer.style.top = _growLayer.style.right = _growLayer.style.bottom = 0;
            }
            if (_growLayer.parent != _root) _root.Add(_growLayer);
            _growLayer.BringToFront();
            return _growLayer;
        }

        Rect RootRect(VisualElement e)
        {
            // Subtracts the root's world position. An element at world (120, 80) with the root at
            // (20, 30) gives (100, 50).
            var w = e.worldBound;
            var r = _root.worldBound;
            return new Rect(w.x - r.x, w.y - r.y, w.width, w.height); // root-local px
        }

        /// <summary>
        /// Mutates and returns the same element so it can be chained inline.
        /// </summary>
        static VisualElement GIgnore(VisualElement v)
        {
            v.pickingMode = PickingMode.Ignore;
            v.style.position = Position.Absolute;
            return v;
        }

        static Label GLabel(string text, string cls, VisualElement parent)
        {
            var l = new Label(text);
            l.enableRichText = true;
            l.AddToClassList(cls);
            l.pickingMode = PickingMode.Ignore;
            parent.Add(l);
            return l;
        }

        /// <summary>레벨업 연출 — 경험치 바 자리를 무대로 쓴다. 성장 창이 열려 있으면 밴드와 보상 칸은 만들지 않는다.</summary>
        private void LevelUpFx(int from, int to, float oldK, string rewardId, int rewardN, int rewardLv)
        {
            var bar = _noticeBarFill;
            var track = bar?.parent;
            var noticeEl = _root.Q("notice");
            // Missing parts, or a notice bar with zero width, skip the whole effect. No busy time
            // or hold timers are set in that case.
            if (bar == null || track == null || noticeEl == null || _noticeXp == null || noticeEl.worldBound.width <= 0f) return; // 자리가 없으면 연출만 건너뛴다.
            bool open = GrowSheetOpen; // 성장 창이 이미 무대
            bool big = !string.IsNullOrEmpty(rewardId); // 칸으로 오는 보상(펫·알)
            var modE = _s.level;
            // The new fill is the XP fraction, clamped to 0..1. For example, xp 30 with need 120
            // gives 0.25, while a null level or a non-positive need gives 0.
            float newK = modE != null && modE.need > 0 ? Mathf.Clamp01((float)modE.xp / modE.need) : 0f;
            // A reward stretches the effect to 3.6s, so the queue then waits 3.8s from t0.
            float END = big ? 3.6f : 3.1f;
            float t0 = Time.realtimeSinceStartup;
            _growBusyUntil = t0 + END + 0.2f; // 겹침 방지 — 이 기간 동안 대기열은 기다린다
            // 라벨과 바는 연출이 잠시 지난 뒤에야 새 값으로 갈린다.
            _lvHoldLabelUntil = t0 + 0.55f;
            // The bar is held 0.45s longer than the label, 1.0s after start in all.
            _lvHoldBarUntil = t0 + 0.55f + 0.45f;

            var layer = GrowLayer();
            var root = new VisualElement(); GIgnore(root);
            root.style.left = root.style.top = root.style.right = root.style.bottom = 0;
            layer.Add(root);
            var cv = new FxCanvas();
            root.Add(cv);

            // Colors are read from the resolved styles at start. Gold is fixed.
            Color blue = bar.resolvedStyle.backgroundColor;
            Color gold = new Color32(0xFF, 0xC9, 0x3C, 0xFF);
            Color labCol = _noticeXp.resolvedStyle.color;
            // The XP label scales from its left edge, vertically centered.
            _noticeXp.style.transformOrigin = new TransformOrigin(0, Length.Percent(50));

            var tr = RootRect(track);      // 경험치 바 트랙(root-local)
            var nr = RootRect(noticeEl);

            // 밴드 — 경험치 바 아래에서 펼쳐진다. 수치 보상(채굴 골드·파밍률)은 밴드의 칩으로 싣는다.
            VisualElement band = null;
            var chips = new List<VisualElement>();
            if (!open)
            {
                var clip = new VisualElement(); GIgnore(clip);
                clip.style.overflow = Overflow.Hidden;
                // The clip sits right under the notice, 150px tall, with overflow hidden so the
                // band is cut off outside it.
                clip.style.left = nr.x; clip.style.top = nr.yMax; clip.style.width = nr.width; clip.style.height = 150;
                root.Add(clip);
                band = new VisualElement(); band.AddToClassList("lvfx-band");
                if (big) band.AddToClassList("lvfx-band-big");
                GIgnore(band);
                // Centers a 316px-wide band. A 400px notice gives a left of 42.
                band.style.left = (nr.width - 316) / 2f;
                clip.Add(band);
                var glow = new VisualElement(); GIgnore(glow);
                glow.style.backgroundImage = new StyleBackground(FxSoft());
                glow.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
                glow.style.width = 90; glow.style.height = 90;
                glow.style.top = -20; glow.style.left = -120;
                band.Add(glow);
                // The glow element is also kept on band.userData.
                band.userData = glow;
                var lab = new VisualElement(); lab.AddToClassList("lvfx-l"); lab.pickingMode = PickingMode.Ignore;
                band.Add(lab);
                GLabel("LEVEL UP", "lvfx-up", lab);
                var lvLab = GLabel("Lv." + to, "lvfx-lv", lab);
                if (big) lvLab.AddToClassList("lvfx-lv-big");
                // 레벨업 수치: 오른 레벨 수 × perLvGold/perLvFarm.
                int levels = Mathf.Max(1, to - from);
                var lvv = _s.level;
                float pg = lvv != null && lvv.perLvGold > 0 ? lvv.perLvGold : 0.5f;
                float pf = lvv != null && lvv.perLvFarm > 0 ? lvv.perLvFarm : 0.05f;
                string[][] nums = { new[] { "채굴 골드", "+" + (pg * levels).ToString("0.##") + "%" },
                                    new[] { "파밍률", "+" + (pf * levels).ToString("0.##") + "%p" } };
                foreach (var n in nums)
                {
                    var chip = new VisualElement(); chip.AddToClassList("lvfx-chip"); chip.pickingMode = PickingMode.Ignore;
                    GLabel(n[0], "lvfx-chip-n", chip);
                    GLabel(n[1], "lvfx-chip-v", chip);
                    // Chips start at scale zero, invisible until scaled up.
                    chip.style.scale = new Scale(Vector2.zero);
                    band.Add(chip);
                    chips.Add(chip);
                }
            }

            // 보상 칸 — 칸으로 오는 보상(펫·알)만 등급색 테두리 칸과 설명으로 보인다.
            VisualElement rew = null;
            Label rewCap = null;
            var bagBtn0 = _root.Q("btn-bag");
            // The reward cell and caption exist only for an item reward with the sheet closed.
            // Otherwise rew and rewCap stay null.
            if (big && !open)
            {
                Color rc = Rarities.Color(Items.RarityOf(rewardId));
                rew = new VisualElement(); rew.AddToClassList("lvfx-cell"); GIgnore(rew);
                rew.style.borderTopColor = rew.style.borderBottomColor = rew.style.borderLeftColor = rew.style.borderRightColor = rc;
                rew.Add(new ItemArt(rewardId, 42));
                rew.style.scale = new Scale(Vector2.zero);
                root.Add(rew);
                // "×N" is appended only when rewardN is above 1. The caption starts at opacity 0.
                rewCap = GLabel("Lv." + rewardLv + " 보상 · " + Items.NameOf(rewardId) + (rewardN > 1 ? " ×" + rewardN : ""), "lvfx-cap", root);
                rewCap.style.position = Position.Absolute;
                rewCap.style.opacity = 0;
            }

            // All effect state moves into one LevelUpRun. bagC targets the bag button's center, or
            // a point 400px below the notice when there is no button. rewFrom lies 100px below the
            // notice center.
            var run = new LevelUpRun
            {
                owner = this,
                from = from,
                oldK = oldK,
                newK = newK,
                END = END,
                t0 = t0,
                big = big,
                bar = bar,
                root = root,
                cv = cv,
                blue = blue,
                gold = gold,
                labCol = labCol,
                trackRect = tr,
                band = band,
                chips = chips,
                rew = rew,
                rewCap = rewCap,
                bagBtn = bagBtn0,
                rnd = new System.Random(),
                parts = new List<FxQ>(),
                confs = new List<FxConf>(),
                t = 0f,
                last = t0,
                bagC = bagBtn0 != null ? RootRect(bagBtn0).center : new Vector2(nr.center.x, nr.yMax + 400f),
                rewFrom = new Vector2(nr.center.x, nr.yMax + 100f),
            };
            // Hooks the canvas to the run's Draw and steps Tick every 16ms on the effect root's
            // scheduler. The handle is kept in run.job.
            cv.Draw = run.Draw;
            run.job = root.schedule.Execute(run.Tick).Every(16);
        }

        // 레벨업 연출 한 번의 상태 — 그리기(Draw)와 프레임마다의 진행(Tick)이 함께 쓴다.
        partial class LevelUpRun
        {
            public ChatWindowUI owner;
            public int from;
            public float oldK, newK, END, t0, t, last;
            public bool big;
            public VisualElement bar, root, band, rew, bagBtn;
            public FxCanvas cv;
            public Color blue, gold, labCol;
            public Rect trackRect;
            public List<VisualElement> chips;
            public Label rewCap;
            public System.Random rnd;
            public List<FxQ> parts;
            public List<FxConf> confs;
            public Vector2 bagC, rewFrom;
            public IVisualElementScheduledItem job;
        }

        private void FloorUpFx(TalleNo.Net.FloorUp f)
        {
            var noticeEl = _root.Q("notice");
            if (noticeEl == null || noticeEl.worldBound.width <= 0f) return; // 무대가 없으면 건너뛴다.
            // 25층마다 한 구간 — 구간 경계를 넘으면 구간 연출로 보낸다.
            int oz = (Mathf.Max(1, f.from) - 1) / 25 + 1, nz = (f.n - 1) / 25 + 1;
            bool cross = nz != oz;
            var log = _root.Q("log");
            // A crossing goes to ZoneFx only with a log present and the sheet closed. With the
            // sheet closed but no log, a crossing falls through to the plain band below.
            if (cross && log != null && !GrowSheetOpen) { ZoneFx(f, nz, log); return; }
            // With the sheet open, only a toast is shown (2 on a crossing, 1 otherwise) and the
            // header badge pops. The busy time is not set.
            if (GrowSheetOpen) { Toast(f.n + "층 " + f.name + " 도달!", f.desc, true, FloorTeal, null, cross ? 2 : 1); BadgePop(_hdrFloor, FloorTeal); return; }
            // 닫힌 화면의 층 상승 — 경험치 바 아래로 슬라이드해 내리는 띠.
            float t0 = Time.realtimeSinceStartup;
            // Holds the queue 2.7s, 0.1s past the band's 2.6s life.
            _growBusyUntil = t0 + (2.6f + 0.1f);
            var nr = RootRect(noticeEl);
            var layer = GrowLayer();
            var clip = new VisualElement(); GIgnore(clip);
            clip.style.overflow = Overflow.Hidden;
            clip.style.left = nr.x; clip.style.top = nr.yMax; clip.style.width = nr.width; clip.style.height = 80;
            layer.Add(clip);
            var band = new VisualElement(); band.AddToClassList("flfx-band"); GIgnore(band);
            band.style.left = (nr.width - 290) / 2f; // 폭 290에 가로 중앙
            clip.Add(band);
            // The right edge is set to auto so the arrow canvas keeps its fixed 30px width.
            var tri = new FxCanvas(); tri.style.right = StyleKeyword.Auto; tri.style.width = 30;
            band.Add(tri); // 흔들리는 아래 삼각 화살표
            GLabel(f.n + "층", "flfx-n", band);
            GLabel(f.name + (string.IsNullOrEmpty(f.desc) ? "" : " · " + f.desc), "flfx-d", band);
            float t = 0f; bool popped = false;
            // t is captured from the job below. The arrow bobs down by |sin(6t)|·3, from 0 to 3px.
            tri.Draw = (Painter2D p, float w, float h) =>
            {
                float aw = Mathf.Abs(Mathf.Sin(t * 6f)) * 3f;
                p.fillColor = new Color(0.47f, 1f, 0.86f, 0.9f);
                p.BeginPath();
                p.MoveTo(new Vector2(14, 12 + aw)); p.LineTo(new Vector2(26, 12 + aw)); p.LineTo(new Vector2(20, 22 + aw));
                p.ClosePath(); p.Fill();
            };
            IVisualElementScheduledItem job = null;
            // job is declared first so the lambda can pause itself.
            job = clip.schedule.Execute(() =>
            {
                t = Time.realtimeSinceStartup - t0; // 연출 시간(t0 기준)
                // Stops and removes the clip after 2.6s, or earlier if the clip has left its
                // panel.
                if (clip.panel == null || t >= 2.6f)
                {
                    job.Pause(); clip.RemoveFromHierarchy(); return;
                }
                // 띠: 0.15s부터 튕기며 내려오고, 2.1s부터 올라가며 사라진다.
                float u01 = FBack(Mathf.Clamp01((t - 0.15f) / 0.35f));
                // The fade rises cubically over 2.1–2.45s. At t = 2.275 it is 0.125, lifting the
                // band 3.25px and leaving 87.5% of its opacity.
                float fade = Mathf.Pow(Mathf.Clamp01((t - 2.1f) / 0.35f), 3f);
                band.style.top = Mathf.Lerp(-40, 8, u01) - 26f * fade;
                band.style.opacity = Mathf.Clamp01((t - 0.15f) / 0.1f) * (1f - fade);
                // The header badge pops once, at 0.35s.
                if (!popped && t >= 0.35f) { popped = true; BadgePop(_hdrFloor, FloorTeal); }
                tri.MarkDirtyRepaint();
            }).Every(16);
        }
    }
}
