/*
 * Reports gem-upgrade results as a system line plus an optional toast, flies up to three dropped
 * item icons into the bag button, and builds the full-screen bonus roulette overlay for the
 * pickaxe. The fly and bump animations run as 16 ms scheduled jobs on real time, and each removes
 * itself or resets its style when done. BagFlyOne hands landing to BagBump, which shares one job
 * and timestamp across every icon that lands. BonusRoulette only builds the scene and computes its
 * numbers, then passes everything to a BonusRouletteState whose tick and handlers drive the rest
 * and finally call done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// A burst or an empty reward both count as failure, so a missing reward id never reaches
        /// Items.NameOf. The system line is always written; only the toast is skipped when
        /// _ascQuiet is set.
        /// </summary>
        private void TaechoResultUI(TalleNo.Net.AscendResult r)
        {
            // Consumed ids are turned into display names and comma-joined; a null used array gives
            // an empty string, which still flows into the failure text.
            string usedNames = ((r.used == null) ? "" : string.Join(", ", Array.ConvertAll(r.used, new Converter<string, string>(Items.NameOf))));
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                // The refund phrase is appended only for a positive count, so zero or negative
                // refunds leave the line unchanged.
                string refundNote = ((r.refund > 0) ? (" 월장석 " + r.refund + "개를 돌려받았습니다.") : "");
                Sys("태초 승급 실패 — " + usedNames + Josa.Ee(usedNames) + " 사라졌습니다." + refundNote);
                if (!_ascQuiet)
                {
                    // The toast icon is the refund ore when something was refunded, otherwise the
                    // first consumed item, or null when nothing was consumed.
                    Toast("승급 실패…", usedNames + "\n사라졌습니다" + ((r.refund > 0) ? ("\n월장석 " + r.refund + "개 돌려받음") : ""), false, null, (r.refund > 0) ? "ore_moon" : ((r.used != null && r.used.Length != 0) ? r.used[0] : null));
                }
                return;
            }
            string rewardName = Items.NameOf(r.reward);
            Sys("태초 승급 성공 — " + usedNames + " → " + rewardName + "\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_ascQuiet)
            {
                // The count shown is the number of used entries, falling back to 0 when used is
                // null.
                Toast("태초!  " + rewardName, "아티팩트 " + (r.used?.Length ?? 0) + "개 + 월장석 → 태초 · 미감정", true, (Color?)Rarities.Color(Rarity.태초), r.reward);
            }
        }
        /// <summary>
        /// Same flow as TaechoResultUI, but the consolation on failure is prism stones instead of a
        /// refund, and the success toast uses the other rarity colour.
        /// </summary>
        private void AscendResultUI(TalleNo.Net.AscendResult r)
        {
            string usedNames = ((r.used == null) ? "" : string.Join(", ", Array.ConvertAll(r.used, new Converter<string, string>(Items.NameOf))));
            if (r.burst || string.IsNullOrEmpty(r.reward))
            {
                string prismNote = ((r.prism > 0) ? (" 대신 프리즘 원석 " + r.prism + "개를 받았습니다.") : "");
                Sys("아티팩트 승급 실패 — " + usedNames + Josa.Ee(usedNames) + " 사라졌습니다." + prismNote);
                if (!_ascQuiet)
                {
                    // Icon choice follows the same order as the other result path, with "prism"
                    // taking priority when any prism stones were granted.
                    Toast("승급 실패…", usedNames + "\n사라졌습니다" + ((r.prism > 0) ? ("\n대신 프리즘 원석 " + r.prism + "개") : ""), false, null, (r.prism > 0) ? "prism" : ((r.used != null && r.used.Length != 0) ? r.used[0] : null));
                }
                return;
            }
            string rewardName = Items.NameOf(r.reward);
            Sys("아티팩트 승급 성공 — " + usedNames + " → " + rewardName + "\n미감정 상태입니다. 가방에서 감정하세요.");
            if (!_ascQuiet)
            {
                Toast("승급 성공!  " + rewardName, "신화 " + (r.used?.Length ?? 0) + "개 → 아티팩트 · 미감정", true, (Color?)Rarities.Color(Rarity.아티팩트), r.reward);
            }
        }
        /// <summary>
        /// Bounce-out easing over four parabolic segments with breaks at 4/11, 8/11 and 10/11.
        /// Input is clamped to 0..1, so f(0)=0 and f(1)=1.
        /// </summary>
        private static float FBounce(float k)
        {
            k = Mathf.Clamp01(k);
            if (k < 4f / 11f)
            {
                return 7.5625f * k * k;
            }
            if (k < 8f / 11f)
            {
                // Shifting by 6/11 centres the second arc; k=0.5 gives 7.5625·(−0.04545)²+0.75 ≈
                // 0.766.
                k -= 0.54545456f;
                return 7.5625f * k * k + 0.75f;
            }
            if (k < 20f / 22f)
            {
                k -= 0.8181818f;
                return 7.5625f * k * k + 15f / 16f;
            }
            // At k=1 the offset is 1/22 ≈ 0.04545, and 7.5625·0.002066 + 63/64 = 1.0, so the curve
            // lands exactly on 1.
            k -= 21f / 22f;
            return 7.5625f * k * k + 63f / 64f;
        }
        /// <summary>
        /// Skips the effect when there is nothing to fly or nowhere visible to fly to: no drops, no
        /// root, hidden window, _lupinOn set, or the sheet open.
        /// </summary>
        private void BagDropFx(TalleNo.Net.Drop[] drops)
        {
            List<string> ids;
            if (drops == null || _root == null || WindowShell.IsHidden || _lupinOn)
            {
                return;
            }
            if (_sheet != null && _sheet.ClassListContains("open"))
            {
                return;
            }
            VisualElement bagBtn = _root.Q<VisualElement>("btn-bag");
            // Before layout worldBound width can be NaN, and a zero-width button would give a
            // meaningless target, so both cases bail out.
            if (bagBtn == null || bagBtn.resolvedStyle.display == DisplayStyle.None || (float.IsNaN(bagBtn.worldBound.width) || bagBtn.worldBound.width <= 0f))
            {
                return;
            }
            ids = new List<string>();
            foreach (Drop drop in drops)
            {
                // Keeps each id once, and only if it has item art, because the flying icon is
                // drawn from that texture.
                if (drop != null && !string.IsNullOrEmpty(drop.id) && !ids.Contains(drop.id) && ItemArt.Tex(drop.id) != null)
                {
                    ids.Add(drop.id);
                }
            }
            // Comparing b to a sorts by rarity descending, so the cap below keeps the rarest
            // items.
            ids.Sort((string a, string b) => Items.RarityOf(b).CompareTo(Items.RarityOf(a)));
            // At most three icons fly per batch.
            if (ids.Count > 3)
            {
                ids.RemoveRange(3, ids.Count - 3);
            }
            for (int j = 0; j < ids.Count; j++)
            {
                string id = ids[j];
                float delay = j * BagFxGap;
                // With one icon the sideways drift is a small random ±6. With several they fan out
                // 14 apart around the centre: three icons give −14, 0 and +14, each with ±3
                // jitter.
                float side = ((ids.Count == 1) ? UnityEngine.Random.Range(-6f, 6f) : ((j - (ids.Count - 1) * 0.5f) * 14f + UnityEngine.Random.Range(-3f, 3f)));
                BagFlyOne(bagBtn, id, delay, side);
            }
        }
        /// <summary>
        /// One animated icon, added to _root and positioned in root space, follows a rise, hold and
        /// fall arc onto the bag button over BagFxDur seconds, starting after delay.
        /// </summary>
        private void BagFlyOne(VisualElement bag, string id, float delay, float side)
        {
            VisualElement icon = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            icon.style.position = Position.Absolute;
            icon.style.width = BagFxIcon;
            icon.style.height = BagFxIcon;
            icon.style.backgroundImage = new StyleBackground(ItemArt.Tex(id));
            icon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            // Starts invisible so nothing shows at the origin while the delay runs out.
            icon.style.opacity = 0f;
            _root.Add(icon);
            // The delay is folded into the start time, so prog stays negative and every tick does
            // nothing until it passes.
            float t0 = Time.realtimeSinceStartup + delay;
            bool bumped = false;
            IVisualElementScheduledItem job = null;
            job = icon.schedule.Execute(() =>
            {
                float prog = (Time.realtimeSinceStartup - t0) / BagFxDur;
                if (!(prog < 0f))
                {
                    // Stops and removes the icon when the animation ends or the bag leaves its
                    // panel, so no element or job is left behind.
                    if (prog >= 1f || bag.panel == null)
                    {
                        job?.Pause();
                        icon.RemoveFromHierarchy();
                        return;
                    }
                    UnityEngine.Rect bagRect = bag.worldBound;
                    // The target is read from the bag every tick, 36% down from its top edge, so
                    // it follows layout changes mid-flight.
                    Vector2 target = VisualElementExtensions.WorldToLocal(_root, new Vector2(bagRect.center.x, bagRect.yMin + bagRect.height * 0.36f));
                    float dx;
                    float dy;
                    float s;
                    float alpha;
                    // Rise phase (first 42%). Ease-out lifts the icon 34 up and out to side. Scale
                    // reaches 1.15 by ka=0.625, and it is fully opaque by ka=0.25.
                    if (prog < 0.42f)
                    {
                        float ka = prog / 0.42f;
                        float ka2 = 1f - (1f - ka) * (1f - ka);
                        dx = side * ka2;
                        dy = -34f * ka2;
                        s = Mathf.Lerp(0.5f, 1.15f, Mathf.Min(1f, ka * 1.6f));
                        alpha = Mathf.Min(1f, ka * 4f);
                    }
                    else if (prog < 0.52f)
                    {
                        // Short hold (next 10%) settling 1.5 down and easing scale back to 1, so
                        // the fall starts at −32.5.
                        float kb = (prog - 0.42f) / 0.1f;
                        dx = side;
                        dy = -34f + 1.5f * kb;
                        s = Mathf.Lerp(1.15f, 1f, kb);
                        alpha = 1f;
                    }
                    else
                    {
                        // Fall phase (last 48%) uses an ease-in square. The icon returns to the
                        // bag's centre line, drops to 2 below the target, shrinks to 0.35 and
                        // fades over the final 20%.
                        float kc = (prog - 0.52f) / 0.48f;
                        float kc2 = kc * kc;
                        dx = side * (1f - kc2);
                        dy = Mathf.Lerp(-32.5f, 2f, kc2);
                        s = Mathf.Lerp(1f, 0.35f, kc2);
                        alpha = ((kc < 0.8f) ? 1f : Mathf.Lerp(1f, 0f, (kc - 0.8f) / 0.2f));
                        // The bag bump fires once per icon, just before it vanishes.
                        if (kc >= 0.85f && !bumped)
                        {
                            bumped = true;
                            BagBump(bag);
                        }
                    }
                    // The fixed 8 offset is applied to both axes on top of the computed target and
                    // drift.
                    icon.style.left = target.x + dx - 8f;
                    icon.style.top = target.y + dy - 8f;
                    icon.style.scale = new Scale(new Vector3(s, s, 1f));
                    icon.style.opacity = alpha;
                }
            }).Every(16L);
        }
        /// <summary>
        /// Squash-and-stretch on the bag. Every call restarts the 0.28 s timer, but only one job
        /// exists, so several landing icons extend a single bump instead of stacking jobs.
        /// </summary>
        private void BagBump(VisualElement bag)
        {
            _bagBumpAt = Time.realtimeSinceStartup;
            if (_bagBumpJob != null)
            {
                return;
            }
            _bagBumpJob = bag.schedule.Execute(() =>
            {
                // Progress is measured from the latest bump time, which later calls keep moving
                // forward.
                float prog = (Time.realtimeSinceStartup - _bagBumpAt) / 0.28f;
                if (prog >= 1f)
                {
                    // Clearing to StyleKeyword.Null hands scale back to the stylesheet, and
                    // nulling the job lets the next bump start a new one.
                    bag.style.scale = StyleKeyword.Null;
                    _bagBumpJob.Pause();
                    _bagBumpJob = null;
                }
                else
                {
                    // Height peaks mid-bump and decays. At prog 0.5 the stretch is 1 + 0.12·1·0.75
                    // = 1.09, and width takes 70% of that, giving 1.063.
                    float stretch = 1f + 0.12f * Mathf.Sin(prog * (float)Math.PI) * (1f - prog * 0.5f);
                    bag.style.scale = new Scale(new Vector3(1f + (stretch - 1f) * 0.7f, stretch, 1f));
                }
            }).Every(16L);
        }
        /// <summary>
        /// In Simple mode or with no bonus, done runs at once. Otherwise this builds the whole
        /// overlay and derives the gain's position within its range, then hands all of it to
        /// BonusRouletteState.
        /// </summary>
        private void BonusRoulette(TalleNo.Net.EnhanceBonus b, Action done)
        {
            if (Simple || b == null)
            {
                done?.Invoke();
                return;
            }
            // While another overlay occupies _gacha, nothing is shown and done still runs, 300 ms
            // later, so callers always get their callback.
            if (_gacha != null)
            {
                _root.schedule.Execute(() =>
                {
                    done?.Invoke();
                }).ExecuteLater(300L);
                return;
            }
            CloseToast();
            // Any earlier roulette is removed before a new one is built.
            _roulette?.RemoveFromHierarchy();
            // The option index is clamped to 0..2 because every per-option array here has three
            // entries.
            int pick = Mathf.Clamp(b.opt, 0, 2);
            Texture2D raw = Resources.Load<Texture2D>("fuse/forge_bg");
            Texture2D socket = Resources.Load<Texture2D>("bonus/socket");
            Texture2D[] gemArt = new Texture2D[3];
            for (int ge = 0; ge < 3; ge++)
            {
                gemArt[ge] = Resources.Load<Texture2D>("bonus/gem_" + ge);
            }
            string equipped = _s.GetEquipped(EquipSlot.Pickaxe);
            if (string.IsNullOrEmpty(equipped))
            {
                // Falls back to a fixed basic pickaxe id when nothing is equipped, so there is
                // always art to show.
                equipped = "eq_pick_basic";
            }
            Texture2D pickIcon = ItemArt.Tex(equipped);
            Texture2D glowTex = FxSoft();
            Texture2D whiteTex = FxWhite(pickIcon);
            float SX = 172f;
            float SY = 228f;
            // The range multiplier is plus divided by bonusEvery, never below 1. Plus 10 with
            // bonusEvery 5 gives 2, and bonusEvery 0 is treated as 1 to avoid dividing by zero.
            float scale = Mathf.Max(1f, b.plus / (float)Mathf.Max(1, _s.bonusEvery));
            float lo = ((_s.bonusMin != null && _s.bonusMin.Length > pick) ? (_s.bonusMin[pick] * scale) : 0f);
            float hi = ((_s.bonusMax != null && _s.bonusMax.Length > pick) ? (_s.bonusMax[pick] * scale) : b.gain);
            // Where the gain sits between lo and hi, clamped to 0..1. For lo 2, hi 6 and gain 5, k
            // = 0.75. A degenerate range gives k = 1, and missing range arrays give lo 0 and hi =
            // gain, so a positive gain also gives 1.
            float k = ((hi > lo) ? Mathf.Clamp01((b.gain - lo) / (hi - lo)) : 1f);
            UnityEngine.Color c = BonusCol[pick];
            UnityEngine.Color darkColor = BonusDark[pick];
            VisualElement over = new VisualElement();
            over.AddToClassList("gacha");
            over.AddToClassList("bonusfx");
            over.style.backgroundColor = new UnityEngine.Color(0.03f, 0.03f, 0.05f, 1f);
            over.style.overflow = Overflow.Hidden;
            _roulette = over;
            // A fixed 380×640 stage whose transform origin is its top-left corner. It is handed
            // over as cam, and everything scene-related goes inside it.
            VisualElement pocket = FxEl(over, null);
            pocket.style.transformOrigin = new TransformOrigin(0f, 0f);
            FxPlace(pocket, 0f, 0f, 380f, 640f);
            VisualElement bgArt = FxEl(pocket, raw);
            FxPlace(bgArt, -20f, -30f, 420f, 630f);
            VisualElement floorEl = FxEl(pocket, null);
            FxPlace(floorEl, -300f, 598f, 980f, 400f);
            floorEl.style.backgroundColor = new UnityEngine.Color(0.055f, 0.06f, 0.08f, 1f);
            VisualElement glow = FxEl(pocket, glowTex);
            FxPlace(glow, -270f, 300f, 520f, 520f);
            VisualElement dim = FxEl(pocket, null);
            FxPlace(dim, -400f, -400f, 1180f, 1440f);
            dim.style.backgroundColor = new UnityEngine.Color(0.016f, 0.016f, 0.04f, 1f);
            VisualElement halo = FxEl(pocket, glowTex);
            FxCanvas trailCv = new FxCanvas();
            pocket.Add(trailCv);
            VisualElement backGems = FxEl(pocket, null);
            FxPlace(backGems, 0f, 0f, 380f, 640f);
            VisualElement pickBox = FxEl(pocket, null);
            FxPlace(pickBox, 121f, 193f, 138f, 138f);
            pickBox.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            VisualElement pickEl = FxEl(pickBox, pickIcon);
            pickEl.style.left = 0f;
            pickEl.style.top = 0f;
            pickEl.style.right = 0f;
            pickEl.style.bottom = 0f;
            // Without a texture the pickaxe falls back to an ItemArt element at the same size.
            if (pickIcon == null)
            {
                pickBox.Add(new ItemArt(equipped, 138f));
            }
            // A whitened copy of the pickaxe sits on top at zero opacity, ready to be faded in by
            // the state.
            VisualElement pickHot = FxEl(pickBox, whiteTex);
            pickHot.style.left = 0f;
            pickHot.style.top = 0f;
            pickHot.style.right = 0f;
            pickHot.style.bottom = 0f;
            pickHot.style.opacity = 0f;
            VisualElement sockGlow = FxEl(pocket, glowTex);
            VisualElement sock = FxEl(pocket, socket);
            VisualElement sockGem = FxEl(pocket, gemArt[pick]);
            sockGem.style.display = DisplayStyle.None;
            VisualElement frontGems = FxEl(pocket, null);
            FxPlace(frontGems, 0f, 0f, 380f, 640f);
            VisualElement[] gemGlow = new VisualElement[3];
            VisualElement[] gmEl = new VisualElement[3];
            VisualElement[] gmIc = new VisualElement[3];
            // All three option gems get a glow tinted at 30% alpha, their art and their icon
            // inside backGems, whichever option was picked.
            for (int gi = 0; gi < 3; gi++)
            {
                gemGlow[gi] = FxEl(backGems, glowTex);
                gemGlow[gi].style.unityBackgroundImageTintColor = WithA(BonusCol[gi], 0.3f);
                gmEl[gi] = FxEl(backGems, gemArt[gi]);
                gmEl[gi].style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                gmIc[gi] = FxEl(backGems, Resources.Load<Texture2D>(BonusIcon[gi]));
            }
            // A hidden copy of the picked gem, separate from the three slots.
            VisualElement fly = FxEl(pocket, gemArt[pick]);
            fly.style.display = DisplayStyle.None;
            fly.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            FxCanvas fxCv = new FxCanvas();
            pocket.Add(fxCv);
            // Vignette, flash and the text UI go on over rather than the stage, so stage
            // transforms do not move them.
            VisualElement vg = FxEl(over, FxVignette());
            vg.style.left = 0f;
            vg.style.top = 0f;
            vg.style.right = 0f;
            vg.style.bottom = 0f;
            VisualElement flash = FxEl(over, null);
            flash.style.left = 0f;
            flash.style.top = 0f;
            flash.style.right = 0f;
            flash.style.bottom = 0f;
            flash.style.opacity = 0f;
            VisualElement ui = FxEl(over, null);
            ui.style.left = 0f;
            ui.style.top = 0f;
            ui.style.right = 0f;
            ui.style.bottom = 0f;
            Label title = new Label("+" + b.plus + " 보너스");
            title.AddToClassList("bfx-title");
            title.pickingMode = PickingMode.Ignore;
            ui.Add(title);
            Label sub = new Label("옵션 셋 중 하나가 곡괭이에 붙는다");
            sub.AddToClassList("bfx-sub");
            sub.pickingMode = PickingMode.Ignore;
            ui.Add(sub);
            Label cap = new Label("");
            cap.AddToClassList("fx-cap");
            cap.pickingMode = PickingMode.Ignore;
            over.Add(cap);
            cap.style.opacity = 0f;
            Label skipTip = new Label("화면을 누르면 바로 결과");
            skipTip.AddToClassList("ap-skip");
            skipTip.pickingMode = PickingMode.Ignore;
            over.Add(skipTip);
            VisualElement card = FxEl(ui, null);
            card.style.left = 0f;
            card.style.right = 0f;
            card.style.height = 140f;
            card.style.opacity = 0f;
            VisualElement pillRow = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            pillRow.style.flexDirection = FlexDirection.Row;
            pillRow.style.justifyContent = Justify.Center;
            card.Add(pillRow);
            VisualElement pill = new VisualElement();
            pill.AddToClassList("bfx-pill");
            pill.pickingMode = PickingMode.Ignore;
            pill.style.backgroundColor = WithA(darkColor, 0.92f);
            StyleColor pillEdge = new StyleColor(c);
            // The chained assignment gives all four borders the option colour.
            StyleColor pillEdgeSet = (pill.style.borderLeftColor = (pill.style.borderRightColor = (pill.style.borderBottomColor = (pill.style.borderTopColor = pillEdge))));
            pillRow.Add(pill);
            VisualElement pillIcon = new VisualElement();
            pillIcon.pickingMode = PickingMode.Ignore;
            pillIcon.style.width = 16f;
            pillIcon.style.height = 16f;
            pillIcon.style.marginRight = 5f;
            Texture2D iconTex = Resources.Load<Texture2D>(BonusIcon[pick]);
            if (iconTex != null)
            {
                pillIcon.style.backgroundImage = new StyleBackground(iconTex);
                pillIcon.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100f), Length.Percent(100f)));
            }
            pill.Add(pillIcon);
            Label pillText = new Label(b.optName);
            pillText.AddToClassList("bfx-pill-t");
            pillText.pickingMode = PickingMode.Ignore;
            pill.Add(pillText);
            Label numLabel = new Label("");
            numLabel.AddToClassList("bfx-num");
            numLabel.pickingMode = PickingMode.Ignore;
            numLabel.style.textShadow = new TextShadow
            {
                color = WithA(c, 0.9f),
                blurRadius = 14f
            };
            card.Add(numLabel);
            VisualElement bar = new VisualElement();
            bar.AddToClassList("bfx-bar");
            bar.pickingMode = PickingMode.Ignore;
            card.Add(bar);
            VisualElement fillEl = new VisualElement();
            fillEl.AddToClassList("bfx-bar-fill");
            fillEl.pickingMode = PickingMode.Ignore;
            fillEl.style.backgroundColor = c;
            bar.Add(fillEl);
            VisualElement mark = new VisualElement();
            mark.AddToClassList("bfx-mark");
            mark.pickingMode = PickingMode.Ignore;
            bar.Add(mark);
            VisualElement rangeRow = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            rangeRow.AddToClassList("bfx-rng");
            card.Add(rangeRow);
            Label loLabel = new Label(Pct(lo));
            loLabel.AddToClassList("bfx-rng-t");
            rangeRow.Add(loLabel);
            Label rangeLabel = new Label("+" + b.plus + " 보너스 범위");
            rangeLabel.AddToClassList("bfx-rng-t");
            rangeRow.Add(rangeLabel);
            Label hiLabel = new Label(Pct(hi));
            hiLabel.AddToClassList("bfx-rng-t");
            rangeRow.Add(hiLabel);
            // Verdict tiers on k: at least 0.8, at least 0.45, at least 0.2, or below. The stamp
            // colour uses the same cut-offs.
            string verdict = ((k >= 0.8f) ? "대박!" : ((k >= 0.45f) ? "좋아요" : ((k >= 0.2f) ? "무난" : "아쉬움")));
            UnityEngine.Color verdictColor = ((k >= 0.8f) ? new Color32(byte.MaxValue, 201, 60, byte.MaxValue) : ((k >= 0.45f) ? new Color32(120, 200, byte.MaxValue, byte.MaxValue) : ((k >= 0.2f) ? new Color32(190, 200, 212, byte.MaxValue) : new Color32(150, 158, 170, byte.MaxValue))));
            Label stamp = new Label(verdict);
            stamp.AddToClassList("bfx-stamp");
            stamp.pickingMode = PickingMode.Ignore;
            stamp.style.color = verdictColor;
            StyleColor stampEdge = new StyleColor(verdictColor);
            StyleColor stampEdgeSet = (stamp.style.borderLeftColor = (stamp.style.borderRightColor = (stamp.style.borderBottomColor = (stamp.style.borderTopColor = stampEdge))));
            stamp.style.opacity = 0f;
            ui.Add(stamp);
            // _gacha is set before the overlay is attached, so another call made while this one
            // plays takes the deferred path above.
            _gacha = over;
            _root.Add(over);
            System.Random rnd = new System.Random();
            List<FxQ> parts = new List<FxQ>();
            List<(float, float, float)> shakes = new List<(float, float, float)>();
            float lastReal = Time.realtimeSinceStartup;
            const float sp = (float)Math.PI / 2f;
            float[] baseA = new float[3] { 0f, 2.094f, 4.189f };
            // The spin total adds π/2 minus the picked gem's base angle. Pick 0 gives about
            // 32.986, and pick 1 gives 31.415 + 1.571 − 2.094 ≈ 30.892.
            float total = 31.415f + (sp - baseA[pick]);
            // The scene's state goes to BonusRouletteState, whose tick, painters and skip handlers
            // run the rest of the effect.
            BonusRouletteState st = new BonusRouletteState
            {
                host = this, b = b, done = done, pick = pick, rnd = rnd, baseA = baseA, total = total,
                parts = parts, shakes = shakes, lastReal = lastReal, SX = SX, SY = SY, optColor = c, lo = lo, gainK = k,
                over = over, cam = pocket, dim = dim, fire = glow, halo = halo, pickBox = pickBox, pickHot = pickHot,
                sock = sock, sockGlow = sockGlow, sockGem = sockGem, gemEl = gmEl, gemGlow = gemGlow, gemIc = gmIc,
                frontGems = frontGems, backGems = backGems, fly = fly, flash = flash, title = title, sub = sub, cap = cap,
                card = card, num = numLabel, fillEl = fillEl, mark = mark, stamp = stamp, ui = ui, skipTip = skipTip,
                trailCv = trailCv, fxCv = fxCv
            };
            // A click jumps to the result and, once it shows, closes; a right click closes the
            // result.
            over.RegisterCallback<ClickEvent>(st.Skip);
            over.RegisterCallback<PointerDownEvent>(st.SkipRight);
            // Both canvases draw through the state's painters, so trails and front effects read
            // the same particle and shake lists.
            trailCv.Draw = st.DrawTrails;
            fxCv.Draw = st.DrawFront;
            // Ticks every 16 ms on real time.
            st.job = over.schedule.Execute(st.BonusTick).Every(16L);
        }
        /// <summary>
        /// Unpacks a 0xRRGGBB integer into a Color with the given alpha. For example, 0xFF8800
        /// gives (1, 0.533, 0, a).
        /// </summary>
        private static UnityEngine.Color Hex(uint rgb, float a = 1f)
        {
            return new Color((rgb >> 16 & 0xFFu) / 255f, (rgb >> 8 & 0xFFu) / 255f, (rgb & 0xFFu) / 255f, a);
        }
    }
}
