/*
 * Builds and runs a guided tour overlay on top of the chat window, and also sets up the window
 * when it is enabled. StartTutorial resets open panels, builds the overlay, and schedules a 33 ms
 * job that pulses the highlight ring and calls ShowTutStep(true), so the highlight keeps following
 * its target as the layout moves. ShowTutStep reads TutSteps[_tutStep]. For hands-on (free) steps
 * it asks TutFreeTarget which element to point at, based on which toast, sheet, popup or reel is
 * currently open. TutAfterEnhance and TutAfterChest set flags or move the step forward, and
 * EndTutorial removes the overlay. OnEnable moves old settings across before anything reads them,
 * then applies the theme, panel scaling and fonts, and finally calls Bind and RefreshAll.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using DisplayStyle = UnityEngine.UIElements.DisplayStyle;
using Font = UnityEngine.Font;
using Label = UnityEngine.UIElements.Label;
using Random = UnityEngine.Random;
using TextField = UnityEngine.UIElements.TextField;

namespace TalleNo.App
{
    public partial class ChatWindowUI : MonoBehaviour
    {

        // ------------------------------------------- 튜토리얼 투어

        void StartTutorial(bool replay) {
            _tutReplay = replay;
            // EndTutorial is called here without markSeen, so an existing overlay and its job are
            // torn down without being recorded as seen.
            EndTutorial();
            CloseSheet();
            ClosePop();
            CloseToast();
            if (!_showTalk) SetView(true);
            _tutStep = 0;
            _tutChestSeen = false;
            _tutEnhDone = false;
            _tutSub = "";
            if (_loggedIn) _chat.Tutorial();
            var over = new VisualElement();
            over.AddToClassList("tut");
            over.pickingMode = PickingMode.Ignore;
            // These four masks form the top, bottom, left and right bands around the hole, and
            // ShowTutStep positions them. Together with the hole, they take clicks in their own
            // area and stop those clicks from propagating. The overlay itself ignores picking, so
            // only these children catch input.
            for (int i = 0; i < 4; i++) {
                var m = new VisualElement();
                m.AddToClassList("tut-mask");
                m.RegisterCallback<ClickEvent>(e => e.StopPropagation());
                over.Add(m);
            }
            var hole = new VisualElement();
            hole.AddToClassList("tut-hole");
            hole.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            over.Add(hole);
            var ring = new VisualElement();
            ring.AddToClassList("tut-ring");
            ring.pickingMode = PickingMode.Ignore;
            over.Add(ring);
            var card = new VisualElement();
            card.AddToClassList("tut-card");
            var head = new VisualElement();
            head.AddToClassList("tut-head");
            var face = new MinerAvatar();
            face.AddToClassList("tut-face");
            head.Add(face);
            var hcol = new VisualElement();
            hcol.AddToClassList("tut-hcol");
            var step = new Label();
            step.AddToClassList("tut-step");
            hcol.Add(step);
            var title = new Label();
            title.AddToClassList("tut-title");
            hcol.Add(title);
            head.Add(hcol);
            card.Add(head);
            var body = new Label();
            body.AddToClassList("tut-body");
            card.Add(body);
            var btns = new VisualElement();
            btns.AddToClassList("tut-btns");
            // The close button exists only when replaying the tour.
            if (replay) {
                var close = new Button(() => EndTutorial(true)) { text = "닫기" };
                close.AddToClassList("tut-skip");
                btns.Add(close);
            }
            var next = new Button(() => {
                // On the last index, Next ends the tour and marks it seen.
                if (_tutStep >= TutSteps.Length - 1) { EndTutorial(true); return; }
                // From the enhance step, Next jumps straight to the chest step. It closes the
                // enhance sheet and clears the done flag on the way.
                if (_tutStep == TutEnhStep) {
                    _tutEnhDone = false;
                    CloseSheet();
                    _tutStep = TutChestStep;
                    _tutSub = "";
                    ShowTutStep();
                } else {
                    // This advances past steps that TutSkip rejects, but never beyond TutLastStep.
                    // For example, from step 2 with step 3 skipped, it lands on step 4.
                    do _tutStep++; while (_tutStep < TutLastStep && TutSkip(TutSteps[_tutStep]));
                    ShowTutStep();
                }
            }) { text = "다음" };
            next.AddToClassList("tut-next");
            btns.Add(next);
            card.Add(btns);
            over.Add(card);
            // _tut must be set before ShowTutStep, because that method returns at once while _tut
            // is null.
            _tut = over;
            _root.Add(over);
            ShowTutStep();
            // 강조는 실제 요소 위치를 따라간다 — 레이아웃이 밀려도 따라가며 테두리를 깜빡인다
            float t0 = Time.realtimeSinceStartup;
            // The job stops itself once the overlay has left the panel.
            _tutJob = over.schedule.Execute(() => {
                if (over.panel == null) { _tutJob?.Pause(); return; }
                // p swings between 0 and 1 with a period of about 1.8 s (2π/3.5). That makes the
                // border alpha run from 0.55 to 1.0 and the scale from 1.00 to 1.02.
                float p = 0.5f + 0.5f * Mathf.Sin((Time.realtimeSinceStartup - t0) * 3.5f);
                ring.style.borderTopColor = ring.style.borderBottomColor =
                    ring.style.borderLeftColor = ring.style.borderRightColor = new Color(1f, 0.85f, 0.2f, 0.55f + 0.45f * p);
                float s = 1.0f + 0.02f * p;
                ring.style.scale = new Scale(new Vector2(s, s));
                ShowTutStep(true);
            }).Every(33);
        }
        // 직접 해 보기 단계에서 지금 화면에 맞는 따라갈 요소와 안내문을 고른다 (따라갈 요소, 제목, 안내문)
        (VisualElement follow, string title, string text) TutFreeTarget() {
            // ① 강화
            if (_tutStep == TutEnhStep) {
                // Checks run in order of progress: an open result toast first, then the done flag,
                // then an open enhance sheet, and finally the enhance button on the main screen.
                if (_toast != null)
                    return ((_toast.Q<VisualElement>(null, "toast-card") ?? _toast), "직접 해 보기 ① 강화",
                        "결과 카드를 눌러서 닫으세요.");
                // 강화가 끝나면 강화 창의 결과 자리를 가리킨다
                if (_tutEnhDone)
                    return ((_sheetTitleText == "장비 강화" ? _sheetBody?.Q<VisualElement>(null, "enh-hero") : null),
                        "직접 해 보기 ① 강화",
                        "성공! 강화 결과는 이렇게 장비 카드에 바로 떠요. 강화 수치가 높아질수록 실패하거나 떨어지고, 터질 수도 있으니 조심! [다음] 을 누르세요.");
                if (_sheetTitleText == "장비 강화")
                    return ((_sheetBody?.Q<Button>(null, "enh-go")), "직접 해 보기 ① 강화",
                        "랜덤 강화가 골라져 있어요. 아래 노란 단추를 눌러 강화하세요. 이번 한 번은 공짜!");
                return ((_root.Q("btn-plus")), "직접 해 보기 ① 강화",
                    "아래 강화 단추를 눌러 강화 창을 여세요.");
            }
            // 보물상자
            if (_tutStep == TutChestStep) {
                // The order is the spinning reel, then the item popup's open button, then the
                // inventory sheet, and finally the bag button.
                if (_reel != null)
                    return ((_reelFrame, "직접 해 보기 ② 보물상자",
                        "돌아갑니다… 멈추면 화면을 눌러서 닫으세요."));
                if (_itemPop != null) {
                    Button open = null;
                    // The open button is found by its label text, so renaming that text breaks the
                    // lookup.
                    foreach (var b in _itemPop.Query<Button>().ToList())
                        if (b.text == "열기") { open = b; break; }
                    if (open != null)
                        return ((open, "직접 해 보기 ② 보물상자", "[열기] 를 누르세요!"));
                }
                if (_sheetTitleText == "인벤토리") {
                    VisualElement look = null;
                    if (_bagPane != null)
                        foreach (var a in _bagPane.Query<ItemArt>().ToList())
                            if (a.ItemId == "chest") { look = a.parent; break; }
                    return ((look, "직접 해 보기 ② 보물상자",
                        look != null ? "보물상자 칸을 누르세요." : "보물상자가 안 보이면 [전체] 탭을 누르세요."));
                }
                return ((_root.Q("btn-bag")), "직접 해 보기 ② 보물상자", "보물상자를 하나 드렸어요. 아래 가방 단추를 누르세요.");
            }
            // Non-free steps get an empty result. ShowTutStep does not use it for them.
            return (null, "", "");
        }
        void ShowTutStep(bool relayoutOnly = false) {
            if (_tut == null) return;
            // The clamp keeps an out-of-range step index reading a valid entry.
            var s = TutSteps[Mathf.Clamp(_tutStep, 0, TutSteps.Length - 1)];
            // 직접 해 보기 단계는 안내할 화면의 진행 정도에 맞추고, 안내하려는 요소를 찾아 강조한다
            var el = string.IsNullOrEmpty(s.target) ? null : _root.Q(s.target);
            string stepTitle = s.title, stepText = s.text;
            if (s.free) {
                var ft = TutFreeTarget();
                el = ft.follow; stepTitle = ft.title; stepText = ft.text;
                // The key changes whenever the guidance text changes. This lets the 33 ms relayout
                // tick refresh the labels only when the situation on screen has actually moved on.
                string k = _tutStep + ":" + stepText;
                if (k != _tutSub) { _tutSub = k; relayoutOnly = false; }
                // Bringing the overlay to the front keeps it above sheets and popups opened during
                // the hands-on step.
                _tut.BringToFront();
            }
            // This decides whether Next is shown. It is shown on every non-free step, and on the
            // enhance step only once enhancing is done and the toast is closed. The chest step
            // never shows it and moves on through TutAfterChest instead.
            bool final = !s.free || _tutStep == TutEnhStep && _tutEnhDone && _toast == null;
            float W = _root.layout.width, H = _root.layout.height;
            // 레이아웃이 아직 잡히지 않았으면 강조할 대상이 없다 — 안내문은 화면 한가운데에 둔다
            bool homeless = el == null || el.layout.width <= 0;
            var hole = !homeless ? _root.WorldToLocal(el.worldBound) : new Rect(W / 2, H / 2, 0, 0);
            // The hole is padded 6 px on each side. For example, a target at (100, 200, 80, 40)
            // becomes (94, 194, 92, 52). With no target, the hole is a zero-size rect at the
            // screen center.
            hole = homeless ? new Rect(W / 2, H / 2, 0, 0) : new Rect(hole.x - 6, hole.y - 6, hole.width + 12, hole.height + 12);
            // In free steps the masks are hidden so the user can press the real controls.
            foreach (var m in _tut.Query(null, "tut-mask").ToList())
                m.style.display = s.free ? DisplayStyle.None : DisplayStyle.Flex;
            var hl = _tut.Q(null, "tut-hole");
            if (hl != null) hl.style.display = s.free || homeless ? DisplayStyle.None : DisplayStyle.Flex;
            var ms = _tut.Query(null, "tut-mask").ToList();
            if (ms.Count == 4) {
                // The top and bottom bands span the full width, while the side bands cover only
                // the hole's height. Max(0, …) clamps negative sizes when the hole reaches past
                // the screen edge. With W = 380 and hole (94, 194, 92, 52), the top band is 194
                // high, the left band 94 wide, and the right band starts at 186 and is 194 wide.
                ms[0].style.left = 0; ms[0].style.top = 0; ms[0].style.width = W; ms[0].style.height = Mathf.Max(0, hole.y);
                ms[1].style.left = 0; ms[1].style.top = hole.yMax; ms[1].style.width = W; ms[1].style.height = Mathf.Max(0, H - hole.yMax);
                ms[2].style.left = 0; ms[2].style.top = hole.y; ms[2].style.width = Mathf.Max(0, hole.x); ms[2].style.height = hole.height;
                ms[3].style.left = hole.xMax; ms[3].style.top = hole.y; ms[3].style.width = Mathf.Max(0, W - hole.xMax); ms[3].style.height = hole.height;
            }
            var r = _tut.Q(null, "tut-ring");
            r.style.left = hole.x; r.style.top = hole.y; r.style.width = hole.width; r.style.height = hole.height;
            r.style.display = homeless ? DisplayStyle.None : DisplayStyle.Flex;
            var h = _tut.Q(null, "tut-hole");
            if (h != null) { h.style.left = hole.x; h.style.top = hole.y; h.style.width = hole.width; h.style.height = hole.height; }
            var card = _tut.Q(null, "tut-card");
            if (!relayoutOnly) {
                // 건너뛰는 단계는 단계 수에서 빠진다
                int cur = 0, total = 0;
                // Skipped steps are left out of both counts. With six steps, index 2 skipped and
                // the current step at index 3, this shows "3 / 5".
                for (int i = 0; i < TutSteps.Length; i++) {
                    if (TutSkip(TutSteps[i])) continue;
                    total++;
                    if (i <= _tutStep) cur++;
                }
                _tut.Q<Label>(null, "tut-step").text = $"{cur} / {total}";
                _tut.Q<Label>(null, "tut-title").text = stepTitle;
                _tut.Q<Label>(null, "tut-body").text = stepText;
                var next = _tut.Q<Button>(null, "tut-next");
                next.text = _tutStep >= TutSteps.Length - 1 ? "시작하기" : "다음";
                next.style.display = final ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // Before the card has been laid out, its height is assumed to be 150.
            float cardH = card.layout.height > 0 ? card.layout.height : 150f;
            float y = hole.yMax + 12f;
            // The card goes 12 px below the hole, or above it if that would pass 8 px from the
            // bottom. With H = 640, a card height of 150 and hole.yMax = 560, y = 572 overflows,
            // so the card moves to hole.y − 162.
            if (y + cardH > H - 8f) y = hole.y - 12f - cardH;
            // Free steps pin the card to the top (78) when the target is missing or sits below 45%
            // of the height; otherwise the card goes to the bottom.
            if (s.free) y = homeless || hole.center.y > H * 0.45f ? 78f : H - cardH - 12f;
            if (homeless) y = H / 2f - cardH / 2f;
            card.style.left = 16f; card.style.width = W - 2 * 16f;
            // The top is clamped to at least 8 px.
            card.style.top = Mathf.Max(8f, y);
        }
        // 강화가 끝나면 튜토리얼의 강화 단계를 완료로 표시한다
        void TutAfterEnhance() {
            // This only sets a flag. The next 33 ms tick reads it through TutFreeTarget and
            // switches the guidance.
            if (_tut == null || _tutStep != TutEnhStep) return;
            _tutEnhDone = true;
        }
        // 보물상자가 열리면 팝업과 창을 닫고 마지막 단계로 넘어간다
        void TutAfterChest() {
            // _tutChestSeen is cleared even when no tour is running.
            _tutChestSeen = false;
            if (_tut == null || _tutStep != TutChestStep) return;
            ClosePop();
            CloseSheet();
            _tutStep = TutLastStep;
            _tutSub = "";
            ShowTutStep();
        }
        // 튜토리얼 종료 — markSeen이면 다시 보지 않도록 표시하고, 닉네임이 없으면 닉네임을 묻는다
        void EndTutorial(bool markSeen = false) {
            // The job is paused before the overlay is removed. Nulling _tut then turns any further
            // ShowTutStep call into a no-op.
            _tutJob?.Pause();
            _tutJob = null;
            if (_tut != null) { _tut.RemoveFromHierarchy(); _tut = null; }
            if (markSeen) MarkTutorialSeen();
            // The nickname prompt opens 400 ms later, and only when the tour was marked seen, the
            // user is logged in and no nickname is set.
            if (markSeen && _loggedIn && !_chat.NickSet)
                _root.schedule.Execute(() => NicknameDialog(true)).ExecuteLater(400);
        }
        void ShowJoin(bool open) {
            _joinOpen = open;
            // The join field, the main button label and the tab highlight all switch together, and
            // any previous message is cleared.
            _loginJoin.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            _loginGo.text = open ? "새로 만들기" : "입장하기";
            _loginNew.text = "";
            _root.Q<Button>("login-tab-in")?.EnableInClassList("login-tab-on", !open);
            _root.Q<Button>("login-tab-new")?.EnableInClassList("login-tab-on", open);
            if (!open) _loginJoin.value = "";   // 입장 탭으로 돌아가면 가입 칸을 비운다
        }

        /// <summary>
        /// Both properties read PlayerPrefs on every access and fall back to 0.
        /// </summary>
        bool Simple { get { return PlayerPrefs.GetInt(PrefSimple, 0) == 1; } }
        int NotifyMin { get { return PlayerPrefs.GetInt(PrefNotifyMin, 0); } }

        void OnEnable() {
            // 옛 제품의 설정을 먼저 옮긴다 — 아래에서 설정을 읽기 전에
            PrefsMigrate.Run();
            var doc = GetComponent<UIDocument>();
            _root = doc.rootVisualElement;
            Theme.Load();
            Theme.Apply(_root);
            var ps = GetComponent<UIDocument>().panelSettings;
            if (ps != null) {
                // 창 크기를 바꿔도 UI가 같은 비율을 유지하게 — 기준해상도를 기준으로 확대한다
                ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                // With match at 0, the scale follows width alone. For example, a 760 px wide
                // window renders at 2×.
                ps.referenceResolution = new Vector2Int(380, 640);   /* 폰 세로 비율에 맞춘다 */
                ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                ps.match = 0f;   // 기준이 되는 가로 폭만 따른다
                ps.scale = 1f;
            }
            // 창 크기를 주기적으로 저장한다
            _root.schedule.Execute(WindowShell.RememberSize).Every(500);
            ApplyKoreanFont();
            Bind();
            RefreshAll();
        }
        /// <summary>
        /// The bold font prefers the SDF asset, then the plain font, and leaves BoldFont unchanged
        /// if neither loads. The regular font tries the SDF asset, then the plain font, then each
        /// listed OS font at size 13 in order, and logs a warning if none are found.
        /// </summary>
        void ApplyKoreanFont() {
            var resRegular = Resources.Load<Font>("fonts/Pretendard-Regular");
            var resBold = Resources.Load<Font>("fonts/Pretendard-Bold");
            var sdfRegular = Resources.Load<UnityEngine.TextCore.Text.FontAsset>("fonts/Pretendard-Regular SDF");
            var sdfBold = Resources.Load<UnityEngine.TextCore.Text.FontAsset>("fonts/Pretendard-Bold SDF");
            if (sdfBold != null) BoldFont = new StyleFontDefinition(FontDefinition.FromSDFFont(sdfBold));
            else if (resBold != null) BoldFont = new StyleFontDefinition(FontDefinition.FromFont(resBold));
            FontFeaturesOffSoon();
            if (sdfRegular != null) {
                _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(sdfRegular));
                return;
            }
            if (resRegular != null) {
                _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(resRegular));
                return;
            }
            foreach (var name in new[] { "Malgun Gothic", "맑은 고딕", "Gulim", "돋움", "Arial Unicode MS" }) {
                var f = Font.CreateDynamicFontFromOSFont(name, 13);
                if (f != null) {
                    _root.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(f));
                    return;
                }
            }
            Debug.LogWarning("[TalleNo] 한글 폰트를 찾지 못했습니다. 글자가 안 보일 수 있습니다.");
        }
    }
}
