/*
 * Runs a Windows Forms installer window that asks for a target folder and runs a Setup job on the
 * thread pool while showing its progress. One install button cycles through start, pause, resume,
 * retry and close, based on the active token source and the finished flag. Setup reports progress
 * through ShowProgress, which hands each update to the UI thread. Closing the window while a job
 * runs cancels the job and keeps the window open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Set before any window or job exists, so every later web request in the process uses TLS
        // 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Window());
        return 0;
    }
}

sealed class Window : Form {
    static readonly Color ink = Color.FromArgb(24, 27, 28), text = Color.FromArgb(239, 229, 210), gold = Color.FromArgb(220, 188, 134);
    readonly TextBox folder = new TextBox();
    readonly Button browse = new Button(), install = new Button();
    readonly Label status = new Label(), percent = new Label();
    readonly Meter progress = new Meter();
    /// <summary>
    /// Non-null only while a job runs; the install button, the closing handler and RunOrPause's
    /// finally block all read it.
    /// </summary>
    CancellationTokenSource active;
    /// <summary>
    /// Set only after Run returns normally; from then on the install button closes the window.
    /// </summary>
    bool finished;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attribute, ref int value, int size);

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Windows 10's DWMWA_USE_IMMERSIVE_DARK_MODE value.
        try { int enabled = 1; DwmSetWindowAttribute(Handle, 20, ref enabled, 4); }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Primary buttons get the gold fill with dark text; the others get a dark fill with the light
    /// text colour.
    /// </summary>
    static void Style(Button b, string label, bool primary) {
        b.Text = label; b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand;
        b.BackColor = primary ? gold : Color.FromArgb(42, 44, 41);
        b.ForeColor = primary ? Color.FromArgb(32, 32, 28) : text;
        b.FlatAppearance.BorderColor = primary ? Color.FromArgb(233, 204, 156) : Color.FromArgb(103, 94, 73);
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(234, 204, 152) : Color.FromArgb(58, 60, 54);
    }

    public Window() {
        Text = "OLD WORLD • Kurulum";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Coordinates below are laid out for 96 DPI and scale with the screen DPI.
        AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 514);
        Font = new Font("Segoe UI", 10); BackColor = ink; ForeColor = text;
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;

        var banner = new Banner(); banner.SetBounds(0, 0, 760, 226);
        var folderLabel = new Label { Text = "Kurulum klasörü", Font = new Font("Georgia", 16), AutoSize = true, ForeColor = text };
        folderLabel.Location = new Point(32, 249);
        var folderLine = new Panel { BackColor = Color.FromArgb(93, 89, 74) };
        folderLine.SetBounds(34, 288, 584, 37);
        var folderInset = new Panel { BackColor = Color.FromArgb(34, 38, 39) };
        // The inset is 582x35 at (1,1) inside the 584x37 line panel, which leaves a one-pixel
        // frame in the outer colour.
        folderInset.SetBounds(1, 1, 582, 35);
        folderLine.Controls.Add(folderInset);
        folder.BorderStyle = BorderStyle.None; folder.BackColor = folderInset.BackColor; folder.ForeColor = text;
        folder.SetBounds(10, 8, 561, 24);
        folder.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OLD WORLD");
        folder.AccessibleName = "Kurulum klasörü";
        folderInset.Controls.Add(folder);
        Style(browse, "Göz at…", false); browse.SetBounds(628, 288, 98, 37);
        browse.Click += delegate {
            using (var pick = new FolderBrowserDialog { Description = "OLD WORLD klasörünün oluşturulacağı yeri seç" })
                if (pick.ShowDialog(this) == DialogResult.OK) folder.Text = System.IO.Path.Combine(pick.SelectedPath, "OLD WORLD");
        };
        status.SetBounds(34, 346, 619, 48); status.ForeColor = Color.FromArgb(202, 200, 188);
        status.Text = "İndirme kesilirse aynı klasörden devam edebilirsin.";
        percent.SetBounds(654, 346, 72, 25); percent.TextAlign = ContentAlignment.TopRight; percent.ForeColor = gold; percent.Text = "%0";
        progress.SetBounds(34, 395, 692, 5);
        var edge = new Panel { BackColor = Color.FromArgb(57, 58, 51) }; edge.SetBounds(0, 422, 760, 1);
        var disk = new Label { Text = "Gerekli boş alan: yaklaşık 5,6 GB", ForeColor = Color.FromArgb(184, 183, 171), AutoSize = true };
        disk.Location = new Point(34, 461);
        Style(install, "Kurulumu başlat", true); install.SetBounds(540, 445, 186, 46);
        install.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        Controls.AddRange(new Control[] { banner, folderLabel, folderLine, browse, status, percent, progress, edge, disk, install });
        AcceptButton = install; Shown += delegate { install.Focus(); };
        install.Click += RunOrPause;
        FormClosing += delegate(object sender, FormClosingEventArgs args) {
            // Setting Cancel keeps the window open. The job stops, the finally block clears
            // active, and a second close then goes through.
            if (active != null) { active.Cancel(); args.Cancel = true; }
        };
    }

    async void RunOrPause(object sender, EventArgs args) {
        if (finished) { Close(); return; }
        // Cancelling only signals the token. The awaited job ends through the
        // OperationCanceledException branch, which sets the button to resume.
        if (active != null) { active.Cancel(); return; } // cooperative pause
        // Relative paths are rejected before any control is disabled, so the form stays editable.
        if (!System.IO.Path.IsPathRooted(folder.Text)) { status.Text = "Tam bir kurulum yolu seç."; return; }
        folder.Enabled = browse.Enabled = false; install.Text = "Duraklat";
        active = new CancellationTokenSource();
        try {
            var job = new Setup(folder.Text, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShowProgress, active.Token);
            // Task.Run keeps the UI thread free, and the await brings any exception from Run back
            // here for the catch blocks.
            await Task.Run(() => job.Run());
            install.Text = "Kapat"; finished = true;
        } catch (OperationCanceledException) { status.Text = "Duraklatıldı. İndirilen parçalar saklandı."; install.Text = "Devam et"; }
        catch (Exception ex) { status.Text = ex.Message; install.Text = "Tekrar dene"; }
        finally { active.Dispose(); active = null; folder.Enabled = browse.Enabled = !finished; }
    }

    void ShowProgress(string message, int value) {
        // Setup may call this from the worker thread. BeginInvoke posts the update to the UI
        // thread and returns without waiting for it.
        BeginInvoke(new Action(delegate {
            status.Text = message; progress.Value = value; progress.Invalidate();
            percent.Text = "%" + value;
        }));
    }
}
