/*
 * Animates a bonus roulette reveal one frame at a time, and defines small holder classes whose
 * fields and methods serve as UI callbacks for chat bubbles, box openings, avatar picking,
 * profiles and trade history. BonusTick advances a clock driven by real time, fires one-shot
 * bursts and shakes at fixed thresholds, and then restyles every element of the overlay from that
 * clock. Once the overlay leaves its panel, it pauses its job and runs its completion callback
 * once. The holder classes each carry the values a single callback needs (a ChatWindowUI
 * reference, a name, an item entry) and forward the click to ChatWindowUI methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

#pragma warning disable CS0618

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private sealed partial class BonusRouletteState
        {
            /// <summary>
            /// Called repeatedly by the scheduled job. Each call reads the real-time delta,
            /// advances the timeline t, and restyles all elements from t, so the animation is a
            /// pure function of t apart from random shake and particles.
            /// </summary>
            public void BonusTick()
            {
                // A null panel means the overlay element is no longer attached to a UI panel, so
                // the animation stops here.
                if (this.over.panel == null)
                {
                    this.job.Pause();
                    // done2 makes the teardown run only once, even if the job ticks again after
                    // the pause.
                    if (!this.done2)
                    {
                        this.done2 = true;
                        // The host's reference is cleared only if it still points at this overlay,
                        // so a newer overlay stored there is left alone.
                        if (this.host._gacha == this.over) this.host._gacha = null;
                        var onDone = this.done; if (onDone != null) onDone();
                    }
                    return;
                }
                var now = Time.realtimeSinceStartup;
                // The step is capped at 0.05 s, so a stall does not jump the timeline. For
                // example, a 0.3 s hitch advances t by only 0.05.
                var step = Mathf.Min(0.05f, now - this.lastReal);
                this.lastReal = now;
                // During a hit-stop (now < stopUntil), t and particles freeze. lastReal is still
                // updated, so there is no catch-up jump afterwards.
                var dt = now < this.stopUntil ? 0f : step;
                float prevT = this.t; this.t += dt;
                // Comparing prevT with t fires each threshold exactly once, whatever the frame
                // step, because t only grows.
                if (prevT < 2.75f && this.t >= 2.75f)
                {
                    var gemPos = OrbPos(this.pick, this.t);
                    Burst(gemPos.x, gemPos.y, 14, this.optColor, 40f, 160f, 200f, 0.5f);
                    // A shake entry is (amplitude in px, start time on t, duration).
                    this.shakes.Add((1.5f, this.t, 0.12f));
                }
                if (prevT < 3.45f && this.t >= 3.45f)
                {
                    this.shakes.Add((5f, this.t, 0.3f));
                    // This freezes the timeline for 0.09 s of real time at the moment of landing.
                    this.stopUntil = now + 0.09f;
                    Burst(this.SX, this.SY, 46, this.optColor, 90f, 340f, 260f, 0.8f);
                }
                // The loop runs backwards so that RemoveAt does not skip the next particle.
                for (int idx = this.parts.Count - 1; idx >= 0; idx--)
                {
                    var part = this.parts[idx];
                    part.age += dt;
                    part.vy += part.g * dt;
                    part.x += part.vx * dt;
                    part.y += part.vy * dt;
                    // Horizontal drag keeps 40% of vx per simulated second. With dt 0 during a
                    // hit-stop, velocity is unchanged.
                    part.vx *= Mathf.Pow(0.4f, dt);
                    this.parts[idx] = part;
                    if (part.age >= part.life) this.parts.RemoveAt(idx);
                }
                var box = this.over.layout;
                float width = box.width, height = box.height;
                // Before layout the width is 0. The timeline and particles have already advanced,
                // but styling waits for a real size.
                if (width <= 0f) return;
                float shake = 0f;
                foreach (var sh in this.shakes)
                {
                    // ph runs 0→1 over the shake's duration, and the amplitude decays linearly.
                    // The strongest active shake wins, e.g. the 5 px landing shake at ph 0.5 gives
                    // 2.5.
                    var ph = (this.t - sh.Item2) / sh.Item3;
                    if (ph >= 0f && ph < 1f) shake = Mathf.Max(shake, sh.Item1 * (1f - ph));
                }
                // This offset places the camera's local point (190, 320) at the panel centre.
                // title, sub, card and stamp below are positioned from camY.
                float camX = width / 2f - 190f, camY = height / 2f - 320f;
                this.cam.style.translate = new StyleTranslate(new Translate(camX + RndSigned() * 2f * shake, camY + RndSigned() * 2f * shake));
                bool landed = this.t >= 3.45f;
                float bob = Mathf.Sin(this.t * 1.8f) * 3f;
                // fadeIn covers the first 0.35 s of the timeline and drives the opacity of the
                // picker box, socket and titles.
                float fadeIn = Prog(0f, 0.35f);
                // The dim starts at 0.35 + 0.5 = 0.85 while fadeIn is 0. It settles at 0.35 + 0.25
                // = 0.6 once both progress terms reach their ends.
                this.dim.style.opacity = 0.35f + 0.25f * Prog(0.2f, 0.6f) + 0.5f * (1f - fadeIn);
                // The flicker multiplies two sines, so the alpha stays between 0.22 × 0.7 and 0.22
                // × 1.0.
                this.fire.style.unityBackgroundImageTintColor = new Color(1f, 0.51f, 0.2f, 0.22f * (0.85f + 0.15f * Mathf.Sin(this.t * 9f) * Mathf.Sin(this.t * 3.3f)));
                ChatWindowUI.FxPlace(this.halo, 40f, 112f, 300f, 300f);
                this.halo.style.unityBackgroundImageTintColor = landed ? ChatWindowUI.WithA(this.optColor, 0.5f * (0.85f + 0.15f * Mathf.Sin(this.t * 4f))) : new Color(0.55f, 0.63f, 0.78f, 0.18f);
                // After landing, a single 8% swell: sin over 0..π as Prog(3.45, 0.35) goes 0→1, so
                // the scale returns to 1 at 3.8.
                float pulse = landed ? 1f + 0.08f * Mathf.Sin(Prog(3.45f, 0.35f) * Mathf.PI) : 1f;
                this.pickBox.style.translate = new StyleTranslate(new Translate(0f, bob));
                this.pickBox.style.scale = new StyleScale(new Scale(Vector2.one * pulse));
                this.pickBox.style.opacity = fadeIn;
                // The hot overlay flashes to 0.45 at landing and fades out over 0.9 s.
                this.pickHot.style.opacity = landed ? 0.45f * (1f - Prog(3.45f, 0.9f)) : 0f;
                this.pickHot.style.unityBackgroundImageTintColor = this.optColor;
                // The socket shares the picker box's bob, so the gem and socket move together.
                float sockY = this.SY + bob;
                ChatWindowUI.FxPlace(this.sock, this.SX - 20f, sockY - 20f, 40f, 40f);
                this.sock.style.opacity = fadeIn;
                ChatWindowUI.FxPlace(this.sockGlow, this.SX - 34f, sockY - 34f, 68f, 68f);
                // Before landing, the glow is a pale pulsing blue scaled by fadeIn. After landing,
                // it takes the option colour at 0.6 ± 0.2 alpha.
                this.sockGlow.style.unityBackgroundImageTintColor = landed ? ChatWindowUI.WithA(this.optColor, 0.6f + 0.2f * Mathf.Sin(this.t * 5f)) : new Color(0.78f, 0.82f, 1f, (0.25f + 0.15f * Mathf.Sin(this.t * 6f)) * fadeIn);
                this.sockGem.style.display = landed ? DisplayStyle.Flex : DisplayStyle.None;
                ChatWindowUI.FxPlace(this.sockGem, this.SX - 13f, sockY - 13f, 26f, 26f);
                for (int gi = 0; gi < 3; gi++)
                {
                    var pos = OrbPos(gi, this.t);
                    bool picked = gi == this.pick;
                    // From 2.75 onward, the unpicked gems fade over 0.4 s starting at 2.8.
                    float alpha = this.t >= 2.75f && !picked ? 1f - Prog(2.8f, 0.4f) : 1f;
                    // && binds tighter than ||. The picked gem hides from 3.05, when the flying
                    // copy takes over, and any gem whose alpha reaches 0 hides too.
                    bool hidden = picked && this.t >= 3.05f || alpha <= 0f;
                    this.gemGlow[gi].style.display = this.gemIc[gi].style.display = this.gemEl[gi].style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
                    if (!hidden)
                    {
                        // Depth z at or above 0.5 goes to the front layer, otherwise to the back.
                        var layer = pos.z >= 0.5f ? this.frontGems : this.backGems;
                        // Re-parenting happens only when the layer changes. Glow, gem and icon are
                        // added in that order, so the glow sits beneath the gem and the icon on
                        // top.
                        if (this.gemEl[gi].parent != layer) { layer.Add(this.gemGlow[gi]); layer.Add(this.gemEl[gi]); layer.Add(this.gemIc[gi]); }
                        // Size scales from 18 to 32 with depth, is doubled, and is grown in by a
                        // pop-in staggered by 0.08 s per gem. At full depth and pop-in this gives
                        // 64, the same size the flying gem starts at.
                        float size = Mathf.Lerp(18f, 32f, pos.z) * Prog(0.1f + gi * 0.08f, 0.3f) * 2f;
                        // Unpicked gems fall up to 160 px along a cubic curve, slow at first and
                        // then accelerating.
                        float drop = this.t >= 2.75f && !picked ? 160f * Mathf.Pow(Prog(2.8f, 0.5f), 3f) : 0f;
                        ChatWindowUI.FxPlace(this.gemEl[gi], pos.x - size / 2f, pos.y + drop - size / 2f, size, size);
                        this.gemEl[gi].style.opacity = alpha;
                        // The picked gem jitters its scale by 8% at a fast 20 rad/s once the pick
                        // is revealed.
                        this.gemEl[gi].style.scale = new StyleScale(new Scale(Vector2.one * (picked && this.t >= 2.75f ? 1f + 0.08f * Mathf.Sin(this.t * 20f) : 1f)));
                        float glowSize = size * 2f;
                        ChatWindowUI.FxPlace(this.gemGlow[gi], pos.x - glowSize / 2f, pos.y + drop - glowSize / 2f, glowSize, glowSize);
                        this.gemGlow[gi].style.unityBackgroundImageTintColor = ChatWindowUI.WithA(ChatWindowUI.BonusCol[gi], (picked && this.t >= 2.75f ? 0.7f : 0.3f) * alpha);
                        // The icon shows only on near gems: z from 0.6 to 1 maps alpha from 0 to
                        // 1. For example, z 0.8 gives 0.5 × alpha. All icons vanish from 3.15.
                        float iconA = pos.z > 0.6f && this.t < 3.15f ? (pos.z - 0.6f) / 0.4f * alpha : 0f;
                        ChatWindowUI.FxPlace(this.gemIc[gi], pos.x - 8f, pos.y + drop + size / 2f + 4f, 16f, 16f);
                        this.gemIc[gi].style.opacity = iconA;
                    }
                }
                // Between 3.05 and 3.45, a separate element flies from the picked gem's position
                // (taken at 3.05) into the socket.
                if (this.t >= 3.05f && this.t < 3.45f)
                {
                    var from = OrbPos(this.pick, 3.05f);
                    float flyT = Prog(3.05f, 3.45f - 3.05f);
                    float ease = flyT * flyT * flyT;
                    float flyX = Mathf.Lerp(from.x, this.SX, ease);
                    // The cubic ease makes the gem accelerate into the socket, and the sine lifts
                    // the path by up to 60 px at mid-flight.
                    float flyY = Mathf.Lerp(from.y, sockY, ease) - Mathf.Sin(flyT * Mathf.PI) * 60f;
                    float flySize = Mathf.Lerp(64f, 26f, ease);
                    this.fly.style.display = DisplayStyle.Flex;
                    ChatWindowUI.FxPlace(this.fly, flyX - flySize / 2f, flyY - flySize / 2f, flySize, flySize);
                    // Rotation totals 6 radians over the flight, about 344 degrees.
                    this.fly.style.rotate = new StyleRotate(new Rotate(flyT * 6f * Mathf.Rad2Deg));
                }
                else this.fly.style.display = DisplayStyle.None;
                float flashT = Prog(3.45f, 0.45f);
                this.flash.style.backgroundColor = Color.Lerp(this.optColor, Color.white, 0.7f);
                // A flash tinted 70% toward white starts at 0.38 opacity on landing and fades over
                // 0.45 s.
                this.flash.style.opacity = landed && flashT < 1f ? 0.38f * (1f - flashT) : 0f;
                this.title.style.top = camY + 88f; this.sub.style.top = camY + 116f;
                this.title.style.opacity = this.sub.style.opacity = fadeIn;
                // The caption changes at 2.75 and 3.45 and becomes empty after landing. An empty
                // caption gets opacity 0.
                this.cap.text = this.t < 2.75f ? "보석이 돈다…" : this.t < 3.45f ? "박힌다!" : "";
                this.cap.style.opacity = this.cap.text.Length > 0 ? 1f : 0f;
                // The caption is treated as 240 px wide and centred horizontally, 64 px above the
                // bottom.
                this.cap.style.top = height - 64f; this.cap.style.left = (width - 240f) / 2f; this.cap.style.right = StyleKeyword.Auto;
                this.card.style.top = camY + 402f;
                float cardA = Prog(3.75f, 0.25f);
                // The gain count-up runs 3.85–4.75 through the easing EaseOut5; the number pulse at 4.75
                // starts exactly as the fill ends.
                float fillT = ChatWindowUI.EaseOut5(Prog(3.85f, 0.9f));
                this.card.style.opacity = cardA;
                this.num.text = "+" + PickText(Mathf.Lerp(this.lo, this.b.gain, fillT));
                // The number swells by up to 25% over 0.3 s from 4.75, a single sine hump.
                float numScale = 1f + 0.25f * Mathf.Sin(Prog(4.75f, 0.3f) * Mathf.PI);
                this.num.style.scale = new StyleScale(new Scale(Vector2.one * numScale));
                // The fill never drops below 3% so the bar stays visible, while the marker uses
                // the unfloored value. For example, gainK 0.5 ends both at 50%.
                this.fillEl.style.width = UnityEngine.UIElements.Length.Percent(Mathf.Max(3f, this.gainK * fillT * 100f));
                this.mark.style.left = UnityEngine.UIElements.Length.Percent(this.gainK * fillT * 100f);
                float stampT = Prog(4.8f, 0.35f);
                this.stamp.style.top = camY + 396f; this.stamp.style.left = width / 2f + 96f;
                // The stamp reaches full opacity halfway through its 0.35 s window.
                this.stamp.style.opacity = Mathf.Clamp01(stampT / 0.5f);
                // The stamp slams from 2.4× down to 0.95× over the first 70%, then settles to 1×.
                // The 0.9 factor scales the whole curve, so it ends at 0.9.
                float stampScale = stampT < 0.7f ? Mathf.Lerp(2.4f, 0.95f, stampT / 0.7f) : Mathf.Lerp(0.95f, 1f, (stampT - 0.7f) / 0.3f);
                this.stamp.style.scale = new StyleScale(new Scale(Vector2.one * stampScale * 0.9f));
                this.stamp.style.rotate = new StyleRotate(new Rotate(-10f));
                // The btns null check ensures the confirm row is built only once. Its button runs
                // Finish.
                if (this.t >= 5.05f && this.btns == null)
                {
                    this.btns = new UnityEngine.UIElements.VisualElement();
                    this.btns.AddToClassList("ap-btns");
                    this.btns.style.position = UnityEngine.UIElements.Position.Absolute;
                    this.ui.Add(this.btns);
                    var ok = new UnityEngine.UIElements.Button(Finish)
                    { text = "확인" };
                    ok.AddToClassList("ap-btn"); ok.AddToClassList("ap-ok");
                    this.btns.Add(ok);
                }
                this.skipTip.style.opacity = this.t >= 5.05f ? 0f : 1f;
                // Both canvases are repainted every tick because their drawing depends on t and
                // the particle list.
                this.trailCv.MarkDirtyRepaint();
                this.fxCv.MarkDirtyRepaint();
            }
        }
        /// <summary>
        /// Holds what a chat bubble's decoration needs: DrawDeco paints the skin, and OnGeometry
        /// keeps the decoration aligned to the bubble.
        /// </summary>
        private sealed class BubbleSkinScope
        {
            public UnityEngine.UIElements.VisualElement deco;
            public string sp;
            public int t;
            public bool mine;
            public bool full;
            public float bw;
            public UnityEngine.UIElements.VisualElement row;
            public UnityEngine.UIElements.Label bub;
            public void DrawDeco(UnityEngine.UIElements.MeshGenerationContext ctx) { ChatWindowUI.DrawSkin(ctx, this.deco.contentRect, this.sp, this.t, this.mine, this.full, this.bw); }
            /// <summary>
            /// Positions the decoration around the bubble with an 8 px margin on each side,
            /// converting world bounds into row-relative offsets.
            /// </summary>
            public void OnGeometry(UnityEngine.UIElements.GeometryChangedEvent evt)
            {
                var rowBox = this.row.worldBound; var bubBox = this.bub.worldBound;
                // !(width > 0) also rejects NaN. The method bails out until layout has given both
                // elements real bounds, leaving the decoration as it was.
                if (!(bubBox.width > 0) || float.IsNaN(bubBox.x) || float.IsNaN(rowBox.x) || !(rowBox.width > 0)) return;
                this.deco.style.left = bubBox.x - rowBox.x - 8f;
                this.deco.style.top = bubBox.y - rowBox.y - 8f;
                this.deco.style.width = bubBox.width + 16f;
                this.deco.style.height = bubBox.height + 16f;
                this.deco.style.display = DisplayStyle.Flex;
                this.deco.MarkDirtyRepaint();
            }
        }
        private sealed class BoxOpenScope
        {
            public string boxName;
            public string reward;
            public ChatWindowUI ui;
        }
        /// <summary>
        /// Reports a multi-box opening. It writes a system line with the count and summary, then a
        /// toast headed by the best item with its rarity name and colour, plus the per-item lines.
        /// </summary>
        private sealed class BoxBatchReport
        {
            public int n;
            public string summary;
            public string best;
            public TalleNo.Core.Rarity bestR;
            public System.Collections.Generic.List<ChatWindowUI.ToastLine> lines;
            public ChatWindowUI.BoxOpenScope boxOpen;
            public void ReportMany()
            {
                this.boxOpen.ui.Sys(this.boxOpen.boxName + " " + this.n + "개 — " + this.summary);
                this.boxOpen.ui.Toast(TalleNo.Core.Items.NameOf(this.best), this.n + "개 중 가장 좋은 것 · " + TalleNo.Core.Rarities.Name(this.bestR) + "\n" + this.summary, true, TalleNo.Core.Rarities.Color(this.bestR), this.best, list: this.lines);
            }
        }
        private sealed class BoxSingleReport
        {
            public string nm;
            public bool reeled;
            public ChatWindowUI.BoxOpenScope boxOpen;
            /// <summary>
            /// Writes a system line naming the reward, with the particle chosen by Josa.Ee from the
            /// reward's name. The rarity toast is skipped when reeled is true.
            /// </summary>
            public void ReportOne()
            {
                boxOpen.ui.Sys(boxOpen.boxName + "에서 " + nm + TalleNo.Core.Josa.Ee(TalleNo.Core.Items.NameOf(boxOpen.reward)) + " 나왔습니다.");
                if (!reeled) boxOpen.ui.Toast(nm, TalleNo.Core.Rarities.Name(TalleNo.Core.Items.RarityOf(boxOpen.reward)), true, TalleNo.Core.Rarities.Color(TalleNo.Core.Items.RarityOf(boxOpen.reward)), boxOpen.reward);
            }
        }
        private sealed class AvatarPickScope
        {
            public ChatWindowUI ui;
            public UnityEngine.UIElements.VisualElement pop;
            /// <summary>
            /// Builds one avatar tile. The tile holds the click, and the face and label ignore
            /// picking, so clicks anywhere on the tile reach it.
            /// </summary>
            public UnityEngine.UIElements.VisualElement AvatarCell(int k, bool locked)
            {
                var click = new ChatWindowUI.AvatarClickScope { picker = this, locked = locked, k = k };
                var cell = new UnityEngine.UIElements.VisualElement();
                cell.AddToClassList("avatar-pick");
                // The tile matching the currently saved avatar index gets the highlighted class.
                if (k == this.ui._s.avatar) cell.AddToClassList("avatar-pick-on");
                var face = new UnityEngine.UIElements.VisualElement();
                face.AddToClassList("avatar");
                face.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
                ChatWindowUI.FillAvatar(face, k, 40f, AvatarFx.IsSponsor(k));
                cell.Add(face);
                // Locked tiles are dimmed to 0.45 and overlaid with a lock icon. Clicking them
                // only shows a notice, through AvatarClickScope.
                if (locked)
                {
                    face.style.opacity = 0.45f;
                    var lk = new Icon(IconKind.Lock, 16f) { Tint = new Color32(0x33, 0x41, 0x4d, 0xff) };
                    lk.style.position = UnityEngine.UIElements.Position.Absolute;
                    lk.style.top = 14f;
                    cell.Add(lk);
                }
                // Avatars recognised by AvatarFx.Is use a short name. Others are looked up in
                // AvatarArt.Names by index.
                var lb = new UnityEngine.UIElements.Label(AvatarFx.Is(k) ? ChatWindowUI.AvatarShort(k) : AvatarArt.Names[k]);
                lb.AddToClassList("avatar-pick-lb");
                lb.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
                cell.Add(lb);
                cell.RegisterCallback<UnityEngine.UIElements.ClickEvent>(click.OnClick);
                return cell;
            }
            public void AddSection(string h) { var sub = new UnityEngine.UIElements.Label(h); sub.AddToClassList("avatar-sec"); this.pop.Add(sub); }
        }
        private sealed class AvatarClickScope
        {
            public bool locked;
            public int k;
            public ChatWindowUI.AvatarPickScope picker;
            public System.Action cachedApply;
            /// <summary>
            /// Propagation is stopped so the click does not also reach handlers on parent elements.
            /// </summary>
            public void OnClick(UnityEngine.UIElements.ClickEvent e)
            {
                e.StopPropagation();
                if (this.locked) { this.picker.ui.Notify("후원자 전용 프로필이에요"); return; }
                this.picker.ui.ClosePop();
                // cachedApply is created on first use and cached, so repeated clicks pass the same
                // delegate. The bag-opening callback is passed as the alternative action.
                this.picker.ui.Act(this.cachedApply ?? (this.cachedApply = this.ApplyAvatar), this.picker.ui.OpenBag);
            }
            public void ApplyAvatar() { this.picker.ui._chat.SetAvatar(this.k); }
        }
        // The tab row that AddPetTab adds its tabs to, passed by ref from DrawProfile.
        private struct PetTabRow { public UnityEngine.UIElements.VisualElement tabs; }
        private sealed class ProfileScope
        {
            public ChatWindowUI ui;
            public string name;
            public TalleNo.Core.EquipSlotEntry[] worn;
            public void Redraw() { this.ui.DrawProfile(this.name, this.worn); }
            /// <summary>
            /// Returns the first worn entry in that slot, or null when worn is null or nothing
            /// matches.
            /// </summary>
            public TalleNo.Core.EquipSlotEntry FindWorn(TalleNo.Core.EquipSlot slot)
            {
                if (this.worn != null) foreach (var w in this.worn) if (w != null && w.slot == slot) return w;
                return null;
            }
            /// <summary>
            /// Builds a column with one cell per slot, including empty slots. Only cells with an
            /// item id open the item popup on click, anchored to that cell.
            /// </summary>
            public UnityEngine.UIElements.VisualElement SlotColumn(TalleNo.Core.EquipSlot[] slots)
            {
                var col = new UnityEngine.UIElements.VisualElement(); col.AddToClassList("doll2-col");
                foreach (var slot in slots)
                {
                    var e = this.FindWorn(slot);
                    var cell = this.ui.MakeCell(e?.itemId, ChatWindowUI.SlotName(slot), 0, 30f, e?.plus ?? 0, false, e?.star ?? 0);
                    cell.AddToClassList("doll2-slot");
                    if (e != null && !string.IsNullOrEmpty(e.itemId))
                    {
                        var self = e; var anchor = cell;
                        cell.RegisterCallback<UnityEngine.UIElements.ClickEvent>(ev => { ev.StopPropagation(); this.ui.Place(this.ui.MakePop(self.itemId, self.plus, self.opt, self.graded, self.roll, bon: self.bon, cnt: self.cnt, star: self.star), anchor); });
                    }
                    col.Add(cell);
                }
                return col;
            }
            public void AddPetTab(int k, string text, ref ChatWindowUI.PetTabRow a)
            {
                // Clicking stores the tab index and redraws the whole profile, which rebuilds the
                // tabs with the new one highlighted.
                var tab = new UnityEngine.UIElements.Button(() => { this.ui._profPetTab = k; this.ui.DrawProfile(this.name, this.worn); }) { text = text };
                tab.AddToClassList("bag-tab");
                if (this.ui._profPetTab == k) tab.AddToClassList("bag-tab-on");
                a.tabs.Add(tab);
            }
            /// <summary>
            /// Appends a key/value row to the sheet body. Passing last removes the bottom border of
            /// the final row.
            /// </summary>
            public void AddStatRow(string k, string v, bool last = false)
            {
                var row = new UnityEngine.UIElements.VisualElement(); row.AddToClassList("prof-kv");
                if (last) row.style.borderBottomWidth = 0f;
                var lb = new UnityEngine.UIElements.Label(k); lb.AddToClassList("prof-k"); row.Add(lb);
                var vv = new UnityEngine.UIElements.Label(v); vv.AddToClassList("prof-v"); row.Add(vv);
                this.ui._sheetBody.Add(row);
            }
            public void ReportUser() { this.ui.OpenReport(this.name); }
        }
        /// <summary>
        /// Opens the item popup for one worn entry, anchored to its cell. It is the same action as
        /// the lambda in SlotColumn.
        /// </summary>
        private sealed class ProfileSlotClickScope
        {
            public TalleNo.Core.EquipSlotEntry self;
            public UnityEngine.UIElements.VisualElement anchor;
            public ChatWindowUI.ProfileScope profile;
            public void OnClick(UnityEngine.UIElements.ClickEvent ev) { ev.StopPropagation(); this.profile.ui.Place(this.profile.ui.MakePop(self.itemId, self.plus, self.opt, self.graded, self.roll, bon: self.bon, cnt: self.cnt, star: self.star), anchor); }
        }
        private sealed class PetTabClickScope
        {
            public int petTab;
            public ChatWindowUI.ProfileScope profile;
            /// <summary>
            /// Sets the pet tab and redraws the profile, just as AddPetTab's button does.
            /// </summary>
            public void SelectTab() { this.profile.ui._profPetTab = this.petTab; this.profile.ui.DrawProfile(this.profile.name, this.profile.worn); }
        }
        private sealed class BlockToggleScope
        {
            public bool isBlocked;
            public ChatWindowUI.ProfileScope profile;
            /// <summary>
            /// Which action runs depends on isBlocked as captured when the scope was built, not the
            /// current block state. The sheet closes either way.
            /// </summary>
            public void ToggleBlock() { if (this.isBlocked) this.profile.ui._chat.Unblock(this.profile.name); else this.profile.ui._chat.Block(this.profile.name); this.profile.ui.CloseSheet(); }
        }
        private sealed class TradeHistoryScope
        {
            public UnityEngine.UIElements.ScrollView sv;
            public ChatWindowUI ui;
            /// <summary>
            /// Adds a titled section of trade records to the scroll view. mine switches between a
            /// personal view (sold or bought, coloured gain or price) and a neutral seller → buyer
            /// view.
            /// </summary>
            public void AddSection(string title, TalleNo.Net.MkHistRec[] list, bool mine)
            {
                var sec = new UnityEngine.UIElements.Label(title); sec.AddToClassList("opt-title"); this.sv.Add(sec);
                // An empty or null list gets a hint line instead of rows, and the method returns.
                if (list == null || list.Length == 0) { var none = new UnityEngine.UIElements.Label(mine ? "아직 거래가 없어요" : "아직 거래가 없어요"); none.AddToClassList("hint"); this.sv.Add(none); return; }
                foreach (var e in list)
                {
                    // Records whose item id has no definition are skipped silently.
                    var def = TalleNo.Core.Items.Get(e.id); if (def == null) continue;
                    // In the personal view, a record counts as sold when this user is the seller.
                    // Otherwise it is treated as bought.
                    bool sold = mine && e.seller == this.ui._chat.MyName;
                    var line = new UnityEngine.UIElements.VisualElement(); line.AddToClassList("mkh-row");
                    var icon = this.ui.MakeCell(e.id, null, e.count, 22f, e.plus);
                    icon.AddToClassList("mkh-cell"); line.Add(icon);
                    var mid = new UnityEngine.UIElements.VisualElement(); mid.AddToClassList("mkh-col");
                    var nm = new UnityEngine.UIElements.Label(TalleNo.Core.Items.NameOf(e.id) + (e.plus > 0 ? " +" + e.plus : "") + (e.count > 1 ? " ×" + e.count : "")); nm.AddToClassList("mkh-name"); this.ui.NameColor(nm, def.Rarity); mid.Add(nm);
                    var when = new UnityEngine.UIElements.Label(ChatWindowUI.MsgTime(e.at).ToString("M/d HH:mm") + " · " + (mine ? (sold ? "판매 → " + e.buyer : "구매 ← " + e.seller) : e.seller + " → " + e.buyer)); when.AddToClassList("mkh-sub"); mid.Add(when);
                    line.Add(mid);
                    // Sold records show the gain with a plus sign. All others show the trade
                    // price, formatted with thousands separators.
                    var pr = new UnityEngine.UIElements.Label((mine && sold ? "+" + e.gain.ToString("N0") : e.price.ToString("N0")) + " 골드"); pr.AddToClassList("mkh-price");
                    if (mine) pr.style.color = sold ? new Color(0.13f, 0.64f, 0.36f) : new Color(0.85f, 0.3f, 0.3f);
                    line.Add(pr);
                    // Only records carrying a card with an id become clickable. The click opens
                    // that card as it was at trade time.
                    if (e.card != null && !string.IsNullOrEmpty(e.card.id))
                    {
                        var c = e.card; line.AddToClassList("shout-click");
                        line.RegisterCallback<UnityEngine.UIElements.ClickEvent>(ev => { ev.StopPropagation(); this.ui.ClosePop(); this.ui.ShowCardPop(c, false, "거래 당시 값"); });
                    }
                    this.sv.Add(line);
                }
            }
        }
        /// <summary>
        /// Shows a trade record's stored card in a popup after closing any open one, the same
        /// action as the row handler in AddSection.
        /// </summary>
        private sealed class TradeRecordClickScope
        {
            public TalleNo.Net.ItemShow c;
            public ChatWindowUI.TradeHistoryScope history;
            public void OnClick(UnityEngine.UIElements.ClickEvent e) { e.StopPropagation(); this.history.ui.ClosePop(); this.history.ui.ShowCardPop(this.c, false, "거래 당시 값"); }
        }

        private sealed partial class RenameDialog
        {
            /// <summary>
            /// The dialog's text field, paired with the owning ChatWindowUI, a first-time flag and
            /// a cost.
            /// </summary>
            public UnityEngine.UIElements.TextField tf;
            public ChatWindowUI ui;
            public bool first;
            public long cost;
        }
    }
}
