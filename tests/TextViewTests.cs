/*
 * Builds a small text comparison result with the command-line runner, then checks how the text
 * diff view shows it. The checks cover the side-by-side rows and line numbers, the summary, F7
 * moving between changes, folding of unchanged runs, and the message shown when an input file has
 * gone.
 */
using Avalonia.Controls;
using Avalonia.Input;
using RennoBex.App.Formats;
using RennoBex.App.Views;
using RennoBex.Core;
using Xunit;

namespace RennoBex.Tests;

public class TextViewTests
{
    // 旧 1..20 行。新は 5 行目を 2 行に置き換え、15 行目を消したもの。
    static (Temp T, string Dir) Package()
    {
        var t = new Temp();
        var old = Enumerable.Range(1, 20).Select(i => $"line {i}").ToList();
        var neu = old.ToList();
        neu.RemoveAt(14);
        neu[4] = "five"; neu.Insert(5, "five-b");
        t.Write("old.txt", string.Join("\n", old) + "\n");
        t.Write("new.txt", string.Join("\n", neu) + "\n");
        var dir = t["result"];
        // The run must exit with 1 for these differing files; the caller owns the returned Temp
        // and disposes it.
        Assert.Equal(1, Cli.Run(t["old.txt"], t["new.txt"], "-result", dir).Code);
        return (t, dir);
    }

    [Fact]
    public async Task SideBySideRowsNextChangeAndFold() => await Headless.Run(async () =>
    {
        var (t, dir) = Package();
        using var _ = t;
        var view = new TextDiffView(ResultPackage.Load(dir));
        var win = new Window { Content = view };
        win.Show();
        await view._loading;

        var rows = (IReadOnlyList<TextRow>)view._list.ItemsSource!;
        Assert.Equal(21, rows.Count);
        Assert.Equal((RowKind.Changed, 5L, 5L, "line 5", "five"), (rows[4].Kind, rows[4].OldNo, rows[4].NewNo, rows[4].OldText, rows[4].NewText));
        Assert.Equal((RowKind.Added, null, 6L), (rows[5].Kind, rows[5].OldNo, rows[5].NewNo));
        Assert.Equal((RowKind.Same, 14L, 15L), (rows[14].Kind, rows[14].OldNo, rows[14].NewNo));
        Assert.Equal((RowKind.Deleted, 15L, null), (rows[15].Kind, rows[15].OldNo, rows[15].NewNo));
        Assert.Equal(RennoBex.App.Loc.F("TextSummary", 2, 2, 2, 20, 20), view._summary.Text);

        // F7 は次の変更、Shift+F7 は前の変更を選ぶ。
        void Key(KeyModifiers m) => view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Avalonia.Input.Key.F7, KeyModifiers = m });
        Key(KeyModifiers.None); Assert.Equal(4, view._list.SelectedIndex);
        // The second F7 jumps from 4 to 15 and skips row 5, so the adjacent changed and added rows
        // count as one change.
        Key(KeyModifiers.None); Assert.Equal(15, view._list.SelectedIndex);
        Key(KeyModifiers.Shift); Assert.Equal(4, view._list.SelectedIndex);

        // 変更の所だけ: 同じ行の並びは前後 3 行を残して畳む。
        view._only.IsChecked = true;
        rows = (IReadOnlyList<TextRow>)view._list.ItemsSource!;
        Assert.Equal([1, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 2], rows.Select(r => r.FoldCount));
        Assert.Equal((RowKind.Changed, 5L), (rows[4].Kind, rows[4].OldNo));
        Assert.Equal((RowKind.Same, 12L, 13L), (rows[10].Kind, rows[10].OldNo, rows[10].NewNo));
        view.Release();
        win.Close();
    });

    [Fact]
    public async Task MissingFileShowsCannotRead() => await Headless.Run(async () =>
    {
        var (t, dir) = Package();
        using var _ = t;
        File.Delete(t["old.txt"]);
        var view = new TextDiffView(ResultPackage.Load(dir));
        await view._loading;
        Assert.StartsWith(RennoBex.App.Loc.F("CannotRead", ""), view._summary.Text);
        Assert.Null(view._list.ItemsSource);
        view.Release();
    });
}
