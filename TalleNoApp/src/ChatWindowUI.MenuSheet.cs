/*
 * Builds the main menu sheet and its sub-sheets (donation, game settings), the logout confirmation
 * and the logout reset, and declares many of the class's state fields. Each sheet opener calls
 * OpenSheet, sets _reopen to itself and then appends its content to _sheetBody. MenuTile, MenuBig,
 * MenuRow and Switch are the building blocks those openers compose. Toggle callbacks call their
 * own opener again, so the sheet is rebuilt from the newly saved values. Logout undoes login: it
 * clears the stored token, the rows and the guild data, and replaces the game state with a fresh
 * one.
 */
using System.Collections.Generic;
using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        /// <summary>
        /// The menu is laid out top to bottom: a row of four tiles, a second row padded to four
        /// cells, two large buttons, a settings section, the logout button and the version label.
        /// Each part is appended to _sheetBody in that order.
        /// </summary>
        void OpenMenu()
        {
            OpenSheet("메뉴");
            _reopen = OpenMenu;
            var tiles = new VisualElement();
            tiles.AddToClassList("menu-tiles");
            // Stats and ranking both open OpenStats and differ only in the _statTab they set first
            // (0 or 1). Ranking also clears _rank before opening.
            tiles.Add(MenuTile(IconKind.Bars, "통계", () => { _statTab = 0; OpenStats(); }));
            tiles.Add(MenuTile(IconKind.Podium, "랭킹", () => { _statTab = 1; _rank = null; OpenStats(); }));
            tiles.Add(MenuTile(IconKind.Book, "도감", OpenCodex));
            var chTile = MenuTile(IconKind.Person, "채널", OpenChannels);
            // The last tile in the row drops its right margin, so spacing falls only between tiles
            // and the row does not overflow.
            chTile.style.marginRight = 0;
            tiles.Add(chTile);
            _sheetBody.Add(tiles);

            var tiles2 = new VisualElement();
            tiles2.AddToClassList("menu-tiles");
            tiles2.AddToClassList("menu-tiles-2");
            var t2 = new List<VisualElement>();
            t2.Add(MenuTile(IconKind.Quest, "알림 기록", OpenAlerts));
            t2.Add(MenuTile(IconKind.Bell, "알림 설정", OpenNotifySettings));
            t2.Add(MenuTile(IconKind.Gear, "게임 설정", OpenGameSettings));
            var pnTile = MenuTile(IconKind.Document, "패치 노트", OpenPatchNotes);
            // The dot is added only when PatchNotesUnread reports unread notes. It ignores
            // picking, so a click on it still reaches the tile's button.
            if (PatchNotesUnread())
            {   // 새로 나온 노트
                var dot = new VisualElement();
                dot.AddToClassList("pn-tile-dot");
                dot.pickingMode = PickingMode.Ignore;
                pnTile.Add(dot);
            }
            t2.Add(pnTile);
            // Pads the second row with inert placeholder cells until it has four. With the four
            // real tiles added above, the count is already 4 and the loop adds nothing.
            while (t2.Count < 4)   // 빈 칸
            {
                var empty = new VisualElement();
                empty.AddToClassList("menu-tile");
                empty.AddToClassList("menu-tile-empty");
                empty.pickingMode = PickingMode.Ignore;
                t2.Add(empty);
            }
            // The right margin is removed from whichever cell ends the row, real or placeholder.
            // With four real tiles, that cell is the patch-notes tile.
            t2[t2.Count - 1].style.marginRight = 0;
            foreach (var t in t2) tiles2.Add(t);
            _sheetBody.Add(tiles2);
            {
                var bigs = new VisualElement();
                bigs.AddToClassList("menu-bigs");
                bigs.Add(MenuBig(IconKind.Megaphone, "문의하기", "건의 · 버그 알림", OpenInquiry));
                var donate = MenuBig(IconKind.Party, "후원하기", "서버 유지에 보탬", OpenDonate);
                donate.AddToClassList("menu-big-warm");
                donate.style.marginRight = 0;
                bigs.Add(donate);
                _sheetBody.Add(bigs);
            }

            var secSet = new VisualElement();
            secSet.AddToClassList("inv2-sec");
            var lbSet = new Label("설정");
            lbSet.AddToClassList("inv2-sec-t");
            secSet.Add(lbSet);
            _sheetBody.Add(secSet);
            // The callback stores the inverse of the current Simple value (0 when Simple is true)
            // and saves it. It then closes any open effect, reports the change and rebuilds the
            // menu so the switch matches the stored setting.
            _sheetBody.Add(MenuRow("연출 줄이기", "가챠·릴·이펙트 없이 결과만", null,
                Switch(Simple, () =>
                {
                    PlayerPrefs.SetInt(PrefSimple, Simple ? 0 : 1);
                    PlayerPrefs.Save();
                    CloseWow();
                    Sys(Simple ? "연출을 줄였습니다. 가챠·릴·이펙트가 뜨지 않습니다." : "연출을 다시 켰습니다.");
                    OpenMenu();
                })));
            // The sheet is closed before StartTutorial(true) runs.
            var rTut = MenuRow("튜토리얼 다시 보기", "처음 화면 안내",
                () => { CloseSheet(); StartTutorial(true); });
            // This row has no bottom border because the logout button follows it directly.
            rTut.style.borderBottomWidth = 0;
            _sheetBody.Add(rTut);
            var logout = new Button(ConfirmLogout) { text = "로그아웃" };
            logout.AddToClassList("menu-out");
            _sheetBody.Add(logout);
            var ver = new Label("베타 3.0.0");
            ver.AddToClassList("menu-ver");
            _sheetBody.Add(ver);
        }

        /// <summary>
        /// The click handler wraps onClick with a null-conditional call, so passing null gives a
        /// button that does nothing. The title and subtitle are stacked in a column next to a
        /// 20-unit tinted icon.
        /// </summary>
        Button MenuBig(IconKind kind, string title, string sub, System.Action onClick)
        {
            var b = new Button(() => onClick?.Invoke());
            b.AddToClassList("menu-big");
            b.Add(new Icon(kind, 20) { Tint = new Color32(0x33, 0x41, 0x4D, 0xFF) });
            var col = new VisualElement();
            col.AddToClassList("menu-big-col");
            var l1 = new Label(title);
            l1.AddToClassList("menu-big-t");
            col.Add(l1);
            var l2 = new Label(sub);
            l2.AddToClassList("menu-big-s");
            col.Add(l2);
            b.Add(col);
            return b;
        }

        /// <summary>
        /// A single card whose button passes DonateUrl to Application.OpenURL. The second argument
        /// to OpenSheet differs from the menu's one-argument call.
        /// </summary>
        void OpenDonate()
        {
            OpenSheet("후원하기", "donate");
            _reopen = OpenDonate;
            var card = new VisualElement();
            card.AddToClassList("donate-card");
            card.style.alignItems = Align.Stretch;
            var go = new Button(() => Application.OpenURL(DonateUrl)) { text = "월 5,000원 정기 후원 (멤버십)" };
            go.AddToClassList("donate-go");
            card.Add(go);
            var p = new Label("서버 비용을 후원합니다.");
            p.AddToClassList("donate-p");
            p.style.unityTextAlign = TextAnchor.MiddleCenter;
            card.Add(p);
            _sheetBody.Add(card);
        }

        /// <summary>
        /// Same construction as MenuBig, but with a single label under the icon. A null onClick
        /// likewise leaves the tile inert.
        /// </summary>
        Button MenuTile(IconKind kind, string label, System.Action onClick)
        {
            var b = new Button(() => onClick?.Invoke());
            b.AddToClassList("menu-tile");
            b.Add(new Icon(kind, 20) { Tint = new Color32(0x33, 0x41, 0x4D, 0xFF) });
            var l = new Label(label);
            l.AddToClassList("menu-tile-l");
            b.Add(l);
            return b;
        }

        /// <summary>
        /// The subtitle label is added only for non-empty text. A supplied right element takes the
        /// place of the chevron. The row becomes clickable only when onClick is non-null, and its
        /// click stops propagation so parent handlers do not also fire.
        /// </summary>
        VisualElement MenuRow(string name, string sub, System.Action onClick, VisualElement right = null)
        {
            var row = new VisualElement();
            row.AddToClassList("menu-row");
            var n = new Label(name);
            n.AddToClassList("menu-row-n");
            row.Add(n);
            if (!string.IsNullOrEmpty(sub))
            {
                var s = new Label(sub);
                s.AddToClassList("menu-row-s");
                row.Add(s);
            }
            if (right != null)
            {
                row.Add(right);
            }
            else
            {
                var chev = new Label("›");
                chev.AddToClassList("menu-row-chev");
                row.Add(chev);
            }
            if (onClick != null)
            {
                row.AddToClassList("menu-row-btn");
                row.RegisterCallback<ClickEvent>(e =>
                {
                    e.StopPropagation();
                    onClick();
                });
            }
            return row;
        }

        /// <summary>
        /// The click flips the sw-on class itself before calling onToggle, so the switch changes at
        /// once even if the caller never rebuilds. The knob ignores picking so that clicks land on
        /// the switch.
        /// </summary>
        VisualElement Switch(bool on, System.Action onToggle)
        {
            var sw = new VisualElement();
            sw.AddToClassList("sw");
            if (on) sw.AddToClassList("sw-on");
            var knob = new VisualElement();
            knob.AddToClassList("sw-knob");
            knob.pickingMode = PickingMode.Ignore;
            sw.Add(knob);
            sw.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                sw.ToggleInClassList("sw-on");
                onToggle();
            });
            return sw;
        }

        /// <summary>
        /// Sec is a local helper that builds a section header styled like the menu's settings
        /// header.
        /// </summary>
        void OpenGameSettings()
        {
            VisualElement Sec(string t)
            {
                var sec = new VisualElement();
                sec.AddToClassList("inv2-sec");
                var l = new Label(t);
                l.AddToClassList("inv2-sec-t");
                sec.Add(l);
                return sec;
            }
            OpenSheet("게임 설정");
            _reopen = OpenGameSettings;
            _sheetBody.Add(Sec("창"));
            // ToggleTopMost returns the new state, which chooses the message. The sheet is then
            // rebuilt so the switch shows that state.
            _sheetBody.Add(MenuRow("항상 위에 두기", "다른 창 위에 떠 있게", null,
                Switch(WindowShell.TopMost, () =>
                {
                    bool top = WindowShell.ToggleTopMost();
                    Sys(top ? "항상 위에 둡니다." : "항상 위를 해제했습니다.");
                    OpenGameSettings();
                })));
            // ResetSize runs immediately and its message is shown. ResetSizeAgain is then
            // scheduled at 150 ms and at 900 ms on the root's scheduler. Only the later call's
            // result is shown, in a toast that asks the user to restart if the size is still
            // wrong.
            var rSize = MenuRow("창 크기 되돌리기", "380 × 640", null, MenuRowButton("적용", () =>
            {
                string msg = WindowShell.ResetSize();
                Sys(msg);
                _root.schedule.Execute(() => { WindowShell.ResetSizeAgain(); }).ExecuteLater(150);
                _root.schedule.Execute(() =>
                {
                    string now = WindowShell.ResetSizeAgain();
                    Toast("창 크기", "지금 " + now + "\n(380 × 640 이 아니면 게임을 껐다 켜 주세요)", true);
                }).ExecuteLater(900);
            }, false));
            rSize.style.borderBottomWidth = 0;
            _sheetBody.Add(rSize);
            _sheetBody.Add(Sec("게임"));
            // This row uses QuitForReal through MenuRowButton. The true flag differs from the size
            // row's false.
            var rQuit = MenuRow("게임 종료", "꺼져 있는 동안은 미접속(30%)으로 캡니다", null, MenuRowButton("종료", QuitForReal, true));
            rQuit.style.borderBottomWidth = 0;
            _sheetBody.Add(rQuit);
        }

        /// <summary>
        /// Each channel is scaled to 0–255 and rounded, and alpha is always 0xFF. For example, 0.5
        /// gives 127.5, which Mathf.RoundToInt rounds to 128.
        /// </summary>
        static Color32 ToColor32(Color c)
        {
            return new Color32(
                (byte)Mathf.RoundToInt(c.r * 255f),
                (byte)Mathf.RoundToInt(c.g * 255f),
                (byte)Mathf.RoundToInt(c.b * 255f), 0xFF);
        }

        /// <summary>
        /// A 312-wide popup centered on the root. Confirm runs Logout and cancel only closes the
        /// popup.
        /// </summary>
        void ConfirmLogout()
        {
            var pop = NewPop();
            pop.AddToClassList("confirm");
            pop.style.width = 312;
            var title = new Label("로그아웃");
            title.AddToClassList("item-name");
            pop.Add(title);
            pop.Add(HintRow("자동 로그인이 풀리고, 다시 들어올 때까지 미접속(30%)으로 캡니다. 진행은 서버에 그대로 남습니다."));
            var btns = new VisualElement();
            btns.AddToClassList("confirm-btns");
            var ok = PopButton("로그아웃", Logout);
            ok.AddToClassList("confirm-ok");
            btns.Add(ok);
            var no = PopButton("취소", ClosePop);
            no.AddToClassList("confirm-no");
            btns.Add(no);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Closes the popup and the sheet, then signs the chat client out. Deleting PrefToken and
        /// saving ensures the next start does not log in automatically. The remaining steps drop
        /// per-account state: a fresh GameState, cleared talk and guild rows, nulled guild data and
        /// an emptied password field. SetView(true) then switches the view after the login message
        /// is set.
        /// </summary>
        void Logout()
        {
            ClosePop();
            CloseSheet();
            _chat.Logout();
            PlayerPrefs.DeleteKey(PrefToken);
            PlayerPrefs.Save();
            _loggedIn = false;
            _s = new GameState();
            _talkRows.Clear();
            _guildRows.Clear();
            _guild = null;
            _gme = null;
            _glist = null;
            _loginPw.value = "";
            LoginMsg("로그아웃했습니다.");
            SetView(true);
        }

        float _bagBumpAt = -9f;

        readonly List<VisualElement> _reelSpill = new List<VisualElement>();
        readonly List<FxQ> _reelParts = new List<FxQ>();
        readonly List<FxConf> _reelConf = new List<FxConf>();
        float _reelRevealAt = -1f;
        int _reelLandN = 1;
        string _dispPlace = "";
        string _dispPet = "";
        readonly List<DispCd> _dispCd = new List<DispCd>();
        int _wdSel = -1;

        int _forgeTab = -1;

        /// <summary>
        /// Holds three scroll values, each starting at -1.
        /// </summary>
        readonly float[] _dgScroll = { -1f, -1f, -1f };
        float _dgPunchAt = -9f;
        readonly List<System.Action> _growQ = new List<System.Action>();
        float _xpShownK = -1f;
        float _graidAt = -999f;

        /// <summary>
        /// Logout clears this list.
        /// </summary>
        readonly List<VisualElement> _guildRows = new List<VisualElement>(); // 길드 패널 재채움용
        readonly List<AlertEntry> _alerts = new List<AlertEntry>();
        readonly List<(string name, string text)> _lpChat = new List<(string, string)>();
        readonly Queue<string> _lpOut = new Queue<string>();
        float _lpLastSay = -9f;

        string _notesTop = "";
        string _pick3Chest = "chest_pick";
        int _pick3Sel = -1;
        float _qfxAt = -10f;
        int _refSlot = -1;

        int _refAt = -1;
        float _refFxAt = -1f;

        string _tutSub = "";

        /// <summary>
        /// Logout replaces this with a new GameState rather than clearing it in place.
        /// </summary>
        GameState _s = new GameState();

        bool _showTalk = true;
        /// <summary>
        /// Readonly, so one client lasts the whole lifetime of the component; Logout calls its
        /// Logout instead of replacing it.
        /// </summary>
        readonly ChatClient _chat = new ChatClient();
        readonly HashSet<string> _blocked = new HashSet<string>();
        /// <summary>
        /// Logout clears this list together with _guildRows.
        /// </summary>
        readonly List<VisualElement> _talkRows = new List<VisualElement>();
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        string[] _onlineNames = new string[0];
        bool _stickBottom = true;
        readonly Dictionary<string, (ItemShow, bool)> _peekWait = new Dictionary<string, (ItemShow, bool)>();
        readonly Dictionary<string, Button> _cheerLabels = new Dictionary<string, Button>();
        readonly HashSet<string> _myCheers = new HashSet<string>();
        readonly HashSet<string> _cheerDone = new HashSet<string>();
        readonly HashSet<VisualElement> _fireworkBusy = new HashSet<VisualElement>();
        int _attachAt = -1;
        int _attachSlot = -1;
        int _titleTab = 5;
        /// <summary>
        /// A list of actions, with no entries at start.
        /// </summary>
        readonly List<System.Action> _back = new List<System.Action>();
        int _ch = 1;                // 입장한 채널

        /// <summary>
        /// Starts at 5, alongside _ch starting at 1.
        /// </summary>
        int _channels = 5;

        string _rankBy = "gear";   // 랭킹 기준

        string _inqKind = "문의";  // 문의하기에서 고른 종류
        string _enhMode = "";
        int _enhTimes = 1;
        string _mkFilter = "";
        readonly Dictionary<string, VisualElement> _tkRows = new Dictionary<string, VisualElement>();

        string _chartOre = "ore_coal";
        readonly List<int> _fuseSel = new List<int>();
        readonly List<(VisualElement el, float speed, int hueBase)> _rainbow = new List<(VisualElement, float, int)>();

        int _reelBigAt = -1;
        int _reelUnder = -1;
    }
}
