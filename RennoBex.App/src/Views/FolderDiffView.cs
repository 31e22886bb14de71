/*
 * Shows a folder comparison as a table of files. The result CSV is indexed off the UI thread, then
 * filtered by kind into a list whose rows are read from the CSV through the index. A combo box
 * picks the kind filter, and its index selects from KindValues, kept parallel to KindKeys for the
 * shown labels. Double-tapping a row of differing files opens that relative path under both the
 * old and new folders. Texts relabel on each language change until Release unhooks them.
 */
using Avalonia.Controls.Templates;
using RennoBex.Core;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RennoBex.App.Views;

/// <summary>フォルダ比較の 1 行。Cells は種類・パス・サイズ・時刻の値。</summary>
public sealed class FolderRow
{
    public string[] Cells = [];
}

/// <summary>フォルダ比較の結果を、ファイル単位の表で見る。</summary>
public sealed class FolderDiffView : DockPanel, IResultView
{
    /// <summary>
    /// Raw kind values as they appear in the CSV's first column; the first two get special matching
    /// in Filter.
    /// </summary>
    private static readonly string[] KindValues = ["違いだけ", "すべて", "違う", "旧だけ", "新だけ", "同じ"];
    /// <summary>
    /// Localization keys for the combo labels, in the same order as KindValues, so one selected
    /// index serves both.
    /// </summary>
    private static readonly string[] KindKeys = ["DiffsOnly", "All", "Different", "OnlyOld", "OnlyNew", "Same"];

    private readonly ResultPackage _pkg;
    private readonly Action<string, string> _openPair;
    internal readonly ListBox _list = new();
    private readonly ComboBox _kind = new() { Width = 130 };
    private readonly TextBlock _kindLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBlock _hint = new() { Foreground = Palette.Muted, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _head = RowGrid();
    /// <summary>
    /// True while Texts swaps the combo items, so the SelectionChanged this causes does not
    /// refilter mid-update.
    /// </summary>
    private bool _relabeling;
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    /// <summary>
    /// Null until LoadAsync finishes; Filter does nothing before then.
    /// </summary>
    private CsvRowIndex _index;
    /// <summary>
    /// Maps list positions to CSV row numbers; with rows 0 and 3 matching, list item 1 shows row 3.
    /// </summary>
    private int[] _visible = [];

    public FolderDiffView(ResultPackage pkg, Action<string, string> openPair)
    {
        _pkg = pkg; _openPair = openPair;
        _kind.SelectionChanged += (_, _) => { if (!_relabeling) Filter(); };
        var top = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 6),
            Children = { _kindLabel, _kind, _summary, _hint },
        };
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);
        // 列見出し（もとの表と同じ並びで並べる）。
        foreach (var t in _head.Children.OfType<TextBlock>()) t.FontWeight = FontWeight.SemiBold;
        _head.Margin = new Thickness(8, 0, 8, 2);
        DockPanel.SetDock(_head, Dock.Top);
        Children.Add(_head);
        _list.ItemTemplate = new FuncDataTemplate<FolderRow>((_, _) => new FolderRowView(), true);
        _list.FontSize = 12;
        _list.DoubleTapped += (_, _) =>
        {
            // Only rows of the differing kind that have a path column open a pair; Cells[1] is the
            // path relative to both roots.
            if (_list.SelectedItem is FolderRow fr && fr.Cells.Length > 1 && fr.Cells[0] == "違う")
                _openPair(Path.Combine(_pkg.Old, fr.Cells[1]), Path.Combine(_pkg.New, fr.Cells[1]));
        };
        Children.Add(_list);
        Texts();
        Loc.Changed += Texts;
        // Not awaited: the constructor returns at once and the list fills when the index is ready.
        _ = LoadAsync();
    }

    /// <summary>表示中の言語で文言を入れ直す。</summary>
    private void Texts()
    {
        // Remembered before the items are replaced and restored after, with -1 (nothing selected)
        // becoming the first entry.
        var sel = Math.Max(0, _kind.SelectedIndex);
        _relabeling = true;
        _kind.ItemsSource = KindKeys.Select(Loc.T).ToArray();
        _kind.SelectedIndex = sel;
        _relabeling = false;
        _kindLabel.Text = Loc.T("Kind");
        _hint.Text = Loc.T("FolderHint");
        ToolTip.SetTip(_kind, Loc.T("TipFolderKind"));
        // 見出し行の文言を出力の列名に合わせて並べる。
        string[] heads = ["Kind", "Path", "OldSize", "NewSize", "OldTime", "NewTime"];
        for (var i = 0; i < heads.Length; i++)
            ((TextBlock)_head.Children[i]).Text = Loc.T(heads[i]);
        // Refilters so the summary is rebuilt in the new language.
        if (_index != null) Filter();
    }

    /// <summary>
    /// Unhooks the language event so this view stops relabeling.
    /// </summary>
    public void Release() { Loc.Changed -= Texts; }

    /// <summary>表と同じ並びで並べる見出し行。</summary>
    internal static Grid RowGrid() => Fill(new Grid());

    internal static Grid Fill(Grid g)
    {
        // Six columns; the star column takes the leftover width for the path.
        g.ColumnDefinitions = new ColumnDefinitions("60,*,100,100,140,140");
        g.Height = 22;
        for (var i = 0; i < 6; i++)
        {
            // The size columns 2 and 3 are right-aligned so their digits line up.
            var t = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = i is 2 or 3 ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(4, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(t, i);
            g.Children.Add(t);
        }
        return g;
    }

    /// <summary>結果の CSV の行の控えを裏で作り、できたら絞り込んで表に出す。</summary>
    private async Task LoadAsync()
    {
        // With no result file there is nothing to show; the list and summary stay empty.
        if (_pkg.ResultFile == null) return;
        // Built off the UI thread; the await resumes on it, so Filter can touch the controls.
        // A failure is shown in the summary, as the list stays empty.
        try { _index = await Task.Run(() => CsvRowIndex.Build(_pkg.ResultFile)); }
        catch (Exception ex) { _summary.Text = Loc.F("CannotRead", ex.Message); return; }
        Filter();
    }

    /// <summary>掛けた条件で控えを絞り、その並びで一覧を作り直す（行本文はそのつど CSV から読む）。</summary>
    private void Filter()
    {
        if (_index == null) return;
        // A selection of -1 clamps to index 0, the differences-only filter.
        var want = KindValues[Math.Clamp(_kind.SelectedIndex, 0, KindValues.Length - 1)];
        var list = new List<int>();
        for (var i = 0; i < _index.Count; i++)
        {
            var k = _index.Kinds[i];
            // Matches every row, an exact kind, or, for the differences-only entry, any kind other
            // than same.
            if (want == "すべて" || k == want || (want == "違いだけ" && k != "同じ"))
                list.Add(i);
        }
        _visible = [.. list];
        // Each row is built by the callback from _visible, reading its CSV line through
        // _index.Row.
        _list.ItemsSource = new VirtualList<FolderRow>(_visible.Length,
            j => new FolderRow { Cells = _index.Row(_visible[j]) });
        // The counts cover all rows, not only the filtered ones, so the summary is the same under
        // every filter.
        int same = _index.Kinds.Count(x => x == "同じ"), diff = _index.Kinds.Count(x => x == "違う"),
            o = _index.Kinds.Count(x => x == "旧だけ"), n = _index.Kinds.Count(x => x == "新だけ");
        _summary.Text = Loc.F("FolderSummary", o, n, diff, same);
    }

    /// <summary>表と同じ並びで 1 行描く。列は 60/*/100/100/140/140。</summary>
    private sealed class FolderRowView : Grid
    {
        public FolderRowView() => Fill(this);

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is not FolderRow fr) return;
            for (var c = 0; c < Children.Count; c++)
                ((TextBlock)Children[c]).Text = c < fr.Cells.Length ? (c == 0 ? Loc.Kind(fr.Cells[0]) : Fmt(c, fr.Cells[c])) : "";
            ToolTip.SetTip(this, fr.Cells.Length > 1 ? fr.Cells[1] : null); // パスは長いので省略し、行にマウスを置くと出す
            // The row background is colored by the raw kind.
            Background = fr.Cells.Length > 0 ? Palette.OfKind(fr.Cells[0]) : null;
        }

        /// <summary>
        /// Size columns that parse as whole numbers get group separators, so 1234567 becomes
        /// 1,234,567 in an English culture; values that do not parse pass through unchanged.
        /// </summary>
        private static string Fmt(int col, string v) =>
            (col is 2 or 3) && long.TryParse(v, out var n) ? n.ToString("N0") : v;
    }
}
