/*
 * Builds chat rows for the talk list: ordinary player messages, rare-drop, market-post and
 * price-news cards, plus the avatar, cheer-button and item-click helpers they use. Each row is
 * built as a UI Toolkit element and appended through Push to _talkRows. _lastTalkSender links the
 * rows: a talk message stacks under the previous one from the same sender, and every card row
 * clears it. The cheer and peek helpers keep state across rows (_cheerDone, _cheerLabels,
 * _peekWait, _peekSeq), and a cheer click starts the Firework and Burst particle animation on the
 * card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;
using TalleNo.Core;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        void Them(string name, string text, ItemShow show = null, long at = 0, string title = null, int avatar = 0, int titleTier = -1, int lv = 0, string pet = null, int pr = 0, int sp = 0, string ge = null, int gc = 0)
        {
            // A date divider is offered before the bubble so it lands above it; the timestamp
            // decides whether one is needed.
            DateDivider(at);
            // Stacking is by sender name alone, so two consecutive messages from one name group
            // together unless a card row in between reset _lastTalkSender to null.
            bool stack = _lastTalkSender == name;
            _lastTalkSender = name;
            Push(_talkRows, Bubble(name, text, false, stack, name, show, at, title, avatar, titleTier, lv, pet, pr, sp, ge, gc), true);
        }
        static void FillAvatar(VisualElement av, int n, float size, bool sp = false)
        {
            // Animated avatar effects are on unless the simple-mode preference is stored as
            // exactly 1; a missing preference defaults to 0, so effects are on.
            bool on = PlayerPrefs.GetInt(PrefSimple, 0) != 1;
            av.style.alignItems = Align.Center;
            av.style.justifyContent = Justify.Center;
            // Corner radius basis is 40% of the avatar size; for a 40 px avatar rr is 16, and the
            // inner well uses 15 (or 14.5 for sponsors) so it sits inside the outer rounding.
            float rr = size * 0.4f;
            if (sp)
            {
                // Sponsor avatars drop their border because the SponsorRing added further down
                // draws the frame instead.
                av.style.borderLeftWidth = av.style.borderRightWidth = av.style.borderTopWidth = av.style.borderBottomWidth = 0;
            }
            if (AvatarFx.Is(n))
            {
                av.style.backgroundColor = Color.clear;
                // The well is inset by 2 px, or 3 px for sponsors, so the outer element still
                // shows a thin edge around it.
                float inner = sp ? size - 3f : size - 2f;
                var well = new VisualElement();
                well.pickingMode = PickingMode.Ignore;
                well.style.width = inner;
                well.style.height = inner;
                well.style.flexShrink = 0;
                well.style.maxWidth = Length.Percent(100);
                well.style.maxHeight = Length.Percent(100);
                // Overflow is hidden so the animated effect is clipped to the rounded well.
                well.style.overflow = Overflow.Hidden;
                well.style.backgroundColor = AvatarFx.IsSponsor(n)
                    ? new Color(0.08f, 0.11f, 0.21f) : AvatarFx.BgOf(n);
                well.style.borderTopLeftRadius = well.style.borderTopRightRadius =
                well.style.borderBottomLeftRadius = well.style.borderBottomRightRadius =
                    Mathf.Max(0f, rr - (sp ? 1.5f : 1f));
                well.Add(new AvatarFx(n, inner, on));
                av.Add(well);
            }
            else if (sp)
            {
                av.style.backgroundColor = Color.clear;
                var well = new VisualElement();
                well.pickingMode = PickingMode.Ignore;
                well.style.width = size - 3f;
                well.style.height = size - 3f;
                well.style.flexShrink = 0;
                well.style.maxWidth = Length.Percent(100);
                well.style.maxHeight = Length.Percent(100);
                well.style.alignItems = Align.Center;
                well.style.justifyContent = Justify.Center;
                well.style.backgroundColor = (Color)AvatarArt.Bg(n);
                well.style.borderTopLeftRadius = well.style.borderTopRightRadius =
                well.style.borderBottomLeftRadius = well.style.borderBottomRightRadius =
                    Mathf.Max(0f, rr - 1.5f);
                well.Add(new AvatarArt(n, size * 0.82f));
                av.Add(well);
            }
            else
            {
                av.style.backgroundColor = (Color)AvatarArt.Bg(n);
                av.Add(new AvatarArt(n, size * 0.82f));
            }
            if (sp)
            {
                av.Add(new SponsorRing(on));
                var heart = new VisualElement();
                heart.pickingMode = PickingMode.Ignore;
                // The heart texture is loaded from Resources on every call; if it is missing the
                // badge is still added, only without an image.
                var hs = Resources.Load<Texture2D>("avatars/heart");
                if (hs != null)
                {
                    heart.style.backgroundImage = new StyleBackground(hs);
                    heart.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                }
                // The heart badge never drops below 10 in size. Otherwise it is
                // 36% of the avatar, so a 40 px avatar gets a 14.4 px badge.
                float k = Mathf.Max(10f, size * 0.36f);
                heart.style.position = Position.Absolute;
                heart.style.width = k; heart.style.height = k;
                // Negative right and bottom offsets of 18% of the badge size push it past the
                // avatar's corner.
                heart.style.right = -k * 0.18f; heart.style.bottom = -k * 0.18f;
                av.Add(heart);
            }
        }
        /// <summary>
        /// sponsorUntil is compared with the current UTC time in Unix milliseconds; with no session
        /// state this is false.
        /// </summary>
        bool SponsorNow => _s != null && _s.sponsorUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static string AvatarShort(int n) => n switch { 20 => "새끼 용", 21 => "프리즘", 22 => "두더지 왕",
            30 => "별빛 광부", 31 => "벚꽃 냥", 32 => "오로라 여우", 33 => "해파리", _ => "" };
        /// <summary>
        /// Effect avatars use their own name; any other number is clamped to 0..9, so out-of-range
        /// values show the first or last art name.
        /// </summary>
        static string AvatarName(int n) => AvatarFx.Is(n) ? AvatarFx.NameOf(n) : AvatarArt.Names[Mathf.Clamp(n, 0, 9)];
        void ItemCardClick(VisualElement card, string itemId, int plus = 0, Shout sh = null, bool toExchange = false)
        {
            // Cards for an empty id, an id starting with "*", or an id Items does not know get no
            // click handler and no clickable style.
            if (string.IsNullOrEmpty(itemId) || itemId.StartsWith("*") || Items.Get(itemId) == null) return;
            card.AddToClassList("shout-click");
            // A snapshot is only used when the shout carries a card with a non-empty id; otherwise
            // snap stays null.
            var snap = sh != null && sh.card != null && !string.IsNullOrEmpty(sh.card.id) ? sh.card : null;
            // A shout counts as live, meaning current values can be requested, when it is not
            // broken and names an owner, a lot, or is an enhance shout with a player name.
            bool live = sh != null && !sh.broken && (!string.IsNullOrEmpty(sh.owner) || !string.IsNullOrEmpty(sh.lot)
                || (sh.kind == "enhance" && !string.IsNullOrEmpty(sh.name)));
            card.RegisterCallback<ClickEvent>(e =>
            {
                // Stopping propagation keeps the click from also reaching handlers on the row or
                // list behind the card.
                e.StopPropagation();
                if (live && _loggedIn)
                {
                    // Each request gets a unique tag such as "pk1", "pk2"; _peekWait maps it to
                    // the snapshot and exchange flag so the reply can be matched to this click.
                    var tag = "pk" + (++_peekSeq);
                    _peekWait[tag] = (snap, toExchange);
                    _chat.Peek(tag, sh.owner, itemId, sh.slot, sh.lot, sh.name);
                    // When a snapshot exists it is shown at once; a loading note is added only for
                    // enhanced or graded items, whose values the reply may change.
                    if (snap != null) ShowCardPop(snap, toExchange, snap.plus > 0 || snap.graded ? "지금 값을 불러오는 중…" : null);
                    return;
                }
                // Offline or non-live path: the snapshot is shown as stored, with a note when the
                // shout is broken.
                if (snap != null) { ShowCardPop(snap, toExchange, sh != null && sh.broken ? "터지기 직전 값" : null); return; }
                // Without a snapshot a generic item popup is built, 340 px wide, with an optional
                // exchange button and a close button laid out in one row.
                var p = MakePop(itemId, plus, null, true);
                p.AddToClassList("confirm"); p.style.width = 340;
                if (toExchange)
                    p.Add(PopButton("거래소 →", () => { ClosePop(); OpenExchange(); }));
                var x = PopButton("닫기", () => ClosePop()); x.AddToClassList("confirm-no");
                p.Add(x);
                RowifyButtons(p);
                CenterOnRoot(p);
            }, TrickleDown.NoTrickleDown);
        }

        void ShoutRow(Shout sh)
        {
            // Dispatch is by exact kind string; any kind not listed, including null, falls through
            // to the enhance card.
            if (sh.kind == "goldchest") { GoldChestCard(sh); return; }
            if (sh.kind == "fuse" || sh.kind == "chest" || sh.kind == "dungeon") { RareCard(sh); return; }
            if (sh.kind == "mkpost") { MarketCard(sh); return; }
            if (sh.kind == "market") { NewsCardMarket(sh); return; }
            if (sh.kind == "hot") { HotCard(sh); return; }
            if (sh.kind == "title") { TitleCard(sh); return; }
            if (sh.kind == "floor") { FloorCard(sh); return; }
            if (sh.kind == "pet") { PetCard(sh); return; }
            if (sh.kind == "raid") { RaidCard(sh); return; }
            EnhanceCard(sh);
        }

        void AddCheer(VisualElement card, Shout sh, bool consol = false, bool disabled = false)
        {
            // Shouts without an id get no cheer button, since the id is the key for the cheer
            // state and the server call.
            if (sh == null || string.IsNullOrEmpty(sh.id)) return;
            var b = new Button(); b.AddToClassList("cheer");
            b.SetEnabled(!disabled);
            var ico = new Icon(IconKind.Party, 14f) { Tint = new Color32(0xFF, 0xFF, 0xFF, 0xFF) };
            ico.pickingMode = PickingMode.Ignore;
            b.Add(ico);
            // The count label is left blank rather than showing 0 when there are no cheers.
            var lb = new Label(sh.n > 0 ? sh.n.ToString() : ""); lb.AddToClassList("cheer-n"); lb.pickingMode = PickingMode.Ignore;
            b.Add(lb);
            string id = sh.id;
            // The player's own shouts are marked as already cheered, so their button starts in the
            // on state and ignores clicks.
            if (sh.mine) _cheerDone.Add(id);
            if (_cheerDone.Contains(id)) { b.AddToClassList("cheer-on"); ico.Tint = new Color32(0x2B, 0x2B, 0x2B, 0xFF); }
            // This handler only stops the click from bubbling to the card, so pressing cheer does
            // not also open the item popup.
            b.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            b.clicked += () =>
            {
                // A second click on an already cheered id does nothing, so each id is sent to the
                // server at most once per _cheerDone lifetime.
                if (_cheerDone.Contains(id)) return;
                _cheerDone.Add(id); _myCheers.Add(id);
                _chat.Cheer(id);
                b.AddToClassList("cheer-on"); ico.Tint = new Color32(0x2B, 0x2B, 0x2B, 0xFF);
                Firework(card);
            };
            // The button is stored by id, replacing any earlier button for the same shout, so
            // later count updates can find it.
            _cheerLabels[id] = b;
            if (_cheerLabels.Count > 200)
            {
                // When more than 200 buttons are stored, one entry is dropped: the first key the
                // dictionary enumeration yields.
                string oldest = null; foreach (var k in _cheerLabels.Keys) { oldest = k; break; }
                if (oldest != null) _cheerLabels.Remove(oldest);
            }
            card.Add(b);
        }

        void RareRow(Shout sh)
        {
            var card = new VisualElement(); card.AddToClassList("shout"); card.AddToClassList("shout-rare");
            // Rarity is clamped to 0..8 before use, so out-of-range values take the lowest or
            // highest colour instead of failing.
            var col = Rarities.Color((Rarity)Mathf.Clamp(sh.rarity, 0, 8));
            card.style.borderLeftColor = card.style.borderRightColor = card.style.borderTopColor = card.style.borderBottomColor = col;
            if (!string.IsNullOrEmpty(sh.item)) { var art = new ItemArt(sh.item, 26f); art.AddToClassList("shout-art"); card.Add(art); }
            var col2 = new VisualElement(); col2.AddToClassList("shout-col");
            // The item name is wrapped in a rich-text colour tag built from the rarity colour as a
            // six-digit hex string.
            var itemTag = "<color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + Items.NameOf(sh.item) + "</color>";
            var head = new Label(sh.kind == "fuse"
                ? sh.name + " 님이 " + sh.fromName + " 조합에서 " + itemTag + " 합성 성공!"
                : sh.name + " 님이 " + sh.fromName + "에서 " + itemTag + " 획득!");
            head.AddToClassList("shout-head"); col2.Add(head);
            var sub = new Label(Rarities.Name((Rarity)Mathf.Clamp(sh.rarity, 0, 8)) + " 등급");
            sub.AddToClassList("shout-sub"); col2.Add(sub);
            card.Add(col2);
            AddCheer(card, sh);
            // No shout is passed here, so the card is never live and a click always opens the
            // plain item popup.
            ItemCardClick(card, sh.item, sh.plus, null, false);
            // Clearing the last sender means the next player message starts a new bubble group
            // instead of stacking under this card.
            _lastTalkSender = null; Push(_talkRows, card, forceBottom: true);
        }

        void Firework(VisualElement card)
        {
            // In simple mode, or for a null card, no animation runs.
            if (card == null || Simple) return;
            // A card already animating is ignored; the busy mark clears after 2000 ms, longer than
            // the five bursts and their 1.1 s lifetime.
            if (_fireworkBusy.Contains(card)) return;
            _fireworkBusy.Add(card);
            card.schedule.Execute(() => _fireworkBusy.Remove(card)).ExecuteLater(2000);
            card.style.overflow = Overflow.Hidden;
            var rnd = new System.Random();
            // Minimum sizes of 60 by 30 keep burst positions usable when the card has not been
            // laid out yet and reports zero size.
            float cw = Mathf.Max(60f, card.layout.width);
            float ch = Mathf.Max(30f, card.layout.height);
            Color[][] pals = {
                new[]{ new Color(1,.85f,.2f), new Color(1,.95f,.6f), Color.white },
                new[]{ new Color(1,.4f,.4f), new Color(1,.6f,.9f), new Color(1,.8f,.8f) },
                new[]{ new Color(.4f,.8f,1), new Color(.6f,.95f,1), Color.white },
                new[]{ new Color(.5f,.95f,.5f), new Color(.85f,1,.6f), new Color(1,1,.7f) },
                new[]{ new Color(1,.7f,.3f), new Color(1,.5f,.6f), new Color(1,.9f,.4f) }
            };
            float t0 = Time.realtimeSinceStartup;
            for (int b = 0; b < 5; b++)
            {
                int burst = b;
                // Later bursts land at random within 15%–85% of the width and 20%–80% of the
                // height; burst 0 is forced to the centre.
                float cx = cw * (0.15f + 0.7f * (float)rnd.NextDouble());
                float cy = ch * (0.2f + 0.6f * (float)rnd.NextDouble());
                if (burst == 0) { cx = cw * 0.5f; cy = ch * 0.5f; }
                // Bursts start 180 ms apart (0, 180, … 720 ms), cycle through the five palettes,
                // and the first is 1.35 times larger; all share one Random.
                card.schedule.Execute(() => Burst(card, cx, cy, pals[burst % pals.Length], burst == 0 ? 1.35f : 1f, rnd)).ExecuteLater(burst * 180);
            }
            IVisualElementScheduledItem shakeJob = null;
            shakeJob = card.schedule.Execute(() =>
            {
                // The shake lasts 0.3 s: the horizontal offset follows a fast sine whose 2 px
                // amplitude shrinks linearly to zero, then the job resets and pauses itself.
                float p = (Time.realtimeSinceStartup - t0) / 0.3f;
                card.style.translate = p < 1f
                    ? new Translate(Mathf.Sin(Time.realtimeSinceStartup * 70f) * (1f - p) * 2f, 0)
                    : new Translate(0, 0);
                if (p >= 1f) shakeJob.Pause();
            }).Every(16);
        }
        void Burst(VisualElement card, float cx, float cy, Color[] pal, float scale, System.Random rnd)
        {
            // A card no longer attached to a panel, for example scrolled out and removed, gets no
            // burst.
            if (card.panel == null) return;
            int n = 36;
            var bits = new VisualElement[n]; var trails = new VisualElement[n];
            float[] vx = new float[n], vy = new float[n], px = new float[n], py = new float[n], sz = new float[n];
            var flash = new VisualElement(); flash.AddToClassList("spark"); flash.pickingMode = PickingMode.Ignore;
            // The central flash is a circle of radius 18 px times scale, centred on the burst
            // point.
            float fsz = 18f * scale;
            flash.style.width = fsz * 2; flash.style.height = fsz * 2;
            flash.style.left = cx - fsz; flash.style.top = cy - fsz;
            flash.style.backgroundColor = new Color(1, 1, 1, 0.9f);
            flash.style.borderTopLeftRadius = flash.style.borderTopRightRadius = flash.style.borderBottomLeftRadius = flash.style.borderBottomRightRadius = fsz;
            card.Add(flash);
            for (int k = 0; k < n; k++)
            {
                // Particles are spread evenly around the circle, 10° apart for 36, each jittered
                // by up to 0.25 rad.
                float ang = (float)k / n * Mathf.PI * 2f + (float)rnd.NextDouble() * 0.25f;
                // Speed is 90–250 px/s before scaling, so burst 0 reaches up to about 337 px/s.
                float v = (90f + (float)rnd.NextDouble() * 160f) * scale;
                vx[k] = Mathf.Cos(ang) * v; vy[k] = Mathf.Sin(ang) * v;
                px[k] = cx; py[k] = cy;
                sz[k] = (2.5f + (float)rnd.NextDouble() * 3f) * scale;
                var c = pal[rnd.Next(pal.Length)];
                var tr = new VisualElement(); tr.AddToClassList("spark"); tr.pickingMode = PickingMode.Ignore;
                tr.style.width = sz[k] * 0.7f; tr.style.height = sz[k] * 0.7f;
                tr.style.backgroundColor = new Color(c.r, c.g, c.b, 0.45f);
                card.Add(tr); trails[k] = tr;
                var bit = new VisualElement(); bit.AddToClassList("spark"); bit.pickingMode = PickingMode.Ignore;
                bit.style.width = sz[k]; bit.style.height = sz[k];
                bit.style.backgroundColor = c;
                bit.style.borderTopLeftRadius = bit.style.borderTopRightRadius = bit.style.borderBottomLeftRadius = bit.style.borderBottomRightRadius = sz[k] * 0.5f;
                card.Add(bit); bits[k] = bit;
            }
            float t0 = Time.realtimeSinceStartup, last = t0;
            IVisualElementScheduledItem job = null;
            job = card.schedule.Execute(() =>
            {
                float tn = Time.realtimeSinceStartup;
                // The frame step is capped at 0.05 s so a stalled frame does not throw particles
                // far in one jump.
                float dt = Mathf.Min(0.05f, tn - last); last = tn;
                // The whole burst lasts 1.1 s; the flash fades and grows to 2.2 times its size
                // over the first 0.12 s.
                float p = (tn - t0) / 1.1f;
                float fp = Mathf.Clamp01((tn - t0) / 0.12f);
                flash.style.opacity = 1f - fp;
                flash.style.scale = new Scale(new Vector2(1f + fp * 1.2f, 1f + fp * 1.2f));
                for (int k = 0; k < n; k++)
                {
                    // Each trail sits where its particle was about 0.04 s earlier along its
                    // current velocity.
                    trails[k].style.left = px[k] - vx[k] * 0.04f;
                    trails[k].style.top = py[k] - vy[k] * 0.04f;
                    // Velocity decays by 1.6 per second of drag, and vertical speed gains 260
                    // px/s² of downward pull, giving a falling arc.
                    vx[k] *= (1f - 1.6f * dt);
                    vy[k] = vy[k] * (1f - 1.6f * dt) + 260f * dt;
                    px[k] += vx[k] * dt; py[k] += vy[k] * dt;
                    bits[k].style.left = px[k]; bits[k].style.top = py[k];
                    // Particles stay fully visible until p reaches 0.45, then fade linearly; at p
                    // = 0.725 life is 0.5, and at p = 1 it is 0.
                    float life = 1f - Mathf.Clamp01((p - 0.45f) / 0.55f);
                    bits[k].style.opacity = life;
                    trails[k].style.opacity = life * 0.5f;
                }
                if (p >= 1f)
                {
                    // When the burst ends the job pauses and every flash, particle and trail
                    // element is removed from the card.
                    job.Pause();
                    flash.RemoveFromHierarchy();
                    for (int k = 0; k < n; k++) { bits[k].RemoveFromHierarchy(); trails[k].RemoveFromHierarchy(); }
                }
            }).Every(16);
        }
        void MarketRow(Shout sh)
        {
            var card = new VisualElement(); card.AddToClassList("shout"); card.AddToClassList("shout-mk");
            if (!string.IsNullOrEmpty(sh.item)) { var art = new ItemArt(sh.item, 26f); art.AddToClassList("shout-art"); card.Add(art); }
            var col = new VisualElement(); col.AddToClassList("shout-col");
            var col2 = Rarities.Color(Items.RarityOf(sh.item));
            // The colour tag wraps the item name plus an enhancement suffix when plus is above 0
            // and a count suffix when count is above 1.
            var nm = "<color=#" + ColorUtility.ToHtmlStringRGB(col2) + ">" + Items.NameOf(sh.item) + (sh.plus > 0 ? " +" + sh.plus : "") + (sh.count > 1 ? " ×" + sh.count : "") + "</color>";
            var head = new Label(sh.name + " 님이 거래소에 " + nm + " 등록");
            head.AddToClassList("shout-head"); col.Add(head);
            // The price is formatted with group separators, so 1500000 shows as 1,500,000.
            var sub = new Label(sh.price.ToString("N0") + " 골드 · 누르면 거래소");
            sub.AddToClassList("shout-sub"); col.Add(sub);
            card.Add(col);
            // The whole card opens the exchange; stopping propagation keeps the click from
            // reaching the list behind it.
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenExchange(); }, TrickleDown.NoTrickleDown);
            _lastTalkSender = null; Push(_talkRows, card, forceBottom: true);
        }
        // 돌발 시세 — 누르면 시세표를 엽니다.
        void NewsRow(Shout sh)
        {
            // The up or down style class is chosen from sh.up, and the same flag picks the rise or
            // fall wording and arrow.
            var card = new VisualElement(); card.AddToClassList("shout"); card.AddToClassList(sh.up ? "shout-news-up" : "shout-news-down");
            if (!string.IsNullOrEmpty(sh.item)) { var art = new ItemArt(sh.item, 26f); art.AddToClassList("shout-art"); card.Add(art); }
            var col = new VisualElement(); col.AddToClassList("shout-col");
            // The multiplier is shown with one decimal, so 2.35 appears as 2.4 before the
            // multiplier suffix.
            var head = new Label("[시세] " + Items.NameOf(sh.item) + (sh.up ? " 급등 " : " 급락 ") + sh.mult.ToString("0.0") + "배" + (sh.up ? " ▲" : " ▼"));
            head.AddToClassList("shout-head"); col.Add(head);
            var sub = new Label("지금 " + sh.price.ToString("N0") + " 골드 · 누르면 시세표");
            sub.AddToClassList("shout-sub"); col.Add(sub);
            card.Add(col);
            card.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); OpenPrices(); }, TrickleDown.NoTrickleDown);
            // As with the other cards, clearing the last sender stops the next chat message from
            // stacking under this news row.
            _lastTalkSender = null; Push(_talkRows, card, forceBottom: true);
        }
    }
}
