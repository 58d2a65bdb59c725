/*
 * Bind looks up named elements under _root once and caches them in fields, then adds decorative
 * elements built in code, such as the log's top fade, the login coins and the sheet band. It then
 * wires pointer, click and key handlers and starts repeating timers on the root or element
 * schedulers. _root must already be set, because it is used without a null check, and _chat must
 * be set whenever a saved or test token exists, because a token login starts here. Bind ends by
 * hooking the root's first paint.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Net;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {
        private void Bind()
        {
            _log = _root.Q<ScrollView>("log");
            _log.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Eight stacked strips, 2 px apart, form a soft fade at the top of the log. Alpha
            // falls with the square of f: i=0 gives top 0 and alpha 0.35, i=4 gives f=0.5, top 8
            // and alpha 0.0875, and i=7 gives f=0.125 and alpha about 0.0055.
            for (int i = 0; i < 8; i++)
            {
                var fade = new VisualElement();
                fade.AddToClassList("log-topfade");
                fade.pickingMode = PickingMode.Ignore;
                float f = 1f - i / 8f;
                fade.style.top = i * 2f;
                fade.style.backgroundColor = new Color(0.729f, 0.808f, 0.878f, 0.35f * f * f);
                // Adding to hierarchy places the strips beside the scroll view's own parts, not
                // inside the scrolled content, so they stay fixed while the log scrolls.
                _log.hierarchy.Add(fade);
            }
            BuildJump();
            // Trickle-down registration lets the root see pointer up and cancel before any child
            // handles them, so a hold always ends, even over a child.
            _root.RegisterCallback<PointerUpEvent>(_ => StopHold(), TrickleDown.TrickleDown);
            _root.RegisterCallback<PointerCancelEvent>(_ => StopHold(), TrickleDown.TrickleDown);
            // Only a leave whose target is the root itself ends a hold, so moving between children
            // does not stop it.
            _root.RegisterCallback<PointerLeaveEvent>(e => { if (e.target == _root) StopHold(); });

            _noticeLine = _root.Q<Label>("notice-line");
            _noticeBody = _root.Q<VisualElement>("notice-body");
            _statGold = _root.Q<Label>("stat-gold");
            _statPrism = _root.Q<Label>("stat-prism");
            _statRate = _root.Q<Label>("stat-rate");
            _statRateK = _root.Q<Label>("stat-rate-k");
            _budgetText = _root.Q<Label>("budget-text");
            _budgetK = _root.Q<Label>("budget-k");
            _budgetFill = _root.Q<VisualElement>("budget-fill");
            _roomSub = _root.Q<Label>("room-sub");
            // With a login, the room subtitle opens the user list in the talk view and the guild
            // view otherwise. Without a login it does nothing.
            _roomSub.RegisterCallback<ClickEvent>(_ =>
            {
                if (_loggedIn && _showTalk) OpenUsers();  // 대화 화면 — 참가자
                else if (_loggedIn) OpenGuild();          // 그 밖 — 길드로 가는 입구
            });

            _login = _root.Q<VisualElement>("login");
            {
                var av = _root.Q<VisualElement>("login-avatar");
                if (av != null) av.Add(new AppIconArt());
            }
            _loginUser = _root.Q<TextField>("login-user");
            _loginPw = _root.Q<TextField>("login-pw");
            _loginJoin = _root.Q<TextField>("login-join");
            _loginMsg = _root.Q<Label>("login-msg");
            _loginGo = _root.Q<Button>("login-go");
            _loginNew = _root.Q<Button>("login-new");
            _loginVer = _root.Q<Label>("login-ver");
            if (_loginVer != null) _loginVer.text = "· v3.0.0";

            var scene = _root.Q<VisualElement>("login-scene");
            var du = FloorArt.Zone(1);
            if (scene != null && du != null) { scene.style.backgroundImage = new StyleBackground(du); scene.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover)); }
            var cw = _root.Q<VisualElement>("login-coins");
            var gc = Resources.Load<Texture2D>("ui/gold_coin");
            // The coins are built only when both the container and the texture were found. The
            // list is captured by the timer below.
            if (cw != null && gc != null)
            {
                var coins = new System.Collections.Generic.List<VisualElement>();
                for (int i = 0; i < 3; i++)
                {
                    var c = new VisualElement();
                    c.AddToClassList("login-coin");
                    c.style.backgroundImage = new StyleBackground(gc);
                    c.pickingMode = PickingMode.Ignore;
                    cw.Add(c); coins.Add(c);
                }
                cw.schedule.Execute(() =>
                {
                    // The bounce skips its work while the login panel is missing or hidden, but
                    // the timer keeps running.
                    if (_login == null || _login.resolvedStyle.display == DisplayStyle.None) return;
                    float now = Time.realtimeSinceStartup;
                    for (int c = 0; c < coins.Count; c++)
                        coins[c].style.translate = new Translate(0, -5f * Mathf.Max(0f, Mathf.Sin(now * 2.8f - c * 0.8f)));
                }).Every(33);
            }

            _root.Q<Button>("login-tab-in")?.RegisterCallback<ClickEvent>(_ => ShowJoin(false));
            _root.Q<Button>("login-tab-new")?.RegisterCallback<ClickEvent>(_ => ShowJoin(true));
            _loginSrv = _root.Q<Label>("login-srv");
            _loginDot = _root.Q<VisualElement>("login-dot");
            _noticeEff = _root.Q<Label>("notice-eff");
            _noticeGold = _root.Q<Label>("notice-gold");
            _noticeGoldU = _root.Q<Label>("notice-gold-u");
            _noticePrism = _root.Q<VisualElement>("notice-prism");
            _noticePrismN = _root.Q<Label>("notice-prism-n");
            _noticeBarFill = _root.Q<VisualElement>("notice-bar-fill");
            if (_noticePrism != null) _noticePrism.Add(new ItemArt("prism", 14f));
            // The form starts on the sign-in tab. The new-account button later toggles between
            // tabs using _joinOpen.
            ShowJoin(false);
            _loginNew.clicked += () => ShowJoin(!_joinOpen);

            _scrim = _root.Q<VisualElement>("scrim");
            _sheet = _root.Q<VisualElement>("sheet");
            _sheetTitle = _root.Q<Label>("sheet-title");
            {
                var band = new VisualElement();
                band.AddToClassList("sheet-band");
                band.pickingMode = PickingMode.Ignore;
                _sheet.Insert(0, band);
                // The band behind the title is sized to the title's bottom plus 4 px. Heights of
                // 20 or less are ignored, and so are changes under half a pixel, so setting the
                // height does not keep retriggering geometry events.
                _sheetTitle.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    float h = _sheetTitle.layout.yMax + 4f;
                    if (h > 20f && Mathf.Abs(band.resolvedStyle.height - h) > 0.5f) band.style.height = h;
                });
            }
            _sheetBody = _root.Q<ScrollView>("sheet-body");
            _sheetTool = new VisualElement();
            _sheetTool.AddToClassList("sheet-tool");
            _sheet.Add(_sheetTool);
            _sheetBody.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _root.schedule.Execute(RainbowTick).Every(66);
            // disableClipping is looked up by reflection as a non-public instance property. If it
            // is not found, the sheet body's clipping is left as it is.
            var prop = typeof(VisualElement).GetProperty("disableClipping", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (prop != null) prop.SetValue(_sheetBody.contentContainer, false);
            _input = _root.Q<TextField>("input");
            _roomName = _root.Q<Label>("room-name");
            _send = _root.Q<Button>("btn-send");
            _segTalk = _root.Q<Button>("seg-talk");
            _segLog = _root.Q<Button>("seg-log");

            BuildIcons();
            var noticeCard = _root.Q<VisualElement>("notice");
            // The notice body is pinned just below the notice card and moves whenever the card's
            // layout changes.
            noticeCard.RegisterCallback<GeometryChangedEvent>(_ => { _noticeBody.style.top = noticeCard.layout.yMax; });
            _root.Q<Label>("drag-zone")?.RegisterCallback<PointerDownEvent>(_ => WindowShell.BeginDrag());
            _root.Q<Button>("btn-close").clicked += Quit;
            _root.Q<Button>("btn-min").clicked += () => WindowShell.Minimize();
            _root.Q<Button>("btn-lupin").clicked += () => LupinToggle(true);
            // The enhancement mode is cleared before the pickaxe sheet opens, so it opens in its
            // default mode.
            _root.Q<Button>("btn-plus").clicked += () => { _enhMode = ""; OpenPickaxe(); };
            _root.Q<Button>("btn-pick").clicked += OpenGuild;
            _root.Q<Button>("btn-market").clicked += OpenMarket;
            _root.Q<Button>("btn-bag").clicked += OpenBag;
            _root.Q<Button>("btn-forge").clicked += OpenForgeHub;
            _root.Q<Button>("btn-dungeon").clicked += OpenDungeons;
            var petBtn = _root.Q<Button>("btn-pet");
            if (petBtn != null) petBtn.clicked += OpenPetSheet;
            _root.Q<Button>("btn-menu").clicked += OpenMenu;
            _root.Q<Button>("btn-quest").clicked += OpenQuests2;
            var dispBtn = _root.Q<Button>("btn-disp");
            if (dispBtn != null) dispBtn.clicked += OpenDispatch;
            // A scrim click closes the innermost layer first: the detail popup, then the item
            // popup, and only then the whole sheet.
            _scrim.RegisterCallback<ClickEvent>(_ => { if (_detailPop != null) CloseDetail(); else if (_itemPop != null) ClosePop(); else CloseSheet(); });
            _sheet.RegisterCallback<ClickEvent>(e =>
            {
                // This walks up from the clicked element to the sheet. If any ancestor is a
                // Button, the click belongs to that button and no popup is closed.
                for (var el = e.target as VisualElement; el != null && el != _sheet; el = el.parent) if (el is Button) return;
                if (_detailPop != null) CloseDetail(); else ClosePop();
            });
            _sheetBack = new Button(GoBack) { text = "‹" };
            _sheetBack.AddToClassList("sheet-back");
            _sheetBack.style.display = DisplayStyle.None;
            _sheet.Add(_sheetBack);
            _loginGo.clicked += TryLogin;
            foreach (var f in new[] { _loginUser, _loginPw, _loginJoin })
                f.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) TryLogin(); });

            // A non-empty test token from ChatClient overrides the saved one. _tokenPending
            // records that a token login is in flight.
            string tok = PlayerPrefs.GetString(PrefToken, "");
            if (!string.IsNullOrEmpty(ChatClient.TestToken)) tok = ChatClient.TestToken;
            if (!string.IsNullOrEmpty(tok)) { _tokenPending = true; _chat.LoginWithToken(tok); }

            _segTalk.clicked += () => SetView(true);
            _segLog.clicked += () => SetView(false);
            // Both segment buttons are hooked up here, and the guild tab gets its label and a
            // hidden dot child for later notices.
            _segLog.text = "길드";
            _guildDot = new VisualElement();
            _guildDot.AddToClassList("seg-dot");
            _guildDot.pickingMode = PickingMode.Ignore;
            _guildDot.style.display = DisplayStyle.None;
            _segLog.Add(_guildDot);

            // AlertSave runs every 20000 ms, that is, every 20 seconds, for the life of the root.
            _root.schedule.Execute(AlertSave).Every(20000);
            _send.clicked += SendInput;
            Input.imeCompositionMode = IMECompositionMode.On;
            _input.verticalScrollerVisibility = ScrollerVisibility.Auto;
            _input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return || e.shiftKey) return;
                // While an IME composition is open, Enter only sets _sendWanted and does not send,
                // so the text still being composed is not cut off.
                if (!string.IsNullOrEmpty(Input.compositionString)) { _sendWanted = true; return; }
                // Stopping propagation in the trickle-down phase keeps plain Enter from reaching
                // the text field, so no newline is inserted. Shift+Enter returns earlier and still
                // inserts a newline.
                e.StopPropagation();
                SendInput();
            }, TrickleDown.TrickleDown);
            // The send button gets the send-on class only while the input holds non-whitespace
            // text.
            _input.RegisterValueChangedCallback(e => _send.EnableInClassList("send-on", !string.IsNullOrWhiteSpace(e.newValue)));

            _root.generateVisualContent += OnFirstPaint;
        }
    }
}
