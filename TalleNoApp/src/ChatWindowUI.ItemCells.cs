/*
 * Renders item slots and the fuse-all popups for the chat window's forge. MakeCell draws one slot
 * with rarity border, aurora band, badges, aura and stars, and both fuse popups reuse it. The
 * fuse-all flow runs FuseLots to count triples of unlocked equipment per rarity 0–4, then
 * ConfirmFuseAll to preview them and start the server call, then FuseAllResultPop to list the
 * results read from _fuseAllLast. Animated rarity styling goes into the shared _rainbow list as
 * (element, detachedSince, mode) tuples. RainbowTick must be called repeatedly to repaint those
 * entries, and it drops any that have been off-panel for over two seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Core = TalleNo.Core;
using Net = TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Reads _fuseAllLast and clears it before drawing, so the result set is shown once and a
        /// later call falls back to the normal fuse popup. When there are no results it opens that
        /// popup directly.
        /// </summary>
        void FuseAllResultPop()
        {
            var rr = _fuseAllLast; _fuseAllLast = null;
            if (rr == null || rr.results == null || rr.results.Length == 0) { OpenFusePop(); return; }
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 312;
            var title = new Label("일괄 합성 결과 · " + rr.n + "묶음"); title.AddToClassList("item-name"); p.Add(title);
            var sv = new ScrollView(ScrollViewMode.Vertical); sv.AddToClassList("confirm-list");
            sv.style.maxHeight = 260;
            var rs = new List<Net.FuseEquipOne>(rr.results);
            // Sorts by descending rarity. List.Sort is unstable, so the order of rows with equal
            // rarity is not fixed.
            rs.Sort((a, b) => b.rarity.CompareTo(a.rarity)); // 높은 등급이 위
            foreach (var o in rs)
            {
                var row = new VisualElement(); row.AddToClassList("fuseall-row");
                // Clamping to 0..6 before the cast keeps an out-of-range server value inside the
                // defined rarity range.
                Core.Rarity rr2 = (Core.Rarity)Mathf.Clamp(o.rarity, 0, 6);
                var rc2 = Core.Rarities.Color(rr2);
                for (int i = 0; i < 3; i++)
                {
                    // Every row gets exactly three material slots. A null or short used array
                    // yields blank cells (null id, no label), so the rows stay aligned.
                    var c = MakeCell(o.used != null && i < o.used.Length ? o.used[i] : null, null, artSize: 20f);
                    c.AddToClassList("fuseall-cell"); c.pickingMode = PickingMode.Ignore; c.style.opacity = 0.75f;
                    row.Add(c);
                }
                var arr = new Label("→"); arr.AddToClassList("fuseall-arrow"); arr.style.marginLeft = 3; row.Add(arr);
                // A burst and an empty reward both show the grey "×" cell with the burst label.
                // Only a non-empty reward that did not burst gets a real result cell.
                if (o.burst || string.IsNullOrEmpty(o.reward))
                {
                    var bc = MakeCell(null, "×", artSize: 20f); bc.AddToClassList("fuseall-cell"); bc.AddToClassList("fuseall-res");
                    bc.pickingMode = PickingMode.Ignore;
                    bc.style.borderLeftColor = bc.style.borderRightColor = bc.style.borderBottomColor = bc.style.borderTopColor =
                        new StyleColor(new Color(0.62f, 0.67f, 0.72f));
                    row.Add(bc);
                    var bl = new Label("터짐…"); bl.AddToClassList("fuseall-odds");
                    bl.style.color = new StyleColor(new Color(0.62f, 0.67f, 0.72f));
                    row.Add(bl);
                }
                else
                {
                    var rc3 = Core.Rarities.Color(Core.Items.RarityOf(o.reward));
                    var rc = MakeCell(o.reward, null, artSize: 20f);
                    rc.AddToClassList("fuseall-cell"); rc.AddToClassList("fuseall-res");
                    rc.pickingMode = PickingMode.Ignore;
                    row.Add(rc);
                    // Colours the reward name with a rich-text tag built from its rarity colour as
                    // RGB hex. The second line follows the sign of tier: positive means up,
                    // negative means down, zero means same rarity.
                    var rl = new Label("<color=#" + ColorUtility.ToHtmlStringRGB(rc3) + ">" + Core.Items.NameOf(o.reward) + "</color>\n" +
                        (o.tier > 0 ? "▲ 한 등급 위!" : o.tier < 0 ? "▼ 한 등급 아래" : "같은 등급"));
                    rl.AddToClassList("fuseall-odds"); rl.style.fontSize = 10;
                    if (o.tier > 0) rl.style.color = new StyleColor(new Color(0.13f, 0.6f, 0.3f));
                    else if (o.tier < 0) rl.style.color = new StyleColor(new Color(0.85f, 0.25f, 0.25f));
                    row.Add(rl);
                }
                sv.Add(row);
            }
            p.Add(sv);
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            var again = PopButton("합성창으로", () => OpenFusePop()); again.AddToClassList("confirm-ok"); btns.Add(again);
            var close = PopButton("닫기", () => ClosePop()); close.AddToClassList("confirm-no"); btns.Add(close);
            p.Add(btns);
            CenterOnRoot(p);
        }
        /// <summary>
        /// Turns a Unix-millisecond timestamp into a coarse relative time, truncated to whole
        /// units. Future timestamps clamp to zero and read as "방금". For example, 90 minutes ago
        /// gives TotalHours 1.5, which prints "1시간 전".
        /// </summary>
        static string Ago(long atMs)
        {
            var d = TimeSpan.FromMilliseconds(Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - atMs));
            if (d.TotalMinutes < 1) return "방금";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + "분 전";
            if (d.TotalDays < 1) return (int)d.TotalHours + "시간 전";
            return (int)d.TotalDays + "일 전";
        }

        // 일괄합성: 등급별로 장비를 3개씩(남는 건 버림) 묶은 것들이 각각 1번 합성. 낮은 등급부터.
        List<int> FuseLots()
        {
            // Adds one entry per lot, holding that lot's rarity, in ascending order. For example,
            // 7 candidates at rarity 1 and 3 at rarity 2 give [1,1,2]. Rarities above 4 are never
            // counted.
            var lots = new List<int>();
            for (int r = 0; r <= 4; r++)
            {
                // Integer division drops leftovers that cannot fill a full triple, so 8 candidates
                // make 2 lots.
                int cp = FuseCandidates(r).Count / 3;
                for (int i = 0; i < cp; i++) lots.Add(r);
            }
            return lots;
        }
        /// <summary>
        /// Expects lot values in 0..4, as FuseLots produces, because cnt has only five slots. It
        /// shows one preview row per rarity present, from highest to lowest.
        /// </summary>
        void ConfirmFuseAll(List<int> lots)
        {
            var cnt = new int[5];
            foreach (var r in lots) cnt[r]++;
            var lines = new List<string>();
            for (int r = 4; r >= 0; r--) if (cnt[r] > 0) lines.Add(Core.Rarities.Name((Core.Rarity)r) + " " + cnt[r] + "묶음");
            var p = NewPop(); p.AddToClassList("confirm"); p.style.width = 352;
            var title = new Label("일괄 합성 · " + lots.Count + "묶음"); title.AddToClassList("item-name"); p.Add(title);
            for (int r = 4; r >= 0; r--)
            {
                if (cnt[r] == 0) continue;
                // The first three entries are the lightest candidates. They are shown as sample
                // materials with their plus levels, read from _s.bag by index, so the bag must not
                // change between this call and the reads.
                var sample = FuseCandidates(r);
                var rc = Core.Rarities.Color((Core.Rarity)r);
                var row = new VisualElement(); row.AddToClassList("fuseall-row");
                var tag = Chip(Core.Rarities.Name((Core.Rarity)r), rc, true); tag.AddToClassList("fuseall-tag");
                row.Add(tag);
                for (int i = 0; i < 3; i++)
                {
                    var c = MakeCell(i < sample.Count ? _s.bag[sample[i]].id : null, null, artSize: 24f, plus: i < sample.Count ? _s.bag[sample[i]].plus : 0);
                    c.AddToClassList("fuseall-cell"); c.pickingMode = PickingMode.Ignore;
                    row.Add(c);
                }
                var x = new Label("×" + cnt[r]); x.AddToClassList("fuseall-n"); row.Add(x);
                var arr = new Label("→"); arr.AddToClassList("fuseall-arrow"); row.Add(arr);
                var giant = MakeCell(null, "?", artSize: 24f);
                giant.AddToClassList("fuseall-cell"); giant.AddToClassList("fuseall-res");
                giant.pickingMode = PickingMode.Ignore;
                giant.style.borderLeftColor = giant.style.borderRightColor = giant.style.borderBottomColor = giant.style.borderTopColor = new StyleColor(rc);
                row.Add(giant);
                // Rarity 4 uses fuseEquipUpMythic and the others use fuseEquipUp. At rarity 0 the
                // down chance is added to the up chance and the "아래" text is omitted. For example,
                // up 0.3 and down 0.2 at r=0 print "위 50%".
                float up = (r >= 4 ? _s.fuseEquipUpMythic : _s.fuseEquipUp) + (r == 0 ? _s.fuseEquipDown : 0f);
                var odds = new Label("위 " + Mathf.RoundToInt(up*100) + "%" + (r>0?" · 아래 "+Mathf.RoundToInt(_s.fuseEquipDown*100)+"%":"") + " · 터짐 " + Mathf.RoundToInt(_s.fuseEquipBurst*100) + "%");
                odds.AddToClassList("fuseall-odds"); row.Add(odds);
                p.Add(row);
            }
            p.Add(HintRow("값이 낮은 장비부터 재료로 씁니다. 강화·감정값은 사라집니다. (잠근 장비는 빼고)"));
            var btns = new VisualElement(); btns.AddToClassList("confirm-btns");
            // Runs in this order: clear the manual selection, close the popup, pick the animation
            // materials, play ForgeFx, and only in its callback send FuseEquipAll through Act. On
            // success it opens forge tab 0 and shows the results, deferred through _afterToast
            // while a toast is on screen.
            var yes = PopButton("합성", () => {
                _fuseSel.Clear();
                ClosePop();
                // 연출 재료: 합성될 장비 중(잠금·기본무기 제외) 최대 6개를 무작위로 골라둔다. 실제 선별은 서버가 한다.
                var feed = new List<string>();
                {
                    // For each rarity the pool takes only the first floor(count/3)*3 candidates,
                    // matching what FuseLots counted. Up to six are then drawn without
                    // replacement. If the pool is empty, eq_pick_basic is used so ForgeFx always
                    // receives at least one id.
                    var pool = new List<string>();
                    for (int r = 4; r >= 0; r--)
                    {
                        var cand = FuseCandidates(r);
                        for (int i = 0, n = cand.Count / 3 * 3; i < n; i++) pool.Add(_s.bag[cand[i]].id);
                    }
                    var rng = new System.Random();
                    while (pool.Count > 0 && feed.Count < 6) { int j = rng.Next(pool.Count); feed.Add(pool[j]); pool.RemoveAt(j); }
                    if (feed.Count == 0) feed.Add("eq_pick_basic");
                }
                ForgeFx(feed.ToArray(), false, () => {
                    Act(() => _chat.FuseEquipAll(),
                        () => { OpenForgeAt(0);
                                if (_toast != null) _afterToast = () => FuseAllResultPop();
                                else FuseAllResultPop(); });
                }, lots.Count + "묶음 합성 중…", true);
            });
            yes.AddToClassList("confirm-ok"); btns.Add(yes);
            // Cancelling returns to the normal fuse popup rather than simply closing.
            var no = PopButton("취소", () => OpenFusePop()); no.AddToClassList("confirm-no"); btns.Add(no);
            p.Add(btns);
            CenterOnRoot(p);
        }
        // 합성재료 목록 (가벼운 것이 먼저)
        List<int> FuseCandidates(int rarity)
        {
            // Returns bag indices, not items. It keeps equipment of the given rarity that is
            // unlocked and not eq_pick_basic, skipping null slots and ids unknown to Core.Items.
            // The indices stay valid only while the bag is unchanged. The order follows WeightOf
            // ascending, and ties may come in any order.
            var list = new List<int>();
            for (int bi = 0; bi < _s.bag.Count; bi++)
            {
                var it = _s.bag[bi]; var d = it != null ? Core.Items.Get(it.id) : null;
                if (d != null && d.Kind == Core.ItemKind.Equip && it.id != "eq_pick_basic" && !it.@lock && (int)d.Rarity == rarity) list.Add(bi);
            }
            list.Sort((a, b) => WeightOf(a).CompareTo(WeightOf(b)));
            return list;
        }
        // 잠금 자물쇠 — 칸 오른쪽 위
        static VisualElement LockBadge()
        {
            // The badge and its icon ignore picking, so clicks pass through to the cell
            // underneath.
            var lk = new VisualElement(); lk.AddToClassList("cell-lock"); lk.pickingMode = PickingMode.Ignore;
            var li = new Icon(IconKind.Lock, 9f){ Tint = new Color32(255,255,255,255) };
            li.pickingMode = PickingMode.Ignore; lk.Add(li);
            return lk;
        }
        // 등급 외곽선 (채우기)
        void RarityBox(VisualElement ve, Core.Rarity r)
        {
            // Paints the border and tint for any rarity. 스페셜 also gets its rainbow border right
            // away and registers mode 0. 태초 registers mode 10 so RainbowTick keeps repainting it.
            var c = Core.Rarities.Color(r);
            ve.style.borderTopColor = ve.style.borderBottomColor = ve.style.borderLeftColor = ve.style.borderRightColor = new StyleColor(c);
            ve.style.backgroundColor = new StyleColor(Core.Rarities.Tint(r));
            if (r == Core.Rarity.스페셜) { Core.Rarities.RainbowBorder(ve); _rainbow.Add((ve, -1f, 0)); }
            else if (r == Core.Rarity.태초) _rainbow.Add((ve, -1f, 10));
        }
        // 이름 레이블 색 (외곽선 대신)
        void NameColor(VisualElement lb, Core.Rarity r)
        {
            // Same pattern as RarityBox, but for text colour: 스페셜 registers mode 1 and 태초
            // registers mode 11.
            lb.style.color = new StyleColor(Core.Rarities.Color(r));
            if (r == Core.Rarity.스페셜) _rainbow.Add((lb, -1f, 1));
            else if (r == Core.Rarity.태초) _rainbow.Add((lb, -1f, 11));
        }
        void RarityBg(VisualElement ve, Core.Rarity r)
        {
            // Background-fill variant: 스페셜 registers mode 2 and 태초 registers mode 12.
            ve.style.backgroundColor = new StyleColor(Core.Rarities.Color(r));
            if (r == Core.Rarity.스페셜) _rainbow.Add((ve, -1f, 2));
            else if (r == Core.Rarity.태초) _rainbow.Add((ve, -1f, 12));
        }
        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. Modes 20 and up animate
        /// aurora bands (20 scrolls, 21 pulses opacity from 0.1 to 1.0). Modes 10–12 repaint 태초,
        /// modes 3–19 go to SkinTick, mode 0 redraws the 스페셜 rainbow border, and modes 1 and 2
        /// repaint 스페셜 text and background.
        /// </summary>
        void RainbowTick()
        {
            if (_rainbow.Count == 0) return;
            float tm = Time.realtimeSinceStartup;
            for (int ri = _rainbow.Count - 1; ri >= 0; ri--)
            {
                var (el, prev, mode) = _rainbow[ri];
                if (el.panel == null) // 화면에서 떨어진 칸 — 2초 지나면 구독도 정리(라벨 수천 줄 방어)
                {
                    // On the first tick an element is off-panel, its detach time is stamped. It is
                    // removed once it has stayed detached for more than two seconds.
                    if (prev < 0) _rainbow[ri] = (el, tm, mode);
                    else if (tm - prev > 2f) _rainbow.RemoveAt(ri);
                    continue;
                }
                // An element that reattaches before the two seconds are up has its timer reset to
                // -1 and keeps animating.
                if (prev >= 0) _rainbow[ri] = (el, -1f, mode); // 화면에 다시 붙으면 정리 타이머 해제
                if (mode >= 20) // 오로라 띠
                {
                    // Scrolls 26 px per second and wraps every 64 px, which matches the band
                    // texture width and its horizontal repeat, so the loop has no visible seam.
                    if (mode == 20) el.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, new Length(-Mathf.Repeat(tm * 26f, 64f))));
                    else el.style.opacity = 0.55f + 0.45f * Mathf.Sin(tm * 2.6f);
                }
                else if (mode >= 10) // 태초
                {
                    var col = Core.Rarities.Color(Core.Rarity.태초);
                    if (mode == 11) el.style.color = new StyleColor(col);
                    else if (mode == 12) el.style.backgroundColor = new StyleColor(col);
                    else { el.style.borderTopColor = el.style.borderBottomColor = el.style.borderLeftColor = el.style.borderRightColor = new StyleColor(col); el.style.backgroundColor = new StyleColor(Core.Rarities.Tint(Core.Rarity.태초)); }
                }
                else if (mode >= 3) SkinTick(el, mode); // 스킨
                else if (mode == 1) el.style.color = new StyleColor(Core.Rarities.Color(Core.Rarity.스페셜));
                else if (mode == 2) el.style.backgroundColor = new StyleColor(Core.Rarities.Color(Core.Rarity.스페셜));
                else Core.Rarities.RainbowBorder(el);
            }
        }
        // 두 색 사이를 가로로 물결치는 64x1 띠 텍스처 (색 쌍별로 캐시)
        static Texture2D BandTex(Color a, Color b)
        {
            // The cache key combines the hashes of both colours after quantising them to Color32,
            // so nearby float colours share one texture.
            int key = ((Color32)a).GetHashCode() * 31 + ((Color32)b).GetHashCode();
            if (_bandTex.TryGetValue(key, out var t) && t != null) return t;
            t = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            var px = new Color[64];
            // Draws one full sine period across the 64 pixels. At x=0, k=0.5 (a midpoint colour),
            // at x=16 the colour is pure b, and at x=48 it is pure a. The ends match, so Repeat
            // tiles it smoothly.
            for (int x = 0; x < 64; x++) { float k = 0.5f + 0.5f * Mathf.Sin(x / 64f * Mathf.PI * 2f); px[x] = Color.Lerp(a, b, k); }
            t.SetPixels(px); t.Apply();
            _bandTex[key] = t;
            return t;
        }
        // 아래에서 위로 옅어지는 세로 그라데이션
        static Texture2D FadeUpTex()
        {
            // The texture is created lazily once and shared by every glow element.
            if (_fadeUpTex != null) return _fadeUpTex;
            var t = new Texture2D(1, 16, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            _fadeUpTex = t;
            var px = new Color[16];
            // Squared falloff from y=0 upward; y is divided by 15, so alpha reaches 0 at the top row.
            for (int y = 0; y < 16; y++) { float v = y / 15f; px[y] = new Color(1f, 1f, 1f, (1f - v) * (1f - v)); } // 제곱 감쇠
            _fadeUpTex.SetPixels(px); _fadeUpTex.Apply();
            return _fadeUpTex;
        }
        // 아티팩트·태초 칸: 흐르는 색 띠와 아래쪽 빛
        void AuroraBand(VisualElement cell, Core.Rarity r)
        {
            // first is true only for 태초. Any other rarity, such as 아티팩트, gets the teal colours and
            // a 1 px grey bottom border, replacing the 3 px bottom that MakeCell set.
            bool first = r == Core.Rarity.태초;
            Color acc = first ? new Color32(255, 90, 31, 255) : new Color32(8, 145, 178, 255);      // 태초 #ff5a1f / 아티 청녹 #0891B2
            Color stop = first ? new Color32(255, 194, 74, 255) : new Color32(95, 216, 240, 255);    // 태초 #ffc24a / 아티 #5FD8F0
            if (!first) { Color lip = new Color32(210, 219, 226, 255); cell.style.borderBottomWidth = 1f; cell.style.borderBottomColor = lip; } // 아티팩트: 아래 테두리 얇은 회색
            var glow = new VisualElement { pickingMode = PickingMode.Ignore }; glow.AddToClassList("cell-aglow");
            glow.style.backgroundImage = new StyleBackground(FadeUpTex());
            // Tints the white fade texture with the accent colour at 42% alpha.
            glow.style.unityBackgroundImageTintColor = new StyleColor(new Color(acc.r, acc.g, acc.b, 0.42f));
            var band = new VisualElement { pickingMode = PickingMode.Ignore }; band.AddToClassList("cell-aband");
            band.style.backgroundImage = new StyleBackground(BandTex(acc, stop));
            band.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.Repeat, Repeat.NoRepeat)); // 본체는 가로만
            // A background width of 64 px equals the texture width, so the 64 px scroll wrap in
            // RainbowTick lands on a tile boundary.
            band.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(new Length(64), new Length(100, LengthUnit.Percent)));
            cell.Add(glow); cell.Add(band);
            _rainbow.Add((band, -1f, 20)); _rainbow.Add((glow, -1f, 21)); // 칸이 떠나면 RainbowTick에서 정리
        }
        // 아이템 칸. count>1 이면 개수 배지.
        VisualElement MakeCell(string itemId, string emptyLabel, int count = 0, float artSize = 32f, int plus = 0, bool unknown = false, int star = 0)
        {
            // An empty id returns a bare cell, with a label only if emptyLabel is given. Otherwise
            // the layers are added in this order: box, border widths, aurora, art, count, unknown
            // veil, plus badge, aura, stars. Later children draw on top.
            var cell = new VisualElement(); cell.AddToClassList("cell");
            if (string.IsNullOrEmpty(itemId)) { if (!string.IsNullOrEmpty(emptyLabel)) { var cl = new Label(emptyLabel); cl.AddToClassList("cell-empty"); cell.Add(cl); } return cell; }
            var rarity = Core.Items.RarityOf(itemId);
            RarityBox(cell, rarity);
            // 스페셜·태초는 테두리를 더 굵게
            if (rarity == Core.Rarity.스페셜 || rarity == Core.Rarity.태초) {
                // 스페셜 and 태초 keep the border colours from RarityBox at 2 px. Other rarities keep
                // the rarity colour only on the 3 px bottom edge, with grey on the other three
                // sides and a white fill.
                cell.style.borderTopWidth = 2f; cell.style.borderBottomWidth = 2f;
                cell.style.borderLeftWidth = 2f; cell.style.borderRightWidth = 2f;
            } else { // 연회색 테두리(아래만 두껍게)
                Color lip = new Color32(210, 219, 226, 255); // #D2DBE2
                cell.style.borderTopWidth = 1f; cell.style.borderLeftWidth = 1f; cell.style.borderRightWidth = 1f; cell.style.borderBottomWidth = 3f;
                cell.style.borderTopColor = lip; cell.style.borderLeftColor = lip; cell.style.borderRightColor = lip;
                cell.style.backgroundColor = new StyleColor(Color.white); // 흰 바탕
            }
            // 태초 gets both the thick border and the aurora band. 아티팩트 gets the aurora band with
            // the thin grey bottom set in AuroraBand.
            if (rarity == Core.Rarity.아티팩트 || rarity == Core.Rarity.태초) AuroraBand(cell, rarity);
            var art = new ItemArt(itemId, artSize);
            cell.Add(art);
            // A count of 0 or 1 shows no badge.
            if (count > 1)
            {
                var cnt = new Label(count.ToString()); cnt.AddToClassList("cell-badge"); cnt.AddToClassList("cell-count");
                cell.Add(cnt);
            }
            if (unknown)
            {
                var veil = new VisualElement(); veil.AddToClassList("cell-veil"); veil.pickingMode = PickingMode.Ignore;
                var vq = new Icon(IconKind.Search, artSize * 0.72f){ Tint = new Color32(255,255,255,255) }; // 미확인 표시
                vq.pickingMode = PickingMode.Ignore; veil.Add(vq);
                cell.Add(veil);
            }
            if (plus > 0)
            {
                var pl = new Label("+" + plus); pl.AddToClassList("cell-badge"); pl.AddToClassList("cell-plus");
                cell.Add(pl);
            }
            var adef = Core.Items.Get(itemId);
            if (AuraOn(itemId, plus))
                AddAura(cell, art, plus); // 오라 — 그림·+표기 위에 얹힘
            if (star > 0) {
                // The star row is sized by refineMax, never below 1, and uses smaller stars when
                // artSize is under 30.
                var sr = new StarRow(star, Mathf.Max(1, _s.refineMax), artSize >= 30 ? 8 : 7);
                sr.AddToClassList("cell-stars"); cell.Add(sr);
            }
            return cell;
        }
        /// <summary>
        /// Counts as gear only for equipment whose Slot is nonzero. Slot-0 equipment and other
        /// kinds return false, as do unknown ids.
        /// </summary>
        static bool IsGear(string id) { var d=Core.Items.Get(id); return d!=null && d.Kind==Core.ItemKind.Equip && d.Slot != 0; }
        /// <summary>
        /// Applies only to equipment. Slot-0 items need plus of 15 or more, other slots 11 or more,
        /// so a +12 gear piece shows an aura.
        /// </summary>
        static bool AuraOn(string id, int plus) { var d=Core.Items.Get(id); if (d==null||d.Kind!=Core.ItemKind.Equip) return false; return plus>=(d.Slot == 0?15:11); }
        /// <summary>
        /// For gear the tier is plus−11 clamped to 0..4, so +11 gives 0 and +15 or higher gives 4.
        /// Other items step every five levels from tier 1, so +22 gives 2 and +30 gives 4.
        /// </summary>
        static int AuraTier(string id, int plus) { // 0~1 파랑 / 2 보라 / 3 금색 / 4 무지개
            if (IsGear(id)) return Mathf.Clamp(plus-11,0,4);
            return plus<20?1 : plus<25?2 : plus<30?3 : 4;
        }
        /// <summary>
        /// Tier 4 cycles hue once every 4 units of t. Tiers below 2, including 0, share the same
        /// blue.
        /// </summary>
        static Color AuraColor(int tier, float t) {
            if (tier>=4) return Color.HSVToRGB((t*0.25f)%1f,0.85f,1f);
            if (tier==3) return new Color(1f,0.78f,0.2f);
            if (tier==2) return new Color(0.72f,0.40f,1f);
            return new Color(0.30f,0.66f,1f);
        }
    }
}
