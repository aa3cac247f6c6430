/*
 * Runs either a headless prepare step that writes status lines to the console, or the Windows
 * setup UI. On a normal launch it skips the UI and starts the game directly if the builder reports
 * the build current, the remembered ROM verifies, and its hash passes IsCurrent. Otherwise it
 * opens SetupForm with a hint explaining why. If a ROM path was passed on the command line, the
 * form is given it once shown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// Reads an option value either from the token after the name ("--data x") or from the
    /// "name=value" form. The separate form is checked first. A trailing name with no value falls
    /// through to the "=" search, and null is returned if neither matches; for example ["--rom=a"]
    /// gives "a".
    /// </summary>
    static string Arg(string[] a, string name)
    {
        int i = Array.IndexOf(a, name);
        if (i >= 0 && i + 1 < a.Length) return a[i + 1];
        foreach (string x in a) if (x.StartsWith(name + "=")) return x.Substring(name.Length + 1);
        return null;
    }

    [STAThread]
    static int Main(string[] args)
    {
        string data = Arg(args, "--data");

        // headless preparation; "--game" is accepted as well as "--rom".
        if (Array.Exists(args, a => a == "--prepare"))
            return Prepare(Arg(args, "--rom") ?? Arg(args, "--game"), data);

        // Any failure to set DPI awareness is ignored so the UI still starts.
        try { SetProcessDPIAware(); } catch {}
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Builder builder;
        try { builder = new Builder(data); }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Pica-Pau Recomp", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // If the game is already built for this version and the ROM is on record, just start it —
        // no reason to reselect the ROM.
        string hint = null;
        // IsCurrent is called first with null; the direct launch also needs Verify to return null
        // (no error) and IsCurrent to accept the remembered ROM's hash.
        if (!Array.Exists(args, a => a == "--setup") && builder.IsCurrent(null))
        {
            string rom = builder.RememberedRom();
            string sha;
            if (rom != null && builder.Cartridge.Verify(rom, out sha) == null && builder.IsCurrent(sha))
                return builder.Launch(wait: true);
            hint = Localization.Translate("The ROM used before was moved or changed. Select it again (the game is not rebuilt if it is the same ROM).", "A ROM usada antes foi movida ou alterada. Selecione-a de novo (o jogo não é recompilado se for a mesma ROM).");
        }
        else if (File.Exists(builder.GameExe))
            hint = Localization.Translate("A new version was installed. Select your ROM once more to update the game; your settings and saves are kept.", "Uma nova versão foi instalada. Selecione sua ROM mais uma vez para atualizar o jogo; suas configurações e saves são mantidos.");

        var form = new SetupForm(builder, hint);
        string given = Arg(args, "--rom") ?? Arg(args, "--game");
        // A lone argument naming an existing file is treated as the ROM path.
        if (given == null && args.Length == 1 && File.Exists(args[0])) given = args[0];
        // UseRom waits for Shown so the form is visible first, and gets an absolute path.
        if (given != null) form.Shown += (s, e) => form.UseRom(Path.GetFullPath(given));
        Application.Run(form);
        return 0;
    }

    // ---- headless --------------------------
    static int Prepare(string rom, string data)
    {
        // Attaching to the parent console (-1) lets this windowed program print status. AutoFlush
        // sends each line at once. Exit codes are 2 for bad input, 1 for an exception and 0 for
        // success.
        AttachConsole(-1);
        var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        try
        {
            var b = new Builder(data);
            if (rom == null) { stdout.WriteLine("wrong-input game no ROM given"); return 2; }
            string sha;
            string err = b.Cartridge.Verify(rom, out sha);
            if (err != null) { stdout.WriteLine("wrong-input game " + err); return 2; }
            if (b.IsCurrent(sha)) { b.SetRom(rom); stdout.WriteLine("progress 1 Already built"); return 0; }
            // Progress uses invariant-culture three-decimal formatting, so 0.5 becomes "progress
            // 0.500 " plus the text.
            b.Progress = (p, t) => stdout.WriteLine("progress " + p.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " " + t);
            b.Build(rom, sha);
            return 0;
        }
        catch (Exception ex) { stdout.WriteLine("error " + ex.Message); return 1; }
    }
}
