/*
 * Runs the one-window setup flow. The player picks a ROM, UseRom verifies it, and the form either
 * launches the installed game directly or starts Build on a background thread. The form sets the
 * Builder's Progress callback so updates are marshalled onto the UI thread with BeginInvoke.
 * Closing the window or pressing the cancel button sets Builder.Cancel, which Build polls. On
 * success the game is launched and the form closes; on failure the message is shown and ROM
 * selection is enabled again.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

// The single window the player sees: a prompt for the cartridge and a progress bar.
class SetupForm : Form
{
    Builder b;
    Label info, status;
    ProgressBar bar;
    Button pick, cancel;
    Thread worker;
    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96, read once in the constructor; S scales every
    /// layout number by it, so at 144 DPI k is 1.5 and S(520) is 780.
    /// </summary>
    float k = 1; // display scale

    int S(int v) { return (int)Math.Round(v * k); }

    public SetupForm(Builder builder, string message)
    {
        b = builder;
        Text = "Pica-Pau Recomp";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        using (Graphics g = this.CreateGraphics()) k = g.DpiX / 96f;
        ClientSize = new Size(S(520), S(230));
        Font = new Font("Segoe UI", 9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label();
        title.Text = Localization.Translate("Férias Frustradas do Pica-Pau — native PC version",
                         "Férias Frustradas do Pica-Pau — versão nativa para PC");
        title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        title.SetBounds(S(16), S(12), S(490), S(28));
        Controls.Add(title);

        info = new Label();
        // A caller's message replaces the default instructions.
        info.Text = message ?? Localization.Translate(
            "Select your own copy of the original Mega Drive cartridge (Brazil, 1 MB .md/.bin/.gen). " +
            "It is checked and then turned into the PC game on this computer; this happens only once.",
            "Selecione a sua cópia do cartucho original de Mega Drive (Brasil, 1 MB .md/.bin/.gen). " +
            "Ela é verificada e transformada no jogo para PC neste computador; isso só acontece uma vez.");
        info.SetBounds(S(16), S(46), S(490), S(64));
        Controls.Add(info);

        bar = new ProgressBar();
        bar.SetBounds(S(16), S(118), S(488), S(22));
        // A range of 1000 shows the 0–1 progress fraction in tenths of a percent.
        bar.Maximum = 1000;
        Controls.Add(bar);

        status = new Label();
        status.SetBounds(S(16), S(146), S(488), S(22));
        Controls.Add(status);

        pick = new Button();
        pick.Text = Localization.Translate("Select ROM...", "Selecionar ROM...");
        pick.SetBounds(S(16), S(184), S(160), S(32));
        pick.Click += delegate { PickRom(); };
        Controls.Add(pick);

        cancel = new Button();
        cancel.Text = Localization.Translate("Close", "Fechar");
        cancel.SetBounds(S(404), S(184), S(100), S(32));
        // Cancel is set before closing, so a running build stops at its next check.
        cancel.Click += delegate { b.Cancel = true; Close(); };
        Controls.Add(cancel);

        LinkLabel open = new LinkLabel();
        open.Text = Localization.Translate("Open data folder", "Abrir pasta de dados");
        open.SetBounds(S(190), S(192), S(200), S(22));
        open.LinkClicked += delegate
        {
            // Created first, so explorer opens the folder even before any build has run.
            Directory.CreateDirectory(b.DataDir);
            Process.Start("explorer.exe", "\"" + b.DataDir + "\"");
        };
        Controls.Add(open);

        // Also covers closing through the title bar.
        FormClosing += delegate(object s, FormClosingEventArgs e) { b.Cancel = true; };
    }

    void PickRom()
    {
        using (OpenFileDialog dlg = new OpenFileDialog())
        {
            dlg.Title = Localization.Translate("Select the Pica-Pau ROM", "Selecione a ROM do Pica-Pau");
            dlg.Filter = Localization.Translate("Mega Drive ROM", "ROM de Mega Drive") + " (*.md;*.bin;*.gen)|*.md;*.bin;*.gen|"
                       + Localization.Translate("All files", "Todos os arquivos") + " (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            UseRom(dlg.FileName);
        }
    }

    public void UseRom(string file)
    {
        string sha;
        // why is null only when every check passed.
        string why = b.Cartridge.Verify(file, out sha);
        if (why != null)
        {
            MessageBox.Show(this, why, Localization.Translate("This ROM can't be used", "Esta ROM não pode ser usada"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (b.IsCurrent(sha))
        {
            // Game already built from this ROM: just update the pointer and start it.
            b.SetRom(file);
            b.Launch(false);
            Close();
            return;
        }
        StartBuild(file, sha);
    }

    void StartBuild(string rom, string sha)
    {
        // Choosing another ROM is blocked while building, while the right-hand button stays active
        // and now cancels.
        pick.Enabled = false;
        cancel.Text = Localization.Translate("Cancel", "Cancelar");
        info.Text = Localization.Translate("ROM verified. Building the game on this computer; this usually takes about a minute...",
                        "ROM verificada. Montando o jogo neste computador; isso costuma levar cerca de um minuto...");
        b.Progress = delegate(double p, string t)
        {
            // Build calls this on the worker thread, so control updates are queued to the UI
            // thread, and the value is clamped into the bar's range.
            this.BeginInvoke(new Action(delegate
            {
                bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(p * bar.Maximum)));
                status.Text = t;
            }));
        };
        worker = new Thread(delegate()
        {
            // A cancel ends quietly because the form is already closing; any other exception shows
            // its message, restores the button text and lets the player pick a ROM again.
            try
            {
                b.Build(rom, sha);
                this.BeginInvoke(new Action(delegate { b.Launch(false); Close(); }));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                this.BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(this, ex.Message, "Pica-Pau Recomp", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    pick.Enabled = true;
                    cancel.Text = Localization.Translate("Close", "Fechar");
                }));
            }
        });
        // A background thread does not keep the process alive once the form has closed.
        worker.IsBackground = true;
        worker.Start();
    }
}
