using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TalleNo.Tests;

/// <summary>Runs the built TALLENO.exe as a process in its own temp folder, with a fake game and, where it updates, a patch server on 127.0.0.1.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// First throws if the test assembly carries no LauncherDir metadata, so every test fails at
    /// type initialisation in that case.
    /// </summary>
    static readonly string LauncherDir = typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "LauncherDir").Value;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and no files leak
    /// between tests.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("talleno-launcher-").FullName;
    string Game => Path.Combine(_dir, "Game");
    string Ran => Path.Combine(_dir, "ran.txt");
    /// <summary>
    /// Not readonly, because one test renames the launcher and must run it under the other name.
    /// </summary>
    string _launcher = "TALLENO.exe";

    public LauncherTests()
    {
        // Only top-level files are copied; subfolders of the launcher build folder are not.
        foreach (var f in Directory.GetFiles(LauncherDir)) File.Copy(f, Path.Combine(_dir, Path.GetFileName(f)));
        Directory.CreateDirectory(Path.Combine(_dir, "tmp"));
    }

    /// <summary>
    /// Cleanup errors are swallowed, so a process still holding a file cannot fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>A fake TalleNo.exe: a script that writes its arguments and working folder to ran.txt.</summary>
    void FakeGame(string folder)
    {
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, "TalleNo.exe");
        // Line one gets "$*", the arguments joined by spaces, and line two gets the working
        // folder. GameRun()[0] and GameRun()[1] read them in that order.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n%s\\n' \"$*\" \"$PWD\" > '" + Ran + "'\n");
        // The mode bits make the script runnable, so the launcher can start it like a real
        // executable.
        File.SetUnixFileMode(exe, (UnixFileMode)0x1ED);
    }

    (int code, string err) Run(params string[] args)
    {
        // UseShellExecute must be false for standard error to be redirected.
        var psi = new ProcessStartInfo(Path.Combine(_dir, _launcher)) { WorkingDirectory = _dir, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = Path.Combine(_dir, "tmp");
        // Putting bin first makes a test's own xdg-open win over the system one.
        psi.Environment["PATH"] = Path.Combine(_dir, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");   // a test's own xdg-open, where it puts one
        using var p = Process.Start(psi);
        // Standard error is read to the end before waiting, so a full pipe cannot stall the child
        // while the test waits on it.
        var err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, err);
    }

    string[] GameRun()
    {
        // The launcher may exit before the game has written its file. This polls up to 100 times
        // 50 ms, about 5 s, then waits another 50 ms so the write can finish.
        for (var i = 0; i < 100 && !File.Exists(Ran); i++) Thread.Sleep(50);
        Thread.Sleep(50);
        return File.ReadAllLines(Ran);
    }

    [Fact]
    public void FindsTheGameInGameFolderAndStartsItWithPopupwindowThere()
    {
        FakeGame(Game);
        Assert.Equal(0, Run("-no-update").code);
        // The script joins its arguments, so the single argument comes back as the whole first
        // line.
        Assert.Equal(new[] { "-popupwindow", Game }, GameRun());
    }

    [Fact]
    public void WithNoGameSaysItWasNotFound()
    {
        // No arguments and no fake game anywhere, so the launcher has nothing to start.
        var (code, err) = Run();
        Assert.Equal(1, code);
        Assert.Contains("찾지 못했습니다", err);
    }

    [Fact]
    public void MovesAFlatInstallIntoGame()
    {
        // A flat install has the game executable sitting in the root next to the launcher.
        FakeGame(_dir);
        Directory.CreateDirectory(Path.Combine(_dir, "TalleNo_Data"));
        File.WriteAllText(Path.Combine(_dir, "TalleNo_Data", "a.bin"), "a");
        File.WriteAllText(Path.Combine(_dir, "version.txt"), "1.0");

        Assert.Equal(0, Run("-no-update").code);
        Assert.Equal(Game, GameRun()[1]);
        Assert.True(File.Exists(Path.Combine(Game, "TalleNo_Data", "a.bin")));
        Assert.True(File.Exists(Path.Combine(Game, "version.txt")));
        // After the move only the launcher stays in the root.
        Assert.False(File.Exists(Path.Combine(_dir, "TalleNo.exe")));
        Assert.True(File.Exists(Path.Combine(_dir, "TALLENO.exe")));
    }

    [Fact]
    public void RollsBackTheMoveWhenAnItemAlreadyStandsInGame()
    {
        FakeGame(_dir);
        Directory.CreateDirectory(Path.Combine(_dir, "TalleNo_Data"));
        File.WriteAllText(Path.Combine(_dir, "version.txt"), "1.0");
        Directory.CreateDirectory(Game);
        // An existing version.txt in Game blocks the move, so the launcher has to undo what it
        // moved so far.
        File.WriteAllText(Path.Combine(Game, "version.txt"), "0.9");

        Assert.Equal(0, Run("-no-update").code);
        // $PWD carries no trailing slash, while the temp path may have one.
        Assert.Equal(_dir.TrimEnd('/'), GameRun()[1]);
        Assert.True(Directory.Exists(Path.Combine(_dir, "TalleNo_Data")));
        Assert.False(Directory.Exists(Path.Combine(Game, "TalleNo_Data")));
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(_dir, "version.txt")));
    }

    /// <summary>
    /// V10 is 3000 bytes of 'a', and V11 is 3000 bytes of 'b' plus "tail", 3004 bytes.
    /// </summary>
    static readonly byte[] V10 = Encoding.ASCII.GetBytes(new string('a', 3000));
    static readonly byte[] V11 = Encoding.ASCII.GetBytes(new string('b', 3000) + "tail");
    /// <summary>
    /// V12 is 3005 bytes. With 1024-byte blocks against V11, block 0 matches. Block 1 is all 'c'.
    /// Block 2 covers offsets 2048 to 3004, which runs past V11's end at 3004, so the delta carries
    /// blocks 1 and 2.
    /// </summary>
    static readonly byte[] V12 = Encoding.ASCII.GetBytes(new string('b', 1024) + new string('c', 1024) + new string('b', 952) + "tail!");

    [Fact]
    public void UpdatesAlongTheChainWithWholeFilesAndDeltas()
    {
        // 1.1 arrives as a whole file and 1.2 as a delta on top of it, so the update has to apply
        // the two in chain order.
        var (log, port) = Serve(new() { ["1.1"] = Zip(("TalleNo_Data/data.bin", V11)), ["1.2"] = Zip(("TalleNo_Data/data.bin.bdelta", Delta(V11, V12, 1024))) });
        InstallAt("1.0", port);

        Assert.Equal(0, Run().code);
        Assert.Equal("1.2", File.ReadAllText(Path.Combine(Game, "version.txt")));
        Assert.Equal(V12, File.ReadAllBytes(Path.Combine(Game, "TalleNo_Data", "data.bin")));
        // State is asked first, then each patch is fetched in chain order.
        Assert.Equal(new[] { "/state?lv=2", "/patch/1.1", "/patch/1.2" }, log.ToArray());
        Assert.Equal("-popupwindow", GameRun()[0]);
    }

    [Fact]
    public void AMismatchedDeltaStopsAtTheLastGoodVersionAndAMissingPatchSendsToTheDownload()
    {
        var bad = Delta(V10, V12, 1024);   // made from 1.0, but 1.1 stands there by then
        var (_, port) = Serve(new() { ["1.1"] = Zip(("TalleNo_Data/data.bin", V11)), ["1.2"] = Zip(("TalleNo_Data/data.bin.bdelta", bad)) });
        InstallAt("1.0", port);

        // The 1.1 patch applies, the bad 1.2 delta fails, and the install is left at 1.1.
        var err = Run().err;
        Assert.Contains("업데이트를 적용하지 못했습니다", err);
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(Game, "version.txt")));
        Assert.Equal(V11, File.ReadAllBytes(Path.Combine(Game, "TalleNo_Data", "data.bin")));

        // This server has no patches, so /patch/1.2 answers 404.
        var (_, port2) = Serve(new());
        File.WriteAllText(Path.Combine(_dir, "server.txt"), "http://127.0.0.1:" + port2);
        var opened = Path.Combine(_dir, "opened.txt");
        Directory.CreateDirectory(Path.Combine(_dir, "bin"));
        // The fake opener writes the URL it was given to opened.txt.
        File.WriteAllText(Path.Combine(_dir, "bin", "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        File.SetUnixFileMode(Path.Combine(_dir, "bin", "xdg-open"), (UnixFileMode)0x1ED);
        Assert.Contains("너무 오래되어", Run().err);
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(Game, "version.txt")));
        // The opener may run after the launcher exits, so the test polls for its file.
        for (var i = 0; i < 100 && !File.Exists(opened); i++) Thread.Sleep(50);
        Assert.Equal("http://127.0.0.1:" + port2 + "/download", File.ReadAllText(opened).Trim());   // the page the message promises opens
    }

    [Fact]
    public void AFileThatCannotBeWrittenStopsTheUpdateWithAMessageAndStartsNoGame()
    {
        // Latest is 1.1, so only one patch is involved.
        var (_, port) = Serve(new() { ["1.1"] = Zip(("TalleNo_Data/data.bin", V11)) }, "1.1");
        InstallAt("1.0", port);
        File.Delete(Path.Combine(Game, "TalleNo_Data", "data.bin"));
        Directory.CreateDirectory(Path.Combine(Game, "TalleNo_Data", "data.bin"));   // the copy onto it fails

        var (code, err) = Run();
        Assert.Equal(1, code);
        Assert.Contains("업데이트를 적용하지 못했습니다", err);
        // The failed update leaves version.txt at 1.0, and no game is started.
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Game, "version.txt")));
        Assert.False(File.Exists(Ran));
    }

    [Fact]
    public void RemovedTxtDeletesListedFilesAndEmptiedFoldersButNeverProtectedOnes()
    {
        FakeGame(Game);
        foreach (var f in new[] { "old/sub/a.txt", "old/b.txt", "keep/c.txt", "x:y.txt", "version.txt", "server.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Game, f)));
            File.WriteAllText(Path.Combine(Game, f), f);
        }
        File.WriteAllText(Path.Combine(_dir, "outside.txt"), "o");
        // The list mixes a comment, a backslash separator, a missing file, protected names, a path
        // that climbs out of Game, and a name with a colon.
        File.WriteAllLines(Path.Combine(Game, "removed.txt"), new[] {
            "# comment", "old/sub/a.txt", "old\\b.txt", "keep/missing.txt", "TalleNo.exe", "version.txt", "server.txt", "removed.txt", "../outside.txt", "x:y.txt" });

        Assert.Equal(0, Run("-no-update").code);
        // Both files under old are removed, and the folders they emptied go with them.
        Assert.False(Directory.Exists(Path.Combine(Game, "old")));
        foreach (var f in new[] { "keep/c.txt", "TalleNo.exe", "version.txt", "server.txt", "removed.txt", "x:y.txt" })
            Assert.True(File.Exists(Path.Combine(Game, f)), f);
        Assert.True(File.Exists(Path.Combine(_dir, "outside.txt")));
    }

    [Fact]
    public void APendingSelfUpdateIsSwappedInAtTheNextStart()
    {
        FakeGame(Game);
        // One zero byte is appended so the new launcher differs from the running one and the swap
        // can be seen.
        var fresh = File.ReadAllBytes(Path.Combine(_dir, "TALLENO.exe")).Concat(new byte[] { 0 }).ToArray();
        File.WriteAllBytes(Path.Combine(_dir, "TALLENO.exe.new"), fresh);
        File.SetUnixFileMode(Path.Combine(_dir, "TALLENO.exe.new"), (UnixFileMode)0x1ED);

        Assert.Equal(0, Run("-no-update").code);
        Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(_dir, "TALLENO.exe")));
        Assert.False(File.Exists(Path.Combine(_dir, "TALLENO.exe.new")));
    }

    [Fact]
    public void ALauncherStartedUnderItsOldNameKeepsTheNewLauncherThatAPatchBrings()
    {
        FakeGame(_dir);
        File.WriteAllText(Path.Combine(_dir, "version.txt"), "1.1");
        var fresh = File.ReadAllBytes(Path.Combine(_dir, "TALLENO.exe")).Concat(new byte[] { 0 }).ToArray();
        File.WriteAllText(Path.Combine(_dir, "server.txt"), "http://127.0.0.1:" + Serve(new() { ["1.2"] = Zip(("TALLENO.exe", fresh)) }).port);
        // The launcher is renamed so this first run starts under a different name.
        File.Move(Path.Combine(_dir, "TALLENO.exe"), Path.Combine(_dir, "광산 채팅방.exe"));
        _launcher = "광산 채팅방.exe";
        Assert.Equal(0, Run().code);                   // moves the game into Game/, renames itself and updates
        Assert.Equal("1.2", File.ReadAllText(Path.Combine(Game, "version.txt")));

        _launcher = "TALLENO.exe";
        Assert.Equal(0, Run("-no-update").code);
        Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(_dir, "TALLENO.exe")));
    }

    [Fact]
    public void NoUpdateMakesNoRequestAndApplyUpdateDeletesTheZipThenUpdates()
    {
        var (log, port) = Serve(new() { ["1.1"] = Zip(("TalleNo_Data/data.bin", V11)) }, "1.1");
        InstallAt("1.0", port);
        Assert.Equal(0, Run("-no-update").code);
        // With -no-update the server log stays empty.
        Assert.Empty(log);
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(Game, "version.txt")));

        File.Delete(Ran);
        // The handed zip sits in the folder used as TMPDIR.
        var handed = Path.Combine(_dir, "tmp", "talleno-1.1.zip");
        File.WriteAllBytes(handed, Zip(("TalleNo_Data/data.bin", V11)));
        Assert.Equal(0, Run("-apply-update", handed).code);
        Assert.False(File.Exists(handed));
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(Game, "version.txt")));
        Assert.Equal(V11, File.ReadAllBytes(Path.Combine(Game, "TalleNo_Data", "data.bin")));
        Assert.Equal("-popupwindow", GameRun()[0]);
    }

    void InstallAt(string version, int port)
    {
        FakeGame(Game);
        Directory.CreateDirectory(Path.Combine(Game, "TalleNo_Data"));
        File.WriteAllBytes(Path.Combine(Game, "TalleNo_Data", "data.bin"), V10);
        File.WriteAllText(Path.Combine(Game, "version.txt"), version);
        File.WriteAllText(Path.Combine(_dir, "server.txt"), "# patch server\nhttp://127.0.0.1:" + port + "/\n");
    }

    /// <summary>Serves /state?lv=2 (compact JSON) and /patch/&lt;v&gt; on 127.0.0.1; logs every request path.</summary>
    static (List<string> log, int port) Serve(Dictionary<string, byte[]> patches, string latest = "1.2")
    {
        // Binding port 0 lets the system pick a free port. The listener is stopped so HttpListener
        // can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        var log = new List<string>();
        var state = Encoding.UTF8.GetBytes("{\"version\":\"" + latest + "\",\"chain\":[\"1.0\",\"1.1\",\"1.2\"]}");
        // The loop never ends. It is a background thread so it cannot keep the test process alive.
        new Thread(() =>
        {
            while (true)
            {
                var ctx = http.GetContext();
                var path = ctx.Request.RawUrl;
                lock (log) log.Add(path);
                // path[7..] drops the 7-character "/patch/" prefix, leaving the version used as
                // the dictionary key. Unknown paths get a null body and a 404.
                var body = path == "/state?lv=2" ? state : path.StartsWith("/patch/") && patches.TryGetValue(path[7..], out var z) ? z : null;
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body);
                ctx.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return (log, port);
    }

    static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and disposal writes the
        // zip's central directory before ToArray.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = z.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>An MTBD1 delta as the launcher's ApplyDelta reads it: every block of the target that differs from the source.</summary>
    static byte[] Delta(byte[] src, byte[] tgt, int block)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The layout is the magic bytes and a zero byte, then source length and SHA-256, target
        // length and SHA-256, and the block size. A block count follows, and for each block its
        // index, its length and its bytes.
        w.Write(Encoding.ASCII.GetBytes("MTBD1")); w.Write((byte)0);
        w.Write((long)src.Length); w.Write(SHA256.HashData(src));
        w.Write((long)tgt.Length); w.Write(SHA256.HashData(tgt));
        w.Write(block);
        var blocks = new List<int>();
        // Blocks cover the whole target, and the last one may be short. For example, a 3005-byte
        // target with 1024-byte blocks ends with a block of 957 bytes.
        for (var b = 0; b * block < tgt.Length; b++)
        {
            var len = Math.Min(block, tgt.Length - b * block);
            // A block counts as changed when it reaches past the source's end or its bytes differ.
            if (b * block + len > src.Length || !tgt.AsSpan(b * block, len).SequenceEqual(src.AsSpan(b * block, len))) blocks.Add(b);
        }
        w.Write(blocks.Count);
        foreach (var b in blocks)
        {
            var len = Math.Min(block, tgt.Length - b * block);
            w.Write(b); w.Write(len); w.Write(tgt, b * block, len);
        }
        return ms.ToArray();
    }
}
