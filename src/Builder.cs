/*
 * Turns a verified ROM into an installed game by running the kit's commands in order: the
 * generator writes sources into work/generated, each listed source is compiled in parallel into
 * work/obj, and the linker joins those objects with prebuilt kit objects through a response file.
 * The result is then copied with the kit's runtime into GameDir. Programs, arguments and file
 * lists all come from kit.json, with {KIT}, {ROM}, {STAGE}, {SRC} and {OBJ} replaced by paths
 * passed through Safe. A stamp holding the manifest hash and ROM hash lets IsCurrent skip
 * rebuilding. Build blocks its calling thread, reports through Progress and stops at its checks
 * once Cancel is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;

// Turns the user's ROM plus the small pre-generated "kit" into a native Windows game.
// Stage 1 (generate + compile) is heavy and ROM-specific; the build cache keeps the
// result per (kit, ROM) so relaunching is instant.
class Builder
{
    public string AppDir;          // where the launcher binaries live
    public string KitDir;          // pre-generated sources + compiled game library + toolchain
    public string DataDir;         // where to build and install (writable)
    public string GameDir;         // installed game: game exe + runtime DLLs + data
    /// <summary>
    /// Deleted at the start of every Build, and again after a successful install if possible.
    /// </summary>
    public string WorkDir;         // temporary build area

    public Dictionary<string, object> Kit;
    /// <summary>
    /// SHA-256 of the raw kit.json bytes, so any change to the manifest makes IsCurrent reject an
    /// existing install.
    /// </summary>
    public string KitHash;

    /// <summary>
    /// The no-op defaults let Build run without a listener; Progress receives a fraction from 0 to
    /// 1 and a status text.
    /// </summary>
    public Action<double, string> Progress = (p, t) => { };
    public Action<string> Log = (s) => { };
    /// <summary>
    /// Set from another thread and polled by Build between stages and before each compile; volatile
    /// keeps the write visible to the worker.
    /// </summary>
    public volatile bool Cancel;

    public Builder(string dataOverride)
    {
        AppDir = Path.GetDirectoryName(Application.ExecutablePath);
        KitDir = Path.Combine(AppDir, "kit");
        string man = Path.Combine(KitDir, "kit.json");
        if (!File.Exists(man)) throw new Exception(Localization.Translate("The kit folder is missing. Extract the whole release zip and try again.",
                                                       "A pasta kit não foi encontrada. Extraia o zip completo da versão e tente de novo."));
        byte[] mb = File.ReadAllBytes(man);
        KitHash = RomCheck.Sha(mb);
        Kit = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(mb));

        // Precedence: an explicit override, then a data folder beside the launcher when
        // portable.txt exists, otherwise PicaPauRecomp under local application data.
        if (!string.IsNullOrEmpty(dataOverride))
            DataDir = Path.GetFullPath(dataOverride);
        else if (File.Exists(Path.Combine(AppDir, "portable.txt")))
            DataDir = Path.Combine(AppDir, "data");
        else
            DataDir = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "PicaPauRecomp");
        GameDir = Path.Combine(DataDir, "game");
        WorkDir = Path.Combine(DataDir, "work");
    }

    /// <summary>
    /// Parsed again from the manifest on each access.
    /// </summary>
    public RomCheck Cartridge { get { return RomCheck.FromKit((Dictionary<string, object>)Kit["cartridge"]); } }
    public string Target { get { return (string)Kit["target"]; } }
    public string GameExe { get { return Path.Combine(GameDir, Target + ".exe"); } }
    string StampPath { get { return Path.Combine(GameDir, "build.stamp"); } }
    string RomCfg { get { return Path.Combine(GameDir, "rom-PICAPAU.cfg"); } }

    public string RememberedRom()
    {
        // Null when no ROM was recorded or the file can't be read; Trim drops the newline written
        // by SetRom and Build.
        try { return File.Exists(RomCfg) ? File.ReadAllText(RomCfg).Trim() : null; } catch { return null; }
    }

    // True when the installed game was built from this exact kit and ROM.
    public bool IsCurrent(string romSha)
    {
        // A missing exe or stamp means there is no usable install. A null romSha checks only the
        // kit hash, and both tests are substring searches over the lines Build writes into the
        // stamp.
        if (!File.Exists(GameExe) || !File.Exists(StampPath)) return false;
        string s = File.ReadAllText(StampPath);
        return s.Contains("kit=" + KitHash) && (romSha == null || s.Contains("rom=" + romSha));
    }

    // The toolchain writes plain 8-bit (ANSI) strings, so a path with accented letters
    // breaks it.  Windows always has an accent-free 8.3 short name for an existing path,
    // which works everywhere; 8.3 generation is per volume and can be switched off.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufSize);

    static string Safe(string p)
    {
        p = Path.GetFullPath(p);
        // An all-ASCII path needs no short name; every path returned uses forward slashes.
        if (p.All(c => c < 128)) return p.Replace('\\', '/');
        // The path may not exist yet (it is created as the build runs).  Resolve its longest
        // existing ancestor to the accent-free 8.3 name and add the rest back unchanged.
        var buf = new StringBuilder(1024);
        // For C:\Dados\Ação\work\tmp when only C:\Dados\Ação exists, the loop stops with that
        // folder as head and "/work/tmp" as tail, and the result is head's short form followed by
        // /work/tmp.
        string head = p, tail = "";
        while (!Directory.Exists(head) && !File.Exists(head))
        {
            tail = "/" + Path.GetFileName(head) + tail;
            head = Path.GetDirectoryName(head);
        }
        if (GetShortPathName(head, buf, buf.Capacity) > 0) return (buf.ToString() + tail).Replace('\\', '/');
        // When no short name can be obtained, the accented path is returned unchanged.
        return p.Replace('\\', '/');
    }

    // Replaces the {KIT}, {ROM}, {STAGE}, {SRC} and {OBJ} placeholders in the kit's
    // commands with their (already safe) paths.
    string Sub(string s, Dictionary<string, string> vars)
    {
        foreach (var kv in vars) s = s.Replace(kv.Key, kv.Value);
        return s;
    }

    /// <summary>
    /// Quotes one argument by the Windows command-line convention. A non-empty argument without
    /// space, tab or quote passes as is. Otherwise it is wrapped in quotes, and a run of
    /// backslashes is doubled before an inner quote (plus one to escape that quote) or before the
    /// closing quote; elsewhere it is kept. C:\a b\ becomes "C:\a b\\", and an empty argument
    /// becomes two quotes.
    /// </summary>
    static string Quote(string a)
    {
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
        StringBuilder sb = new StringBuilder("\"");
        int k = 0;
        foreach (char c in a)
        {
            if (c == '\\') { k++; continue; }
            if (c == '"') { sb.Append('\\', k * 2 + 1).Append('"'); k = 0; continue; }
            sb.Append('\\', k); k = 0; sb.Append(c);
        }
        sb.Append('\\', k * 2);
        return sb.Append('"').ToString();
    }

    int Run(string exe, IEnumerable<string> args, string cwd, StringBuilder output)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)));
        psi.WorkingDirectory = cwd;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        string gcc = Path.Combine(KitDir, "mingw64", "bin");
        // PATH is replaced, not extended, so only the kit's mingw64\bin and the system folder are
        // searched for tools and their DLLs.
        psi.EnvironmentVariables["PATH"] = gcc + ";" + Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Drop host settings that would redirect the kit's toolchain.
        foreach (string v in new[] { "C_INCLUDE_PATH", "CPATH", "LIBRARY_PATH", "GCC_EXEC_PREFIX", "COMPILER_PATH" })
            psi.EnvironmentVariables.Remove(v);
        // Temporary files go under WorkDir through Safe, so the toolchain gets an ASCII path.
        string tmp = Path.Combine(WorkDir, "tmp");
        Directory.CreateDirectory(tmp);
        psi.EnvironmentVariables["TMP"] = Safe(tmp);
        psi.EnvironmentVariables["TEMP"] = Safe(tmp);
        using (Process p = Process.Start(psi))
        {
            // Both pipes are drained asynchronously before waiting; waiting first could hang once
            // the child fills a pipe buffer. stdout is appended before stderr, not interleaved.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            if (output != null) { output.Append(stdout.Result); output.Append(stderr.Result); }
            return p.ExitCode;
        }
    }

    List<string> Strings(object o)
    {
        // JavaScriptSerializer returns manifest arrays as ArrayList; each element must be a string
        // or the cast throws.
        return ((ArrayList)o).Cast<object>().Select(x => (string)x).ToList();
    }

    Dictionary<string, object> D(string key) { return (Dictionary<string, object>)Kit[key]; }

    public void Build(string rom, string romSha)
    {
        Directory.CreateDirectory(DataDir);
        // Wiping WorkDir keeps objects and logs from an earlier or cancelled build out of this
        // one.
        if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true);
        string stage = Path.Combine(WorkDir, "generated");
        string obj = Path.Combine(WorkDir, "obj");
        Directory.CreateDirectory(stage);
        Directory.CreateDirectory(obj);
        var vars = new Dictionary<string, string>();
        vars["{KIT}"] = Safe(KitDir);
        vars["{ROM}"] = Safe(rom);
        vars["{STAGE}"] = Safe(stage);

        // ---- Stage 1: reconstruct the original C source from the ROM ------------
        Progress(0.02, Localization.Translate("Recompiling the game code from your ROM...", "Recompilando o código do jogo a partir da sua ROM..."));
        var gen = D("generate");
        StringBuilder genOut = new StringBuilder();
        // The generator's program, arguments and working directory come from the manifest's
        // generate section after substitution; its output is saved to generate.log whether or not
        // it fails.
        int rc = Run(Sub((string)gen["program"], vars), Strings(gen["args"]).Select(a => Sub(a, vars)),
                     Sub((string)gen["cwd"], vars), genOut);
        File.WriteAllText(Path.Combine(WorkDir, "generate.log"), genOut.ToString());
        if (rc != 0) throw new Exception(Localization.Translate("The recompiler failed. See ", "O recompilador falhou. Veja ")
                                         + Path.Combine(WorkDir, "generate.log"));
        if (Cancel) throw new OperationCanceledException();

        // ---- Stage 2: compile the reconstructed game ----------------------------
        var comp = D("compile");
        List<string> cargs = Strings(comp["args"]);
        var sources = ((ArrayList)comp["sources"]).Cast<Dictionary<string, object>>().ToList();
        string gcc = Sub((string)comp["program"], vars);
        int done = 0; List<string> errors = new List<string>();
        Dictionary<string, string> objFor = new Dictionary<string, string>();
        // Maps each manifest object name to work/obj/<source>.o. It is filled before compiling so
        // the link stage can find generated objects by the same name; a repeated object name keeps
        // the last source.
        foreach (var s in sources) objFor[(string)s["object"]] = Path.Combine(obj, (string)s["source"] + ".o");
        Progress(0.12, Localization.Translate("Compiling...", "Compilando..."));
        {
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) };
            Parallel.ForEach(sources, po, (s, st) =>
            {
                // After a failure or cancel, Stop prevents new iterations from starting, while
                // compiles already running still finish.
                if (Cancel || errors.Count > 0) { st.Stop(); return; }
                string src = Path.Combine(stage, (string)s["source"]);
                // Each iteration copies vars, so the {SRC} and {OBJ} of parallel compiles don't
                // overwrite each other.
                var v = new Dictionary<string, string>(vars);
                v["{SRC}"] = Safe(src); v["{OBJ}"] = Safe(objFor[(string)s["object"]]);
                StringBuilder pout = new StringBuilder();
                int code = Run(gcc, cargs.Select(a => Sub(a, v)), Safe(stage), pout);
                // The lock guards errors, done and the Progress call. Compiling spans 0.12 to
                // 0.90: with 40 sources, after 10 the value is 0.12 + 0.78 * 10 / 40 = 0.315, in
                // floating point because 0.78 * done is evaluated first.
                lock (errors)
                {
                    if (code != 0) errors.Add((string)s["source"] + ":\r\n" + pout);
                    done++;
                    Progress(0.12 + 0.78 * done / sources.Count, string.Format(Localization.Translate("Compiling ({0}/{1})...", "Compilando ({0}/{1})..."), done, sources.Count));
                }
            });
        }
        // Cancel is checked before errors, so a cancelled build throws OperationCanceledException
        // even when a compile failed.
        if (Cancel) throw new OperationCanceledException();
        if (errors.Count > 0)
        {
            // Each entry is a failed source name followed by its compiler output.
            File.WriteAllText(Path.Combine(WorkDir, "compile.log"), string.Join("\r\n", errors));
            throw new Exception(Localization.Translate("Compiling failed. See ", "A compilação falhou. Veja ") + Path.Combine(WorkDir, "compile.log"));
        }

        // ---- Stage 3: link with the game library --------------------------------
        Progress(0.91, Localization.Translate("Linking...", "Ligando (link)..."));
        var link = D("link");
        string build = Path.Combine(KitDir, "build");
        string exe = Path.Combine(WorkDir, Target + ".exe");
        StringBuilder rsp = new StringBuilder();
        // The response file lists one quoted path per line in manifest order, which is also link
        // order, and keeps the linker command line short.
        foreach (Dictionary<string, object> o in (ArrayList)link["objects"])
        {
            // A generated path must match an object name from the compile section, or the objFor
            // lookup throws.
            string p = (string)o["path"];
            // Generated objects come from this build, the rest from the kit's build folder.
            string resolved = (bool)o["generated"] ? objFor[p] : Path.Combine(build, p);
            rsp.Append(Quote(Safe(resolved))).Append('\n');
        }
        // Library entries get substitution and quoting but not Safe, so they reach the linker as
        // written.
        foreach (string l in Strings(link["libraries"])) rsp.Append(Quote(Sub(l, vars))).Append('\n');
        string rspPath = Path.Combine(WorkDir, "link.rsp");
        File.WriteAllText(rspPath, rsp.ToString());
        List<string> largs = Strings(link["args"]).Select(a => Sub(a, vars)).ToList();
        largs.Add("@" + Safe(rspPath));
        largs.Add("-o"); largs.Add(Safe(exe));
        genOut.Clear();
        rc = Run(Sub((string)link["program"], vars), largs, Safe(build), genOut);
        File.WriteAllText(Path.Combine(WorkDir, "link.log"), genOut.ToString());
        // A zero exit code alone is not accepted; the executable must also exist.
        if (rc != 0 || !File.Exists(exe)) throw new Exception(Localization.Translate("Linking failed. See ", "O link falhou. Veja ")
                                                              + Path.Combine(WorkDir, "link.log"));

        // ---- Stage 4: install next to the game ----------------------------------
        Progress(0.96, Localization.Translate("Installing...", "Instalando..."));
        Directory.CreateDirectory(GameDir);
        Directory.CreateDirectory(Path.Combine(GameDir, "graphics_packs"));
        // The runtime folder is copied over GameDir, overwriting same-named files and leaving
        // other files in place.
        CopyTree(Path.Combine(KitDir, "runtime"), GameDir);
        File.Copy(exe, GameExe, true);
        File.WriteAllText(RomCfg, rom + "\n");            // remembered as an optional hint
        // Written after the executable and runtime are in place; IsCurrent reads its kit= and rom=
        // lines.
        File.WriteAllText(StampPath, "kit=" + KitHash + "\nrom=" + romSha + "\nversion=" + Kit["version"] + "\n");
        // A failed removal is ignored, because the next Build deletes WorkDir again.
        try { Directory.Delete(WorkDir, true); } catch { }
        Progress(1.0, Localization.Translate("Done.", "Pronto."));
    }

    /// <summary>
    /// Creates every folder first, then copies every file with overwrite. Relative paths are made
    /// by cutting from and one separator off each found path, so from must not end with a
    /// separator.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, d.Substring(from.Length + 1)));
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(f, Path.Combine(to, f.Substring(from.Length + 1)), true);
    }

    /// <summary>
    /// Records the ROM path without rebuilding.
    /// </summary>
    public void SetRom(string rom)
    {
        Directory.CreateDirectory(GameDir);
        File.WriteAllText(RomCfg, rom + "\n");
    }

    /// <summary>
    /// The game runs in GameDir. Without wait, the handle is released at once and 0 is returned
    /// while the game keeps running; with wait, the game's exit code is returned.
    /// </summary>
    public int Launch(bool wait)
    {
        ProcessStartInfo psi = new ProcessStartInfo(GameExe);
        psi.WorkingDirectory = GameDir;
        psi.UseShellExecute = false;
        Process p = Process.Start(psi);
        if (!wait) { p.Dispose(); return 0; }
        p.WaitForExit();
        int code = p.ExitCode;
        p.Dispose();
        return code;
    }
}
