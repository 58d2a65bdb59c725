/*
 * Builds the gold-chest reward overlay, plus small pet and growth HUD pieces, for the chat window.
 * GoldChestFx fills a GoldChestRun with every element and animation field, adds its overlay to
 * _sheet and stores it in _gacha, then drives it with a Tick scheduled every 16 ms. While that
 * overlay carries the "goldfx" class, GoldChestFxTake files each successful server result into
 * _gcOpen, _gcDouble or _gcTake. MakeShards cuts a 250×171 picture into nine textured pieces with
 * outward velocities for a shatter effect. GrowthInit creates the floor, XP and gain labels that
 * GrowthRefresh and GoldGain later fill and animate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 상자 연출 한 판의 상태 — 프레임 교체·그리기·버튼·매 틱 처리는 같은 타입의 다른 곳에 있다.
        sealed partial class GoldChestRun
        {
            public ChatWindowUI owner;
            public Action send;
            /// <summary>
            /// Multipliers shown one per label in row, in array order; GoldChestFx gives the last
            /// cell the extra gc-jack class.
            /// </summary>
            public float[] muls;
            public int doubleMax;
            public VisualElement over;
            public FxCanvas cv;
            /// <summary>
            /// Six textures loaded from Resources goldchest/f1 to f6; hasFrames turns false if any
            /// one is missing, and chest then becomes an ItemArt icon instead of a frame-backed
            /// element.
            /// </summary>
            public Texture2D[] frames;
            public bool hasFrames;
            /// <summary>
            /// Starts at -1 so that the Frame(0) call made during setup sees a change from the
            /// start state.
            /// </summary>
            public int curFrame;
            public VisualElement chest;
            public Label amt;
            public VisualElement row;
            public Label[] cells;
            public Label cap, cap2;
            public VisualElement btns;
            public Button bDouble;
            public Color gold, gold2;
            /// <summary>
            /// Starts empty in GoldChestFx; each tuple carries six floats per coin.
            /// </summary>
            public List<(float p, float x, float r, float fall, float y, float a)> coins;
            public System.Random rnd;
            /// <summary>
            /// Holds the phase name as a string; GoldChestFx starts every run in "shake".
            /// </summary>
            public string phase;
            /// <summary>
            /// t0 is Time.realtimeSinceStartup when the run is built, so the timing does not depend
            /// on Time.timeScale.
            /// </summary>
            public float t0, now;
            public bool sent, done;
            public float W, H, cx, cy;
            public long shown;
            /// <summary>
            /// lit starts at -1, below every valid cell index, and target starts at 0.
            /// </summary>
            public int target, lit;
            public int doubles;
            public long amount;
            public bool flipWin;
            public float phaseT0;
            public List<int> seq;
            /// <summary>
            /// Handle of the 16 ms Tick schedule that GoldChestFx registers on over.
            /// </summary>
            public IVisualElementScheduledItem job;
        }

        // 250×171 판을 9개 씨앗 기준 조각으로 나눈다 — 조각 가장자리 2px은 edge를 밝힌 색으로 칠한다.
        // sil이 있으면 가운데 108px 칸에 실루엣을 짙은 갈색으로 찍는다.
        static List<FxShard> MakeShards(Texture2D mold, Texture2D sil, Color edge)
        {
            // The shard velocity pivot (125, 90) and the silhouette square below are both in this
            // 250×171 pixel space.
            const int W = 250, H = 171;
            var src = new Color32[W * H];
            for (var y = 0; y < H; y++)
            {
                for (var x = 0; x < W; x++)
                {
                    // Samples at pixel centres with v flipped, so y = 0 here is the top row;
                    // without a mold every pixel is a flat opaque brown.
                    Color c = mold != null
                        ? mold.GetPixelBilinear((x + 0.5f) / W, 1f - (y + 0.5f) / H)
                        : new Color(0.55f, 0.45f, 0.35f);
                    if (sil != null)
                    {
                        // Maps the silhouette into the 108×108 square whose top-left is (71, 54);
                        // e.g. x = 125, y = 108 gives u = v = 0.5, its centre.
                        var u = (x - 71f) / 108f;
                        var v = (y - 54f) / 108f;
                        if (u >= 0f && u < 1f && v >= 0f && v < 1f && sil.GetPixelBilinear(u, 1f - v).a > 0.5f)
                            c = new Color32(30, 19, 11, 255);
                    }
                    // Rows are stored bottom-up because SetPixels32 treats index 0 as the bottom
                    // row, which undoes the top-down y used in the loop.
                    src[(H - 1 - y) * W + x] = c;
                }
            }
            // Nine seed points in the same top-down pixel space; each pixel goes to the nearest
            // seed, giving Voronoi-like pieces.
            var seeds = new int[,] { { 36, 30 }, { 126, 20 }, { 218, 36 }, { 44, 128 }, { 126, 92 }, { 212, 130 }, { 128, 160 }, { 82, 66 }, { 174, 68 } };
            var n = seeds.GetLength(0);
            var owner = new byte[W * H];
            for (var y = 0; y < H; y++)
            {
                for (var x = 0; x < W; x++)
                {
                    var best = 0;
                    var bestD = 1e9f;
                    for (var q = 0; q < n; q++)
                    {
                        float dx = x - seeds[q, 0];
                        float dy = y - seeds[q, 1];
                        // Squared distance plus a pattern term (x*7 + y*13) % 17 * 6 in the range
                        // 0 to 96, which makes cell borders ragged; e.g. x = 1, y = 1 gives 20 %
                        // 17 = 3, adding 18.
                        var d = dx * dx + dy * dy + (x * 7 + y * 13) % 17 * 6;
                        if (d < bestD) { bestD = d; best = q; }
                    }
                    // Seed index fits in a byte because there are only nine seeds.
                    owner[y * W + x] = (byte)best;
                }
            }
            // Rim colour is edge moved 45% of the way toward white.
            Color32 rim = Color.Lerp(edge, Color.white, 0.45f);
            // Fixed seed 11, so every call gives the same speeds and spins for the same seeds.
            var rng = new System.Random(11);
            var list = new List<FxShard>();
            for (var s = 0; s < n; s++)
            {
                var pix = new Color32[W * H];
                for (var y = 0; y < H; y++)
                {
                    for (var x = 0; x < W; x++)
                    {
                        // Pixels of other shards and fully transparent pixels are left as default
                        // Color32, which is fully transparent.
                        if (owner[y * W + x] != s) continue;
                        var px = src[(H - 1 - y) * W + x];
                        if (px.a == 0) continue;
                        var border = false;
                        // A pixel is rim if any straight neighbour 1 or 2 pixels away belongs to
                        // another shard; the outer edge of the image does not count as a border.
                        for (var r = 1; r <= 2 && !border; r++)
                        {
                            if ((x + r < W && owner[y * W + x + r] != s) ||
                                (x - r >= 0 && owner[y * W + x - r] != s) ||
                                (y + r < H && owner[(y + r) * W + x] != s) ||
                                (y - r >= 0 && owner[(y - r) * W + x] != s))
                                border = true;
                        }
                        // Rim pixels keep the source alpha, so silhouette and mold transparency
                        // survive at the cut lines.
                        pix[(H - 1 - y) * W + x] = border ? new Color32(rim.r, rim.g, rim.b, px.a) : px;
                    }
                }
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                tex.SetPixels32(pix);
                tex.Apply();
                // Direction from the pivot (125, 90) to the seed; e.g. seed (36, 30) gives ox =
                // -89, oy = -60, dist ≈ 107.3.
                var ox = seeds[s, 0] - 125f;
                var oy = seeds[s, 1] - 90f;
                // Clamping dist to 0.01 keeps the division finite if a seed sits on the pivot.
                var dist = Mathf.Max(0.01f, Mathf.Sqrt(ox * ox + oy * oy));
                // Speed is 240 to 440 along that direction; vy then loses a further 220 to 340 so
                // every piece is also thrown toward smaller y, and spin w falls in [-4.5, 4.5).
                var sp = 240f + (float)rng.NextDouble() * 200f;
                list.Add(new FxShard
                {
                    tex = tex,
                    sx = seeds[s, 0],
                    sy = seeds[s, 1],
                    vx = ox / dist * sp,
                    vy = oy / dist * sp - 220f - (float)rng.NextDouble() * 120f,
                    w = ((float)rng.NextDouble() - 0.5f) * 9f
                });
            }
            return list;
        }

        /// <summary>
        /// True only while the current _gacha overlay has the goldfx class, so other gacha overlays
        /// do not count.
        /// </summary>
        bool GoldFxRunning => _gacha != null && _gacha.ClassListContains("goldfx");

        /// <summary>
        /// Returns false when no gold run is showing or the result is null or not ok, leaving it to
        /// the caller; any act other than "open" or "double" is stored as a take result.
        /// </summary>
        bool GoldChestFxTake(GoldChestResult r)
        {
            if (!GoldFxRunning || r == null || !r.ok) return false;
            if (r.act == "open") _gcOpen = r;
            else if (r.act == "double") _gcDouble = r;
            else _gcTake = r;
            return true;
        }

        void GoldChestFx(Action send)
        {
            // The run object is created before the guard, but if an overlay is already open
            // nothing is added or scheduled.
            var fx = new GoldChestRun { owner = this, send = send };
            if (_gacha != null) return;
            CloseToast(); ClosePop();
            // Clears results left over from an earlier run so stale replies cannot be read.
            _gcOpen = _gcDouble = _gcTake = null;
            // Uses the server multipliers only if present and non-empty, else GcMulsFallback;
            // doubleMax falls back to 2 when missing or not positive.
            fx.muls = _s.chestInfo != null && _s.chestInfo.goldChest != null &&
                      _s.chestInfo.goldChest.muls != null && _s.chestInfo.goldChest.muls.Length > 0
                      ? _s.chestInfo.goldChest.muls : GcMulsFallback;
            fx.doubleMax = _s.chestInfo != null && _s.chestInfo.goldChest != null && _s.chestInfo.goldChest.doubleMax > 0
                           ? _s.chestInfo.goldChest.doubleMax : 2;
            fx.over = new VisualElement();
            fx.over.AddToClassList("gacha");
            fx.over.AddToClassList("goldfx");
            // 연출 중 클릭이 아래 시트로 새지 않게 막는다.
            fx.over.RegisterCallback<ClickEvent>((ClickEvent e) => e.StopPropagation());
            fx.cv = new FxCanvas();
            fx.over.Add(fx.cv);
            // 6프레임 PNG가 모두 있으면 그 이미지로, 하나라도 없으면 상자 아이콘으로 대신한다.
            fx.frames = new Texture2D[6];
            fx.hasFrames = true;
            for (var k = 0; k < 6; k++)
            {
                fx.frames[k] = Resources.Load<Texture2D>("goldchest/f" + (k + 1));
                if (fx.frames[k] == null) fx.hasFrames = false;
            }
            fx.curFrame = -1;
            if (fx.hasFrames)
            {
                fx.chest = new VisualElement();
                fx.chest.style.width = 112f; fx.chest.style.height = 112f;
                fx.chest.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            else fx.chest = new ItemArt("chest_gold", 72f);
            fx.chest.style.position = Position.Absolute;
            fx.chest.pickingMode = PickingMode.Ignore;
            fx.over.Add(fx.chest);
            // Frame is called only after chest is attached to the overlay.
            fx.Frame(0);
            fx.amt = new Label("");
            fx.amt.AddToClassList("gc-amt");
            fx.amt.style.position = Position.Absolute; fx.amt.style.left = 0; fx.amt.style.right = 0;
            fx.over.Add(fx.amt);
            fx.row = new VisualElement();
            fx.row.AddToClassList("gc-row");
            fx.row.style.position = Position.Absolute; fx.row.style.left = 0; fx.row.style.right = 0;
            fx.over.Add(fx.row);
            fx.cells = new Label[fx.muls.Length];
            for (var i = 0; i < fx.muls.Length; i++)
            {
                var c = new Label("×" + fx.muls[i].ToString("0.#"));
                c.AddToClassList("gc-cell");
                if (i == fx.muls.Length - 1) c.AddToClassList("gc-jack");
                fx.row.Add(c);
                fx.cells[i] = c;
            }
            fx.cap = new Label("");
            fx.cap.AddToClassList("gacha-cap");
            fx.cap.style.position = Position.Absolute; fx.cap.style.left = 0; fx.cap.style.right = 0;
            fx.cap.style.unityTextAlign = TextAnchor.MiddleCenter;
            fx.over.Add(fx.cap);
            fx.cap2 = new Label("");
            fx.cap2.AddToClassList("gacha-cap");
            fx.cap2.style.fontSize = 11f;
            fx.cap2.style.color = new Color(0.79f, 0.82f, 0.85f);
            fx.cap2.style.position = Position.Absolute; fx.cap2.style.left = 0; fx.cap2.style.right = 0;
            fx.cap2.style.unityTextAlign = TextAnchor.MiddleCenter;
            fx.over.Add(fx.cap2);
            fx.btns = new VisualElement();
            fx.btns.AddToClassList("gc-btns");
            fx.btns.style.position = Position.Absolute; fx.btns.style.left = 0; fx.btns.style.right = 0;
            fx.btns.style.display = DisplayStyle.None;
            fx.over.Add(fx.btns);
            // bDouble is kept on the run object, while the take button stays local and is reached
            // only through its click handler.
            fx.bDouble = new Button { text = "더블!  (50:50 · 지면 절반)" }; fx.bDouble.AddToClassList("gc-double");
            fx.btns.Add(fx.bDouble);
            var bTake = new Button { text = "받기" }; bTake.AddToClassList("gc-take");
            fx.btns.Add(bTake);
            // Setting _gacha before the rest of the state makes GoldFxRunning true and makes any
            // further GoldChestFx call return early.
            _gacha = fx.over;
            _sheet.Add(fx.over);

            fx.gold = new Color(1f, 0.85f, 0.29f);
            fx.gold2 = new Color(0.79f, 0.63f, 0.08f);
            fx.coins = new List<(float p, float x, float r, float fall, float y, float a)>();
            fx.rnd = new System.Random();
            fx.phase = "shake";
            fx.t0 = Time.realtimeSinceStartup; fx.now = 0f;
            fx.sent = false; fx.done = false;
            fx.W = 0f; fx.H = 0f; fx.cx = 0f; fx.cy = 0f;
            fx.shown = 0; fx.target = 0; fx.lit = -1;
            fx.doubles = 0; fx.amount = 0; fx.flipWin = false; fx.phaseT0 = 0f;
            fx.seq = new List<int>();
            // Draw and the click handlers are hooked up first and Tick is scheduled last, so the
            // first tick sees a fully built run.
            fx.cv.Draw = fx.Draw;
            fx.job = null;
            fx.bDouble.clicked += fx.OnDouble;
            bTake.clicked += fx.OnTake;
            fx.job = fx.over.schedule.Execute(fx.Tick).Every(16);
        }

        /// <summary>
        /// Clamps any rank to the eight Rarity values 0 to 7.
        /// </summary>
        static Rarity PetRar(int r) => (Rarity)Mathf.Clamp(r, 0, 7);

        static Texture2D PetTex(string sp)
        {
            if (string.IsNullOrEmpty(sp)) return null;
            return Resources.Load<Texture2D>("pets/" + sp);
        }

        // 큰 그림이 없으면 보통 그림으로.
        static Texture2D PetTexBig(string sp)
        {
            // Tries the "_big" texture first and falls back to the normal one, which is null for
            // an empty id or a missing file.
            var tex = string.IsNullOrEmpty(sp) ? null : Resources.Load<Texture2D>("pets/" + sp + "_big");
            return tex ?? PetTex(sp);
        }

        /// <summary>
        /// With ring the box gets rarity styling; without it borders are zeroed and the background
        /// made transparent. The inner image is 82% of size and centred, and stays empty if no
        /// texture loads.
        /// </summary>
        VisualElement PetPic(string sp, int r, float size, bool ring = true)
        {
            var box = new VisualElement();
            box.AddToClassList("pet-pic");
            box.style.width = size;
            box.style.height = size;
            box.pickingMode = PickingMode.Ignore;
            if (ring) RarityBox(box, PetRar(r));
            else
            {
                box.style.borderTopWidth = box.style.borderBottomWidth = box.style.borderLeftWidth = box.style.borderRightWidth = 0f;
                box.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
            }
            var img = new VisualElement();
            img.pickingMode = PickingMode.Ignore;
            img.style.width = size * 0.82f;
            img.style.height = size * 0.82f;
            var tex = PetTex(sp);
            if (tex != null)
            {
                img.style.backgroundImage = new StyleBackground(tex);
                img.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            }
            box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            box.Add(img);
            return box;
        }

        // 둥근 작은 펫 얼굴 — 마우스를 올리면 이름과 등급.
        VisualElement PetMini(string sp, int r, float size = 20f)
        {
            var pic = PetPic(sp, r, size);
            pic.AddToClassList("pet-mini");
            // A radius of half the size turns the square picture into a circle.
            pic.style.borderTopLeftRadius = pic.style.borderTopRightRadius =
                pic.style.borderBottomRightRadius = pic.style.borderBottomLeftRadius = size / 2f;
            // Uses the same 0 to 7 clamp as PetRar to index the rarity names.
            _tip.Attach(pic, PetName(sp) + " (" + PetRarNames[Mathf.Clamp(r, 0, 7)] + ")");
            // PetPic sets picking to Ignore; switching it back to Position lets the tooltip
            // receive hover.
            pic.pickingMode = PickingMode.Position;
            return pic;
        }

        /// <summary>
        /// Linear search over species by id; returns the fixed fallback label when the list is
        /// missing or nothing matches.
        /// </summary>
        string PetName(string sp)
        {
            if (_s.pet != null && _s.pet.species != null)
            {
                foreach (var c in _s.pet.species)
                    if (c.id == sp) return c.name;
            }
            return "펫";
        }

        PetRow MyPet()
        {
            // Active pet is the list entry whose u equals pet.on; null if nothing is equipped or
            // no entry matches.
            if (_s.pet == null || string.IsNullOrEmpty(_s.pet.on) || _s.pet.list == null) return null;
            foreach (var c in _s.pet.list)
                if (c.u == _s.pet.on) return c;
            return null;
        }

        static Label LvChip(int lv, bool light = false)
        {
            var chip = new Label("Lv." + lv);
            chip.AddToClassList("lv-chip");
            if (light) chip.AddToClassList("lv-chip-light");
            chip.pickingMode = PickingMode.Ignore;
            return chip;
        }

        void GrowthInit()
        {
            // Each HUD piece is created only if its anchor element exists, so later code must
            // handle the null fields.
            _hdrAvatar = _root.Q<VisualElement>("hdr-avatar");
            if (_hdrAvatar != null)
            {
                _hdrFloor = new Label("");
                _hdrFloor.AddToClassList("hdr-floor");
                _hdrFloor.pickingMode = PickingMode.Ignore;
                _hdrFloor.style.display = DisplayStyle.None;
                _hdrAvatar.Add(_hdrFloor);
                // Stops propagation so the click does not reach parents, and opens the sheet only
                // once state is loaded and the user is logged in.
                _hdrAvatar.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    if (_s.loaded && _loggedIn) OpenFloorSheet();
                });
                _tip.Attach(_hdrAvatar, "광산 층 — 누르면 자세히");
            }
            var notice = _root.Q<VisualElement>("notice");
            if (notice != null)
            {
                _noticeXp = new Label("");
                _noticeXp.name = "notice-xp";
                _noticeXp.AddToClassList("notice-xp");
                _noticeXp.style.display = DisplayStyle.None;
                _noticeXp.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    if (_s.loaded && _loggedIn) OpenLevelSheet();
                });
                _tip.Attach(_noticeXp, "광부 레벨 — 누르면 자세히");
                // Inserts at index 1, or at 0 when notice has no children, which keeps the call in
                // range.
                notice.Insert(Mathf.Min(1, notice.childCount), _noticeXp);
                _noticeGain = new Label("");
                _noticeGain.AddToClassList("notice-gain");
                _noticeGain.pickingMode = PickingMode.Ignore;
                _noticeGain.style.display = DisplayStyle.None;
                // Added to the root rather than to notice, because GoldGain positions it against
                // the root bounds.
                _root.Add(_noticeGain);
            }
        }

        void GrowthRefresh()
        {
            var lv = _s.level;
            if (lv != null && lv.lv > 0)
            {
                if (_hdrLv != null)
                {
                    _hdrLv.text = "Lv." + lv.lv;
                    _hdrLv.style.display = DisplayStyle.Flex;
                }
                // Progress fraction clamped to 0..1; e.g. xp 150 of need 600 gives k = 0.25, shown
                // as 25% with 450 left.
                var k = lv.need > 0 ? Mathf.Clamp01(lv.xp / (float)lv.need) : 0f;
                var now = Time.realtimeSinceStartup;
                // 레벨업 연출 중에는 바와 문구를 잠시 붙잡아 둔다.
                if (_noticeBarFill != null && now >= _lvHoldBarUntil)
                {
                    _noticeBarFill.style.width = Length.Percent(k * 100f);
                    _noticeBarFill.AddToClassList("notice-bar-xp");
                }
                if (_noticeXp != null && now >= _lvHoldLabelUntil)
                {
                    _xpShownK = k;
                    _noticeXp.text = "<b>Lv." + lv.lv + "</b> · " + (k * 100f).ToString("0") + "% · 다음 레벨까지 " +
                                     Mathf.Max(0f, lv.need - lv.xp).ToString("N0") + " 경험치";
                    _noticeXp.style.display = DisplayStyle.Flex;
                }
            }
            var fl = _s.floor;
            if (fl != null && fl.n > 0 && _hdrFloor != null)
            {
                _hdrFloor.text = fl.n + "층";
                _hdrFloor.style.display = DisplayStyle.Flex;
            }
            // The miner floor is set on every refresh, while the banner is redrawn only when the
            // floor changes.
            if (fl != null && fl.n > 0) _miner?.SetFloor(fl.n);
            if (fl != null && fl.n > 0 && fl.n != _bannerFloor)
            {
                var banner = _root.Q<VisualElement>("banner");
                var tex = FloorArt.Tex(fl.n);
                if (banner != null && tex != null)
                {
                    banner.style.backgroundImage = new StyleBackground(tex);
                    banner.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
                    // _bannerFloor is updated only after a successful redraw, so a missing banner
                    // or texture is retried on the next refresh.
                    _bannerFloor = fl.n;
                }
            }
            if (_roomName != null)
            {
                var title = fl != null && fl.n > 0 && !string.IsNullOrEmpty(fl.name) ? fl.name : "광산";
                if (ChatClient.IsTestServer) title += " (테스트)";
                // Assigns only on change to avoid needless text updates.
                if (_roomName.text != title) _roomName.text = title;
            }
        }

        // 골드 버튼 위로 "+N" 이 떠올랐다 사라지고, 버튼은 살짝 튄다. 치명타면 금색.
        void GoldGain(long gold, int crits)
        {
            // A null panel means the gold button is not attached to a panel, so its worldBound
            // cannot place the label.
            if (gold <= 0 || _noticeGain == null || _noticeGold == null || _noticeGold.panel == null)
                return;

            _noticeGain.text = "+" + gold
                .ToString("N0");
            _noticeGain.style.color = crits > 0 ? new Color(.93f, .66f, .05f) : new Color(.13f, .64f, .36f);

            var r0 = _root.worldBound;
            var r1 = _noticeGold.worldBound;
            // Right-aligns the label with the gold button's right edge and sets it 13 px above the
            // button's top, both measured from the root bounds.
            _noticeGain.style.right = Mathf.Max(0, r0.xMax - r1.xMax);
            _noticeGain.style.top = r1.y - r0.y - 13f;
            _noticeGain.style.display = DisplayStyle.Flex;

            // Pauses any earlier animation so two jobs never drive the same label.
            _gainJob?.Pause();
            var t0 = Time.realtimeSinceStartup;
            const float duration = 1.3f;
            // The local job is captured so the closure pauses its own schedule, even after
            // _gainJob points at a newer one.
            IVisualElementScheduledItem job = null;
            job = _gainJob = _noticeGain.schedule.Execute(() =>
            {
                var t = (Time.realtimeSinceStartup - t0) / duration;
                if (t >= 1f || _noticeGain.panel == null)
                {
                    _noticeGain.style.display = DisplayStyle.None;
                    _noticeGain.style.translate = new Translate(0f, 0f);
                    _noticeGold.style.scale = new Scale(Vector2.one);
                    job.Pause();
                    return;
                }

                // Ease-out curve moving the label up to 18 px. Opacity rises linearly over the
                // first 12%, then falls quadratically; e.g. t = 0.56 gives 1 - 0.5² = 0.75.
                var k = 1f - Mathf.Pow(1f - t, 2f);
                _noticeGain.style.translate = new Translate(0f, -18f * k);
                _noticeGain.style.opacity = t < 0.12f
                    ? t / 0.12f
                    : 1f - Mathf.Pow((t - 0.12f) / 0.88f, 2f);

                // Button scale peaks at 1.16 when t = 0.15 and is back at 1 by t = 0.3, which is
                // 0.39 s of the 1.3 s run.
                var punch = t < 0.3f ? 1f + 0.16f * Mathf.Sin(t / 0.3f * Mathf.PI) : 1f;
                _noticeGold.style.scale = new Scale(new Vector2(punch, punch));
            }).Every(16);
        }
    }
}
