/*
 * Builds the chat-window rows for announcements and system notices, and runs the client update
 * flow. CheckVersion compares the server's version with this client's own "2.0.306" and stops
 * chat. ShowUpdateSheet then offers either an update button or a download link. StartUpdateNow
 * freezes the screen and starts DoUpdate, which downloads patch zips, hands the newest one to an
 * external launcher and quits. The file also holds admin slash-commands, profile inspection
 * requests and their replies, the avatar picker, and the pet summary strip. Shared state
 * (_updating, _updVer, _updChain, _updStarted, _frozen, _freeze) keeps the update steps from
 * running twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using TalleNo.Core;
using TalleNo.Net;
using UIElements = UnityEngine.UIElements;

namespace TalleNo.App {

    public partial class ChatWindowUI : MonoBehaviour {

        /// <summary>
        /// Renders a title-earned announcement whose border colour follows the tier. The tier is
        /// clamped to 0..5 before indexing TierNames, so an out-of-range tier shows the nearest end
        /// name. Clicking the row goes to ItemCardClick with the shout's item.
        /// </summary>
        void TitleShoutRow(Shout sh) {
            var box = new UIElements.VisualElement();
            box.AddToClassList("shout");
            box.AddToClassList("shout-rare");
            Color tc = TierColor(sh.tier);
            // A single chained assignment gives all four border sides the same tier colour.
            box.style.borderTopColor = box.style.borderBottomColor = box.style.borderLeftColor = box.style.borderRightColor = tc;
            var col = new UIElements.VisualElement();
            col.AddToClassList("shout-col");
            var head = new UIElements.VisualElement();
            head.style.flexDirection = UIElements.FlexDirection.Row;
            head.style.alignItems = UIElements.Align.Center;
            head.style.flexWrap = UIElements.Wrap.Wrap;
            var hms = new UIElements.Label($"{sh.name} 님이 ");
            hms.AddToClassList("shout-head");
            head.Add(hms);
            head.Add(TitleTag(sh.title, sh.tier, nameMuted: false, bracket: true));
            var hme = new UIElements.Label(" 칭호 획득!");
            hme.AddToClassList("shout-head");
            head.Add(hme);
            col.Add(head);
            var sub = new UIElements.Label($"{TierNames[Mathf.Clamp(sh.tier, 0, 5)]} 등급 칭호");
            sub.AddToClassList("shout-sub");
            col.Add(sub);
            box.Add(col);
            AddCheer(box, sh, disabled: false);
            ItemCardClick(box, sh.item, sh.plus);
            // Every row pushed into _talkRows in this file clears _lastTalkSender first.
            _lastTalkSender = null;
            Push(_talkRows, box);
        }

        /// <summary>
        /// Renders a hot-time row: a positive mult announces the multiplier, and zero or less
        /// announces the end. It also copies mult and until into the shared status state before
        /// refreshing it.
        /// </summary>
        void HotRow(Shout sh) {
            var box = new UIElements.VisualElement();
            box.AddToClassList("shout");
            box.AddToClassList(sh.mult > 0 ? "shout-hot" : "shout-fail");
            var col = new UIElements.VisualElement();
            col.AddToClassList("shout-col");
            // The "0.#" format drops a trailing zero, so 2 prints as "×2" and 1.5 as "×1.5".
            var head = new UIElements.Label(sh.mult > 0 ? $"[핫타임] 채굴 골드 ×{sh.mult:0.#}!" : "[핫타임] 핫타임이 끝났습니다");
            head.AddToClassList("shout-head");
            col.Add(head);
            if (sh.mult > 0) {
                // The end time uses the ko-KR culture, so "tt" becomes the Korean AM/PM marker
                // before the hour.
                var sub = new UIElements.Label($"{MsgTime(sh.until).ToString("tt h:mm", new System.Globalization.CultureInfo("ko-KR"))} 까지 · 접속 중에만");
                sub.AddToClassList("shout-sub");
                col.Add(sub);
            }
            box.Add(col);
            _lastTalkSender = null;
            Push(_talkRows, box);
            // The hot-time state is created lazily, so the first hot shout also works when no
            // HotInfo exists yet.
            if (_s.hot == null) _s.hot = new HotInfo();
            _s.hot.mult = sh.mult; _s.hot.until = sh.until;
            RefreshStatus();
        }

        void TalkSys(string text) { var l = new UIElements.Label(text); l.AddToClassList("sys"); _lastTalkSender = null; Push(_talkRows, l); }

        // 서버가 밝힌 버전이 이 클라이언트와 다르면 채팅을 멈추고 업데이트 시트를 띄웁니다.
        void CheckVersion(string serverVersion, string[] chain) {
            // Empty or "0.0.0" means the server gave no usable version, so nothing is checked.
            if (string.IsNullOrEmpty(serverVersion) || serverVersion == "0.0.0") return;
            if (serverVersion == "2.0.306") return;
            // Once an update is under way or a target version is recorded, later version reports
            // are ignored, so the sheet opens at most once.
            if (_updating || !string.IsNullOrEmpty(_updVer)) return;
            _updating = true; _updVer = serverVersion; _updChain = chain; _frozen = true;
            _chat.Stop();
            ShowUpdateSheet(serverVersion, chain);
        }

        // ---- 동결 — 업데이트 중에는 화면 전체를 잠급니다 ----
        // 루트 맨 앞에 덮고, 어떤 클릭도 밑으로 내려보내지 않습니다. quit이면 종료 단추를 둡니다.
        void Freeze(string big, string small, bool quit = false) {
            // Any earlier overlay is removed first, so only one freeze layer exists at a time.
            _freeze?.RemoveFromHierarchy();
            var f = new UIElements.VisualElement();
            f.AddToClassList("freeze");
            // Clicks that land on the overlay are stopped here so they never reach the UI
            // underneath.
            f.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            // 단추가 아닌 곳의 누름은 트리클다운 단계에서 막습니다
            f.RegisterCallback<PointerDownEvent>(e => {
                var et = e.target as UIElements.VisualElement;
                if (et is UIElements.Button || et?.GetFirstAncestorOfType<UIElements.Button>() != null) return;
                e.StopPropagation();
            }, TrickleDown.TrickleDown);
            var bj = new UIElements.Label(big);
            bj.AddToClassList("freeze-big");
            f.Add(bj);
            var w = new UIElements.Label(small);
            w.AddToClassList("freeze-small");
            f.Add(w);
            _freeze = f;
            // Added last to the root, so it draws above everything added before it.
            _root.Add(f);
            if (quit) FreezeQuitButton();
        }

        /// <summary>
        /// Changes the overlay text in place, or builds the overlay if none exists. The first label
        /// found is the big line and the second is the small one, matching the order Freeze adds
        /// them.
        /// </summary>
        void FreezeText(string big, string small, bool quit = false) {
            if (_freeze == null) { Freeze(big, small, quit); return; }
            var labs = _freeze.Query<UIElements.Label>().ToList();
            if (labs.Count > 0) labs[0].text = big;
            if (labs.Count > 1) labs[1].text = small;
            if (quit) FreezeQuitButton();
        }

        void FreezeQuitButton() {
            // The lookup by the "freeze-quit" class makes repeated calls add only one quit button.
            if (_freeze == null || _freeze.Q<UIElements.Button>(null, "freeze-quit") != null) return;
            var gj = new UIElements.Button(QuitForReal) { text = "게임 종료" };
            gj.AddToClassList("freeze-quit");
            _freeze.Add(gj);
        }

        // 업데이트 단추 — 런처로 보내고 게임을 닫으며, 런처는 닫힌 게임을 기다렸다가 새 버전으로 다시 엽니다
        void StartUpdateNow() {
            // The _updStarted guard keeps a double press from starting two downloads. It also
            // needs a target version from CheckVersion.
            if (_updStarted || string.IsNullOrEmpty(_updVer)) return;
            _updStarted = true; _frozen = true;
            _chat.Stop();
            // The version and chain are copied into locals before the current sheet is closed and
            // replaced by a progress sheet.
            string v = _updVer; string[] chain = _updChain;
            CloseSheet();
            OpenSheet($"업데이트 2.0.306 → {v}", null);
            var note = new UIElements.Label("바뀐 파일만 받습니다. 받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            note.AddToClassList("sheet-note");
            _sheetBody.Add(note);
            Freeze($"새 버전 {v} 으로 업데이트하는 중…", "받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            StartCoroutine(DoUpdate(v, chain));
        }

        void ShowUpdateSheet(string serverVersion, string[] chain) {
            OpenSheet("업데이트가 감지되었습니다", null);
            // The automatic path works only when the server's chain lists this client's version;
            // patches are then applied from that point onward.
            bool chain_ok = chain != null && System.Array.IndexOf(chain, "2.0.306") >= 0;
            var note = new UIElements.Label($"2.0.306  →  {serverVersion}");
            note.AddToClassList("sheet-note");
            _sheetBody.Add(note);
            if (!chain_ok) {
                // 이어 받을 조각이 없습니다 — 새 설치본을 내려받게 띄우고, 시트는 접지 않습니다
                var n2 = new UIElements.Label("이 설치본은 너무 오래되어 자동으로 따라갈 수 없습니다. 새 설치본을 받아 다시 풀어주세요.");
                n2.AddToClassList("sheet-note");
                _sheetBody.Add(n2);
                _sheetBody.Add(Row("내려받는 곳 열기", ChatClient.HttpUrl + "/download", "열기",
                    () => Application.OpenURL(ChatClient.HttpUrl + "/download"), true));
                // After 50 ms, an existing freeze overlay is pushed behind the sheet so the
                // download link can still be clicked.
                _root.schedule.Execute(() => { if (_freeze != null) { _freeze.SendToBack(); _sheet.BringToFront(); } }).ExecuteLater(50);
                return;
            }
            var n = new UIElements.Label("바뀐 파일만 받습니다. 받고 나면 게임이 잠깐 닫혔다가 새 버전으로 다시 열립니다.");
            n.AddToClassList("sheet-note");
            _sheetBody.Add(n);
            // The button calls StartUpdateNow, which does the actual work.
            var btn = new UIElements.Button(StartUpdateNow) { text = "업데이트" };
            btn.AddToClassList("upd-go");
            _sheetBody.Add(btn);
        }

        // 바뀐 파일만 받아 두고 런처를 부른 뒤 게임을 닫습니다. 받지 못하면 15초 뒤에 다시 받습니다.
        System.Collections.IEnumerator DoUpdate(string serverVersion, string[] chain) {
            _updating = true;
            OnlyMe("업데이트를 받는 중입니다…");
            // Collects every chain entry after this client's version. For example, the chain
            // {"2.0.305","2.0.306","2.0.307","2.0.308"} gives {"2.0.307","2.0.308"}.
            var vers = new List<string>();
            if (chain != null) {
                int k = System.Array.IndexOf(chain, "2.0.306");
                if (k >= 0) for (int i = k + 1; i < chain.Length; i++) vers.Add(chain[i]);
            }
            // With no usable chain, the server's reported version is the only patch requested.
            if (vers.Count == 0) vers.Add(serverVersion);
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "talleno-update");
            System.IO.Directory.CreateDirectory(dir);
            var saved = new List<string>();
            foreach (var v in vers) {
                using (var req = UnityEngine.Networking.UnityWebRequest.Get(ChatClient.PatchUrl(v))) {
                    // Patches download one at a time in chain order, each inside its own using
                    // block.
                    yield return req.SendWebRequest();
                    if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) {
                        OnlyMe("업데이트를 받지 못했습니다: " + req.error + "\n15초 뒤에 다시 받습니다.");
                        FreezeText("업데이트를 받지 못했습니다", req.error + "\n15초 뒤에 다시 받습니다. 게임을 껐다 켜도 런처가 받습니다.");
                        // Realtime wait, so the 15 seconds pass even if Time.timeScale is changed.
                        yield return new WaitForSecondsRealtime(15f);
                        // The retry starts a fresh coroutine that downloads the whole list again
                        // from the first patch, and this one ends.
                        StartCoroutine(DoUpdate(serverVersion, chain));
                        yield break;
                    }
                    // Invalid file-name characters are removed from the version by splitting on
                    // them and joining the pieces. A null version becomes an empty name part.
                    string p = System.IO.Path.Combine(dir, "talleno-" + string.Concat((v ?? "").Split(System.IO.Path.GetInvalidFileNameChars())) + ".zip");
                    System.IO.File.WriteAllBytes(p, req.downloadHandler.data);
                    saved.Add(p);
                }
            }
            // 출시용 런처(광산 채팅방.exe, 게임과 같은 자리)를 찾아 부른 뒤 게임을 닫습니다. 런처가 교체·재실행을 맡습니다.
            string data = System.IO.Path.GetDirectoryName(Application.dataPath);
            string launcher = null;
            string up = System.IO.Path.GetDirectoryName(data);
            string[] cands = { up != null ? System.IO.Path.Combine(up, "TALLENO.exe") : null,
                System.IO.Path.Combine(data, "TALLENO.exe"),
                System.IO.Path.Combine(data, "광산 채팅방.exe"), System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "광산 채팅방.exe") };
            foreach (var c in cands) if (c != null && System.IO.File.Exists(c)) { launcher = c; break; }
            if (launcher == null) {
                OnlyMe($"런처를 찾지 못했습니다 ({data}). 게임을 껐다 켜주세요.");
                // With no launcher found, the overlay keeps the game locked but adds a quit button
                // so the player can leave.
                FreezeText("런처를 찾지 못했습니다", data + "\n게임 폴더의 'TALLENO.exe' 를 직접 실행하면 업데이트됩니다.", quit: true);
                yield break;
            }
            // 런처의 .new가 올라와 있으면 먼저 자리바꿈합니다.
            try {
                // If a pending "<launcher>.new" exists, the current launcher becomes ".old"
                // (replacing any earlier one) and the new file takes its name. Errors here are
                // swallowed, and whatever sits at the launcher path is started next.
                string pend = launcher + ".new";
                if (System.IO.File.Exists(pend)) {
                    string oldp = launcher + ".old";
                    if (System.IO.File.Exists(oldp)) System.IO.File.Delete(oldp);
                    System.IO.File.Move(launcher, oldp);
                    System.IO.File.Move(pend, launcher);
                }
            } catch (System.Exception) { }
            // 받아 둔 조각 중 마지막 하나를 런처에 넘깁니다.
            try {
                // Only the last downloaded zip is passed with -apply-update. The path is quoted so
                // spaces in the temp path survive as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = launcher, Arguments = "-apply-update \"" + saved[saved.Count - 1] + "\"",
                    WorkingDirectory = System.IO.Path.GetDirectoryName(launcher), UseShellExecute = false });
            } catch (System.Exception ex) {
                OnlyMe("런처를 실행하지 못했습니다: " + ex.Message);
                FreezeText("런처를 실행하지 못했습니다", ex.Message + "\n게임 폴더의 'TALLENO.exe' 를 직접 실행하면 업데이트됩니다.", quit: true);
                yield break;
            }
            // The game waits one frame after starting the launcher, then quits.
            yield return null;          // 한 프레임 뒤에 게임을 닫습니다
            QuitForReal();
        }

        void ShowMaintenance(string reason) {
            // The chat backoff is reapplied on every maintenance notice. The message itself shows
            // only the first time, since _inMaintenance is only set here.
            _chat.Backoff(60);
            if (_inMaintenance) return;
            _inMaintenance = true;
            OnlyMe("서버 점검 중입니다." + (string.IsNullOrEmpty(reason) ? "" : "\n" + reason) + "\n채굴은 계속됩니다. 점검이 끝나면 채팅이 다시 열립니다.");
        }

        // ---- 운영 ----
        void RunCommand(string line) {
            // 명령과 그 답은 이 창에만 보입니다.
            var parts = line.Substring(1).Split(new[] { ' ' }, 2);
            // The first character is dropped and the rest is split at the first space only. So
            // "/뮤트 abc def" gives cmd "뮤트" and arg "abc def".
            string cmd = parts[0].Trim();
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (cmd) {
                case "도움말": case "?":
                    OnlyMe("쓸 수 있는 명령\n/공지 <문구> — 모두에게 알림\n/신고목록 — 최근 신고 20건\n/뮤트 <유저명> — 10분 동안 말 막기\n/추방 <유저명> — 60분 동안 못 들어오게\n/운영자 <비밀번호> — 운영자로 등록\n명령과 그 답은 친 사람에게만 보입니다.\n베타 3.0.0");
                    return;
                case "운영자":
                    if (arg.Length == 0) { OnlyMe("비밀번호를 같이 적어주세요. /운영자 <비밀번호>"); return; }
                    _chat.Admin("운영자", arg);
                    // The echo is masked: a 20-character password shows as 12 asterisks, and a
                    // 5-character one as 5.
                    OnlyMe("/운영자 " + new string('*', Mathf.Min(arg.Length, 12)));   // 비밀번호는 되돌아보지 않습니다
                    return;
                case "공지": case "신고목록": case "뮤트": case "추방":
                    // 신고목록 is the only admin command here allowed without an argument.
                    if (cmd != "신고목록" && arg.Length == 0) { OnlyMe($"무엇을/누구를 적어주세요. /{cmd} <값>"); return; }
                    _chat.Admin(cmd, arg);
                    OnlyMe(line);
                    return;
                default:
                    OnlyMe("모르는 명령입니다. /도움말 을 쳐보세요."); return;
            }
        }

        void OnlyMe(string text) {
            // 이 창에만 나타납니다
            var l = new UIElements.Label(text);
            l.AddToClassList("sys"); l.AddToClassList("sys-only");
            _lastTalkSender = null; Push(_talkRows, l);
        }

        // ---------- 상대 소지품 ----------
        void OpenProfile(string name) {
            // Resets every cached profile field, draws a placeholder with no equipment, then asks
            // the server. ShowInspect later fills in the reply.
            if (string.IsNullOrEmpty(name)) return;
            _profileAvatar = 0; _profileTitle = null; _profileTier = 0; _profileStats = null;
            _profileOnline = 0; _profilePets = null;      // 부르는 중 — 응답이 오면 다시 그립니다
            DrawProfile(name, null);
            _chat.Inspect(name);
        }
        void ShowInspect(string name, EquipSlotEntry[] worn, int avatar = 0, string title = null, int tt = 0, InspectStats stats = null, bool online = false, InspectPet[] pets = null) {
            // Replies are dropped unless the profile sheet is still open for the same name. This
            // discards late answers for a profile the user has already left.
            if (string.IsNullOrEmpty(name) || _sheetTitleText != "프로필" || _profileName != name) return;
            _profileAvatar = avatar;
            _profileTitle = title;
            _profileTier = tt;
            _profileStats = stats;
            // 0 is the unset value written by OpenProfile, so the three states are loading, online
            // and offline.
            _profileOnline = online ? 1 : 2;        // 1:온라인 2:오프라인
            _profilePets = pets;                    // 상대가 대표해 둔 펫
            DrawProfile(name, worn);
        }

        // 프로필 사진 고르기
        void OpenAvatarPop() {
            var pop = NewPop(); pop.AddToClassList("confirm"); pop.style.width = 312f;
            // Cells and section titles are built by AvatarPickScope: a cell picks that avatar, a locked one
            // only says it is for sponsors.
            var picks = new AvatarPickScope { ui = this, pop = pop };
            var pt = new UIElements.Label("프로필 사진"); pt.AddToClassList("item-name"); pop.Add(pt);
            // SponsorNow is read once; it decides which sponsor cells are locked and which note
            // text is shown.
            bool sp = SponsorNow;
            var grid = new UIElements.VisualElement();
            grid.AddToClassList("avatar-grid");
            // The nine basic avatars, numbered 1 to 9, are always shown unlocked.
            for (int i = 1; i < 10; i++) grid.Add(picks.AvatarCell(i, false));
            pop.Add(grid);
            // 스페셜 — 보유 중인 것만 보입니다
            var gotSp = new List<int>();
            // Special avatars appear only when their id is in the owned list. A null list shows
            // none and skips the section.
            if (_s.avatarOwned != null) foreach (int si in AvatarFx.Special) if (Array.IndexOf(_s.avatarOwned, si) >= 0) gotSp.Add(si);
            if (gotSp.Count > 0) {
                picks.AddSection("스페셜");
                var spg = new UIElements.VisualElement();
                spg.AddToClassList("avatar-grid"); spg.AddToClassList("avatar-grid-4");
                foreach (int v in gotSp) spg.Add(picks.AvatarCell(v, false));
                pop.Add(spg);
            }
            picks.AddSection("후원자 전용");
            var spgr = new UIElements.VisualElement();
            spgr.AddToClassList("avatar-grid"); spgr.AddToClassList("avatar-grid-4");
            // Sponsor avatars are always listed, but are locked when the player is not currently a
            // sponsor.
            foreach (int v in AvatarFx.Sponsor) spgr.Add(picks.AvatarCell(v, !sp));
            pop.Add(spgr);
            var noSp = new UIElements.Label(sp ? "후원자 전용 프로필 · " + MsgTime(_s.sponsorUntil).ToString("M/d") + " 까지" : "후원자 전용 프로필이에요");
            noSp.AddToClassList("avatar-sp-note"); pop.Add(noSp);
            var btns = new UIElements.VisualElement();
            btns.AddToClassList("confirm-btns"); btns.style.marginTop = 6;
            var cl = PopButton("닫기", ClosePop); cl.AddToClassList("confirm-no"); btns.Add(cl);
            pop.Add(btns);
            CenterOnRoot(pop);
        }

        /// <summary>
        /// Builds the pet summary section. It shows a large card for the first pet marked rep, then
        /// a grid of small chips for the other pets whose effect is above zero. Pets with no effect
        /// and no rep flag are counted nowhere and not drawn.
        /// </summary>
        UIElements.VisualElement PetStrip(List<(string key, string name, int rarity, int star, string part, string unit, float eff, bool rep, string id)> pets, Action<string> onTapPet, string title = "펫", bool header = true) {
            var sec = new UIElements.VisualElement();
            sec.AddToClassList("pet-sec");
            if (!header) sec.style.marginTop = 0;
            var head = new UIElements.VisualElement();
            head.style.flexDirection = UIElements.FlexDirection.Row;
            head.style.alignItems = UIElements.Align.Center;
            // With header false the header row is still built but hidden, so the count label
            // exists without being shown.
            if (!header) head.style.display = UIElements.DisplayStyle.None;
            var ph = new UIElements.Label(title);
            ph.AddToClassList("inv2-sec-t");
            head.Add(ph);
            // 가운데 빈 띠 — 이름은 왼쪽에, 수는 오른쪽에
            var spAll = new UIElements.VisualElement();
            spAll.style.flexGrow = 1;
            head.Add(spAll);
            // The count covers only pets with a positive effect, the representative included.
            int en = pets.FindAll(x => x.eff > 0f).Count;
            var cnt = new UIElements.Label(title == "보유 효과" ? en + "종" : "보유 효과 " + en + "종");
            cnt.AddToClassList("pet-strip-cnt"); head.Add(cnt);
            sec.Add(head);
            var card = new UIElements.VisualElement();
            card.AddToClassList("pet-card");
            // FindIndex takes the first rep pet, so if several are flagged only the first gets the
            // big card.
            int ri = pets.FindIndex(x => x.rep);
            if (ri >= 0) {
                var p = pets[ri];
                var rc = TalleNo.Core.Rarities.Color(PetRar(p.rarity));
                var rep = new UIElements.VisualElement();
                rep.AddToClassList("pet-card-rep");
                var cir = new UIElements.VisualElement();
                cir.AddToClassList("pet-card-ring");
                cir.style.borderTopColor = cir.style.borderRightColor = cir.style.borderBottomColor = cir.style.borderLeftColor = rc;
                // Pictures ignore picking so clicks fall through to the card, which owns the tap
                // handler.
                var pc = PetPic(p.key, p.rarity, 38f); pc.pickingMode = PickingMode.Ignore; cir.Add(pc);
                rep.Add(cir);
                var rb = new UIElements.VisualElement();
                rb.style.marginLeft = 10; rb.style.flexShrink = 1; rb.style.flexGrow = 1;
                var rl = new UIElements.VisualElement();
                rl.style.flexDirection = UIElements.FlexDirection.Row; rl.style.alignItems = UIElements.Align.Center;
                var rn = new UIElements.Label(p.name); rn.AddToClassList("pet-card-name");
                NameColor(rn, PetRar(p.rarity)); rl.Add(rn);
                var ch = new UIElements.Label("대표"); ch.AddToClassList("pet-card-chip");
                RarityBg(ch, PetRar(p.rarity)); rl.Add(ch);
                rb.Add(rl);
                // Rarity is clamped to 0..7 for the name table. An effect of zero or less shows
                // "꺼짐" instead of a green bonus.
                var us = new UIElements.Label(PetRarNames[Mathf.Clamp(p.rarity, 0, 7)] + " · Lv." + p.star + " · " + p.part +
                    (p.eff > 0f ? $" <color=#1f8a4c><b>+{p.eff:0.#}{p.unit}</b></color>" : " 꺼짐"));
                us.AddToClassList("pet-card-sub");
                rb.Add(us);
                rep.Add(rb);
                // The id is copied into a local before the lambda captures it, and StopPropagation
                // keeps the tap from reaching parent click handlers.
                if (onTapPet != null) { var nm = p.id; rep.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); onTapPet(nm); }); rep.AddToClassList("pet-card-tap"); }
                card.Add(rep);
            }
            var grid = new UIElements.VisualElement();
            grid.AddToClassList("pet-card-grid");
            foreach (var it in pets) {
                var p2 = it; if (p2.rep || p2.eff <= 0f) continue;
                var ch = new UIElements.VisualElement(); ch.AddToClassList("pet-card-it");
                var sp = PetPic(p2.key, p2.rarity, 20f); sp.pickingMode = PickingMode.Ignore; sp.style.flexShrink = 0; ch.Add(sp);
                var k = new UIElements.Label(p2.part); k.AddToClassList("pet-card-k"); ch.Add(k);
                var v = new UIElements.Label("+" + p2.eff.ToString("0.#") + p2.unit); v.AddToClassList("pet-card-v"); ch.Add(v);
                _tip.Attach(ch, p2.name + " — " + p2.part + " +" + p2.eff.ToString("0.#") + p2.unit);
                if (onTapPet != null) { var nm2 = p2.id; ch.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); onTapPet(nm2); }); ch.AddToClassList("pet-card-tap"); }
                grid.Add(ch);
            }
            // The grid is attached only when at least one chip was added.
            if (grid.childCount > 0) card.Add(grid);
            sec.Add(card);
            return sec;
        }
    }
}
