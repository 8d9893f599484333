/*
 * Shows a right-to-left Arabic window that locates a game folder and then installs or removes a
 * translation by writing or deleting files under it. AutoFind and the browse button fill the path
 * box and call Check, which reports whether the translation pak is present. Run checks the folder
 * and that the game is not running, disables both action buttons, and runs Install or Remove on a
 * background thread. Install expands the embedded payload.lzms resource with Lzms.Unpack and
 * Lzms.Unbundle and writes each entry under the game root. Every UI change made from the worker
 * goes through UI, which posts it to the form's thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

class SetupForm : Form
{
    /// <summary>
    /// Folder name looked for under each candidate root.
    /// </summary>
    const string GameFolder = "Beyond Hanwell";
    /// <summary>
    /// A folder counts as the game root only if this executable exists in it.
    /// </summary>
    const string Marker = "BeyondHanwell.exe";

    static readonly Color Navy = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt = Color.FromArgb(225, 230, 240);
    static readonly Color Red = Color.FromArgb(150, 40, 40);

    /// <summary>
    /// Controls shared by the constructor, the event handlers and the worker callbacks.
    /// </summary>
    TextBox path; RichTextBox log; ProgressBar bar; Button bInstall, bRemove;

    public SetupForm()
    {
        Text = "تعريب Beyond Hanwell - سامي V1";
        ClientSize = new Size(760, 560);
        BackColor = Navy; ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // RightToLeftLayout mirrors the form, so the fixed X positions below are measured from the
        // right edge.
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10);
        // A missing icon is ignored; Res throws when no resource name matches.
        try { Icon = new Icon(Res("app.ico")); } catch { }

        var head = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        // Draws a 3-pixel gold gradient line at y=186, along the bottom of the 190-pixel header.
        head.Paint += (s, e) => { using (var g = new LinearGradientBrush(new Rectangle(0,186,Width,3), Gold2, Gold, 0f)) e.Graphics.FillRectangle(g, 0, 186, Width, 3); };
        var logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        var t1 = new Label { Text = "تعريب Beyond Hanwell", Font = new Font("Segoe UI", 24, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        var t2 = new Label { Text = "القوائم  •  الإعدادات  •  الأهداف  •  الوثائق والرسائل", Font = new Font("Segoe UI", 12), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        var t3 = new Label { Text = "تعريب: سامي  —  الإصدار V1  —  جميع الحقوق محفوظة", Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        head.Controls.AddRange(new Control[] { logo, t1, t2, t3 });

        var lbl = new Label { Text = "مجلد اللعبة:", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        // The path box stays left-to-right so Windows paths read correctly.
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        var bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        var bAuto = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);

        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 280), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 280), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14, FontStyle.Bold);

        bar = new ProgressBar { Location = new Point(20, 342), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };

        log = new RichTextBox { Location = new Point(20, 362), Size = new Size(720, 180), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10) };

        Controls.AddRange(new Control[] { head, lbl, path, bBrowse, bAuto, bInstall, bRemove, bar, log });

        // After a folder is picked, Check reports whether it is valid and whether the translation
        // is installed.
        bBrowse.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = "اختر مجلد اللعبة (الذي يحتوي BeyondHanwell.exe)" })
                 if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; Check(); } };
        bAuto.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // AutoFind runs once the window is shown, so its log lines appear after the welcome
        // message.
        Shown += (s, e) => { Log("مرحباً بك في مثبت تعريب سامي.", Gold); AutoFind(); };
    }

    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        var b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2;
        return b;
    }

    /// <summary>
    /// Resources are matched by suffix because manifest resource names carry a prefix. First throws
    /// if nothing matches.
    /// </summary>
    static Stream Res(string n)
    {
        var a = System.Reflection.Assembly.GetExecutingAssembly();
        return a.GetManifestResourceStream(a.GetManifestResourceNames().First(x => x.EndsWith(n)));
    }

    /// <summary>
    /// Moving the selection to the end first makes the colour apply only to the appended line.
    /// </summary>
    void Log(string s, Color? c = null) { log.SelectionStart = log.TextLength; log.SelectionColor = c ?? Txt; log.AppendText(s + "\n"); log.ScrollToCaret(); }

    // ---- finding the game automatically ----
    void AutoFind()
    {
        // Candidate roots are gathered in order: Steam paths from the registry, library paths from
        // libraryfolders.vdf, then fixed folders on each ready fixed drive. The first root that
        // contains the game wins.
        var roots = new System.Collections.Generic.List<string>();
        foreach (var k in new[] { @"HKEY_CURRENT_USER\Software\Valve\Steam", @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam" })
            foreach (var v in new[] { "SteamPath", "InstallPath" })
                try { var s = Registry.GetValue(k, v, null) as string; if (s != null) roots.Add(s.Replace('/', '\\')); } catch { }
        // Iterates over a snapshot because the loop body adds to roots.
        foreach (var s in roots.ToArray())
            try
            {
                string cfg = Path.Combine(s, @"steamapps\libraryfolders.vdf");
                // Captures the quoted value after "path" and collapses escaped backslashes, so
                // D:\\SteamLibrary becomes D:\SteamLibrary.
                if (File.Exists(cfg)) foreach (Match m in Regex.Matches(File.ReadAllText(cfg), "\"path\"\\s+\"([^\"]+)\"")) roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
            catch { }
        // common drive roots
        foreach (var drv in DriveInfo.GetDrives())
            if (drv.DriveType == DriveType.Fixed && drv.IsReady)
            {
                roots.Add(Path.Combine(drv.RootDirectory.FullName, "SteamLibrary"));
                roots.Add(Path.Combine(drv.RootDirectory.FullName, @"Program Files (x86)\Steam"));
                roots.Add(Path.Combine(drv.RootDirectory.FullName, "Games"));
            }
        // A case-insensitive Distinct keeps the same folder from being checked twice.
        foreach (string r in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each root is tried both with the library layout steamapps\common\<folder> and as the
            // direct parent of <folder>.
            foreach (var c in new[] { Path.Combine(r, @"steamapps\common\" + GameFolder), Path.Combine(r, GameFolder) })
                if (File.Exists(Path.Combine(c, Marker))) { path.Text = c; Log("تم العثور على اللعبة: " + c, Color.LightGreen); Check(); return; }
        }
        Log("لم أجد اللعبة تلقائياً. اضغط \"استعراض\" واختر مجلدها.", Color.Orange);
    }

    string Root() { return path.Text.Trim(); }
    bool Valid() { return File.Exists(Path.Combine(Root(), Marker)); }

    void Check()
    {
        if (!Valid()) { Log("هذا المجلد لا يحتوي على اللعبة.", Color.Orange); return; }
        // The presence of pakchunk99 is the sign that the translation is installed.
        bool installed = File.Exists(Path.Combine(Root(), @"BeyondHanwell\Content\Paks\pakchunk99-Windows_P.pak"));
        Log(installed ? "الحالة: التعريب مثبت." : "الحالة: التعريب غير مثبت.");
    }

    // ---- actions ----
    void Run(bool install)
    {
        if (!Valid()) { Log("اختر مجلد اللعبة أولاً.", Color.Orange); return; }
        // Refuses to run while a process with either game name is running.
        if (Process.GetProcessesByName("BeyondHanwell-Win64-Shipping").Length > 0 ||
            Process.GetProcessesByName("BeyondHanwell").Length > 0)
        { Log("أغلق اللعبة أولاً ثم أعد المحاولة.", Color.Orange); return; }

        // Disabling both buttons stops a second run until the worker re-enables them. The root is
        // read here on the UI thread because the worker does not touch the TextBox.
        bInstall.Enabled = bRemove.Enabled = false; bar.Value = 0;
        string root = Root();
        new Thread(() =>
        {
            // A failure is only logged. The buttons are re-enabled afterwards either way.
            try { if (install) Install(root); else Remove(root); }
            catch (Exception ex) { UI(() => { Log("خطأ: " + ex.Message + "\nلم يتضرر شيء، أعد المحاولة.", Color.Salmon); }); }
            UI(() => { bInstall.Enabled = bRemove.Enabled = true; });
        }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// BeginInvoke queues the action on the form's thread without waiting for it.
    /// </summary>
    void UI(Action a) { BeginInvoke(a); }

    void Install(string root)
    {
        UI(() => Log("جارٍ نسخ ملفات التعريب..."));
        byte[] packed;
        // The whole compressed resource is copied into memory before decoding.
        using (var s = Res("payload.lzms")) { var ms = new MemoryStream(); s.CopyTo(ms); packed = ms.ToArray(); }
        var files = Lzms.Unbundle(Lzms.Unpack(packed));
        int i = 0, n = files.Count;
        foreach (var kv in files)
        {
            string dest = Path.Combine(root, kv.Key);
            // Creates any missing subfolders from the entry's relative path before writing. An
            // existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, kv.Value);
            i++;
            // pct is declared inside the loop, so each queued lambda keeps its own value. For
            // example, file 3 of 4 gives 75.
            int pct = i * 100 / n; UI(() => { bar.Value = pct; });
        }
        UI(() => { bar.Value = 100; Log("تم تثبيت التعريب بنجاح! استمتع باللعبة.", Color.LightGreen); Log("تعريب: سامي V1", Gold); });
    }

    void Remove(string root)
    {
        // remove everything the mod ships, leaving the original game intact
        foreach (var f in new[] { "pakchunk99-Windows_P.pak", "pakchunk98-Windows_P.pak", "pakchunk98-Windows_P.ucas", "pakchunk98-Windows_P.utoc" })
        {
            // Files that are already absent are skipped, so removing twice does not fail.
            string p = Path.Combine(root, @"BeyondHanwell\Content\Paks", f);
            if (File.Exists(p)) File.Delete(p);
        }
        UI(() => { bar.Value = 100; Log("تمت إزالة التعريب. اللعبة عادت كما كانت.", Color.LightGreen); });
    }
}
