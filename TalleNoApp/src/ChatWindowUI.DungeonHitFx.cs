/*
 * Builds parts of the chat window's dungeon, reward and quest UI from UI Toolkit elements, and
 * plays the short hit animation used during a fight. Dungeon tab buttons wrap a thumbnail that
 * loads a texture from Resources, or falls back to boss art on a color chosen by id. Reward
 * popovers combine a DReward with the current dungeon's time limit from the shared _s state. HitFx
 * adds throwaway elements to a stage and animates them from one scheduled job that removes them
 * again, and it also records _dgPunchAt and _dgPunch. Quest cards and the dot checks read
 * _s.quest, _s.attend, _s.titles and _s.dispatch, and the dots show only once _s.loaded is true.
 */
using System;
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
        /// Loads the texture at "dungeon/&lt;id&gt;" and crops it to cover the box; picking is
        /// ignored so taps fall through to the enclosing button.
        /// </summary>
        static VisualElement DungeonThumb(string id)
        {
            var thumb = new VisualElement();
            thumb.AddToClassList("dg-tab-img");
            thumb.pickingMode = PickingMode.Ignore;
            var tex = Resources.Load<Texture2D>("dungeon/" + id);
            if (tex != null)
            {
                thumb.style.backgroundImage = new StyleBackground(tex);
                thumb.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }
            else
            {
                // 생성 이미지가 없으면 그 던전의 인상(색 + 보스 문장)으로 채운다.
                thumb.style.alignItems = Align.Center;
                thumb.style.justifyContent = Justify.Center;
                thumb.Add(new BossArt(id, 34f));
                // Only these six ids get a fallback color; for any other id c stays null and the
                // thumbnail keeps the background its dg-tab-img class gives it.
                Color? c = id == "d4" ? new Color32(59, 111, 160, 255) :
                           id == "d5" ? new Color32(74, 63, 46, 255) :
                           id == "w_egg" ? new Color32(201, 106, 146, 255) :
                           id == "w_vault" ? new Color32(201, 154, 30, 255) :
                           id == "w_forge" ? new Color32(184, 110, 42, 255) :
                           id == "w_all" ? new Color32(138, 111, 184, 255) : null;
                if (c != null) thumb.style.backgroundColor = c.Value;
            }
            return thumb;
        }

        /// <summary>
        /// The record label and the name band are added to the thumbnail, not to the button, so
        /// they sit on top of the image. A null or empty record leaves the label out, and
        /// recordClass adds one extra style class to it.
        /// </summary>
        static Button DungeonTabButton(string id, string name, string record, bool on, System.Action click,
            string recordClass = null)
        {
            var btn = new Button(click);
            btn.AddToClassList("dg-tab");
            if (on) btn.AddToClassList("dg-tab-on");
            var thumb = DungeonThumb(id);
            btn.Add(thumb);
            if (!string.IsNullOrEmpty(record))
            {
                var rec = new Label(record);
                rec.AddToClassList("dg-tab-b");
                if (recordClass != null) rec.AddToClassList(recordClass);
                thumb.Add(rec);
            }
            var band = new VisualElement();
            band.AddToClassList("dg-tab-band");
            // Picking is ignored so that clicks on the band still reach the Button.
            band.pickingMode = PickingMode.Ignore;
            thumb.Add(band);
            var n = new Label(name);
            n.AddToClassList("dg-tab-n");
            n.pickingMode = PickingMode.Ignore;
            band.Add(n);
            return btn;
        }

        /// <summary>
        /// The placeholder ids "*mythic" and "*artifact" map to the unknown art for that rarity;
        /// any other id is passed through unchanged as the art id.
        /// </summary>
        static string RewardArt(string id)
        {
            return id == "*mythic" ? Items.Unknown(Rarity.신화) :
                   id == "*artifact" ? Items.Unknown(Rarity.아티팩트) : id;
        }

        /// <summary>
        /// Uses the same placeholders as RewardArt; any other id takes the color of its item's
        /// rarity.
        /// </summary>
        static Color RewardColor(string id)
        {
            if (id == "*mythic") return Rarities.Color(Rarity.신화);
            if (id == "*artifact") return Rarities.Color(Rarity.아티팩트);
            return Rarities.Color(Items.RarityOf(id));
        }

        // 보상 칸 팝오버 — 이름 색, 상자면 구성품, 열리는 조건과 확률.
        void RewardPop(VisualElement anchor, DungeonInfo d, DReward r)
        {
            var box = NewPop();
            box.style.width = 240;
            // With n = 3 this shows "name ×3"; with n of 1 or less it shows the name alone.
            var name = new Label(r.name + (r.n > 1 ? " ×" + r.n : ""));
            name.AddToClassList("item-name");
            name.style.color = RewardColor(r.id);
            var def = Items.Get(r.id);
            // A chest reward gets a row holding the name and a button that opens its contents. The
            // name grows and shrinks while the button keeps its width.
            if (def != null && def.Kind == ItemKind.Chest)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.FlexStart;
                name.style.flexGrow = 1; name.style.flexShrink = 1;
                row.Add(name);
                var cid = r.id;
                var peek = new Button(() => ChestContentsPop(cid)) { text = "구성품" };
                peek.AddToClassList("bag-tab");
                peek.style.flexShrink = 0;
                peek.style.marginLeft = 6;
                row.Add(peek);
                box.Add(row);
            }
            else box.Add(name);
            var meta = new Label(d.name + " 보상");
            meta.AddToClassList("item-meta");
            box.Add(meta);
            // r.min is a fraction of health. At 1 or more the reward needs the boss killed;
            // otherwise the text uses the dungeon's time limit, or 60 seconds when none is set.
            // For example, min 0.35 with timeSec 90 reads "90초 동안 체력을 35% 이상...". A whole
            // percentage prints with no decimals (12 → "12"), and any other prints with one (12.5
            // → "12.5").
            box.Add(HintRow((r.min >= 1f ? "보스를 쓰러뜨려야 열립니다." :
                ((_s.dungeon != null && _s.dungeon.timeSec > 0) ? _s.dungeon.timeSec : 60) + "초 동안 체력을 " + Mathf.RoundToInt(r.min * 100) + "% 이상 깎으면 열립니다.") +
                "\n" + "열렸을 때 확률 " + (r.pct % 1f == 0f ? r.pct.ToString("0") : r.pct.ToString("0.#")) + "% (전부 열렸을 때 기준)"));
            Place(box, anchor, null);
        }

        // 탭해서 건너뛰기. 시트가 사라졌으면 핸들러만 걷는다.
        void FightTapSkip(VisualElement wrap, System.Action skip)
        {
            // cb is declared before it is assigned so that the lambda can unregister itself.
            EventCallback<PointerDownEvent> cb = null;
            cb = e =>
            {
                // Once wrap is no longer in a panel, the handler removes itself without calling
                // skip.
                if (wrap.panel == null)
                {
                    _sheetBody.UnregisterCallback(cb);
                    return;
                }
                // Only the primary button (0) skips; presses with other buttons leave the handler
                // in place.
                if (e.button != 0) return;
                // The handler is unregistered before skip runs, so it fires at most once.
                _sheetBody.UnregisterCallback(cb);
                skip();
            };
            _sheetBody.RegisterCallback(cb);
        }

        /// <summary>
        /// Sums into a long so that totals too large for an int still add up; a null array gives 0.
        /// </summary>
        static long Sum(int[] values)
        {
            long total = 0;
            if (values != null)
            {
                foreach (int v in values) total += v;
            }
            return total;
        }

        // 한 방의 타격 연출 — 섬광·베는 선·불꽃, 치명타면 흰 번쩍임과 화면 흔들림.
        void HitFx(VisualElement stage, VisualElement boss, bool crit, System.Random rnd)
        {
            // Nothing is drawn in Simple mode or while the stage is detached from a panel.
            if (Simple || stage.panel == null) return;
            // Each size is floored at 100 so a stage that has not been laid out yet (width 0)
            // still gets a usable center.
            float w = Mathf.Max(100f, stage.layout.width);
            float h = Mathf.Max(100f, stage.layout.height);
            // The impact point is jittered up to ±35 horizontally and ±30 vertically around the
            // center.
            float cx = w * 0.5f + (float)(rnd.NextDouble() * 70 - 35);
            float cy = h * 0.5f + (float)(rnd.NextDouble() * 60 - 30);
            // k scales every size and speed: a crit makes the effect 1.6 times larger, so the
            // flash radius grows from 14 to 22.4.
            float k = crit ? 1.6f : 1f;

            var flash = new VisualElement();
            flash.AddToClassList("hit-flash");
            flash.pickingMode = PickingMode.Ignore;
            float fr = 14f * k;
            flash.style.width = fr * 2f;
            flash.style.height = fr * 2f;
            flash.style.left = cx - fr;
            flash.style.top = cy - fr;
            // Setting each corner radius to half the size makes the flash a circle.
            flash.style.borderTopLeftRadius = flash.style.borderTopRightRadius =
                flash.style.borderBottomLeftRadius = flash.style.borderBottomRightRadius = fr;
            stage.Add(flash);

            var slash = new VisualElement();
            slash.AddToClassList("hit-slash");
            slash.pickingMode = PickingMode.Ignore;
            float sl = 70f * k;
            slash.style.width = sl;
            slash.style.height = 4f * k;
            slash.style.left = cx - sl / 2f;
            slash.style.top = cy - 2f * k;
            // The slash angle is random within ±40 degrees and is turned a further 90 degrees half
            // the time, giving cuts that are roughly horizontal or roughly vertical.
            slash.style.rotate = new Rotate(new Angle((float)(rnd.NextDouble() * 80 - 40) + (rnd.Next(2) == 0 ? 0f : 90f)));
            stage.Add(slash);

            // Eight sparks. Their positions and velocities live in parallel arrays with the same
            // index as bits, and the job below updates them.
            var bits = new VisualElement[8];
            var vx = new float[8];
            var vy = new float[8];
            var px = new float[8];
            var py = new float[8];
            Color[] palette = crit
                ? new[] { new Color(1f, 0.9f, 0.3f), new Color(1f, 0.6f, 0.2f), Color.white }
                : new[] { Color.white, new Color(1f, 0.85f, 0.5f), new Color(0.8f, 0.9f, 1f) };
            for (int i = 0; i < 8; i++)
            {
                var sp = new VisualElement();
                sp.AddToClassList("spark");
                sp.pickingMode = PickingMode.Ignore;
                float sz = (2.5f + (float)rnd.NextDouble() * 2.5f) * k;
                sp.style.width = sz;
                sp.style.height = sz;
                sp.style.backgroundColor = palette[rnd.Next(palette.Length)];
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // The speed is 120 to 280 px/s times k, in a uniformly random direction.
                float spd = (120f + (float)rnd.NextDouble() * 160f) * k;
                vx[i] = Mathf.Cos(ang) * spd;
                vy[i] = Mathf.Sin(ang) * spd;
                px[i] = cx;
                py[i] = cy;
                sp.style.left = cx;
                sp.style.top = cy;
                stage.Add(sp);
                bits[i] = sp;
            }

            VisualElement white = null;
            if (crit)
            {
                white = new VisualElement();
                white.AddToClassList("hit-white");
                white.pickingMode = PickingMode.Ignore;
                stage.Add(white);
            }

            // Stores the time and strength of this hit in the shared fields _dgPunchAt and
            // _dgPunch.
            _dgPunchAt = Time.realtimeSinceStartup;
            _dgPunch = k;
            // Real time is used, so Time.timeScale does not change how long the effect lasts.
            float t0 = Time.realtimeSinceStartup;
            float last = t0;
            IVisualElementScheduledItem job = null;
            // The job repeats about every 16 ms until it pauses itself.
            job = stage.schedule.Execute(() =>
            {
                float now = Time.realtimeSinceStartup;
                // dt is capped at 0.05 s so that a stalled frame does not fling the sparks far.
                float dt = Mathf.Min(0.05f, now - last);
                last = now;
                // t runs from 0 to 1 over 0.45 s, and u reaches 1 at t = 0.4 (about 0.18 s). In
                // that span the flash fades out and grows to 2.5 times its size; the slash is gone
                // by t = 0.3.
                float t = (now - t0) / 0.45f;
                float u = Mathf.Clamp01(t / 0.4f);
                flash.style.opacity = 1f - u;
                flash.style.scale = new Scale(new Vector2(1f + u * 1.5f, 1f + u * 1.5f));
                slash.style.opacity = 1f - Mathf.Clamp01(t / 0.3f);
                slash.style.scale = new Scale(new Vector2(1f + u * 0.4f, 1f));
                for (int x = 0; x < 8; x++)
                {
                    // Gravity pulls the sparks down at 500 px/s².
                    vy[x] += 500f * dt;
                    px[x] += vx[x] * dt;
                    py[x] += vy[x] * dt;
                    bits[x].style.left = px[x];
                    bits[x].style.top = py[x];
                    // The sparks stay opaque until t = 0.3, then fade out linearly until t = 1.
                    bits[x].style.opacity = 1f - Mathf.Clamp01((t - 0.3f) / 0.7f);
                }
                if (white != null)
                {
                    // The white overlay starts at 0.55 opacity and is gone by t = 0.25. Over the
                    // same span the stage shakes horizontally by up to 4 px, the shake shrinking
                    // to zero.
                    white.style.opacity = Mathf.Max(0f, 0.55f - t * 2.2f);
                    stage.style.translate = t < 0.25f
                        ? new Translate(Mathf.Sin(now * 80f) * 4f * (1f - t / 0.25f), 0f)
                        : new Translate(0f, 0f);
                }
                // At t ≥ 1 the job pauses and every added element is removed. The stage translate
                // is reset because the shake may have left an offset.
                if (t >= 1f)
                {
                    job.Pause();
                    flash.RemoveFromHierarchy();
                    slash.RemoveFromHierarchy();
                    foreach (var bit in bits) bit.RemoveFromHierarchy();
                    white?.RemoveFromHierarchy();
                    stage.style.translate = new Translate(0f, 0f);
                }
            }).Every(16);
        }

        /// <summary>
        /// Units other than "time" print with group separators. "time" values are seconds: under an
        /// hour they show minutes only (150 → "2분"), otherwise hours and minutes (3725 → "1시간 2분").
        /// Leftover seconds are dropped.
        /// </summary>
        static string QuestNum(long v, string unit)
        {
            if (unit != "time") return v.ToString("N0");
            if (v < 3600) return (v / 60) + "분";
            return (v / 3600) + "시간 " + (v % 3600 / 60) + "분";
        }

        VisualElement QuestCard(string art, string title, long have, long goal, bool claimed, string reward,
            int rewardCount, string which, string unit = "")
        {
            var card = new VisualElement();
            card.AddToClassList("quest-card");
            var top = new VisualElement();
            top.AddToClassList("quest-top");
            top.Add(new ItemArt(art, 22f));
            var titleLabel = new Label(title);
            titleLabel.AddToClassList("quest-title");
            top.Add(titleLabel);
            var rewardBox = new VisualElement();
            rewardBox.AddToClassList("quest-reward");
            rewardBox.Add(new ItemArt(reward, 16f));
            var rewardName = new Label(Items.NameOf(reward) + (rewardCount > 1 ? " ×" + rewardCount : ""));
            rewardName.AddToClassList("quest-reward-name");
            NameColor(rewardName, Items.RarityOf(reward));
            rewardBox.Add(rewardName);
            top.Add(rewardBox);
            card.Add(top);

            // Progress is clamped to the goal so the bar never passes 100% and the remaining
            // amount is never negative; a goal of 0 gives an empty bar.
            long cur = Math.Min(have, goal);
            var line = new VisualElement();
            line.AddToClassList("quest-line");
            var bar = new VisualElement();
            bar.AddToClassList("quest-bar");
            var fill = new VisualElement();
            fill.AddToClassList("quest-fill");
            fill.style.width = Length.Percent(goal > 0 ? cur * 100f / goal : 0f);
            if (claimed) fill.AddToClassList("quest-fill-done");
            bar.Add(fill);
            var num = new Label(QuestNum(cur, unit) + " / " + QuestNum(goal, unit));
            num.AddToClassList("quest-num");
            bar.Add(num);
            line.Add(bar);

            bool done = have >= goal;
            // Passes the claim call for this quest key and OpenQuests2 to Act.
            var btn = new Button(() => Act(() => _chat.QuestClaim(which), OpenQuests2))
            {
                // The label reads "받음" when claimed and "받기" when done. Otherwise it shows what is
                // left: goal 10 with 7 done shows "3 더", and time quests show the remaining time.
                text = claimed ? "받음" : done ? "받기" :
                    unit == "time" ? QuestNum(goal - cur, unit) : (goal - cur).ToString("N0") + " 더"
            };
            btn.AddToClassList("quest-btn");
            // The button is enabled only when the quest is done and not yet claimed.
            btn.SetEnabled(done && !claimed);
            if (done && !claimed) btn.AddToClassList("quest-btn-on");
            line.Add(btn);
            card.Add(line);
            return card;
        }

        bool QuestReady()
        {
            var q = _s.quest;
            // Returns true if any listed quest has reached its goal and is unclaimed. Failing
            // that, it falls back to the whole-set flags allDone && !allClaimed. A null list
            // returns false even when allDone is set.
            if (q == null || q.list == null) return false;
            foreach (var it in q.list)
            {
                if (it.cur >= it.goal && !it.claimed) return true;
            }
            return q.allDone && !q.allClaimed;
        }

        bool AttendReady()
        {
            var a = _s.attend;
            // Attendance counts as ready when a.every is positive and today is false.
            return a != null && a.every > 0 && !a.today;
        }

        bool TitleReady()
        {
            return _s.titles != null && _s.titles.claimable > 0;
        }

        bool CartUnderRob()
        {
            // The cart is under a robbery while the rob countdown is above zero.
            return RobLeft() > 0;
        }

        // 수레 도둑 — 남은 초(마지막 갱신 뒤 흐른 시간을 뺀다).
        int RobLeft()
        {
            // leftSec is the value at the last refresh; the seconds since then in _sinceProg are
            // floored, subtracted and clamped at 0. For example, leftSec 120 with _sinceProg 30.7
            // gives 90.
            var disp = _s.dispatch;
            if (disp == null || disp.cart == null || disp.cart.rob == null) return 0;
            return Mathf.Max(0, disp.cart.rob.leftSec - Mathf.FloorToInt(_sinceProg));
        }

        void RefreshQuestDot()
        {
            // The dispatch dot shows only while data is loaded and a rob countdown is running.
            if (_dispDot != null)
                _dispDot.style.display = _s.loaded && CartUnderRob()
                    ? DisplayStyle.Flex : DisplayStyle.None;
            if (_s.loaded)
            {
                // The rob notification check and the alert refresh run only once the state has
                // loaded.
                CheckCartRobNotify();
                RobAlertRefresh();
            }
            // Returning here when _questDot is missing also skips the bag dot below.
            if (_questDot == null) return;
            _questDot.style.display = _s.loaded && (QuestReady() || AttendReady())
                ? DisplayStyle.Flex : DisplayStyle.None;
            if (_bagDot != null)
            {
                // If the bag dot has no parent, it is attached again to the "btn-bag" button, when
                // that button exists.
                if (_bagDot.parent == null) _root.Q<Button>("btn-bag")?.Add(_bagDot);
                _bagDot.style.display = _s.loaded && TitleReady()
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
