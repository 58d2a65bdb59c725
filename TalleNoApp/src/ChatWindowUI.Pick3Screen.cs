/*
 * Builds and animates a full-screen overlay where the player picks one of several candidate items
 * shown as cards. Pick3Screen resets the shared _pick3 fields, builds the dim layer, overlay,
 * labels, face-down cards and hidden OK button, then either starts the flips at once or waits for
 * the first layout to run the shuffle-and-deal intro in Pick3Deck. Pick3ShowFront turns a card
 * face up, using a per-rarity texture through Pick3ShowFrontImg or a styled fallback. Pick3Burst
 * plays a rarity-scaled particle effect over a card on a 16 ms real-time tick and removes itself
 * when done.
 */
using System;
using System.Collections.Generic;
using TalleNo.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// Opens the pick screen for the given candidates; resumed means an earlier, unfinished
        /// pick is shown again, which skips the deal intro.
        /// </summary>
        void Pick3Screen(string[] cands, bool resumed)
        {
            // Any earlier pick screen, toast and popup are closed first, so this happens even when
            // the candidate list turns out to be null or empty and nothing new is shown.
            Pick3Close();
            CloseToast();
            ClosePop();
            if (cands == null || cands.Length == 0) {
                return;
            }

            // Resets the shared pick state: no card selected, nothing sent, no flips done yet.
            _pick3Cands = cands;
            _pick3Sel = -1;
            _pick3Done = false;
            _pick3Sent = false;
            _pick3Ready = false;
            _pick3AllUp = false;
            _pick3Flipped = 0;
            
            // 배경 컬러를 넣어요
            VisualElement dim = new VisualElement();
            dim.AddToClassList("p3-dim");
            // The dim layer is only a backdrop and ignores picking; click blocking is left to the
            // overlay added after it.
            dim.pickingMode = PickingMode.Ignore;
            _root.Add(dim);
            _pick3Dim = dim;

            VisualElement over = new VisualElement();
            over.AddToClassList("p3");
            over.AddToClassList("p3-clear");
            VisualElement row = new VisualElement();
            // The screen's state and handlers live in Pick3Scope: the overlay, the row, the candidates and
            // whether the flips have started.
            var pk = new Pick3Scope { owner = this, over = over, row = row, cands = cands };
            // Clicks are stopped at the overlay so they never reach the chat UI underneath; once
            // a pick is done a click closes the screen, during the intro it skips the deal.
            over.RegisterCallback<ClickEvent>(pk.OnClick);
            // Registered at the bubble phase; the trickle-down handler below also stops the same
            // event before it goes further down.
            over.RegisterCallback<PointerDownEvent>(pk.OnPointerDown);
            // 터치 눌림이 p3로 흐르지 않게 함
            over.RegisterCallback<PointerDownEvent>(ev => ev.StopPropagation(), TrickleDown.TrickleDown);

            _pick3Cap = new Label(Items.NameOf(_pick3Chest));
            _pick3Cap.AddToClassList("p3-cap");
            over.Add(_pick3Cap);
            // The subtitle tells a resumed pick apart from a fresh reveal; on a fresh, non-simple
            // open it is replaced below by the shuffling text.
            _pick3Sub = new Label(resumed ? "고르다 만 후보입니다 — 이어서 고르세요"
                                          : "후보를 공개하는 중…");
            _pick3Sub.AddToClassList("p3-sub");
            over.Add(_pick3Sub);

            row.AddToClassList("p3-row");
            over.Add(row);
            // One face-down card per candidate, so the card index matches the candidate index
            // throughout.
            _pick3Cards = new VisualElement[cands.Length];
            for (int c = 0; c < cands.Length; c++) {
                // A copy of the loop variable, so each card's click handler keeps its own index
                // rather than the final value of c.
                int at = c;
                VisualElement card = Pick3BackCard();
                card.RegisterCallback<ClickEvent>(new Pick3CardClick { card = card, at = at, parent = pk }.OnClick);
                card.style.opacity = 0f;              // intro reveals
                row.Add(card);
                _pick3Cards[c] = card;
            }

            // The OK button sends the pick through the scope and stays hidden until something sets
            // its display again.
            _pick3Ok = new Button(pk.SendPick);
            _pick3Ok.text = "이걸로!";
            _pick3Ok.AddToClassList("p3-ok");
            _pick3Ok.style.display = DisplayStyle.None;
            over.Add(_pick3Ok);
            _pick3Hint = new Label("");
            _pick3Hint.AddToClassList("p3-hint");
            over.Add(_pick3Hint);

            _root.Add(over);
            _pick3 = over;
            
            // Non-short-circuit OR on two bools; either simple mode or a resumed pick goes
            // straight to the flips with no deal.
            if (Simple | resumed) {
                pk.StartFlips();
                return;
            }

            _pick3Sub.text = "덱을 섞는 중…";
            _pick3Hint.text = "누르면 건너뛰기";
            // Pushes the skip hint down during the intro.
            _pick3Hint.style.marginTop = 236f;
            
            // Layout width is 0 before the first layout pass. The `started` flag lets the deal
            // start only once, even though geometry-change events keep firing; when it ends the
            // flips begin.
            row.RegisterCallback<GeometryChangedEvent>(pk.OnRowGeometry);
        }

        /// <summary>
        /// Runs the shuffle-and-deal intro and calls done when it finishes or is skipped; it needs
        /// the row cards already laid out, because their positions are read here.
        /// </summary>
        void Pick3Deck(VisualElement over, VisualElement row, Action done)
        {
            // 각 카드의 슬롯을 over 좌표로 읽어둔다.
            Vector2[] slots = new Vector2[_pick3Cards.Length];
            // Each card's top-left corner is converted from world space to overlay-local space, so
            // deck cards placed in the overlay land exactly on the real slots.
            for (int i = 0; i < slots.Length; i++) {
                Rect r = _pick3Cards[i].worldBound;
                slots[i] = over.WorldToLocal(new Vector2(r.x, r.y));
            }

            float deckX = over.layout.width / 2f - 56f;
            // The deck sits 180 px below the top of the first slot; slots[0] exists because the
            // screen never opens with no candidates.
            float deckY = slots[0].y + 140f + 40f;

            // 카드가 드나드는 영역(layer)을 두고 그 안에 12장을 쓴다.
            VisualElement layer = new VisualElement();
            layer.style.position = Position.Absolute;
            layer.style.left = 0; layer.style.top = 0;
            layer.style.right = 0; layer.style.bottom = 0;
            layer.pickingMode = PickingMode.Ignore;
            // Inserted just before the row, so the deck layer is drawn behind the real cards and
            // ignores clicks.
            over.Insert(over.IndexOf(row), layer);

            // Twelve decorative cards, each starting off-screen 20 px below the overlay's bottom
            // edge at deckX, ready to rise.
            VisualElement[] deck = new VisualElement[12];
            float[] px = new float[12];
            float[] py = new float[12];
            for (int i = 0; i < 12; i++) {
                VisualElement v = Pick3BackCard();
                v.style.position = Position.Absolute;
                v.style.marginLeft = 0; v.style.marginRight = 0;
                v.pickingMode = PickingMode.Ignore;
                v.style.left = deckX;
                v.style.top = over.layout.height + 20f;
                layer.Add(v);
                deck[i] = v;
            }

            // Marks the intro as running.
            _pick3Intro = true;
            List<IVisualElementScheduledItem> jobs = new List<IVisualElementScheduledItem>();

            // order interleaves the two halves of the deck for the riffle: 0, 6, 1, 7, 2, 8 and so
            // on up to 5, 11.
            int half = 6;
            int[] order = new int[12];
            for (int i = 0; i < half; i++) {
                order[(i * 2)] = i;
                order[(i * 2) + 1] = i + half;
            }
            bool[] moved = new bool[12];

            // Pick3DealRun runs the deal: the deck rises, splits, riffles, is cut and deals one card to each
            // slot; a skip ends it at once and calls done.
            var dk = new Pick3DealRun { px = px, py = py, deck = deck, owner = this, over = over, layer = layer, done = done, jobs = jobs,
                              deckX = deckX, deckY = deckY, half = half, order = order, moved = moved, slots = slots };
            // Exposes the skip so a tap can end the deal early.
            _pick3IntroSkip = dk.Skip;
            // First step: a 0.45 s rise tween, which hands over to the split when it ends.
            dk.Tween(0.45f, 0f, dk.RiseStep, dk.StartSplit);
        }
        
        
        /// <summary>
        /// Builds a face-up card on a rarity texture; FrontLayout for the rarity gives the art
        /// tile's left, top, width and height, the text band's top, and the text band's height.
        /// </summary>
        void Pick3ShowFrontImg(VisualElement card, string id, ItemDef d, Rarity rar, Color c, Texture2D front)
        {
            card.AddToClassList("p3-front-img");
            card.Add(CardImg(front));

            // Rarity is clamped to 0..7, so an out-of-range value reuses the nearest layout row.
            float[] l = FrontLayout[Mathf.Clamp((int)rar, 0, 7)];

            VisualElement glow = new VisualElement();
            glow.AddToClassList("p3-glow");
            glow.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
            glow.pickingMode = PickingMode.Ignore;
            card.Add(glow);

            VisualElement art = new VisualElement();
            art.AddToClassList("p3-tile");
            art.AddToClassList("p3-tile-img");
            art.style.backgroundColor = Color.Lerp(NcDark, c, 0.22f);
            // The tile is inset by 1 px on every side of its layout box so its border stays inside
            // the printed frame.
            art.style.left = l[0] + 1; art.style.top = l[1] + 1;
            art.style.width = l[2] - 2; art.style.height = l[3] - 2;
            art.style.borderLeftColor = art.style.borderRightColor
                = art.style.borderBottomColor = art.style.borderTopColor = c;
            art.pickingMode = PickingMode.Ignore;
            art.Add(new ItemArt(id, Mathf.Min(l[2], l[3]) - 10f));
            card.Add(art);

            // The text band is split 54/46 between name and rarity; with l[5] = 30 the name gets
            // 16.2 px (font 12) and the rarity 13.8 px (font 10).
            float nameH = l[5] * 0.54f;
            float rarH = l[5] - nameH;
            Label nm = new Label(Items.NameOf(id));
            nm.AddToClassList("p3-nm");
            nm.AddToClassList("p3-nm-img");
            nm.style.top = l[4] + 1.5f;
            nm.style.height = nameH;
            nm.style.fontSize = nameH >= 15f ? 12f : 11f;
            nm.pickingMode = PickingMode.Ignore;
            card.Add(nm);
            // On this layout the equipment slot name shares the rarity line instead of having its
            // own tag.
            Label rn = new Label(Rarities.Name(rar) + (d != null && d.Kind == ItemKind.Equip ? " " + SlotName(d.Slot) : ""));
            rn.AddToClassList("p3-rar");
            rn.AddToClassList("p3-rar-img");
            // The rarity line starts 3 px above the end of the name band, so the two lines overlap
            // slightly.
            rn.style.top = l[4] + nameH - 3f;
            rn.style.height = rarH;
            rn.style.fontSize = rarH >= 12f ? 10f : 9f;
            rn.style.color = c;
            rn.pickingMode = PickingMode.Ignore;
            card.Add(rn);

            // userData marks the card as face up.
            card.userData = "front";
        }

        /// <summary>
        /// Turns a card face up for the given item id, removing the back look first.
        /// </summary>
        void Pick3ShowFront(VisualElement card, string id)
        {
            // Children, back classes and the inline background image are all cleared so no part of
            // the back design stays under the front.
            card.Clear();
            card.RemoveFromClassList("p3-back");
            card.RemoveFromClassList("p3-back-img");
            card.style.backgroundImage = StyleKeyword.Null;

            ItemDef d = Items.Get(id);
            Rarity rar = Items.RarityOf(id);
            Color c = CardColor(rar);

            // 등급별 카드: Resources/ui/card_front_0..7. 옛 단일 에셋은 폴백.
            string tier = "ui/card_front_";
            // Picks the texture for the rarity tier, and if it is missing falls back to the single
            // front texture.
            int ti = Mathf.Clamp((int)rar, 0, 7);
            Texture2D front = Resources.Load<Texture2D>(tier + ti)
                             ?? Resources.Load<Texture2D>("ui/card_front");
            // With a texture the image layout is used; only when both loads fail does the styled
            // fallback below run.
            if (front != null) {
                Pick3ShowFrontImg(card, id, d, rar, c, front);
                return;
            }

            // The fallback card has no printed frame, so its border is coloured by rarity instead.
            card.style.borderLeftColor = card.style.borderRightColor
                = card.style.borderBottomColor = card.style.borderTopColor = c;

            VisualElement glow = new VisualElement();
            glow.AddToClassList("p3-glow");
            glow.style.backgroundColor = new Color(c.r, c.g, c.b, 0.35f);
            glow.pickingMode = PickingMode.Ignore;
            card.Add(glow);

            VisualElement art = new VisualElement();
            art.AddToClassList("p3-tile");
            art.style.backgroundColor = Color.Lerp(NcDark, c, 0.22f);
            art.style.borderLeftColor = art.style.borderRightColor
                = art.style.borderBottomColor = art.style.borderTopColor = c;
            art.pickingMode = PickingMode.Ignore;
            // The fallback uses a fixed 34 px item icon rather than one sized from a layout table.
            art.Add(new ItemArt(id, 34f));
            card.Add(art);
            Label nm = new Label(Items.NameOf(id));
            nm.AddToClassList("p3-nm");
            nm.pickingMode = PickingMode.Ignore;
            card.Add(nm);
            Label rn = new Label(Rarities.Name(rar));
            rn.AddToClassList("p3-rar");
            rn.style.color = c;
            rn.pickingMode = PickingMode.Ignore;
            card.Add(rn);
            // Only equipment gets a slot tag, filled with the rarity colour.
            if (d != null && d.Kind == ItemKind.Equip) {
                Label tg = new Label(SlotName(d.Slot));
                tg.AddToClassList("p3-tag");
                tg.style.backgroundColor = c;
                tg.pickingMode = PickingMode.Ignore;
                card.Add(tg);
            }

            // Both face-up paths set the same marker.
            card.userData = "front";
        }
        
        /// <summary>
        /// Plays a one-shot burst of rings, rays, flash, particles and, when big, shards over a
        /// card; higher rarity tiers get more and longer-lasting effects.
        /// </summary>
        void Pick3Burst(VisualElement over, VisualElement row, VisualElement card, Rarity rar, bool big = false)
        {
            // Simple mode shows no effect at all.
            if (Simple) {
                return;
            }
            Color c = Rarities.Color(rar);
            Rect wr = card.worldBound;
            // The card's centre in overlay coordinates is the origin for every piece below.
            Vector2 center = over.WorldToLocal(wr.center);
            int tier = (int)rar;

            VisualElement fx = new VisualElement();
            fx.AddToClassList("p3-fx");
            fx.pickingMode = PickingMode.Ignore;
            // 행 바로 앞에 둬 카드를 가리지 않게 한다.
            over.Insert(over.IndexOf(row), fx);

            VisualElement ring = new VisualElement();
            ring.AddToClassList("p3-ring");
            ring.pickingMode = PickingMode.Ignore;
            ring.style.borderLeftColor = ring.style.borderRightColor
                = ring.style.borderBottomColor = ring.style.borderTopColor = c;
            // Every ring, ray set and flash is offset from the centre so it is drawn around the
            // card.
            ring.style.left = center.x - 60f;
            ring.style.top = center.y - 60f;
            fx.Add(ring);
            
            VisualElement ring2 = null;
            if (big) {
                ring2 = new VisualElement();
                ring2.AddToClassList("p3-ring");
                ring2.pickingMode = PickingMode.Ignore;
                ring2.style.borderLeftColor = ring2.style.borderRightColor
                    = ring2.style.borderBottomColor = ring2.style.borderTopColor = Color.white;
                ring2.style.left = center.x - 60f;
                ring2.style.top = center.y - 60f;
                fx.Add(ring2);
            }

            List<Rays> raysList = new List<Rays>();
            // A big burst at tier 6 or above gets six rainbow ray sets; any other burst at tier 2
            // or above gets one set in the rarity colour, with 8 + 2*tier rays, so tier 3 gives
            // 14.
            if (tier >= 6 && big) {
                for (int i = 0; i < 6; i++) {
                    Rays s = new Rays(12, 0.16f, RainbowCols[i]);
                    s.pickingMode = PickingMode.Ignore;
                    s.style.position = Position.Absolute;
                    s.style.left = center.x - 900f; s.style.top = center.y - 900f;
                    // userData holds each set's starting angle in degrees (0, 5, 10 …), read back
                    // on every tick to offset its rotation.
                    s.userData = i * 5f;
                    // Rays go in at index 0 so they sit behind the ring and particles.
                    fx.Insert(0, s);
                    raysList.Add(s);
                }
            } else if (tier >= 2) {
                Rays r = new Rays(8 + tier * 2, 0.22f + 0.06f * tier, c);
                r.pickingMode = PickingMode.Ignore;
                r.style.position = Position.Absolute;
                r.style.left = center.x - 900f; r.style.top = center.y - 900f;
                r.userData = 0f;
                fx.Insert(0, r);
                raysList.Add(r);
            }

            // For big bursts at tier 4 or above the rays stay for 4 s instead of fading with the
            // rest.
            bool keepRays = big && tier >= 4;
            
            VisualElement flash = null;
            // Only tier 4 and above get the flash.
            if (tier >= 4) {
                flash = new VisualElement();
                flash.AddToClassList("p3-flash");
                flash.pickingMode = PickingMode.Ignore;
                flash.style.left = center.x - 52f; flash.style.top = center.y - 75f;
                fx.Add(flash);
            }

            // Particle count by tier: 6, 10, 16, 22, 30, then 40 from tier 5 up, doubled for big
            // bursts, so a big tier 3 burst has 44.
            int n = (tier <= 0 ? 6 : tier == 1 ? 10 : tier == 2 ? 16 : tier == 3 ? 22 : tier == 4 ? 30 : 40) * (big ? 2 : 1);
            System.Random rng = new System.Random();
            VisualElement[] parts = new VisualElement[n];
            float[] ang = new float[n];
            float[] sp = new float[n];
            for (int i = 0; i < n; i++) {
                VisualElement p = new VisualElement();
                p.AddToClassList("wow-p");
                // Size runs from 2 px up to 5 + tier px; about 60% take the rarity colour, the
                // rest white.
                float z = 2f + (float)rng.NextDouble() * (3f + tier);
                p.style.width = z; p.style.height = z;
                p.style.backgroundColor = rng.NextDouble() < 0.6 ? c : Color.white;
                p.pickingMode = PickingMode.Ignore;
                fx.Add(p);
                parts[i] = p;
                ang[i] = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Speed is 90 to 250 px/s, raised 15% per tier.
                sp[i] = (90f + (float)rng.NextDouble() * 160f) * (1f + 0.15f * tier);
            }

            // 산산조각 부분
            int ns = big ? 14 + tier * 2 : 0;
            // Shards exist only for big bursts, 14 + 2*tier of them.
            VisualElement[] shards = new VisualElement[ns];
            float[] sAng = new float[ns], sSp = new float[ns], sSpin = new float[ns], sVy = new float[ns];
            Color[] pc = { new Color(0.06f, 0.15f, 0.17f), new Color(0.9f, 0.72f, 0.29f),
                           new Color(0.20f, 0.45f, 0.50f), new Color(0.98f, 0.90f, 0.60f) };
            for (int i = 0; i < ns; i++) {
                VisualElement s = new VisualElement();
                s.AddToClassList("wow-p");
                float w1 = 5f + (float)rng.NextDouble() * 9f, h1 = 4f + (float)rng.NextDouble() * 8f;
                s.style.width = w1; s.style.height = h1;
                s.style.backgroundColor = pc[rng.Next(pc.Length)];
                s.style.borderLeftWidth = s.style.borderRightWidth = s.style.borderBottomWidth = s.style.borderTopWidth = 1f;
                s.style.borderLeftColor = s.style.borderRightColor = s.style.borderBottomColor = s.style.borderTopColor = new Color(0, 0, 0, 0.6f);
                s.pickingMode = PickingMode.Ignore;
                fx.Add(s);
                shards[i] = s;
                // Shard directions centre on straight up (-π/2 in screen space) and spread ±0.8π.
                sAng[i] = -Mathf.PI / 2f + ((float)rng.NextDouble() - 0.5f) * Mathf.PI * 1.6f;
                sSp[i] = 140f + (float)rng.NextDouble() * 220f;
                // Spin of up to ±450 degrees per second, plus an extra upward velocity of 0 to 80
                // px/s.
                sSpin[i] = ((float)rng.NextDouble() - 0.5f) * 900f;
                sVy[i] = (float)rng.NextDouble() * 80f;
            }

            // Lifetime grows with tier; a big tier 4 burst lives (0.9 + 0.6) × 1.2 = 1.8 s.
            float life = (0.9f + 0.15f * tier) * (big ? 1.2f : 1f);
            float raysLife = keepRays ? 4f : life;
            // Real time is used, so the effect runs at the same speed whatever Time.timeScale is.
            float t0 = Time.realtimeSinceStartup;
            IVisualElementScheduledItem job = null;
            // Ticks every 16 ms; each tick computes every style from the elapsed time t, so late
            // ticks never pile up error.
            job = fx.schedule.Execute(() => {
                // If the overlay was closed and fx left the panel, the job just stops.
                if (fx.panel == null) {
                    job.Pause();
                    return;
                }
                float t = Time.realtimeSinceStartup - t0;
                // z is the life fraction for particles and shards; e is a quicker 0.5 s (0.6 s
                // when big) fraction for the rings.
                float z = Mathf.Clamp01(t / life);
                float e = Mathf.Clamp01(t / (big ? 0.6f : 0.5f));

                // The ring grows from 0.5 to 0.5 + (1.2 + 0.25*tier), times 2.2 when big, while
                // fading out.
                float sc = 0.5f + e * (1.2f + 0.25f * tier) * (big ? 2.2f : 1f);
                ring.style.scale = new Scale(new Vector2(sc, sc));
                ring.style.opacity = 1f - e;
                if (ring2 != null) {
                    float s2 = 0.5f + e * 1.6f;
                    ring2.style.scale = new Scale(new Vector2(s2, s2));
                    ring2.style.opacity = (1f - e) * 0.8f;
                }
                float e2 = Mathf.Clamp01(t / raysLife);
                foreach (Rays s in raysList) {
                    float rs = (big ? 0.35f : 0.10f) + 0.06f * tier + 0.08f * e2;
                    s.style.scale = new Scale(new Vector2(rs, rs));
                    // Kept rays turn at 30 degrees per second, the others at 60.
                    s.style.rotate = new Rotate(new Angle((float)s.userData + t * (keepRays ? 30f : 60f)));
                    // Kept rays stay fully visible until 85% of their 4 s, then fade over the last
                    // 15%; the others fade linearly.
                    s.style.opacity = keepRays ? (e2 < 0.85f ? 1f : (1f - e2) / 0.15f) : (1f - e2);
                }
                if (flash != null) {
                    // The flash lasts 0.45 s, growing to 1.6 times its size as its opacity drops
                    // from 0.85.
                    float f = Mathf.Clamp01(t / 0.45f);
                    flash.style.scale = new Scale(new Vector2(1f + f * 0.6f, 1f + f * 0.6f));
                    flash.style.opacity = (1f - f) * 0.85f;
                }
                for (int i = 0; i < n; i++) {
                    float d = sp[i] * t;
                    parts[i].style.left = center.x + Mathf.Cos(ang[i]) * d;
                    // Particles move in a straight line plus a 260 px/s² downward pull, fading
                    // over the lifetime.
                    parts[i].style.top = center.y + Mathf.Sin(ang[i]) * d + 260f * t * t;
                    parts[i].style.opacity = 1f - z;
                }
                for (int i = 0; i < ns; i++) {
                    float d = sSp[i] * t;
                    shards[i].style.left = center.x + Mathf.Cos(sAng[i]) * d;
                    // Shards are lifted by their extra upward speed, pulled down at 420 px/s², and
                    // stay opaque until 70% of life.
                    shards[i].style.top = center.y + Mathf.Sin(sAng[i]) * d - sVy[i] * t + 420f * t * t;
                    shards[i].style.rotate = new Rotate(sSpin[i] * t);
                    shards[i].style.opacity = z < 0.7f ? 1f : (1f - z) / 0.3f;
                }
                // The container is removed only once both the main life and the ray life are over,
                // so kept rays set the end at 4 s.
                if (z >= 1f && e2 >= 1f) {
                    job.Pause();
                    fx.RemoveFromHierarchy();
                }
            }).Every(16);
        }
    }
}
