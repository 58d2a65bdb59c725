/*
 * Starts the game after finding its executable either beside the launcher or in a Game subfolder,
 * and moves a flat install into that subfolder when no game from that folder is running. Main runs
 * the steps in a fixed order: find the game, swap in a pending launcher, migrate, then either
 * finish a handed-off update or check the server, clean up leftovers, and launch. An update reads
 * the installed version, fetches a state document that lists the version chain, and downloads one
 * zip for each missing version. Each zip holds whole files and binary deltas, and the deltas are
 * hash-checked before anything is copied into place.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;

static class Launcher
{
    const string ExeName = "TalleNo.exe";
    const string VersionFile = "version.txt";

    const string LauncherName = "TALLENO.exe";
    const string LegacyName = "광산 채팅방.exe";

    const string GameSub = "Game";
    const string LiveUrl = "https://live.example";

    /// <summary>
    /// This is resolved once by the type initializer, before Main runs, and Get and GetBytes add
    /// every request path to it.
    /// </summary>
    static readonly string Server = ReadServer();
    /// <summary>
    /// These are the top-level entries that Migrate moves into the Game folder; ExeName is appended
    /// there, so it is not listed here.
    /// </summary>
    static readonly string[] GameItems = {
        "TalleNo_Data", "MonoBleedingEdge", "D3D12", "UnityPlayer.dll", "dstorage.dll",
        "dstoragecore.dll", "UnityCrashHandler64.exe", "baselib.dll", "version.txt", "server.txt",
        "removed.txt", "광산 채팅방_BurstDebugInformation_DoNotShip"
    };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(IntPtr h, string text, string caption, uint type);
    const uint MB_ICONERROR = 0x10, MB_ICONINFO = 0x40;

    static bool IsLauncherName(string n) { return string.Equals(n, LauncherName, StringComparison.OrdinalIgnoreCase) || string.Equals(n, LegacyName, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Reads server.txt beside the launcher, or from the Game subfolder if none is there. Blank
    /// lines and lines starting with # are skipped, and the first line starting with http wins.
    /// Trailing slashes are removed so that paths like /state append cleanly. A read error or a
    /// file with no such line gives LiveUrl.
    /// </summary>
    static string ReadServer()
    {
        try
        {
            var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt");
            if (!File.Exists(p)) p = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GameSub), "server.txt");
            if (File.Exists(p))
                foreach (var line in File.ReadAllLines(p))
                {
                    var t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("http")) return MapLegacy(t.TrimEnd('/'));
                }
        } catch { }
        return LiveUrl;
    }

    // 예전 주소로 깔린 설치본도 업데이트를 받을 수 있도록 지금 주소로 바꿔 준다
    static string MapLegacy(string u)
    {
        // Matching is a substring test after the scheme's double slash, so the rest of the URL
        // doesn't matter; any other URL is returned unchanged.
        if (u.Contains("//old-chat-test.")) return "https://test.example";
        if (u.Contains("//old-chat.")) return LiveUrl;
        return u;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // The executable's own path is used rather than the working directory, so a shortcut that
        // starts in another folder still finds the game.
        var launcherDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        var exe = FindGame(launcherDir);
        if (exe == null)
        {
            Fail("TalleNo.exe 을 찾지 못했습니다.\n런처를 게임 폴더 안에 두어야 합니다.\n\n찾아본 곳: " + launcherDir);
            return 1;
        }

        var gameDir = Path.GetDirectoryName(exe);
        // Runs before any update, so a launcher staged as .new by an earlier Apply replaces this
        // file now. This process keeps running, and the new copy takes effect from the next
        // launch.
        SwapSelfIfPending();

        // Migration happens only for a flat layout, with the game beside the launcher, and only
        // when no game from that folder is running. After a successful move the game is looked up
        // again, this time under Game.
        if (string.Equals(Path.GetDirectoryName(exe), launcherDir, StringComparison.OrdinalIgnoreCase)
            && !IsGameRunning(launcherDir) && Migrate(launcherDir))
        {
            var moved = FindGame(launcherDir);
            if (moved != null) { exe = moved; gameDir = Path.GetDirectoryName(exe); }
        }

        // -apply-update 로 넘어온 실행은 게임이 완전히 닫힌 뒤 업데이트를 마치고 바로 게임을 켠다
        var hand = Array.IndexOf(args, "-apply-update");
        // For example, args "-apply-update x.zip" give hand 0 and the path args[1]. A trailing
        // -apply-update with no path falls through to the normal branch.
        if (hand >= 0 && hand + 1 < args.Length) {
            // A failed handoff returns without launching the game; -no-update skips the server
            // check.
            if (!ApplyHandoff(gameDir, args[hand + 1])) return 1;
        } else if (Array.IndexOf(args, "-no-update") < 0) {
            TryUpdate(gameDir);
        }
        // Runs after updating, so a removed.txt delivered by a patch just applied takes effect on
        // this start.
        Cleanup(gameDir);
        if (!Start(exe)) return 1;
        return 0;
    }

    /// <summary>
    /// Moves each listed item from dir into dir\Game and records every move. Any failure, including
    /// an item already present at the destination, undoes the finished moves in reverse order and
    /// returns false, which leaves the flat layout untouched. Failures in the launcher-copy step
    /// below are ignored, and the method still returns true.
    /// </summary>
    static bool Migrate(string dir)
    {
        var game = Path.Combine(dir, GameSub);
        var moved = new System.Collections.Generic.List<string[]>();
        try
        {
            Directory.CreateDirectory(game);
            var items = new System.Collections.Generic.List<string>(GameItems);
            items.Add(ExeName);
            foreach (var name in items)
            {
                var src = Path.Combine(dir, name);
                var dst = Path.Combine(game, name);
                var isDir = Directory.Exists(src);
                var isFile = File.Exists(src);
                // Absent items are skipped, so an install missing some entries still migrates what
                // it has.
                if (!isDir && !isFile) continue;
                if (Directory.Exists(dst) || File.Exists(dst))
                    throw new IOException(name + " 이(가) Game 폴더에 이미 있습니다");
                if (isDir) Directory.Move(src, dst);
                else File.Move(src, dst);
                moved.Add(new[] { src, dst });
            }
        }
        catch
        {
            // 반쯤 옮겨진 게임은 어느 쪽에 있는지 알 수 없다 — 다 되돌려 이전까지 그대로 둔다
            for (var i = moved.Count - 1; i >= 0; i--)
                try { if (Directory.Exists(moved[i][1])) Directory.Move(moved[i][1], moved[i][0]); else File.Move(moved[i][1], moved[i][0]); } catch { }
            return false;
        }

        // 런처를 TALLENO.exe 로 복사하고, 기존 이름(광산 채팅방)으로 실행됐다면 그 파일은 .old 로 치운다
        try
        {
            var self = Process.GetCurrentProcess().MainModule.FileName;
            var want = Path.Combine(dir, LauncherName);
            if (!string.Equals(self, want, StringComparison.OrdinalIgnoreCase)) {
                File.Copy(self, want, true);
                if (string.Equals(Path.GetFileName(self), LegacyName, StringComparison.OrdinalIgnoreCase)) {
                    // The running executable is renamed rather than deleted, and Cleanup removes
                    // this .old file on a later start.
                    var aside = self + ".old";
                    if (File.Exists(aside)) File.Delete(aside);
                    File.Move(self, aside);
                    Note("TALLENO 으로 이름이 바뀌었습니다.\n\n이제 폴더의 TALLENO.exe 로 실행하세요. 게임 파일은 Game 폴더로 정리했습니다.\n(바탕화면 바로가기를 만들어 두셨다면 TALLENO.exe 로 다시 만들어 주세요)");
                }
            }
        } catch { }
        return true;
    }

    /// <summary>
    /// Deletes leftovers from self-swaps and migration, then deletes the relative paths listed in
    /// gameDir\removed.txt. Every failure is swallowed so that launching continues.
    /// </summary>
    static void Cleanup(string gameDir)
    {
        var self = Process.GetCurrentProcess().MainModule.FileName;
        var dir = Path.GetDirectoryName(self);
        try
        {
            var aside = self + ".old";
            if (File.Exists(aside)) File.Delete(aside);
        }
        catch { }
        foreach (var p in new[] { Path.Combine(dir, "광산 채팅방.exe.old"), Path.Combine(dir, "광산 채팅방.exe.new"), Path.Combine(gameDir, LegacyName), Path.Combine(gameDir, LauncherName) })
        {
            if (string.Equals(p, self, StringComparison.OrdinalIgnoreCase)) continue;
            // In a flat layout gameDir equals the launcher's folder, so the two Game-side entries
            // name launchers in that folder. This check keeps them from being deleted.
            if (string.Equals(Path.GetDirectoryName(p), dir, StringComparison.OrdinalIgnoreCase) && IsLauncherName(Path.GetFileName(p))) continue;
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
        try
        {
            var manifest = Path.Combine(gameDir, "removed.txt");
            if (!File.Exists(manifest)) return;
            var sep = Path.DirectorySeparatorChar;
            // A trailing separator is added so that a sibling folder such as Game2 fails the
            // StartsWith test against Game.
            var rootFull = Path.GetFullPath(gameDir).TrimEnd(sep) + sep;
            foreach (var raw in File.ReadAllLines(manifest))
            {
                var rel = raw.Trim();
                if (rel.Length == 0 || rel.StartsWith("#") || rel.Contains("..") || rel.Contains(":")) continue;
                string full;
                try { full = Path.GetFullPath(Path.Combine(rootFull, rel.Replace('/', sep).Replace('\\', sep))); } catch { continue; }
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                var name = Path.GetFileName(full);
                if (string.Equals(full, self, StringComparison.OrdinalIgnoreCase)) continue;
                // These protected names are skipped at any depth, not only at the root.
                if (string.Equals(name, ExeName, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, VersionFile, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, "server.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, "removed.txt", StringComparison.OrdinalIgnoreCase)) continue;
                try { if (File.Exists(full)) File.Delete(full); } catch { continue; }
                // Walks upward from the deleted file's folder and removes each folder that is now
                // empty, stopping at the first non-empty one. The length test keeps gameDir itself
                // from being removed. For example, deleting a\b\c.dat removes b, then a, if both
                // are left empty.
                for (var d = Path.GetDirectoryName(full);
                    d != null && (d + sep).Length > rootFull.Length && (d + sep).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
                    d = Path.GetDirectoryName(d))
                {
                    try { if (!Directory.Exists(d) || Directory.GetFileSystemEntries(d).Length > 0) break; Directory.Delete(d); } catch { break; }
                }
            }
        }
        catch { }
    }

    static bool Start(string exe)
    {
        // The game is started directly rather than through the shell, with its own folder as the
        // working directory.
        var psi = new ProcessStartInfo(exe);
        psi.WorkingDirectory = Path.GetDirectoryName(exe);
        psi.Arguments = "-popupwindow";
        psi.UseShellExecute = false;
        try { Process.Start(psi); return true; }
        catch (Exception e) { Fail("게임을 실행하지 못했습니다.\n\n" + e.Message); return false; }
    }

    /// <summary>
    /// Any unexpected exception is swallowed so that the game still launches, but a generic Apply
    /// failure ends the process. With no version file, the update is skipped.
    /// </summary>
    static void TryUpdate(string gameDir)
    {
        try
        {
            var current = ReadVersion(gameDir);
            if (current == null) return;

            var state = Get(Server + "/state?lv=2");
            if (state == null) return;
            var latest = Json(state, "version");
            // Versions are compared as exact strings, so any difference from the server's value
            // starts an update.
            if (string.IsNullOrEmpty(latest) || latest == current) return;

            var chain = JsonArray(state, "chain");
            var i = Array.IndexOf(chain, current);
            // For example, with chain [1.0,1.1,1.2] and current 1.0, the patches needed are
            // [1.1,1.2]. If current is not in the chain at all, a single patch named latest is
            // fetched.
            string[] need = i >= 0 ? Slice(chain, i + 1) : new[] { latest };

            foreach (var v in need)
            {
                var zip = GetBytes(Server + "/patch/" + v);
                // Any download failure, not only a missing patch, ends the loop and opens the
                // download page.
                if (zip == null) { Note("업데이트가 필요하지만 이 설치본이 너무 오래되어 자동으로 받을 수 없습니다.\n새 설치본 내려받는 곳을 열어드리겠습니다.\n\n지금 버전 " + current + " · 최신 " + latest); OpenDownloadPage(); return; }
                try { Apply(gameDir, zip); }
                catch (DeltaMismatch) { Note("게임 파일이 예상과 달라 업데이트를 적용하지 못했습니다.\n새 설치본 내려받는 곳을 열어드리겠습니다. 풀어서 덮어쓰면 됩니다 (로그인·설정은 그대로입니다).\n\n지금 버전 " + ReadVersion(gameDir) + " · 받으려던 버전 " + v); OpenDownloadPage(); return; }
                catch (Exception e) { Fail("업데이트를 적용하지 못했습니다.\n게임을 닫고 다시 실행해주세요.\n\n" + e.Message); Environment.Exit(1); }
                // The version is written after each patch, so an interrupted run starts again from
                // the last version applied.
                WriteVersion(gameDir, v);
            }
        }
        catch { }
    }

    static byte[] Sha(byte[] b) { using (var s = System.Security.Cryptography.SHA256.Create()) { return s.ComputeHash(b); } }
    /// <summary>
    /// Returns false for null or different lengths; otherwise it compares byte by byte.
    /// </summary>
    static bool Same(byte[] a, byte[] b) { if (a == null || b == null || a.Length != b.Length) return false; for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }

    // 원본·결과의 길이와 SHA-256 이 하나라도 어긋나면 DeltaMismatch 로 멈춘다
    static byte[] ApplyDelta(byte[] src, byte[] delta)
    {
        // The layout is a 6-byte header, then the source length (Int64), the source SHA-256 (32
        // bytes), the target length (Int64), the target SHA-256, the block size (Int32) and the
        // record count (Int32). Next come count records, each a block index (Int32), a length
        // (Int32) and that many bytes, all read little-endian by BinaryReader.
        using (var ms = new MemoryStream(delta))
        using (var r = new BinaryReader(ms))
        {
            var magic = r.ReadBytes(6);
            if (magic.Length != 6 || magic[0] != 'M' || magic[1] != 'T' || magic[2] != 'B' || magic[3] != 'D' || magic[4] != '1') throw new DeltaMismatch();
            var bSrcLen = r.ReadInt64();
            var bSrcHash = r.ReadBytes(32);
            var bTgtLen = r.ReadInt64();
            var bTgtHash = r.ReadBytes(32);
            var block = r.ReadInt32();
            var count = r.ReadInt32();
            if (src == null || src.LongLength != bSrcLen || !Same(Sha(src), bSrcHash)) throw new DeltaMismatch();
            var target = new byte[bTgtLen];
            // The target starts as the first min(srcLen, tgtLen) bytes of the source, and any
            // growth is zero-filled until records overwrite it.
            Buffer.BlockCopy(src, 0, target, 0, (int)Math.Min(bSrcLen, bTgtLen));
            for (var i = 0; i < count; i++)
            {
                var pos = r.ReadInt32();
                var len = r.ReadInt32();
                var data = r.ReadBytes(len);
                if (data.Length != len || (long)pos * block + len > bTgtLen) throw new DeltaMismatch();
                // For example, with block 4096, pos 3 and len 100, bytes 12288 to 12387 of the
                // target are overwritten.
                Buffer.BlockCopy(data, 0, target, (int)pos * block, len);
            }
            // The final hash check is what guarantees the output, since the records alone are not
            // checked for coverage.
            if (!Same(Sha(target), bTgtHash)) throw new DeltaMismatch();
            return target;
        }
    }

    static bool ApplyHandoff(string gameDir, string zipPath)
    {
        try
        {
            // Waits at most 200 × 100 ms, about 20 seconds, for a game from this folder to exit.
            for (var i = 0; i < 200 && IsGameRunning(gameDir); i++) Thread.Sleep(100);
            if (IsGameRunning(gameDir)) { Fail("게임이 아직 종료되지 않아 업데이트를 하지 못했습니다.\n게임을 닫고 다시 실행해주세요."); return false; }
            // The handed-over zip is only deleted; TryUpdate downloads the patches again itself.
            try { File.Delete(zipPath); } catch { }
            TryUpdate(gameDir);
            return true;
        }
        catch (Exception e) { Fail("업데이트를 적용하지 못했습니다.\n\n" + e.Message); return false; }
    }

    static void OpenDownloadPage()
    {
        try { Process.Start(new ProcessStartInfo(Server + "/download") { UseShellExecute = true }); } catch { }
    }

    // 메인 모듈 경로가 이 폴더 것인 실행만 본다 — 경로를 읽지 못하면 실행 중으로 친다
    static bool IsGameRunning(string gameDir)
    {
        // The process name is ExeName without its extension. A process whose module path can't be
        // read counts as running, as the comment above says.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            string path = null;
            try { path = Path.GetDirectoryName(p.MainModule.FileName); } catch { }
            if (path == null || string.Equals(path, gameDir, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Extracts into a fresh temp folder and builds every delta result first, so a DeltaMismatch is
    /// thrown before any game file changes. It then copies the plain files and finally the staged
    /// delta results.
    /// </summary>
    static void Apply(string gameDir, byte[] zip)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "talleno-patch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var zp = Path.Combine(tmp, "p.zip");
        File.WriteAllBytes(zp, zip);
        var outDir = Path.Combine(tmp, "out");
        ZipFile.ExtractToDirectory(zp, outDir);

        var self = Process.GetCurrentProcess().MainModule.FileName;
        var staged = new System.Collections.Generic.List<string[]>();

        foreach (var d in Directory.GetFiles(outDir, "*.bdelta", SearchOption.AllDirectories))
        {
            // Drops outDir and its separator to get the path relative to the zip root; removing
            // ".bdelta" then gives the file to patch.
            var rel = d.Substring(outDir.Length + 1);
            var target = Path.Combine(gameDir, rel.Substring(0, rel.Length - ".bdelta".Length));
            if (!File.Exists(target)) throw new DeltaMismatch();
            var bytes = ApplyDelta(File.ReadAllBytes(target), File.ReadAllBytes(d));
            var outFile = d + ".out";
            File.WriteAllBytes(outFile, bytes);
            staged.Add(new[] { outFile, target });
        }
        foreach (var f in Directory.GetFiles(outDir, "*", SearchOption.AllDirectories))
        {
            // Skips the .bdelta.out files, because the first loop wrote those staged results into
            // the same tree.
            if (f.EndsWith(".bdelta", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".bdelta.out", StringComparison.OrdinalIgnoreCase)) continue;
            var rel = f.Substring(outDir.Length + 1);
            var target = Path.Combine(gameDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // 루트의 런처 파일(바탕화면 바로가기가 가리키는 것)은 .new 로 받아 재시작 때 자리바꿈 한다
            if (rel.IndexOf('\\') < 0 && IsLauncherName(rel)) File.Copy(f, Path.Combine(Path.GetDirectoryName(self), LauncherName) + ".new", true);
            // 실행 중인 자기 자신은 덮어쓰기가 막힌다 → .new 로 두고 재시작 때 교체(아래 SwapSelfIfPending)
            else if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase)) File.Copy(f, target + ".new", true);
            else File.Copy(f, target, true);
        }
        foreach (var s in staged)
            File.Copy(s[0], s[1], true);
        // The temp folder is kept if an earlier step throws, since this line is reached only on
        // success.
        try { Directory.Delete(tmp, true); } catch { }
    }

    /// <summary>
    /// Moves the running launcher aside to .old and puts the staged .new in its place. If either
    /// step fails, the error is ignored, and the next start tries again while .new still exists.
    /// </summary>
    static void SwapSelfIfPending()
    {
        var self = Process.GetCurrentProcess().MainModule.FileName;
        var newer = self + ".new";
        if (!File.Exists(newer)) return;
        try
        {
            var aside = self + ".old";
            if (File.Exists(aside)) File.Delete(aside);
            File.Move(self, aside);
            File.Move(newer, self);
        }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing or whitespace-only file, which makes TryUpdate skip updating.
    /// </summary>
    static string ReadVersion(string gameDir)
    {
        var p = Path.Combine(gameDir, VersionFile);
        if (!File.Exists(p)) return null;
        var v = File.ReadAllText(p).Trim();
        return v.Length == 0 ? null : v;
    }

    static void WriteVersion(string gameDir, string v) { File.WriteAllText(Path.Combine(gameDir, VersionFile), v); }

    // ---- 의존성 없는 최소 JSON (state 응답용) ----

    static string Json(string body, string key)
    {
        // Matches only "key":" with no space after the colon, and returns the text up to the next
        // quote. For example, {"version":"1.2"} gives 1.2.
        var pat = "\"" + key + "\":\"";
        var i = body.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return null;
        i += pat.Length;
        var end = body.IndexOf('"', i);
        return end < 0 ? null : body.Substring(i, end - i);
    }

    static string[] JsonArray(string body, string key)
    {
        var pat = "\"" + key + "\":[";
        var i = body.IndexOf(pat, StringComparison.Ordinal);
        if (i < 0) return new string[0];
        i += pat.Length;
        var end = body.IndexOf(']', i);
        if (end < 0) return new string[0];
        // For example, "chain":["1.0","1.1"] has its quotes removed and is split on commas into
        // [1.0, 1.1].
        var inner = body.Substring(i, end - i).Replace("\"", "").Trim();
        return inner.Length == 0 ? new string[0] : inner.Split(',');
    }

    /// <summary>
    /// Returns an empty array when from is at or past the end, so when current is the last chain
    /// entry, no patches are fetched.
    /// </summary>
    static string[] Slice(string[] a, int from) { if (from >= a.Length) return new string[0]; var r = new string[a.Length - from]; Array.Copy(a, from, r, 0, r.Length); return r; }

    // ---- 네트워크 ----

    static string Get(string url)
    {
        try { using (var c = MakeClient()) return c.DownloadString(url); }
        catch { return null; }
    }

    static byte[] GetBytes(string url)
    {
        try { using (var c = MakeClient()) return c.DownloadData(url); }
        catch { return null; }
    }

    static WebClient MakeClient()
    {
        // Sets the process-wide protocol to TLS 1.2 before each client is created.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        var c = new WebClient();
        c.Headers.Add("user-agent", "TalleNoLauncher");
        return c;
    }

    // ---- UI ----

    static void Fail(string text) { MessageBox(IntPtr.Zero, text, "TALLENO", MB_ICONERROR); }
    /// <summary>
    /// The message boxes have no owner window and block until the user dismisses them.
    /// </summary>
    static void Note(string text) { MessageBox(IntPtr.Zero, text, "TALLENO", MB_ICONINFO); }

    /// <summary>
    /// A game executable beside dir is preferred over one in the Game subfolder.
    /// </summary>
    static string FindGame(string dir)
    {
        var a = Path.Combine(dir, ExeName);
        if (File.Exists(a)) return a;
        var b = Path.Combine(Path.Combine(dir, GameSub), ExeName);
        if (File.Exists(b)) return b;
        return null;
    }

    /// <summary>
    /// Lets TryUpdate tell a file or delta mismatch, which sends the user to the download page,
    /// apart from other failures, which end the process.
    /// </summary>
    class DeltaMismatch : Exception { }
}
