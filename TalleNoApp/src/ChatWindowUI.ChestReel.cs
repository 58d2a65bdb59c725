/*
 * Builds and animates a horizontal reel of item cells for opening a chest or previewing a reward
 * table. ReelBuild creates the elements and stores them in the shared _reel* fields.
 * ChestReelStart or RewardReelStart then fills the strip and its ghost copy with cells, and
 * ReelSpin schedules ReelPlace every 16 ms to scroll them. ReelFinish highlights a landing cell
 * and runs its own animation. ChestReelStop pauses the spin job, detaches the reel and clears the
 * fields; both start methods call it first, so a new reel replaces the old one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Must run before any cells are added, because the start methods write into the _reelStrip
        /// and _reelGhost it assigns. chestId and spill are only passed on to ReelScene, and they
        /// are null for reward reels.
        /// </summary>
        void ReelBuild(string caption, string chestId = null, IList<string> spill = null) {
            var r = new VisualElement(); r.AddToClassList("gacha"); r.AddToClassList("gacha-reel");
            // A click anywhere on the reel only raises _reelSkip. Stopping propagation keeps the
            // click from also reaching the elements behind the reel.
            r.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); _reelSkip = true; });
            var glow = new Glow(Color.white, 0.5f); glow.AddToClassList("reel-glow"); glow.pickingMode = PickingMode.Ignore; glow.style.opacity = 0f;
            r.Add(glow);
            var frame = new VisualElement(); frame.AddToClassList("reel-frame");
            var strip = new VisualElement(); strip.AddToClassList("reel-strip"); frame.Add(strip);
            // The ghost receives the same cells as the strip. ReelPlace draws it slightly offset
            // and faint in proportion to speed, so it acts as a motion trail.
            var ghost = new VisualElement(); ghost.AddToClassList("reel-strip"); ghost.AddToClassList("reel-ghost"); ghost.pickingMode = PickingMode.Ignore;
            frame.Add(ghost);
            // Ten fade bands per side, each 7 px further inward. Stacked together, they darken the
            // frame's edges most strongly at the border.
            for (int side = 0; side < 2; side++)
                for (int k = 0; k < 10; k++) {
                    var f = new VisualElement(); f.AddToClassList("reel-fade"); f.pickingMode = PickingMode.Ignore;
                    // Alpha falls quadratically with depth: k=0 gives 1, k=5 gives 0.25 and k=9
                    // gives 0.01.
                    float d = 1f - k / 10f; d *= d;
                    f.style.backgroundColor = new Color(0.043f, 0.067f, 0.1f, d);
                    if (side == 0) f.style.left = k * 7f; else f.style.right = k * 7f;
                    frame.Add(f);
                }
            var line = new VisualElement(); line.AddToClassList("reel-marker"); line.pickingMode = PickingMode.Ignore; frame.Add(line);
            r.Add(frame);
            var ptrTop = new Pointer(false); ptrTop.AddToClassList("reel-ptr"); ptrTop.AddToClassList("reel-ptr-top"); ptrTop.pickingMode = PickingMode.Ignore;
            r.Add(ptrTop);
            var ptrBot = new Pointer(true); ptrBot.AddToClassList("reel-ptr"); ptrBot.AddToClassList("reel-ptr-bot"); ptrBot.pickingMode = PickingMode.Ignore;
            r.Add(ptrBot);
            var rar = new Label(""); rar.AddToClassList("reel-rar"); rar.style.opacity = 0f; r.Add(rar);
            var cap = new Label(caption); cap.AddToClassList("gacha-cap"); r.Add(cap);
            // Reset here so a skip left over from an earlier reel does not carry into this one.
            _reelSkip = false;
            var skip = new Label("눌러서 닫기"); skip.AddToClassList("reel-skip"); skip.AddToClassList("reel-skip-close"); skip.pickingMode = PickingMode.Ignore;
            skip.style.visibility = Visibility.Hidden;
            r.Add(skip);
            _reel = r; _reelStrip = strip; _reelGhost = ghost; _reelFrame = frame;
            _reelCap = cap; _reelRar = rar; _reelGlow = glow; _reelPtrTop = ptrTop; _reelPtrBot = ptrBot; _reelLine = line;
            // -1 matches no cell index, so the first ReelPlace call always counts as a cell change
            // and stamps _reelTickAt.
            _reelUnder = -1; _reelTickAt = -1f;
            // Pointers and glow are positioned absolutely from the frame's layout, so they are
            // recomputed whenever the frame's geometry changes. This centres them horizontally and
            // places the pointers just above and below the frame.
            frame.RegisterCallback<GeometryChangedEvent>(_ => {
                var fl = frame.layout;
                float fx = fl.x + fl.width / 2f;
                ptrTop.style.left = fx - 8f; ptrTop.style.top = fl.y - 12f;
                ptrBot.style.left = fx - 8f; ptrBot.style.top = fl.y + fl.height + 2f;
                glow.style.left = fx - 170f; glow.style.top = fl.y + fl.height / 2f - 170f;
            });
            _root.Add(r);
            ReelScene(r, frame, chestId, spill);
        }

        void ReelSpin() {
            // 일정한 속도로 끝없이 흐른다
            float t0 = Time.realtimeSinceStartup;
            // The offset is elapsed time times ReelSpeed, wrapped at 80 cells' width. It therefore
            // restarts before reaching the second half of the 160 cells the start methods add.
            // glowOn is false, so the glow and frame are not tinted while spinning. The job is
            // kept in _reelJob so ChestReelStop can pause it.
            _reelJob = _reel.schedule.Execute(() => { ReelPlace((Time.realtimeSinceStartup - t0) * ReelSpeed % (80 * ReelStep), ReelSpeed, false); }).Every(16);
        }

        /// 지금의 돌림판 자리를 놓는다. 표식에 걸린 칸을 키우고, 칸이 바뀌면 표식이 튕긴다.
        void ReelPlace(float x, float speed, bool glowOn) {
            _reelStrip.style.translate = new Translate(-x, 0);
            // gs scales the trail with speed and is capped at 900. For example, speed 450 gives gs
            // 0.5, which shifts the ghost by 4.5 px at opacity 0.09.
            float gs = Mathf.Clamp01(speed / 900f);
            _reelGhost.style.translate = new Translate(-x + 9f * gs, 0);
            _reelGhost.style.opacity = 0.18f * gs;
            // Index of the cell under the marker. For instance, if ReelStep were 80 and x plus the
            // mark offset were 250, u would be 3.
            int u = Mathf.FloorToInt((x + ReelMarkOffset()) / ReelStep);
            float now = Time.realtimeSinceStartup;
            if (u != _reelUnder) {
                _reelUnder = u; _reelTickAt = now;
                // The range check guards against offsets that fall before the first cell or past
                // the last one.
                if (glowOn && u >= 0 && u < _reelStrip.childCount) {
                    var col2 = ReelCellColor(_reelStrip[u]);
                    _reelGlow.Tint = col2;
                    _reelFrame.style.borderLeftColor = _reelFrame.style.borderRightColor = _reelFrame.style.borderBottomColor = _reelFrame.style.borderTopColor = col2;
                }
            }
            float here = x + ReelMarkOffset();
            int inCell = Mathf.FloorToInt(here / ReelStep);
            VisualElement big = null; float so = 0f;
            if (inCell >= 0 && inCell < _reelStrip.childCount) {
                var rr = _reelStrip[inCell].layout;
                // Enlargement also requires the point to be inside the cell's actual layout box,
                // so any gap between cells enlarges nothing. so is 1 at the cell centre and 0 at
                // its edges. For a 60 px cell, a point 15 px from the centre gives so 0.5 and
                // scale 1.08.
                if (rr.width > 1f && here >= rr.x && here < rr.x + rr.width) {
                    float half = rr.width / 2f; so = 1f - Mathf.Clamp01(Mathf.Abs(here - (rr.x + half)) / half);
                    big = _reelStrip[inCell];
                }
            }
            // The previously enlarged cell is reset to normal scale once the marker leaves it, so
            // at most one cell stays enlarged.
            if (_reelBig != null && _reelBig != big) { _reelBig.style.scale = new Scale(Vector2.one); _reelBig = null; _reelBigAt = -1; }
            if (big != null) { float sc = 1f + 0.16f * so; big.style.scale = new Scale(new Vector2(sc, sc)); _reelBig = big; _reelBigAt = inCell; }
            // 닿는 칸이 바뀐 순간 표식이 튕기고 띠가 밝게 빛난다 — 달라지는 순간
            float fx = Mathf.Max(0f, 1f - (now - _reelTickAt) / 0.12f);
            // fx decays from 1 to 0 over 0.12 s after each cell change; at 0.06 s it is 0.5. It
            // blends the pointers from gold toward white, pushes them up to 3 px apart, and raises
            // the marker line from 0.55 to full opacity.
            var ptrCol = Color.Lerp(new Color(1f, 0.85f, 0.3f), Color.white, fx);
            _reelPtrTop.Tint = ptrCol; _reelPtrBot.Tint = ptrCol;
            _reelPtrTop.style.translate = new Translate(0, -fx * 3); _reelPtrBot.style.translate = new Translate(0, fx * 3);
            _reelLine.style.opacity = 0.55f + fx * 0.45f;
        }

        /// <summary>
        /// Reads the rarity colour that ReelCell stores in userData. Any other value falls back to
        /// the pointers' base gold.
        /// </summary>
        static Color ReelCellColor(VisualElement cell) => (cell.userData is Color c) ? c : new Color(1f, 0.85f, 0.3f);

        /// 상자를 연다 — 이 상자가 내는 종류로 면을 깔고 돌린다.
        void ChestReelStart(string chestId = "chest") {
            // The old reel is stopped before the Simple check, so even in that mode an existing
            // reel is still removed.
            CloseToast();
            ChestReelStop();
            if (Simple) return;

            // 면에 까는 칸들 — 이 상자가 내는 종류.
            var pool = new List<string>();
            foreach (var d in Items.All) {
                // Each flag describes one category this chest may show. The named ids and rarities
                // of 7 or more are excluded from it.
                bool equip = d.Kind == ItemKind.Equip && d.id != "eq_pick_basic" && d.rarity < 7;
                bool ore = d.Kind == ItemKind.Ore && d.drop > 0;
                bool scroll = d.Kind == ItemKind.Scroll;
                bool box = d.Kind == ItemKind.Chest && d.id != "chest" && d.rarity < 7;
                bool ticket = d.Kind == ItemKind.Ticket && d.id != "prism" && d.id != "tk_dungeon";
                // The named chest ids select a single category, and tickets appear only for
                // "chest_reopt". Any other id, including the default, mixes equipment, ore,
                // scrolls and boxes.
                if (chestId == "chest_equip" ? equip : chestId == "chest_ore" ? ore : chestId == "chest_scroll" ? scroll : chestId == "chest_reopt" ? ticket : (equip || ore || scroll || box)) pool.Add(d.id);
            }
            // Keeps rnd.Next from being called on an empty pool.
            if (pool.Count == 0) pool.Add("scroll");
            var rnd = new System.Random();
            var spill = new List<string>();
            // Five random picks are handed to ReelBuild, which only passes them on to ReelScene.
            for (int i = 0; i < 5; i++) spill.Add(pool[rnd.Next(pool.Count)]);
            ReelBuild(Items.NameOf(chestId) + Josa.Eul(Items.NameOf(chestId)) + " 여는 중…", chestId, spill);
            // Each decoy draws one count and uses it for both the strip cell and the ghost cell,
            // so the two rows stay identical cell for cell.
            for (int i = 0; i < 160; i++) {
                var kind = pool[rnd.Next(pool.Count)];
                int n = ReelDecoyCount(chestId, kind, rnd);
                _reelStrip.Add(ReelCell(kind, n));
                _reelGhost.Add(ReelCell(kind, n));
            }
            ReelSpin();
        }

        /// 보상 표의 몫(pct)에 비례해 칸을 깔고 돌린다.
        void RewardReelStart(DReward[] rewards, string caption) {
            CloseToast();
            ChestReelStop();
            if (Simple) return;
            ReelBuild(caption);
            var pool = new List<(string id, int n)>();
            // Equipment of rarity 5 and 6 is collected so the "*mythic" and "*artifact"
            // placeholders can become a concrete item for each cell.
            var myth = new List<string>(); var art = new List<string>();
            foreach (var d in Items.All) {
                if (d.Kind != ItemKind.Equip) continue;
                if (d.rarity == 5) myth.Add(d.id); else if (d.rarity == 6) art.Add(d.id);
            }
            var rnd = new System.Random();
            if (rewards != null) foreach (var rw in rewards) {
                // Each reward is repeated in proportion to its pct, with at least one copy. A pct
                // of 50 adds ten copies, while a pct of 1 rounds to 0 and is raised to 1.
                int weight = Mathf.Max(1, Mathf.RoundToInt(rw.pct / 5f));
                for (int k = 0; k < weight; k++) pool.Add((rw.id, rw.n));
            }
            if (pool.Count == 0) pool.Add(("chest", 1));
            for (int i = 0; i < 160; i++) {
                var rw = pool[rnd.Next(pool.Count)];
                string kind = rw.id;
                // Placeholders are resolved separately for each cell, so one tier can show
                // different items. An empty tier falls back to "chest" or "prism".
                if (kind == "*mythic") kind = myth.Count > 0 ? myth[rnd.Next(myth.Count)] : "chest";
                else if (kind == "*artifact") kind = art.Count > 0 ? art[rnd.Next(art.Count)] : "prism";
                _reelStrip.Add(ReelCell(kind, rw.n)); _reelGhost.Add(ReelCell(kind, rw.n));
            }
            ReelSpin();
        }

        VisualElement ReelCell(string id, int count = 1) {
            var c = new VisualElement(); c.AddToClassList("reel-cell");
            // The rarity colour goes on the border and the bottom bar, and into userData for
            // ReelCellColor. The count badge appears only above one.
            var col = Rarities.Color(Items.RarityOf(id));
            c.style.borderLeftColor = c.style.borderRightColor = c.style.borderBottomColor = c.style.borderTopColor = col;
            c.userData = col;
            c.Add(new ItemArt(id, 36));
            var bar = new VisualElement(); bar.AddToClassList("reel-bar"); bar.style.backgroundColor = col; bar.pickingMode = PickingMode.Ignore;
            c.Add(bar);
            if (count > 1) { var lb = new Label("×" + count); lb.AddToClassList("cell-badge"); lb.AddToClassList("cell-count"); lb.pickingMode = PickingMode.Ignore; c.Add(lb); }
            return c;
        }

        /// 미끼 칸에 적을 개수 — 두루마리 상자의 두루마리와 광석은 설정된 범위에서 뽑는다.
        int ReelDecoyCount(string chestId, string id, System.Random rnd) {
            var d = Items.Get(id);
            if (d == null) return 1;
            // rnd.Next excludes its upper bound, so adding 1 makes the configured maximum
            // reachable.
            if (d.Kind == ItemKind.Scroll) return chestId == "chest_scroll" ? rnd.Next(_s.scrollBoxMin, _s.scrollBoxMax + 1) : 1;
            if (d.Kind != ItemKind.Ore) return 1;
            // If chestOreMin is null or empty, the upper bound is -1 and Clamp returns -1, which
            // the next check turns into a count of 1. Otherwise rarity selects a range. The ore
            // chest doubles the result, so a range of 2 to 4 yields 4 to 8.
            int r = Mathf.Clamp(d.rarity, 0, (_s.chestOreMin?.Length ?? 0) - 1);
            if (r < 0 || _s.chestOreMax == null) return 1;
            int n = rnd.Next(_s.chestOreMin[r], _s.chestOreMax[r] + 1);
            return chestId == "chest_ore" ? n * 2 : n;
        }

        /// 착지한 칸을 드러낸다 — 나머지 칸은 흐리게, 착지 칸은 희귀도 색으로 빛나고 이름과 등급이 떠오른다.
        void ReelFinish(VisualElement landing, int target, string reward, Color col, Rarity rar) {
            var strip = _reelStrip;
            var frame = _reelFrame;
            // Skip labels are shown only once the reel has landed.
            foreach (var lb in _reel.Query<Label>(null, "reel-skip").ToList()) lb.style.visibility = Visibility.Visible;
            _reelGhost.style.opacity = 0f;
            for (int i = 0; i < strip.childCount; i++)
                if (i != target) strip[i].style.opacity = 0.35f;
            landing.style.backgroundColor = new Color(col.r, col.g, col.b, 0.35f);
            CountAura(landing, _reelJack);
            var rays = new Rays(12, 0.35f, col); rays.AddToClassList("reel-rays"); rays.pickingMode = PickingMode.Ignore;
            // The landing's on-screen x is its layout x plus the strip's current translation,
            // which is negative while scrolled, plus 30.
            float lx = landing.layout.x + strip.resolvedStyle.translate.x + 30f;
            float ly = frame.layout.height / 2f;
            rays.style.left = lx - 900f; rays.style.top = ly - 900f;
            rays.style.scale = new Scale(new Vector2(0.16f, 0.16f));
            // Inserting at the strip's index places the rays and the flash before the strip in
            // child order, so they render behind the cells.
            frame.Insert(frame.IndexOf(strip), rays);
            var flash = new VisualElement(); flash.AddToClassList("reel-flash"); flash.style.backgroundColor = col; flash.pickingMode = PickingMode.Ignore;
            frame.Insert(frame.IndexOf(strip), flash);
            // A count is appended, with thousands separators, only when more than one item landed.
            _reelCap.text = Items.NameOf(reward) + (_reelLandN > 1 ? " ×" + _reelLandN.ToString("N0") : "");
            _reelCap.style.color = Color.white;
            _reelCap.AddToClassList("reel-cap-hit");
            _reelCap.style.borderLeftColor = _reelCap.style.borderRightColor = _reelCap.style.borderBottomColor = _reelCap.style.borderTopColor = col;
            _reelRar.text = Rarities.Name(rar);
            _reelRar.style.color = col;
            _reelGlow.Tint = col;
            _reelGlow.style.opacity = 0.7f;
            frame.style.borderLeftColor = frame.style.borderRightColor = frame.style.borderBottomColor = frame.style.borderTopColor = col;
            // Only Rare and higher tiers get a flash: opacity 0.4 at the start, fading to 0 by 0.5
            // s.
            bool rare = rar >= Rarity.Rare;
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem fin = null;
            // Runs every 16 ms and pauses itself once the frame is detached, which is how it ends
            // after ChestReelStop. The landing cell grows to 1.18 over 0.25 s and the rays turn 70
            // degrees per second. The rarity label and caption slide up 16 px while fading in over
            // 0.3 s.
            fin = frame.schedule.Execute(() => {
                if (frame.panel == null) { fin.Pause(); return; }
                float t = Time.realtimeSinceStartup - t0;
                float s = 1f + 0.18f * Mathf.Min(1f, t / 0.25f);
                landing.style.scale = new Scale(new Vector2(s, s));
                rays.style.rotate = new Rotate(new Angle(t * 70f));
                flash.style.opacity = rare ? Mathf.Max(0f, (0.5f - t) * 0.8f) : 0f;
                float o = Mathf.Min(1f, t / 0.3f);
                _reelRar.style.opacity = o;
                _reelRar.style.translate = new Translate(0, (1f - o) * 16f);
                _reelCap.style.translate = new Translate(0, (1f - o) * 16f);
            }).Every(16);
            ReelReveal(landing, reward, col, rar);
        }

        /// <summary>
        /// Used both as the close action and as the reset at the start of every new reel. The
        /// reopen callback and the tutorial hook can therefore fire when a new reel starts as well.
        /// </summary>
        void ChestReelStop() {
            _reelJob?.Pause();
            _reelJob = null;
            _reelBig = null; _reelBigAt = -1;
            if (_reel != null) { _reel.RemoveFromHierarchy(); CloseWow(); }
            ReelSceneStop();
            _reel = null; _reelStrip = null; _reelGhost = null; _reelFrame = null;
            _reelCap = null; _reelRar = null; _reelGlow = null; _reelPtrTop = null; _reelPtrBot = null; _reelLine = null;
            // The flag is cleared before invoking, so _reopen runs once for each time the flag is
            // set.
            if (_reopenAfterReel) { _reopenAfterReel = false; _reopen?.Invoke(); }
            if (_tutChestSeen) TutAfterChest();
        }
    }
}
