/*
 * Turns server shout messages into news cards in the chat feed and builds the
 * notification-settings and patch-note sheets. Each card method picks a color, text and chip list,
 * builds the card with NewsCard, attaches click behavior, clears _lastTalkSender and pushes the
 * card onto _talkRows. EnhanceCard tags success cards with a key and timestamp so that a newer
 * success on the same equipment within a minute replaces the older card. Desktop notifications go
 * through NotifyOut, which is gated by per-kind PlayerPrefs switches and by the main window being
 * in the background. Patch notes arrive through OnNotes, which caches the list and redraws the
 * sheet only while it is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        // 강화 결과 카드 — 터짐/실패/성공. 같은 장비의 1분 안 연속 성공은 최근 카드 하나로 합침
        void EnhanceCard(Shout sh)
        {
            // Slot 0 is labeled as the pickaxe; any other slot number gets its name from SlotName.
            string slotName = sh.slot != 0 ? SlotName((EquipSlot)sh.slot) : "곡괭이";
            // With no item id, a fixed gold color is used. The color tints the success text and is
            // passed as the fail card's last argument.
            Color color = !string.IsNullOrEmpty(sh.item) ? CardColor(Items.RarityOf(sh.item)) : new Color(1f, 0.85f, 0.3f);

            // A broken item returns early and never takes part in the success-merge scan below.
            if (sh.broken)
            {
                var red = new Color(1f, 0.42f, 0.35f);
                var brokenChips = new List<VisualElement>
                {
                    Chip(sh.mode == "plain" ? "일반 강화" : "랜덤 강화", null, false),
                    Chip(sh.slot != 0 ? slotName + " 칸 비었음" : "기본 곡괭이로", null, false)
                };
                VisualElement brokenCard = NewsCard("터짐", red, sh.item,
                    sh.name + " 님의 <color=#" + Hex(red) + ">" + slotName + " +" + sh.plus + "</color> 이 터졌다…",
                    brokenChips, sh, false, true, false, null);
                ItemCardClick(brokenCard, sh.item, sh.plus, null, false);
                _lastTalkSender = null;
                Push(_talkRows, brokenCard, true);
                return;
            }

            if (!sh.ok)
            {
                // The level shown after a failure is sh.cur when positive, otherwise one below the
                // attempted level. For example, an attempt at +12 with cur 0 shows "+11", and that
                // same value is passed to the click handler.
                int now = sh.cur > 0 ? sh.cur : sh.plus - 1;
                VisualElement failCard = NewsCard("강화", new Color(0.54f, 0.58f, 0.63f), sh.item,
                    sh.name + " 님이 " + (sh.slot != 0 ? slotName + " " : "") + "+" + sh.plus + " 도전 실패 <color=#9AA8B4>· 지금 +" + now + "</color>",
                    null, sh, false, false, true, color);
                ItemCardClick(failCard, sh.item, now, sh, false);
                _lastTalkSender = null;
                Push(_talkRows, failCard, true);
                return;
            }

            // The pickaxe (slot 0) needs +20 to be big, while other slots need only +15. For
            // example, slot 3 at +15 is big, but the pickaxe at +15 is not.
            bool big = sh.plus >= 20 || (sh.slot != 0 && sh.plus >= 15);
            var chips = new List<VisualElement>
            {
                Chip(sh.mode == "plain" ? "일반 강화" : "랜덤 강화", null, false)
            };
            if (!string.IsNullOrEmpty(sh.optName))
            {
                // A grade exists only for non-plain mode with t ≥ 0. Otherwise grade stays -1 and
                // no grade name is appended to the chip text.
                bool graded = sh.mode != "plain" && sh.t >= 0f;
                int grade = graded ? GradeOf(sh.t) : -1;
                string optText = ShortOptName(sh.optName) + " +" + sh.gain.ToString("0.##") + sh.unit + (graded ? " " + GradeNames[grade] : "");
                // Grade 4 and up gets a fixed red chip with the third flag set, grade 3 uses its
                // GradeColors entry, and anything lower, including -1, gets a default chip.
                chips.Add(grade >= 4 ? Chip(optText, new Color(1f, 0.35f, 0.35f), true)
                        : grade >= 3 ? Chip(optText, GradeColors[grade], false)
                        : Chip(optText, null, false));
            }

            string text = sh.name + " 님이 <color=#" + Hex(color) + ">" + (sh.slot != 0 ? slotName + " " : "") + "+" + sh.plus + " 달성" + (big ? "!" : "") + "</color>";
            VisualElement card = NewsCard("강화", color, sh.item, text, chips, sh, big, false, false, null);
            var art = card.Q<ItemArt>();
            // The aura is added only when the built card contains an ItemArt and AuraOn approves
            // the item and level.
            if (art != null && AuraOn(sh.item, sh.plus))
                AddAura(card.Q<VisualElement>(className: "nc-tile"), art, sh.plus);
            ItemCardClick(card, sh.item, sh.plus, sh, false);

            // The key groups successes by sender, item and slot. userData stores
            // "key|milliseconds". History-mode cards get 0 so that the age check below never
            // treats them as recent.
            string key = "enh:" + sh.name + ":" + sh.item + ":" + sh.slot;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            card.userData = key + "|" + (_historyMode ? 0L : nowMs);
            if (!_historyMode)
            {
                // Only the last four rows are scanned, newest first. Rows with no tag or another
                // key, including fail and broken cards, are skipped. The first matching row
                // decides the outcome: it is removed from both the hierarchy and the list if under
                // 60 s old, otherwise the scan stops. For example, a match stamped 30 000 ms ago
                // is replaced, while one stamped 70 000 ms ago stays.
                for (int i = _talkRows.Count - 1; i >= 0 && i >= _talkRows.Count - 4; i--)
                {
                    string tag = _talkRows[i].userData as string;
                    if (tag == null || !tag.StartsWith(key + "|")) continue;
                    long at;
                    // If parsing fails, at stays 0, so the next check stops the scan without
                    // removing anything.
                    long.TryParse(tag.Substring(key.Length + 1), out at);
                    if (at <= 0L || nowMs - at >= 60000L) break;
                    _talkRows[i].RemoveFromHierarchy();
                    _talkRows.RemoveAt(i);
                    break;
                }
            }
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        /// <summary>
        /// Shortens three known option names for the chip and returns any other name unchanged.
        /// </summary>
        static string ShortOptName(string n)
        {
            switch (n)
            {
                case "골드 획득량": return "골드";
                case "크리티컬 확률": return "크리";
                case "아이템 파밍률": return "파밍";
                default: return n;
            }
        }

        // 희귀 획득 카드 — 상자·던전·합성
        void RareCard(Shout sh)
        {
            // The rarity is clamped to 0–8 so that any server value maps to a Rarity member.
            var rarity = (Rarity)Mathf.Clamp(sh.rarity, 0, 8);
            Color color = CardColor(rarity);
            // A fusion is always big. Box and dungeon drops are big from rarity index 4.
            bool big = sh.kind == "fuse" || (int)rarity >= 4;
            // Any kind other than "fuse" or "dungeon" is labeled as a box.
            string tag = sh.kind == "fuse" ? "합성" : sh.kind == "dungeon" ? "던전" : "상자";
            string itemText = "<color=#" + Hex(color) + ">" + Items.NameOf(sh.item) + "</color>";
            // For drops, fromName is the place shown in the sentence. For a fusion, it appears in
            // an extra chip instead, and only when not empty.
            string text = sh.kind == "fuse"
                ? sh.name + " 님이 " + itemText + " 합성 성공!"
                : sh.name + " 님이 " + sh.fromName + "에서 " + itemText + " 획득" + (big ? "!" : "");
            var chips = new List<VisualElement> { Chip(Rarities.Name(rarity), color, false) };
            if (sh.kind == "fuse" && !string.IsNullOrEmpty(sh.fromName))
                chips.Add(Chip(sh.fromName + " 조합", null, false));
            chips.Add(Chip("누르면 상세", null, false));
            VisualElement card = NewsCard(tag, color, sh.item, text, chips, sh, big, false, false, null);
            ItemCardClick(card, sh.item, sh.plus, null, false);
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        void GoldChestCard(Shout sh)
        {
            var gold = new Color(1f, 0.85f, 0.29f);
            // The jackpot wording and highlighted chip start at ×50. For example, ×49.5 shows the
            // smaller-win wording, while ×50 shows the jackpot. The card is passed as big either
            // way.
            bool jackpot = sh.mult >= 50f;
            string text = sh.name + " 님이 골드 상자에서 <color=#" + Hex(gold) + ">×" + sh.mult.ToString("0.#") + (jackpot ? " 잭팟!!!" : " 대박!") + "</color>";
            var chips = new List<VisualElement> { Chip("+" + sh.price.ToString("N0") + " 골드", gold, jackpot) };
            // The double-count chip appears only when count is positive.
            if (sh.count > 0)
                chips.Add(Chip("더블 " + sh.count + "번", null, false));
            VisualElement card = NewsCard("상자", gold, "chest_gold", text, chips, sh, true, false, false, null);
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        // 거래소 등록 카드 — 장비면 상세, 아니면 거래소로
        void MarketCard(Shout sh)
        {
            var blue = new Color(0.44f, 0.7f, 1f);
            Color itemColor = CardColor(Items.RarityOf(sh.item));
            string itemText = "<color=#" + Hex(itemColor) + ">" + Items.NameOf(sh.item)
                + (sh.plus > 0 ? " +" + sh.plus : "")
                + (sh.count > 1 ? " ×" + sh.count : "") + "</color>";
            // An id that Items.Get can't resolve counts as non-equipment, so its card opens the
            // exchange instead of item details.
            bool equip = Items.Get(sh.item) != null && Items.Get(sh.item).Kind == ItemKind.Equip;
            var chips = new List<VisualElement>
            {
                Chip(sh.price.ToString("N0") + " 골드", null, false),
                Chip(equip ? "누르면 상세 · 거래소 →" : "누르면 거래소 →", null, false)
            };
            // The rarity color is passed as the last argument, while the card's own accent stays
            // blue.
            VisualElement card = NewsCard("거래소", blue, sh.item, sh.name + " 님이 " + itemText + " 등록", chips, null, false, false, false, itemColor);
            if (equip)
            {
                ItemCardClick(card, sh.item, sh.plus, sh, true);
            }
            else
            {
                // StopPropagation keeps the click from also reaching ancestor elements' click
                // handlers.
                card.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    OpenExchange();
                });
            }
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        // 시세 급등/급락 카드 — 누르면 시세표
        void NewsCardMarket(Shout sh)
        {
            // A rise uses red and a fall uses blue; the same color tints the text and the first
            // chip.
            Color color = sh.up ? new Color(1f, 0.48f, 0.42f) : new Color(0.44f, 0.7f, 1f);
            // With a server title, the card shows the title and an optional smaller second line of
            // body text. Without one, it builds "item rise/fall arrow" plus the multiplier to one
            // decimal.
            string text = !string.IsNullOrEmpty(sh.title)
                ? "<color=#" + Hex(color) + ">" + sh.title + "</color>"
                  + (!string.IsNullOrEmpty(sh.text) ? "\n<size=11><color=#D5DEE8>" + sh.text + "</color></size>" : "")
                : "<color=#" + Hex(color) + ">" + Items.NameOf(sh.item) + (sh.up ? " 급등 ▲" : " 급락 ▼") + "</color> " + sh.mult.ToString("0.0") + "배";
            var chips = new List<VisualElement>
            {
                Chip(Items.NameOf(sh.item) + " ×" + sh.mult.ToString("0.0#") + (sh.up ? " ▲" : " ▼"), color, false),
                Chip("지금 " + sh.price.ToString("N0") + " 골드", null, false)
            };
            if (sh.until > 0L)
            {
                // The time left is rounded to whole minutes, so 100 s ahead gives 1.67 and shows
                // "2". A past deadline clamps to 0 and the chip is left out.
                int minutes = Mathf.Max(0, Mathf.RoundToInt((float)((sh.until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 60000d)));
                if (minutes > 0)
                    chips.Add(Chip(minutes + "분 남음", null, false));
            }
            chips.Add(Chip("누르면 시세표 →", null, false));
            // Only titled rises are drawn big.
            VisualElement card = NewsCard("시세", color, sh.item, text, chips, null, !string.IsNullOrEmpty(sh.title) && sh.up, false, false, null);
            card.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                OpenPrices();
            });
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        // 카드 타일에 불꽃 — 진행 중이면 두 프레임 번갈아, 끝났으면 흐리게
        void AddFlame(VisualElement card, bool burning)
        {
            // Nothing is added unless the card has an nc-tile element and the first flame texture
            // loads.
            VisualElement tile = card.Q(null, "nc-tile");
            var flame = Resources.Load<Texture2D>("ui/flame");
            if (tile == null || flame == null) return;
            var flame2 = Resources.Load<Texture2D>("ui/flame2");
            var img = new VisualElement();
            // Ignoring picking lets clicks pass through the flame image to the card.
            img.pickingMode = PickingMode.Ignore;
            img.style.width = 26f;
            img.style.height = 26f;
            img.style.backgroundImage = new StyleBackground(flame);
            img.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            tile.Add(img);
            if (!burning)
            {
                img.style.opacity = 0.35f;
                return;
            }
            // Without the second frame, a burning flame stays as a still image at full opacity.
            if (flame2 == null) return;
            bool second = false;
            // Swaps the two textures every 180 ms through the image's own scheduler. The local
            // flag tracks which frame is showing.
            img.schedule.Execute(() =>
            {
                second = !second;
                img.style.backgroundImage = new StyleBackground(second ? flame2 : flame);
            }).Every(180L);
        }

        void HotCard(Shout sh)
        {
            var orange = new Color(1f, 0.69f, 0.23f);
            // A multiplier above 0 means hot time is active. Zero or less builds a grey end card
            // with no chips and an unlit flame.
            bool on = sh.mult > 0f;
            string text = on ? "<color=#" + Hex(orange) + ">핫타임!</color> 채굴 골드 ×" + sh.mult.ToString("0.#") : "핫타임이 끝났습니다";
            List<VisualElement> chips = null;
            if (on)
            {
                // The end time is converted by MsgTime and formatted in ko-KR with the AM/PM
                // marker before the hour.
                DateTime until = MsgTime(sh.until);
                chips = new List<VisualElement>
                {
                    Chip(until.ToString("tt h:mm", new CultureInfo("ko-KR")) + " 까지", null, false),
                    Chip("접속 중에만", null, false)
                };
            }
            VisualElement card = NewsCard("핫타임", on ? orange : new Color(0.54f, 0.58f, 0.63f), null, text, chips, null, on, false, false, null);
            AddFlame(card, on);
            _lastTalkSender = null;
            Push(_talkRows, card, true);
            // Besides the card, the shared status state is updated, creating HotInfo if absent,
            // before RefreshStatus redraws the status.
            if (_s.hot == null) _s.hot = new HotInfo();
            _s.hot.mult = sh.mult;
            _s.hot.until = sh.until;
            RefreshStatus();
        }

        void TitleCard(Shout sh)
        {
            // Tier 5 and up uses a near-white color. The TierNames index is clamped to 0–5, and
            // the card is big from tier 4.
            Color color = sh.tier >= 5 ? new Color(0.93f, 0.95f, 1f) : TierColor(sh.tier);
            bool big = sh.tier >= 4;
            var chips = new List<VisualElement>
            {
                TitleTag(sh.title, sh.tier, false, true),
                Chip(TierNames[Mathf.Clamp(sh.tier, 0, 5)] + " 칭호", color, false)
            };
            VisualElement card = NewsCard("칭호", color, null,
                sh.name + " 님이 <color=#" + Hex(color) + ">[" + sh.title + "]</color> 칭호 획득" + (big ? "!" : ""),
                chips, sh, big, false, false, null);
            var tile = card.Q<VisualElement>(className: "nc-tile");
            // The podium icon is added only if the card has an nc-tile element, and it ignores
            // picking like the flame.
            if (tile != null)
                tile.Add(new Icon(IconKind.Podium, 20f) { Tint = ToColor32(color), pickingMode = PickingMode.Ignore });
            _lastTalkSender = null;
            Push(_talkRows, card, true);
        }

        // 알림 — 종류별 켜짐 여부는 PlayerPrefs(기본 켜짐)
        static bool NotifyOn(string key)
        {
            // A missing key defaults to 1, so each kind starts on. Any stored value other than 1
            // means off.
            return PlayerPrefs.GetInt("talleno.notify." + key, 1) == 1;
        }

        static Color32 NotifyColor(string key)
        {
            // Looks up the kind's color by key in NotifyKinds. An unknown key falls back to a
            // fixed gold.
            foreach (var kind in NotifyKinds)
                if (kind.Item1 == key) return kind.Item4;
            return new Color32(255, 201, 60, 255);
        }

        // 게임 창이 뒤에 있을 때만 띄움. 루팡 중엔 털림만
        void NotifyOut(string key, string title, string chip, string sub, Texture2D icon = null)
        {
            // Shows the notification only when the kind is enabled and the main window is in the
            // background. While _lupinOn is set, only "rob" gets through.
            if (!NotifyOn(key) || !Notifier.MainInBackground()) return;
            if (_lupinOn && key != "rob") return;
            Notifier.Show(title, chip, sub, NotifyColor(key), icon);
        }

        void CheckCartRobNotify()
        {
            // _robNotified works as a latch: the first call with time left sends one notification,
            // and later calls do nothing until left drops to 0 and resets it. The minutes are left
            // / 60 with a floor of 1, so 90 gives 1 and 30 also gives 1.
            int left = RobLeft();
            if (left <= 0)
            {
                _robNotified = null;
                return;
            }
            if (_robNotified != null) return;
            _robNotified = "on";
            string robber = _s.dispatch.cart.rob.name;
            // An empty robber name falls back to generic wording.
            NotifyOut("rob", (string.IsNullOrEmpty(robber) ? "누군가" : robber + " 님이") + " 광차를 뒤져요!", "광차 털림",
                Mathf.Max(1, left / 60) + "분 안에 들어와 막으세요");
        }

        void OpenNotifySettings()
        {
            OpenSheet("알림 설정", null);
            // _reopen is set so the same sheet can be rebuilt, for example after a chip saves a
            // new minimum.
            _reopen = OpenNotifySettings;

            var hint = new Label("게임 창이 뒤에 있을 때 게임이 있는 모니터의 오른쪽 아래에 알림 카드가 떠요.");
            hint.AddToClassList("hint");
            hint.style.whiteSpace = WhiteSpace.Normal;
            _sheetBody.Add(hint);

            _sheetBody.Add(NotifySec("아이템 획득"));
            // NotifyMin is -1 for off, or a rarity index from 0 to 6 as the item-drop threshold.
            int cur = NotifyMin;
            var chips = new VisualElement();
            chips.AddToClassList("nt-chips");
            // The scope holds cur, so only the chip matching the saved minimum is drawn as selected;
            // a chip saves its minimum and redraws this sheet.
            var ns = new NotifySettingsScope { cur = cur, owner = this, chips = chips };
            ns.AddChip(-1, "끄기", null);
            // One chip is added for each rarity 0 through 6, after the off chip.
            for (int r = 0; r <= 6; r++)
                ns.AddChip(r, Rarities.Name((Rarity)r), Rarities.Color((Rarity)r));
            _sheetBody.Add(chips);

            // The caption follows the saved minimum: negative means off, 6 or more means artifacts
            // only, and anything else names the rarity floor.
            var cap = new Label(cur < 0 ? "아이템 알림을 띄우지 않아요"
                : cur >= 6 ? "아티팩트를 캤을 때만 알려요"
                : Rarities.Name((Rarity)cur) + " 이상을 캐면 알려요 (레벨업·새 층 도달도 함께)");
            cap.AddToClassList("nt-cap");
            _sheetBody.Add(cap);

            _sheetBody.Add(NotifySec("게임 알림"));
            foreach (var kind in NotifyKinds)
            {
                var row = new VisualElement();
                row.AddToClassList("nt-row");
                var dot = new VisualElement();
                dot.AddToClassList("nt-dot");
                dot.style.backgroundColor = (Color)kind.Item4;
                row.Add(dot);
                var col = new VisualElement();
                col.style.flexGrow = 1f;
                col.style.flexShrink = 1f;
                var name = new Label(kind.Item2);
                name.AddToClassList("nt-row-n");
                col.Add(name);
                var desc = new Label(kind.Item3);
                desc.AddToClassList("nt-row-d");
                col.Add(desc);
                row.Add(col);
                // Each switch starts from the stored preference. Its toggle goes through a scope
                // holding the kind tuple and the shared settings scope.
                row.Add(Switch(NotifyOn(kind.Item1), new NotifyToggleScope { kind = kind, parent = ns }.Toggle));
                _sheetBody.Add(row);
            }

            // The preview button calls the settings scope's Preview, not NotifyPreview directly.
            var preview = new Button(ns.Preview) { text = "미리 보기" };
            preview.AddToClassList("nt-preview");
            _sheetBody.Add(preview);
            var previewCap = new Label("누를 때마다 아이템 → 파견 → 털림 → 레이드 → 판매 순서로 띄워요");
            previewCap.AddToClassList("nt-cap");
            previewCap.style.unityTextAlign = TextAnchor.MiddleCenter;
            _sheetBody.Add(previewCap);
        }

        // 미리 보기 — 누를 때마다 다음 종류
        void NotifyPreview()
        {
            // The counter is read before it increments, so presses cycle cases 0–4. For example, a
            // value of 7 picks case 2, the cart-rob sample.
            switch (_previewKind++ % 5)
            {
                case 0:
                    Notifier.Show(Items.NameOf("eq_pick_3"), "희귀", "획득 · 미리 보기", ToColor32(Rarities.Color(Rarity.희귀)), ItemArt.Tex("eq_pick_3"));
                    break;
                case 1:
                    Notifier.Show("파견 복귀 — 깊은 갱도", "파견 복귀", "철광석 12 · 금광석 3", NotifyColor("disp"), ItemArt.Tex("ore_gold"));
                    break;
                case 2:
                    Notifier.Show("누군가 님이 광차를 뒤져요!", "광차 털림", "5분 안에 들어와 막으세요", NotifyColor("rob"), null);
                    break;
                case 3:
                    Notifier.Show("흑요석 드래곤이 깨어났다!", "월드 레이드", "오늘 1번 무료 · 모두 함께 잡아요", NotifyColor("raid"), Resources.Load<Texture2D>("boss/raid"));
                    break;
                default:
                    Notifier.Show(Items.NameOf("eq_pick_3") + " 팔렸어요", "거래소 판매", "+120,000 골드 · 누군가 님", NotifyColor("sold"), ItemArt.Tex("eq_pick_3"));
                    break;
            }
            // Every preview press also posts a system line to the chat.
            Sys("게임 창이 있는 모니터 오른쪽 아래에 알림을 띄웠습니다.");
        }

        static VisualElement NotifySec(string title)
        {
            var sec = new Label(title);
            sec.AddToClassList("nt-sec");
            return sec;
        }

        // 패치 노트 — 맨 위 id를 봤는지로 새 표시
        bool PatchNotesUnread()
        {
            // Notes count as unread only when a top id is known and differs from the saved one.
            // Before any list arrives, they are never unread.
            return !string.IsNullOrEmpty(_notesTop) && PlayerPrefs.GetString(PrefNotesSeen, "") != _notesTop;
        }

        void OpenPatchNotes()
        {
            // A fresh list is requested only when logged in, but the sheet is drawn immediately
            // from the cached list, showing a loading hint if none is cached.
            if (_loggedIn) _chat.Notes();
            DrawPatchNotes();
        }

        void OnNotes(NoteRow[] list)
        {
            _notes = list;
            // A null or empty list leaves the previous top id in place. The sheet is redrawn only
            // if the notes sheet is the one currently open.
            if (list != null && list.Length != 0) _notesTop = list[0].id;
            if (_sheetKey == "notes") DrawPatchNotes();
        }

        void DrawPatchNotes()
        {
            OpenSheet("패치 노트", "notes");
            _reopen = DrawPatchNotes;
            // A null list means not loaded yet, while an empty array means loaded with no notes.
            if (_notes == null)
            {
                _sheetBody.Add(HintRow("불러오는 중…"));
                return;
            }
            if (_notes.Length == 0)
            {
                _sheetBody.Add(HintRow("아직 패치 노트가 없습니다."));
                return;
            }
            if (!string.IsNullOrEmpty(_notesTop))
            {
                // Drawing a non-empty list saves the top id as seen, which clears
                // PatchNotesUnread.
                PlayerPrefs.SetString(PrefNotesSeen, _notesTop);
                PlayerPrefs.Save();
            }
            for (int i = 0; i < _notes.Length; i++)
            {
                NoteRow note = _notes[i];
                // Null entries are skipped but still use up their index, so only index 0 is marked
                // newest. If that entry is null, no row gets the mark.
                if (note == null) continue;
                var row = new VisualElement();
                row.AddToClassList("pn-row");
                if (i == 0) row.AddToClassList("pn-row-new");
                var col = new VisualElement();
                col.AddToClassList("pn-row-col");
                var head = new VisualElement();
                head.AddToClassList("pn-head");
                var title = new Label(note.title);
                title.AddToClassList("pn-title");
                head.Add(title);
                if (i == 0)
                {
                    var tag = new Label("최신");
                    tag.AddToClassList("pn-tag");
                    head.Add(tag);
                }
                col.Add(head);
                // The subtitle shows the date with a separator when present, followed by the
                // number of lines, or 0 when lines is null.
                var sub = new Label((string.IsNullOrEmpty(note.date) ? "" : note.date + " · ") + (note.lines != null ? note.lines.Length : 0) + "가지");
                sub.AddToClassList("pn-sub");
                col.Add(sub);
                row.Add(col);
                var chev = new Label("›");
                chev.AddToClassList("pn-chev");
                row.Add(chev);
                // The id is copied into a local so each row's click opens its own note.
                string id = note.id;
                row.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    OpenPatchNote(id);
                });
                _sheetBody.Add(row);
            }
        }
    }
}
