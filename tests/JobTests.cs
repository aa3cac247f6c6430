/*
 * End-to-end tests that run the launcher as its own mono process and check its exit code and
 * combined output. The static fields set up a scratch temp folder and one generated ROM per test
 * run, and Dir hands out numbered folders inside it so that no two tests share a data folder.
 * Start builds every child process with the stubs folder first on PATH, LOCALAPPDATA inside the
 * scratch folder and PICAPAU_LANG removed. Finish then waits for the process and collects its
 * output. Window tests start the launcher, find its window with Window, click fixed coordinates
 * and only then call Finish. CopyApp and Edit let a test change a private copy of bin while the
 * shared one stays unchanged.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

// Each job is run the way a user runs it: `mono bin/Program.exe` with stubs/ on PATH, the window
// in the Xvfb display of `xvfb-run`, found and clicked with xdotool.  One class, so the tests
// run one at a time and never share the mouse.
public class JobTests
{
    /// <summary>
    /// Static initializers run in text order, so Root and Scratch are set before MakeRom needs them
    /// for Rom.
    /// </summary>
    static readonly string Root = FindRoot();
    static readonly string App = Path.Combine(Root, "bin");
    /// <summary>
    /// Fresh deletes whatever an earlier run left, so every run starts from an empty scratch
    /// folder.
    /// </summary>
    static readonly string Scratch = Fresh(Path.Combine(Path.GetTempPath(), "picapau-tests"));
    static readonly string Rom = MakeRom(Path.Combine(Scratch, "good.md"));
    /// <summary>
    /// Dir shares this counter and increments it before use, so names never repeat within a run.
    /// </summary>
    static int n;

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Program.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }

    static string Fresh(string d)
    {
        if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Example: a first call Dir() gives Scratch/d1, and a later Dir("app") gives Scratch/app2.
    /// </summary>
    static string Dir(string name = "d") { return Path.Combine(Scratch, name + ++n); }

    static string MakeRom(string path)
    {
        // The ROM comes from stubs/make-rom.sh, and both paths are quoted for the shell. The exit
        // code is not checked here.
        Exec("sh", Q(Path.Combine(Root, "stubs", "make-rom.sh")) + " " + Q(path));
        return path;
    }

    static Process Start(string exe, string args, string app = null, params string[] env)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        // For mono, Program.exe from app, or from the shared bin, goes in front of args. Callers
        // therefore pass only the launcher's own arguments.
        if (exe == "mono") psi.Arguments = "\"" + Path.Combine(app ?? App, "Program.exe") + "\" " + args;
        // Putting stubs first makes its scripts shadow real tools that have the same name.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        // This pins the default data folder under Scratch/local, and the last test checks that
        // location.
        psi.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(Scratch, "local");
        // Removing it keeps the caller's setting out of the child; the language test adds it back
        // through env.
        psi.EnvironmentVariables.Remove("PICAPAU_LANG");
        // env holds alternating name and value pairs. An odd count throws on the missing value.
        for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
        return Process.Start(psi);
    }

    // Waits for the process and gives its exit code and output (stdout, then stderr).
    static Tuple<int, string> Finish(Process p, int ms = 60000)
    {
        // Both streams are read asynchronously before waiting, so a child that fills one pipe
        // cannot block while WaitForExit waits.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        // On timeout the process is killed and the test fails, naming its arguments.
        if (!p.WaitForExit(ms)) { p.Kill(); Assert.Fail("still running: " + p.StartInfo.Arguments); }
        // Stdout and stderr are joined, so a Contains check passes whichever stream carries the
        // text.
        return Tuple.Create(p.ExitCode, o.Result + e.Result);
    }

    static Tuple<int, string> Exec(string exe, string args, params string[] env) { return Finish(Start(exe, args, null, env)); }
    static Tuple<int, string> Launcher(string args, params string[] env) { return Exec("mono", args, env); }

    static string Q(string path) { return "\"" + path + "\""; }

    // The setup window, once it is shown.
    static string Window()
    {
        // --sync makes xdotool wait until a visible window with exactly this title exists, for up
        // to 30 s here.
        var r = Finish(Start("xdotool", "search --sync --onlyvisible --name \"^Pica-Pau Recomp$\""), 30000);
        // Only the first window id printed is used.
        return r.Item2.Split('\n')[0].Trim();
    }

    // Layout at 96 DPI (Xvfb): "Open data folder" starts at (190, 192), Close/Cancel at (404, 184);
    // the clicks land inside them.
    static void Click(string win, int x, int y) { Finish(Start("xdotool", "mousemove --window " + win + " " + x + " " + y + " click 1")); }
    /// <summary>
    /// Each click lands 40 or 50 pixels right of its button's left edge and 8 or 16 pixels below
    /// its top.
    /// </summary>
    const int OpenX = 230, CloseX = 454, ButtonY = 200;

    static string CopyApp()
    {
        string a = Dir("app");
        // Folders are created before files are copied, so every File.Copy has its target folder.
        // The part after App is kept, so bin/kit/kit.json becomes app2/kit/kit.json.
        foreach (string d in Directory.GetDirectories(App, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(a + d.Substring(App.Length));
        foreach (string f in Directory.GetFiles(App, "*", SearchOption.AllDirectories)) File.Copy(f, a + f.Substring(App.Length));
        return a;
    }

    static void Edit(string file, string from, string to)
    {
        string s = File.ReadAllText(file);
        // If the text is absent, the test fails here instead of running an unchanged kit.
        Assert.Contains(from, s);
        File.WriteAllText(file, s.Replace(from, to));
    }

    [Fact]
    public void Prepare_builds_installs_then_reports_already_built()
    {
        // A space and accents in the data folder go through Quote and GetShortPathName.
        string data = Path.Combine(Dir(), "Férias de verão");
        var r = Launcher("--prepare --rom " + Q(Rom) + " --data " + Q(data));
        Assert.Equal(0, r.Item1);
        Assert.Contains("progress 0.020 Recompiling", r.Item2);
        Assert.Contains("progress 1.000 Done.", r.Item2);
        string game = Path.Combine(data, "game");
        foreach (string f in new[] { "game.exe", "build.stamp", "rom-PICAPAU.cfg", "runtime.txt" })
            Assert.True(File.Exists(Path.Combine(game, f)), f);
        Assert.Contains("game: TEST CARTRIDGE [GM 00001234-00]", Exec(Path.Combine(game, "game.exe"), "").Item2);

        // The same ROM and folder, given in the --name=value form, must be reported as already
        // built with exit code 0.
        r = Launcher("--prepare --game=" + Q(Rom) + " --data=" + Q(data));
        Assert.Equal(0, r.Item1);
        Assert.Contains("progress 1 Already built", r.Item2);

        r = Launcher("--prepare --data " + Q(data));
        // A missing or wrong ROM gives exit code 2; build failures give 1.
        Assert.Equal(2, r.Item1);
        Assert.Contains("wrong-input game no ROM given", r.Item2);
        string bad = Path.Combine(Scratch, "bad.md");
        // A file of 1000 zero bytes must be rejected on size before any other check.
        File.WriteAllBytes(bad, new byte[1000]);
        r = Launcher("--prepare --rom " + Q(bad) + " --data " + Q(data));
        Assert.Equal(2, r.Item1);
        Assert.Contains("wrong-input game Wrong size: 1,000 bytes", r.Item2);
    }

    [Fact]
    public void Prepare_reports_each_failing_step()
    {
        string app = CopyApp(), kit = Path.Combine(app, "kit", "kit.json"), json = File.ReadAllText(kit);
        // The recompiler is /bin/false; the compiler and the linker get a flag they refuse.
        var steps = new[] {
            new[] { "\"/bin/sh\"", "\"/bin/false\"", "error The recompiler failed." },
            new[] { "\"-c\"", "\"--no-such-flag\", \"-c\"", "error Compiling failed." },
            new[] { "\"args\": [\"-B/usr/bin/\"]", "\"args\": [\"--no-such-flag\"]", "error Linking failed." },
        };
        foreach (var s in steps)
        {
            // The unchanged kit.json is written back first, so each step tests exactly one edit.
            File.WriteAllText(kit, json);
            Edit(kit, s[0], s[1]);
            var r = Finish(Start("mono", "--prepare --rom " + Q(Rom) + " --data " + Q(Dir()), app));
            Assert.Equal(1, r.Item1);
            Assert.Contains(s[2], r.Item2);
        }
        Directory.Delete(Path.Combine(app, "kit"), true);
        // The kit folder is gone and no --data is given, and the missing kit must still be
        // reported with exit code 1.
        var m = Finish(Start("mono", "--prepare --rom " + Q(Rom), app));
        Assert.Equal(1, m.Item1);
        Assert.Contains("error The kit folder is missing.", m.Item2);
    }

    [Fact]
    public void Window_builds_the_given_rom_and_starts_the_game()
    {
        string data = Dir();
        var r = Launcher("--rom " + Q(Rom) + " --data " + Q(data));
        Assert.Equal(0, r.Item1);
        Assert.Contains("game: TEST CARTRIDGE", r.Item2);
        Assert.True(File.Exists(Path.Combine(data, "game", "build.stamp")));
    }

    [Fact]
    public void Direct_start_runs_the_game_or_asks_again_when_the_rom_moved()
    {
        // n still holds the number Dir just used, so the ROM name is unique per test.
        string data = Dir(), rom = MakeRom(Path.Combine(Scratch, "moving" + n + ".md"));
        Assert.Equal(0, Launcher("--prepare --rom " + Q(rom) + " --data " + Q(data)).Item1);
        // The game exits non-zero, and the launcher must pass the same code through.
        int code = Exec(Path.Combine(data, "game", "game.exe"), "").Item1;
        Assert.NotEqual(0, code);
        var r = Launcher("--data " + Q(data));
        Assert.Equal(code, r.Item1);
        Assert.Contains("game: TEST CARTRIDGE", r.Item2);

        // Once the ROM is moved, a direct start must open the window instead of running the game.
        // Closing it gives exit code 0.
        File.Move(rom, rom + ".moved");
        var p = Start("mono", "--data " + Q(data));
        Click(Window(), CloseX, ButtonY);
        r = Finish(p);
        Assert.Equal(0, r.Item1);
        Assert.DoesNotContain("game:", r.Item2);
    }

    [Fact]
    public void Setup_flag_opens_the_window_even_when_current()
    {
        string data = Dir();
        Assert.Equal(0, Launcher("--prepare --rom " + Q(Rom) + " --data " + Q(data)).Item1);
        var p = Start("mono", "--setup --data " + Q(data));
        Click(Window(), CloseX, ButtonY);
        var r = Finish(p);
        Assert.Equal(0, r.Item1);
        Assert.DoesNotContain("game:", r.Item2);
    }

    [Fact]
    public void Open_data_folder_creates_it_and_shows_it()
    {
        string data = Dir();
        var p = Start("mono", "--data " + Q(data));
        string win = Window();
        Click(win, OpenX, ButtonY);
        // Polls for up to 50 × 100 ms, that is 5 s, for the folder to appear before the window is
        // closed.
        for (int i = 0; i < 50 && !Directory.Exists(data); i++) System.Threading.Thread.Sleep(100);
        Click(win, CloseX, ButtonY);
        var r = Finish(p);
        Assert.True(Directory.Exists(data));
        Assert.Contains("total ", r.Item2);   // the stand-in explorer lists the folder
    }

    [Fact]
    public void Cancel_stops_the_build_and_closes_the_window()
    {
        // The copied kit's recompiler takes 5 s; Cancel comes before it ends.
        string app = CopyApp(), data = Dir();
        // The copy's recompiler now sleeps 5 s first, which leaves time to click Cancel while it
        // runs.
        Edit(Path.Combine(app, "kit", "recomp.sh"), "rom=$1", "sleep 5; rom=$1");
        var p = Start("mono", "--rom " + Q(Rom) + " --data " + Q(data), app);
        Click(Window(), CloseX, ButtonY);
        // Exiting within 3 s, shorter than the 5 s sleep, shows that Cancel did not wait for the
        // recompiler. No game folder may be left behind.
        Assert.True(p.WaitForExit(3000));
        Assert.False(Directory.Exists(Path.Combine(data, "game")));
    }

    [Fact]
    public void RomCheck_tells_each_wrong_rom_apart()
    {
        // The cartridge section of the shared kit.json is parsed into the RomCheck that the
        // launcher would use.
        var kit = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(App, "kit", "kit.json")));
        RomCheck c = RomCheck.FromKit((Dictionary<string, object>)kit["cartridge"]);
        string sha;
        // Null means the ROM passed, and the hash given back must equal the expected one.
        Assert.Null(c.Verify(Rom, out sha));
        Assert.Equal(c.Sha256, sha);

        string f = Path.Combine(Scratch, "variant.md");
        // verify writes the bytes to variant.md and checks that file. with copies the good ROM and
        // changes one byte.
        Func<byte[], string> verify = b => { File.WriteAllBytes(f, b); return c.Verify(f, out sha); };
        Func<int, char, byte[]> with = (at, v) => { byte[] b = File.ReadAllBytes(Rom); b[at] = (byte)v; return b; };
        Assert.StartsWith("File not found", c.Verify(Path.Combine(Scratch, "none.md"), out sha));
        Assert.StartsWith("Wrong size", verify(new byte[0x200]));
        Assert.StartsWith("Wrong revision: GM 00001234-01", verify(with(0x18D, '1')));
        Assert.StartsWith("This is not", verify(with(0x185, '9')));
        Assert.StartsWith("Checksum mismatch", verify(with(0x8000, 'x')));
        // A failed check leaves the hash null.
        Assert.Null(sha);
    }

    [Fact]
    public void Language_follows_PICAPAU_LANG_then_the_ui_culture()
    {
        string bad = Path.Combine(Scratch, "short.md");
        File.WriteAllBytes(bad, new byte[10]);
        string args = "--prepare --rom " + Q(bad) + " --data " + Q(Dir());
        Assert.Contains("Tamanho errado", Launcher(args, "PICAPAU_LANG", "pt").Item2);
        Assert.Contains("Tamanho errado", Launcher(args, "LANG", "pt_BR.UTF-8").Item2);
        // When both are set, PICAPAU_LANG wins over LANG.
        Assert.Contains("Wrong size", Launcher(args, "LANG", "pt_BR.UTF-8", "PICAPAU_LANG", "en").Item2);
    }

    [Fact]
    public void Data_folder_is_the_given_one_else_portable_else_local_app_data()
    {
        string app = CopyApp(), data = Dir();
        // The portable.txt marker in the app folder selects app/data when no --data is given.
        File.WriteAllText(Path.Combine(app, "portable.txt"), "");
        Func<string, string> prepare = more => Finish(Start("mono", "--prepare --rom " + Q(Rom) + more, app)).Item2;
        Assert.Contains("Done.", prepare(" --data " + Q(data)));
        Assert.True(File.Exists(Path.Combine(data, "game", "game.exe")));
        // An explicit --data wins over the marker, so app/data must not be created.
        Assert.False(Directory.Exists(Path.Combine(app, "data")));
        Assert.Contains("Done.", prepare(""));
        Assert.True(File.Exists(Path.Combine(app, "data", "game", "game.exe")));
        File.Delete(Path.Combine(app, "portable.txt"));
        Assert.Contains("Done.", prepare(""));
        // Without the marker the build goes under LOCALAPPDATA, which Start pointed at
        // Scratch/local.
        Assert.True(File.Exists(Path.Combine(Scratch, "local", "PicaPauRecomp", "game", "game.exe")));
    }
}
