/*
 * Tests run the setup window the way a user meets it: each test gets a fresh shown form and its
 * own temp folder, builds fake game folders there, then sets the folder box, clicks buttons and
 * waits on the log. Private fields and the private Check method are reached through reflection by
 * name. The tests run one at a time because they share the registry, process names and the form's
 * message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives SetupForm as Program starts it: a shown window, its folder box and its buttons.
public class FormTests : IDisposable
{
    /// <summary>
    /// Relative path of the pak folder inside a game folder; the trailing slash lets paths be
    /// joined with plain concatenation.
    /// </summary>
    const string Paks = "BeyondHanwell/Content/Paks/";
    /// <summary>
    /// The four files removal must delete: one 99 pak and the 98 pak, ucas and utoc set.
    /// </summary>
    static readonly string[] Mod = { "pakchunk99-Windows_P.pak", "pakchunk98-Windows_P.pak", "pakchunk98-Windows_P.ucas", "pakchunk98-Windows_P.utoc" };
    /// <summary>
    /// Unique per test instance, with a trailing slash for concatenation.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N")) + "/";
    /// <summary>
    /// Built by assembly-qualified name, so a renamed type or assembly makes construction fail.
    /// </summary>
    readonly Form form = (Form)Activator.CreateInstance(Type.GetType("SetupForm, Setup"));

    public FormTests()
    {
        Directory.CreateDirectory(dir);
        form.Show();
        // Precedence groups this as (greeting and not-found) or found, so startup is done once the
        // automatic search has reported either way.
        Pump(() => Log.Contains("مرحباً") && Log.Contains("لم أجد اللعبة") || Log.Contains("تم العثور"));
    }

    public void Dispose() { form.Dispose(); Directory.Delete(dir, true); }

    T Field<T>(string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
    string Log { get { return Field<RichTextBox>("log").Text; } }
    Button Install { get { return Field<Button>("bInstall"); } }

    void Pump(Func<bool> done)
    {
        // Pumps window messages every 10 ms for at most 20 seconds; the assert then reports the
        // whole log as its message.
        for (var sw = Stopwatch.StartNew(); !done() && sw.ElapsedMilliseconds < 20000; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done(), Log);
    }

    string Game()
    {
        string game = dir + "game/";
        Directory.CreateDirectory(game + Paks);
        // The executable is the marker that identifies a game folder; its content is irrelevant.
        File.WriteAllText(game + "BeyondHanwell.exe", "marker");
        // A base pak with known content, used to prove removal leaves the game's own files alone.
        File.WriteAllText(game + Paks + "pakchunk0-Windows.pak", "game");
        return game;
    }

    void Choose(string folder)
    {
        Field<TextBox>("path").Text = folder;
        // Runs the form's folder check directly, so the folder's state is logged without a button
        // click.
        form.GetType().GetMethod("Check", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
    }

    void Click(Button b, string line)
    {
        int before = Log.Length;
        b.PerformClick();
        // Only log text added after the click counts, so an older identical line can't end the
        // wait early.
        Pump(() => Install.Enabled && Log.Substring(before).Contains(line));
    }

    [Fact]
    public void ShownWindowGreetsLoadsLogoAndFindsNothing()
    {
        Assert.Contains("مرحباً بك في مثبت تعريب سامي.", Log);
        Assert.Contains("لم أجد اللعبة تلقائياً.", Log);
        // The logo is the only PictureBox in the form's first control.
        Assert.NotNull(form.Controls[0].Controls.OfType<PictureBox>().Single().Image);
    }

    [Fact]
    public void AutoSearchFindsGameThroughSteamLibraryFolders()
    {
        string game = dir + "library/steamapps/common/Beyond Hanwell/";
        Directory.CreateDirectory(game);
        File.WriteAllText(game + "BeyondHanwell.exe", "marker");
        Directory.CreateDirectory(dir + "steam/steamapps");
        // A Steam library list with one entry pointing at the fake library folder.
        File.WriteAllText(dir + "steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + dir + "library\"\n\t}\n}\n");
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", dir + "steam");
        try { Click(form.Controls.OfType<Button>().Single(b => b.Text == "بحث تلقائي"), "الحالة: التعريب غير مثبت."); }
        finally { Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true).DeleteValue("SteamPath"); }
        // The box may hold backslashes and no trailing separator, so both sides are normalised
        // before comparing.
        Assert.Equal(Path.GetFullPath(game), Path.GetFullPath(Field<TextBox>("path").Text.Replace('\\', '/') + "/"));
        Assert.Contains("تم العثور على اللعبة", Log);
    }

    [Fact]
    public void FolderWithoutMarkerIsNotTheGame()
    {
        Choose(dir);
        Assert.EndsWith("هذا المجلد لا يحتوي على اللعبة.\n", Log);
    }

    [Fact]
    public void InstallWritesEveryPayloadFileThenStateIsInstalled()
    {
        string game = Game();
        Choose(game);
        Click(Install, "تم تثبيت التعريب بنجاح!");
        Assert.Equal(100, Field<ProgressBar>("bar").Value);
        // The payload folder sits four levels above the test binaries.
        string payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../payload/");
        // Each payload file must appear at the same relative path under the game, with equal
        // content.
        foreach (var f in Directory.GetFiles(payload, "*", SearchOption.AllDirectories)) Assert.Equal(File.ReadAllText(f), File.ReadAllText(game + f.Substring(payload.Length)));
        Choose(game);
        Assert.EndsWith("الحالة: التعريب مثبت.\n", Log);
    }

    [Fact]
    public void RemoveDeletesOnlyTheTranslationsFiles()
    {
        string game = Game();
        // The first of the four is missing, so remove must skip it.
        foreach (var f in Mod.Skip(1)) File.WriteAllText(game + Paks + f, "mod");
        Choose(game);
        Click(Field<Button>("bRemove"), "تمت إزالة التعريب.");
        Assert.DoesNotContain(Mod, f => File.Exists(game + Paks + f));
        Assert.Equal("game", File.ReadAllText(game + Paks + "pakchunk0-Windows.pak"));
        Choose(game);
        Assert.EndsWith("الحالة: التعريب غير مثبت.\n", Log);
    }

    [Fact]
    public void InstallRefusesWithoutGameOrWhileItRunsAndReportsFailures()
    {
        // Set without Check: this folder has no marker, so install must refuse and write nothing.
        Field<TextBox>("path").Text = dir;
        Install.PerformClick();
        Assert.EndsWith("اختر مجلد اللعبة أولاً.\n", Log);
        Assert.Empty(Directory.GetFileSystemEntries(dir));

        string game = Game();
        Field<TextBox>("path").Text = game;
        // A long sleep started under the game's name makes the game look like it is running.
        File.Copy("/bin/sleep", dir + "BeyondHanwell");
        using (var p = Process.Start(dir + "BeyondHanwell", "60"))
            try { Pump(() => Process.GetProcessesByName("BeyondHanwell").Length > 0); Install.PerformClick(); Assert.EndsWith("أغلق اللعبة أولاً ثم أعد المحاولة.\n", Log); }
            finally { p.Kill(); p.WaitForExit(); }

        // A file where the payload needs a folder makes the install fail; the buttons come back.
        Directory.Delete(game + "BeyondHanwell", true);
        File.WriteAllText(game + "BeyondHanwell", "in the way");
        Click(Install, "خطأ:");
    }
}
