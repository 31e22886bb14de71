/*
 * Shows a text comparison side by side. The constructor starts LoadAsync, which prepares line
 * indexes for both files and loads the recorded hunks on a worker thread. Build then splits the
 * list into parts: runs of unchanged lines, hunk rows and, with changes-only on, single fold rows
 * that stand for hidden lines. The list is virtual, so Row finds a row's part by binary search and
 * reads that line's text from disk only when asked. Release cancels loading, leaves Loc.Changed
 * and deletes temporary display files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RennoBex.Core;
using RennoBex.Core.Text;
using RennoBex.App.Formats;
#pragma warning disable CS8618

namespace RennoBex.App.Views;

/// <summary>テキスト比較の結果を、旧と新を左右に並べて見る。行の本文はそのつどファイルから読む。</summary>
public sealed class TextDiffView : DockPanel, IResultView
{
    /// <summary>「変更の所だけ」で、同じ行の並びの前後に残す行の数。</summary>
    private const int Context = 3;
    /// <summary>これより長い行は切って LongLine を付ける（文字数）。</summary>
    private const int MaxLine = 2000;

    private readonly ResultPackage _pkg;
    internal readonly ListBox _list = new();
    private readonly Button _prev = new();
    private readonly Button _next = new() { Margin = new Thickness(4, 0, 0, 0) };
    internal readonly CheckBox _only = new() { Margin = new Thickness(12, 0, 0, 0) };
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    /// <summary>
    /// Release cancels this token, and LoadAsync checks it afterwards to clean up files created
    /// after the tab closed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    internal readonly Task _loading;

    /// <summary>
    /// These stay null until loading finishes, and a non-null _hunks is what Texts takes as loaded.
    /// </summary>
    private DisplayFile _old, _new;
    private List<Hunk> _hunks;
    private string? _failure;
    /// <summary>一覧の一続きの所（First 行目から）。並びは行の順。</summary>
    private Part[] _parts = [];
    /// <summary>各 hunk が一覧で始まる行。</summary>
    internal int[] _hunkRows = [];

    /// <summary>
    /// Hunk が null なら同じ行が Rows 行（旧 Old 行目・新 New 行目から）、Fold が正なら Fold 行を畳んだ 1 行、
    /// それ以外は hunk の行（旧と新のある所まで対にする）。
    /// </summary>
    private readonly record struct Part(int First, int Rows, long Old, long New, Hunk? Hunk, long Fold);

    public TextDiffView(ResultPackage pkg)
    {
        _pkg = pkg;
        _prev.Click += (_, _) => Go(-1);
        _next.Click += (_, _) => Go(1);
        // Toggling changes-only rebuilds every part, because folding changes the row count.
        _only.IsCheckedChanged += (_, _) => Build();
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.F7) return;
            // F7 moves to the next change and Shift+F7 to the previous one.
            Go(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            e.Handled = true;
        };
        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 6),
            Children = { _prev, _next, _only, _summary },
        };
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);
        // With recycling on, one TextRowView is reused for many rows, so OnDataContextChanged
        // must reset every cell.
        _list.ItemTemplate = new FuncDataTemplate<TextRow>((_, _) => new TextRowView(), true);
        _list.FontSize = 12;
        Children.Add(_list);
        Texts();
        Loc.Changed += Texts;
        _loading = LoadAsync();
    }

    /// <summary>表示中の言語で文言を入れ直す。</summary>
    private void Texts()
    {
        _prev.Content = Loc.T("PrevChange");
        _next.Content = Loc.T("NextChange");
        _only.Content = Loc.T("ChangesOnly");
        ToolTip.SetTip(_prev, Loc.T("TipPrevChange"));
        ToolTip.SetTip(_next, Loc.T("TipNextChange"));
        ToolTip.SetTip(_only, Loc.T("TipChangesOnly"));
        // Rebuilding the list redraws the fold rows in the new language.
        if (_hunks != null) Build();
        else _summary.Text = _failure != null ? Loc.F("CannotRead", _failure) : Loc.T("Indexing");
    }

    /// <summary>両方のファイルの行の位置と hunk を裏で読み、できたら一覧に出す。</summary>
    private async Task LoadAsync()
    {
        try
        {
            await Task.Run(() =>
            {
                // The fields are set one by one, so Release can delete a temporary file even when
                // the other side fails.
                _old = Open(_pkg.Old, _pkg.OldEncoding, _pkg.OldIndex);
                _new = Open(_pkg.New, _pkg.NewEncoding, _pkg.NewIndex);
                _hunks = HunkRecorder.Load(_pkg.ResultFile!);
            });
        }
        catch (Exception ex) { _failure = ex.Message; }
        // タブが先に閉じられていたら、後からできた一時ファイルも消す。
        if (_cts.IsCancellationRequested) { Release(); return; }
        Texts();
    }

    /// <summary>
    /// An empty encoding name passes null to DisplayFile.Prepare. Temporary files go to the system
    /// temp folder, and the saved index recorded in the package is passed along.
    /// </summary>
    private DisplayFile Open(string path, string? encoding, string? savedIndex) =>
        DisplayFile.Prepare(path, string.IsNullOrEmpty(encoding) ? null : TextEncodings.Parse(encoding), false,
                            Path.GetTempPath(), ct: _cts.Token, savedIndex: savedIndex);

    /// <summary>hunk の間の同じ行を並べ（「変更の所だけ」なら畳み）、一覧と要約を作り直す。</summary>
    private void Build()
    {
        if (_hunks == null) return;
        var only = _only.IsChecked == true;
        var parts = new List<Part>();
        var starts = new List<int>();
        int row = 0;
        // o and n are the next old and new line numbers, 1-based, that no part covers yet.
        long o = 1, n = 1;
        void Add(int rows, long old, long @new, Hunk? h, long fold)
        {
            if (rows <= 0) return;
            parts.Add(new Part(row, rows, old, @new, h, fold));
            row += rows;
        }
        // 同じ行が count 行。畳むときは、前後に hunk がある側だけ Context 行を残す。
        void Same(long count, bool before, bool after)
        {
            // For example, with changes-only on, count 10 and hunks on both sides give a=3,
            // b=min(3,7)=3 and hidden=4, so there are 3 rows, one fold of 4 and then 3 rows. With
            // changes-only off, all 10 rows show.
            long a = only && before ? Math.Min(Context, count) : only ? 0 : count;
            long b = only && after ? Math.Min(Context, count - a) : 0;
            long hidden = only ? count - a - b : 0;
            Add((int)a, o, n, null, 0);
            if (hidden > 0) Add(1, 0, 0, null, hidden);
            // The trailing kept lines start after both the leading kept lines and the hidden ones.
            Add((int)b, o + a + hidden, n + a + hidden, null, 0);
            o += count; n += count;
        }
        for (var i = 0; i < _hunks.Count; i++)
        {
            var h = _hunks[i];
            // The gap before each hunk runs from o to the hunk's first old line. The first gap has
            // no hunk before it, so folding keeps none of its leading lines.
            Same(h.OldLine - o, i > 0, true);
            starts.Add(row);
            // A hunk takes as many rows as its longer side, and the two sides pair up from the
            // top.
            Add(Math.Max(h.OldCount, h.NewCount), h.OldLine, h.NewLine, h, 0);
            o = h.OldLine + h.OldCount; n = h.NewLine + h.NewCount;
        }
        // The trailing run is old lines o through Lines, which is Lines - o + 1 lines. With
        // changes-only on and no hunks, the whole file becomes one fold row.
        Same(_old.Index.Lines - o + 1, _hunks.Count > 0, false);
        _parts = [.. parts];
        _hunkRows = [.. starts];
        // The list gets the total row count and Row as the factory for each visible row.
        _list.ItemsSource = new VirtualList<TextRow>(row, Row);

        // Sums are taken as long so large line counts do not overflow int.
        long del = _hunks.Sum(h => (long)h.OldCount), add = _hunks.Sum(h => (long)h.NewCount);
        _summary.Text = _hunks.Count == 0 ? Loc.F("TextSame", _old.Index.Lines)
            : Loc.F("TextSummary", _hunks.Count, del, add, _old.Index.Lines, _new.Index.Lines);
    }

    /// <summary>一覧の i 行目を作る（本文はここで読む）。</summary>
    private TextRow Row(int i)
    {
        // The last part starting at or before i holds the row.
        int lo = 0, hi = _parts.Length - 1;
        while (lo < hi)
        {
            // Rounding mid up lets lo advance. For parts starting at 0, 3 and 4 with i = 3, mid=1
            // fits so lo=1, then mid=2 has First 4 > 3 so hi=1, and part 1 is chosen.
            var mid = (lo + hi + 1) / 2;
            if (_parts[mid].First <= i) lo = mid; else hi = mid - 1;
        }
        var p = _parts[lo];
        var k = i - p.First;
        // A fold row carries only its hidden count, with no line numbers or text.
        if (p.Fold > 0) return new TextRow { Kind = RowKind.Same, FoldCount = p.Fold };
        if (p.Hunk is not { } h)
            return new TextRow
            {
                Kind = RowKind.Same, OldNo = p.Old + k, NewNo = p.New + k,
                OldText = Line(_old, p.Old + k), NewText = Line(_new, p.New + k),
            };
        // With OldCount 2 and NewCount 4, rows k=0 and k=1 are Changed and rows k=2 and k=3 are
        // Added; with the counts reversed, those last rows would be Deleted.
        var r = new TextRow { Kind = k >= h.OldCount ? RowKind.Added : k >= h.NewCount ? RowKind.Deleted : RowKind.Changed };
        if (k < h.OldCount) { r.OldNo = h.OldLine + k; r.OldText = Line(_old, h.OldLine + k); }
        if (k < h.NewCount) { r.NewNo = h.NewLine + k; r.NewText = Line(_new, h.NewLine + k); }
        return r;
    }

    private static string Line(DisplayFile f, long no)
    {
        // A line past the end reads as no bytes and shows as empty text.
        var b = f.Index.Read(no, 1);
        if (b.Count == 0) return "";
        var s = TextEncodings.Get(f.Encoding).GetString(b[0]);
        // Text longer than MaxLine keeps its first 2000 characters and has the LongLine note
        // appended.
        return s.Length > MaxLine ? s[..MaxLine] + Loc.T("LongLine") : s;
    }

    /// <summary>前（dir = -1）・次（dir = 1）の hunk の最初の行を選び、見える所へ送る。</summary>
    private void Go(int dir)
    {
        var cur = _list.SelectedIndex;
        int target = -1;
        // _hunkRows is ascending, so next takes the first start after the selection and previous
        // takes the last start before it. With nothing selected (index -1), next goes to the first
        // hunk and previous does nothing.
        foreach (var s in _hunkRows)
        {
            if (dir > 0 && s > cur) { target = s; break; }
            if (dir < 0 && s < cur) target = s;
        }
        if (target < 0) return;
        _list.SelectedIndex = target;
        _list.ScrollIntoView(target);
    }

    /// <summary>旧の番号・本文、新の番号・本文を左右に並べた 1 行。畳んだ行は全幅に 1 つの文。</summary>
    private sealed class TextRowView : Grid
    {
        private readonly TextBlock _fold = new() { Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        public TextRowView()
        {
            // The narrow columns hold the right-aligned, muted line numbers, and the wide ones
            // hold the text.
            ColumnDefinitions = new ColumnDefinitions("60,*,60,*");
            Height = 20;
            for (var i = 0; i < 4; i++)
            {
                var t = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = i % 2 == 0 ? TextAlignment.Right : TextAlignment.Left,
                    Margin = new Thickness(4, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                if (i % 2 == 0) t.Foreground = Palette.Muted;
                SetColumn(t, i);
                Children.Add(t);
            }
            SetColumnSpan(_fold, 4);
            Children.Add(_fold);
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is not TextRow r) return;
            // Fold rows blank all four cells and show only the centred count, while ordinary rows
            // clear the fold text.
            string?[] cells = r.FoldCount > 0 ? ["", "", "", ""] : [r.OldNo?.ToString(), r.OldText, r.NewNo?.ToString(), r.NewText];
            for (var c = 0; c < 4; c++) ((TextBlock)Children[c]).Text = cells[c];
            _fold.Text = r.FoldCount > 0 ? Loc.F("FoldRow", r.FoldCount) : "";
            // Same rows get no background, and the other kinds use the table kind strings that
            // Palette maps.
            Background = r.Kind switch
            {
                RowKind.Deleted => Palette.OfKind("削除"),
                RowKind.Added => Palette.OfKind("追加"),
                RowKind.Changed => Palette.OfKind("変更"),
                _ => null,
            };
        }
    }

    /// <summary>読みかけを止め、Loc.Changed から外れ、DisplayFile が作った一時ファイルを消す。</summary>
    public void Release()
    {
        // Release can run twice, once when the tab closes and again from LoadAsync if loading
        // finishes after cancellation; File.Delete on a file already gone does not throw.
        Loc.Changed -= Texts;
        _cts.Cancel();
        foreach (var f in new[] { _old, _new })
            if (f is { Temporary: true }) File.Delete(f.Path);
    }
}
