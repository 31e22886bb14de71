/*
 * Drives the main window headlessly against real command-line results. The tests open result
 * folders in tabs and apply chosen rows to a file, open file pairs from a folder result, and
 * compare from the panel. They also switch and persist the language, fill the path boxes by drag
 * and drop, run commands in the command-line window, and install or remove the uvd link. Until
 * polls because views load in the background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using RennoBex.App;
using RennoBex.App.Views;
using Xunit;

namespace RennoBex.Tests;

/// <summary>主画面（MainWindow）を Avalonia.Headless の上で、本物の画面の部品のまま動かす。</summary>
public class WindowTests
{
    /// <summary>
    /// Against Old, New keeps id 1, changes id 2 from b to B, drops id 3 and adds id 4, so a diff
    /// keyed on id has three rows.
    /// </summary>
    const string Old = "id,name\n1,a\n2,b\n3,c\n";
    const string New = "id,name\n1,a\n2,B\n4,d\n";

    /// <summary>画面は裏で読み込むので、できるまで待つ。</summary>
    static async Task Until(Func<bool> ok)
    {
        // Polls up to 500 times at 20 ms, about ten seconds, then fails the test if the condition
        // still does not hold.
        for (var i = 0; i < 500 && !ok(); i++) await Task.Delay(20);
        Assert.True(ok());
    }

    /// <summary>
    /// A tab header is a StackPanel whose first child is the title TextBlock; the close button is
    /// the only Button in that panel.
    /// </summary>
    static string Header(TabItem t) => ((TextBlock)((StackPanel)t.Header!).Children[0]).Text!;

    [Fact]
    public Task TableResult_OpensInTab_AppliesTakenRows_AndCloses() => Headless.Run(async () =>
    {
        using var t = new Temp();
        var (o, n) = (t.Write("old.csv", Old), t.Write("new.csv", New));
        Assert.Equal(1, Cli.Run(o, n, "-key", "id", "-result", t["res"]).Code);
        var w = new MainWindow();
        w.OpenResult(t["res"]);
        var tab = Assert.IsType<TabItem>(Assert.Single(w._tabs.Items));
        Assert.Equal("old.csv ↔ new.csv", Header(tab));
        var view = Assert.IsType<TableDiffView>(tab.Content);
        await Until(() => view._list.ItemCount == 3);

        // 削除（3,c）を外して反映する。
        var deleted = Enumerable.Range(0, 3).Single(i => view.Row(i)[0] == "削除");
        // Unticking the deleted row keeps 3,c in the output, while the change to B and the added
        // 4,d are still taken.
        view._taken[deleted] = false;
        var outcome = await view.ApplyToAsync(t["out.csv"]);
        Assert.Equal(0, outcome.ExitCode);
        // CRLF is folded to LF so the check does not depend on the line endings written.
        Assert.Equal("id,name\n1,a\n2,B\n3,c\n4,d\n", File.ReadAllText(t["out.csv"]).Replace("\r\n", "\n"));
        Assert.Equal(Loc.F("Applied", t["out.csv"]), w._status.Text);

        // タブの × で閉じる（Release）。
        var close = ((StackPanel)tab.Header!).Children.OfType<Button>().Single();
        close.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(w._tabs.Items);

        // 読めない結果は赤で知らせる。
        w.OpenResult(t["nothing"]);
        Assert.StartsWith(Loc.F("CannotLoadResult", ""), w._status.Text);
        Assert.Equal(Avalonia.Media.Brushes.Red, w._status.Foreground);
        Assert.Empty(w._tabs.Items);

        // 差分のファイルが読めなければ、読み込み中のままにせず、その訳を出す。
        File.Delete(t["res/diff.csv"]);
        w.OpenResult(t["res"]);
        // A tab still opens; the failure only shows up later in the view's summary.
        var broken = Assert.IsType<TableDiffView>(Assert.IsType<TabItem>(Assert.Single(w._tabs.Items)).Content);
        await Until(() => broken._summary.Text!.StartsWith(Loc.F("CannotRead", "")));
        w.CloseAll();
    });

    [Fact]
    public Task FolderResult_DoubleClickOnDifferentRow_OpensPairWithResultsSettings() => Headless.Run(async () =>
    {
        using var t = new Temp();
        Directory.CreateDirectory(t["o"]); Directory.CreateDirectory(t["n"]);
        t.Write("o/x.csv", Old); t.Write("n/x.csv", New);
        t.Write("o/s.csv", Old); t.Write("n/s.csv", Old);
        t.Write("o/t.txt", "a\nb\n"); t.Write("n/t.txt", "a\nB\n");
        // x.csv differs, s.csv is identical and t.txt differs only in letter case; the run must
        // exit with 1.
        Assert.Equal(1, Cli.Run(t["o"], t["n"], "-key", "id", "-i", "-result", t["res"]).Code);
        var w = new MainWindow();
        w._key.Text = "id";   // パネルの条件ではなく、フォルダの結果の条件（-key id -i）で比べる
        w.OpenResult(t["res"]);
        var view = Assert.IsType<FolderDiffView>(Assert.IsType<TabItem>(Assert.Single(w._tabs.Items)).Content);
        await Until(() => view._list.ItemCount == 2);   // 既定は違いだけ

        // Each double tap on a listed row opens one more tab, so after row i there are i + 2 tabs,
        // counting the folder tab.
        for (var i = 0; i < 2; i++)
        {
            view._list.SelectedIndex = i;
            view._list.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
            await Until(() => w._tabs.ItemCount == i + 2);
        }
        // The folder tab is skipped, and the pair tabs are keyed by header title so their order
        // does not matter.
        var tabs = w._tabs.Items.OfType<TabItem>().Skip(1).ToDictionary(Header, p => p.Content);
        var table = Assert.IsType<TableDiffView>(tabs["x.csv ↔ x.csv"]);   // 表はキーで
        await Until(() => table._list.ItemCount == 3);
        var text = Assert.IsType<TextDiffView>(tabs["t.txt ↔ t.txt"]);     // テキストはキー無しで、-i が効いて同じ
        await Until(() => text._summary.Text == Loc.F("TextSame", 2));
        w.CloseAll();
    });

    [Fact]
    public Task Compare_FromPanel_OpensResultTab_OrTellsWhyNot() => Headless.Run(async () =>
    {
        using var t = new Temp();
        var w = new MainWindow();
        await w.CompareAsync();
        Assert.Equal(Loc.T("NeedBoth"), w._status.Text);

        // ファイルとフォルダは比べられない: uvd の言葉を添えて赤で。
        w._old.Text = t.Write("old.csv", Old);
        w._new.Text = t.Dir;
        // With a file and a folder in the boxes, the include option is disabled.
        Assert.False(w._include.IsEnabled);
        await w.CompareAsync();
        Assert.StartsWith(Loc.F("CannotCompare", "uvd: "), w._status.Text);
        Assert.Empty(w._tabs.Items);

        w._new.Text = t.Write("new.csv", New);
        w._key.Text = "id";
        await w.CompareAsync();
        var view = Assert.IsType<TableDiffView>(Assert.IsType<TabItem>(Assert.Single(w._tabs.Items)).Content);
        await Until(() => view._list.ItemCount == 3);
        Assert.NotEqual(Avalonia.Media.Brushes.Red, w._status.Foreground);

        // キーが無ければテキストとして比べ、テキストの画面で開く。
        w._key.Text = "";
        // The keyed table tab stays first, and the new text tab is added as the second item.
        await w.CompareAsync();
        Assert.IsType<TextDiffView>(((TabItem)w._tabs.Items[1]!).Content);
        w.CloseAll();
    });

    [Fact]
    public Task Language_SwitchFromSettingsOrLangBox_Relabels_AndIsKeptInSettings() => Headless.Run(() =>
    {
        using var t = new Temp();
        // Redirects the settings folder to the temp folder, so settings.json is read and written
        // there. The finally block clears the variable and restores Japanese so later tests start
        // the same way.
        Environment.SetEnvironmentVariable("RENNOBEX_SETTINGS", t.Dir);
        try
        {
            Loc.Set(true);
            var w = new MainWindow();
            Assert.Equal("比べる", w._compare.Content);
            // The settings window holds exactly one ComboBox; index 1 is English, and labels
            // change as soon as it is set.
            var lang = w.SettingsWindow().GetLogicalDescendants().OfType<ComboBox>().Single();
            lang.SelectedIndex = 1;
            Assert.Equal("Compare", w._compare.Content);
            Assert.Contains("\"en\"", File.ReadAllText(t["settings.json"]));
            // Reloading and finding Japanese off shows that the choice was stored in the file, not
            // only held in memory.
            Loc.Load();
            Assert.False(Loc.Ja);

            // 主画面の言語の箱は設定… での切り替えに従い、箱からも切り替えられる。
            Assert.Equal(1, w._lang.SelectedIndex);
            w._lang.SelectedIndex = 0;
            Assert.True(Loc.Ja);
            Assert.Equal("比べる", w._compare.Content);
            Assert.Equal(0, lang.SelectedIndex);
            Assert.Contains("\"ja\"", File.ReadAllText(t["settings.json"]));
        }
        finally
        {
            Loc.Set(true);
            Environment.SetEnvironmentVariable("RENNOBEX_SETTINGS", null);
        }
        return Task.CompletedTask;
    });

    [Fact]
    public Task Drop_TwoPathsFillOldAndNew_OneFillsTheBoxItFallsOn() => Headless.Run(async () =>
    {
        using var t = new Temp();
        var (o, n) = (t.Write("old.csv", Old), t.Write("new.csv", New));
        var w = new MainWindow();
        w.Show();
        // Wraps each path as a file or a folder storage item from the window's storage provider,
        // chosen by whether a file exists at that path.
        async Task<IDataTransfer> files(params string[] paths)
        {
            var d = new DataTransfer();
            foreach (var p in paths)
                d.Add(DataTransferItem.CreateFile(File.Exists(p) ? (await w.StorageProvider.TryGetFileFromPathAsync(new Uri(p)))!
                                                                  : (await w.StorageProvider.TryGetFolderFromPathAsync(new Uri(p)))!));
            return d;
        }
        void drop(Visual at, IDataTransfer d)
        {
            // A point 5 pixels inside the target, translated into window coordinates, so the drop
            // lands on that control; DragEnter is sent before Drop.
            var p = at.TranslatePoint(new Point(5, 5), w)!.Value;
            w.DragDrop(p, Avalonia.Input.Raw.RawDragEventType.DragEnter, d, DragDropEffects.Copy, RawInputModifiers.None);
            w.DragDrop(p, Avalonia.Input.Raw.RawDragEventType.Drop, d, DragDropEffects.Copy, RawInputModifiers.None);
        }
        // Two paths dropped on the tab area fill old and new, in that order.
        drop(w._tabs, await files(o, n));
        Assert.Equal((o, n), (w._old.Text, w._new.Text));
        // One folder dropped on the new box replaces only that box, and dropping opens no tab.
        drop(w._new, await files(t.Dir));
        Assert.Equal((o, t.Dir), (w._old.Text, w._new.Text));
        Assert.Empty(w._tabs.Items);
        w.Close();
    });

    [Fact]
    public Task CommandLine_CompareOpensTab_ErrorShownInRed() => Headless.Run(async () =>
    {
        using var t = new Temp();
        var (o, n) = (t.Write("old file.csv", Old), t.Write("new.csv", New));
        var w = new MainWindow();
        var c = new CommandLineWindow(w);
        // The old path contains a space and is quoted, while the new one is not; -open makes the
        // command also open a tab.
        await c.RunAsync($"uvd \"{o}\" {n} -key id -open");
        var view = Assert.IsType<TableDiffView>(Assert.IsType<TabItem>(Assert.Single(w._tabs.Items)).Content);
        await Until(() => view._list.ItemCount == 3);
        Assert.Contains("追加 1／削除 1／変更 1 行", c._output.Text);
        Assert.EndsWith("exit 1", c._output.Text);

        // uvd の誤りは赤で見せ、タブは開かない。
        await c.RunAsync($"{n} -zzz");
        Assert.StartsWith("uvd: 知らないオプション: -zzz", c._output.Text);
        Assert.Equal(Avalonia.Media.Brushes.Red, c._output.Foreground);
        Assert.Single(w._tabs.Items);
        w.CloseAll();
    });

    [Fact]
    public Task CliSetup_ReplacesAnotherUvd_ThenRecognisesItsOwnLinkAndRemovesIt() => Headless.Run(async () =>
    {
        using var t = new Temp();
        var w = new MainWindow();
        w.Show();
        // CliSetup is pointed at the temp folder, where the uvd link is created and removed.
        var setup = new CliSetup(t.Dir);
        async Task click(string key)
        {
            // Waits until exactly one owned dialog shows a button with the localised label, then
            // clicks that button.
            await Until(() => w.OwnedWindows.Count == 1 && w.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Any(b => (string?)b.Content == Loc.T(key)));
            w.OwnedWindows[0].GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == Loc.T(key))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }

        t.Write("uvd", "別の uvd");   // 別の uvd があれば置き換えを尋ねる
        // Not awaited yet, because the setup waits on the dialogs that click answers.
        var run = setup.RunAsync(w);
        await click("CliReplace");
        await click("Ok");
        await run;
        // The replaced file is now a link to the uvd in the app's base directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "uvd"), new FileInfo(t["uvd"]).LinkTarget);

        run = setup.RunAsync(w);      // このアプリの uvd なら登録し直すか解除するかを尋ねる
        await click("CliRemove");
        await click("Ok");
        await run;
        Assert.False(File.Exists(t["uvd"]));
        w.Close();
    });
}
