/*
 * Shows a table diff result as a filterable list of rows with a take box each, and writes the
 * accepted rows back through an external apply run. The constructor builds the toolbar and starts
 * LoadAsync, which builds a CsvRowIndex off the UI thread, opens its raw stream, and only then
 * adds the column titles and the list. Row reads single rows from that shared stream under
 * _rawLock for filter tasks, list items and apply alike, and Release closes it under the same
 * lock. Filter computes the visible row numbers, MakeList turns them into DiffRow items, and
 * _taken keeps each row's accepted state, which ApplyToAsync writes to selected.csv before calling
 * UvdRunner's apply command.
 */
using System.Buffers;
using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using RennoBex.Core;
using RennoBex.App.Formats;
#pragma warning disable CS8618

namespace RennoBex.App.Views;

public sealed class TableDiffView : DockPanel, IResultView
{
    readonly ResultPackage _pkg;
    /// <summary>
    /// Receives the message and a flag that is true only when the apply run exits with code 2.
    /// </summary>
    readonly Action<string, bool> _status;
    internal readonly ListBox _list = new();
    internal readonly ComboBox _kind = new() { Width = 120 };
    internal readonly TextBox _search = new() { Width = 220, Margin = new Thickness(8, 0, 0, 0) };
    internal readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    readonly Button _apply = new() { Margin = new Thickness(8, 0, 0, 0) };
    readonly Button _all = new() { Margin = new Thickness(8, 0, 0, 0) };
    readonly Button _none = new() { Margin = new Thickness(4, 0, 0, 0) };
    readonly TextBlock _kindLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    /// <summary>
    /// Null until loading succeeds; child 0 is the take title and child k+1 is column k.
    /// </summary>
    Grid _head;

    CsvRowIndex _index;
    /// <summary>
    /// One flag per index row, addressed by row number rather than by list position, so filtering
    /// never loses a choice.
    /// </summary>
    internal bool[] _taken = [];
    /// <summary>
    /// Row numbers that passed the latest filter, in ascending order.
    /// </summary>
    internal int[] _visible = [];
    FileStream _raw;
    readonly object _rawLock = new();
    string[] _header = [];
    string _failure;
    bool _released;
    int _filterRun;

    /// <summary>
    /// Paired by position with KindKeys: the combo box shows the translated key, and the same index
    /// picks the value compared against the index's Kinds.
    /// </summary>
    static readonly string[] KindValues = ["すべて", "追加", "削除", "変更"];
    static readonly string[] KindKeys = ["All", "Added", "Deleted", "Changed"];
    /// <summary>
    /// Replacing the combo box items raises SelectionChanged, so this suppresses a filter run
    /// during relabeling.
    /// </summary>
    bool _relabeling;

    public TableDiffView(ResultPackage pkg, Action<string, bool> status)
    {
        _pkg = pkg;
        _status = status;
        _all.Click += (_, _) => SetTaken(true);
        _none.Click += (_, _) => SetTaken(false);
        _apply.Click += async (_, _) => await ApplyAsync();
        _kind.SelectionChanged += (_, _) => { if (!_relabeling) Filter(); };
        _search.KeyDown += (_, e) => { if (e.Key == Key.Enter) Filter(); };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6) };
        bar.Children.Add(_kindLabel);
        bar.Children.Add(_kind); bar.Children.Add(_search);
        bar.Children.Add(_all); bar.Children.Add(_none); bar.Children.Add(_apply);
        bar.Children.Add(_summary);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        // Each item view sizes itself from _header when created, which works because the list
        // joins the view only after the header is set.
        _list.ItemTemplate = new FuncDataTemplate<DiffRow>((_, _) => new DiffRowView(this));
        _list.FontSize = 12;

        Texts();
        // Texts runs now and again on every language change; Release unsubscribes it.
        Loc.Changed += Texts;
        _ = LoadAsync();
    }

    void Texts()
    {
        // Keeps the chosen kind across relabeling; -1, nothing chosen yet, becomes 0.
        var i = Math.Max(0, _kind.SelectedIndex);
        _relabeling = true;
        _kind.ItemsSource = KindKeys.Select(Loc.T).ToArray();
        _kind.SelectedIndex = i;
        _relabeling = false;
        _kindLabel.Text = Loc.T("Kind");
        _search.PlaceholderText = Loc.T("SearchPlaceholder");
        _all.Content = Loc.T("TakeAll");
        _none.Content = Loc.T("TakeNone");
        _apply.Content = Loc.T("Apply");
        ToolTip.SetTip(_kind, Loc.T("TipKind"));
        ToolTip.SetTip(_search, Loc.T("TipSearch"));
        ToolTip.SetTip(_all, Loc.T("TipTakeAll"));
        ToolTip.SetTip(_none, Loc.T("TipTakeNone"));
        // The disabled hint shows only once loading has finished and applying was refused.
        ToolTip.SetTip(_apply, Loc.T(_index != null && !_apply.IsEnabled ? "TipApplyDisabled" : "TipApply"));
        ToolTip.SetShowOnDisabled(_apply, true);
        // Column titles.
        if (_head != null)
        {
            for (var k = 0; k < _header.Length; k++)
                ((TextBlock)_head.Children[k + 1]).Text = HeaderName(_header[k]);
        }
        if (_head != null) ((TextBlock)_head.Children[0]).Text = Loc.T("Take");
        // Rebuilding the list recreates the items, so translated kind names in the rows follow the
        // new language.
        if (_index != null) { UpdateSummary(); _list.ItemsSource = MakeList(); }
        else _summary.Text = _failure != null ? Loc.F("CannotRead", _failure) : Loc.T("Reading");
    }

    // Only the bare column names are translated.
    static string HeaderName(string h) => Loc.Ja ? h : h switch
    {
        "区分" => "Kind", "シート" => "Sheet", "列" => "Column",
        "旧値" => "Old value", "新値" => "New value", "行" => "Line", _ => h,
    };

    async Task LoadAsync()
    {
        if (_pkg.ResultFile == null) return;
        _summary.Text = Loc.T("Reading");
        // The index is built off the UI thread; every later member checks _index for null, so
        // actions taken while reading do nothing.
        // A failure is shown in the summary instead of leaving the view on the reading message.
        try
        {
            var index = await Task.Run(() => CsvRowIndex.Build(_pkg.ResultFile));
            // A view released while reading opens no stream, which nothing would close.
            if (_released) return;
            // The stream is opened before _index is set, so any member that finds _index non-null
            // also has _raw.
            _raw = index.OpenRaw();
            _index = index;
        }
        catch (Exception ex) { _failure = ex.Message; Texts(); return; }
        _header = _index.Header;
        // Every row starts accepted.
        _taken = Enumerable.Repeat(true, _index.Count).ToArray();

        // Column headers sit above the rows.
        _head = DiffRowView.Layout(_header.Length, isHeader: true);
        _head.Margin = new Thickness(8, 0, 8, 2);
        DockPanel.SetDock(_head, Dock.Top);
        // Index 1 places the titles after the toolbar and before the list, which is added last and
        // fills the rest.
        Children.Insert(1, _head);
        Children.Add(_list);

        // Applying is offered only for table results without a sheet column.
        _apply.IsEnabled = _pkg.Mode == "table" && !_header.Contains("シート");
        Texts();
        Filter();
    }

    /// <summary>
    /// Decodes one row into strings; buf spans the whole raw row, at least 16 bytes, and is reused
    /// for each field, with Unquote returning how many bytes it wrote there.
    /// </summary>
    internal string[] Row(int i)
    {
        lock (_rawLock)
        {
            // A filter still running when the view is released finds the stream closed.
            if (_released) return [];
            // The lock serializes use of the one stream among background filters, list items and
            // apply.
            var raw = _index.RawRow(_raw, i);
            var fs = new List<CsvBytes.Field>();
            CsvBytes.Split(raw, (byte)',', fs, quotes: true);
            var cells = new string[fs.Count];
            var buf = new byte[Math.Max(16, raw.Length)];
            for (var k = 0; k < fs.Count; k++)
                cells[k] = Encoding.UTF8.GetString(buf, 0,
                    CsvBytes.Unquote(raw.AsSpan(fs[k].Start, fs[k].Length), fs[k].Quoted, buf));
            return cells;
        }
    }

    /// <summary>
    /// Updates both the item and _taken, so lists rebuilt later keep the choice.
    /// </summary>
    internal void Toggle(DiffRow r, bool value)
    {
        r.Taken = value; _taken[r.Index] = value; UpdateSummary();
    }

    /// <summary>
    /// Only rows passing the current filter change; hidden rows keep their state.
    /// </summary>
    void SetTaken(bool value)
    {
        foreach (var i in _visible) _taken[i] = value;
        _list.ItemsSource = MakeList();
        UpdateSummary();
    }

    /// <summary>
    /// Async void because it is called straight from event handlers; the search is a
    /// case-insensitive substring match against every cell, including the kind cell.
    /// </summary>
    internal async void Filter()
    {
        if (_index == null) return;
        var kind = KindValues[Math.Clamp(_kind.SelectedIndex, 0, KindValues.Length - 1)];
        var q = _search.Text?.Trim() ?? "";
        // The index is captured so the background task reads the instance current when the run
        // began.
        var idx = _index;
        // Only the latest filter's rows are shown, so an older run finishing later is dropped.
        var run = ++_filterRun;
        var visible = await Task.Run(() =>
        {
            var list = new List<int>(idx.Count);
            for (var i = 0; i < idx.Count; i++)
            {
                if (kind != "すべて" && idx.Kinds[i] != kind) continue;
                // An empty query skips reading rows, so filtering by kind alone never touches the
                // stream.
                if (q.Length > 0 && !Row(i).Any(c => c.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                list.Add(i);
            }
            return list.ToArray();
        });
        if (run != _filterRun) return;
        _visible = visible;
        _list.ItemsSource = MakeList();
        UpdateSummary();
    }

    /// <summary>
    /// Each call of the factory reads its row from the stream and copies the row's current take
    /// state.
    /// </summary>
    VirtualList<DiffRow> MakeList() => new(_visible.Length, k =>
        new DiffRow { Index = _visible[k], Cells = Row(_visible[k]), Taken = _taken[_visible[k]] });

    /// <summary>
    /// Kind counts and the taken count cover all rows, not just the visible ones; only the shown
    /// count follows the filter.
    /// </summary>
    void UpdateSummary()
    {
        if (_index == null) return;
        int a = 0, d = 0, c = 0;
        foreach (var k in _index.Kinds) { if (k == "追加") a++; else if (k == "削除") d++; else if (k == "変更") c++; }
        _summary.Text = Loc.F("TableSummary", a, d, c, _visible.Length, _taken.Count(x => x));
    }

    async Task ApplyAsync()
    {
        if (_index == null) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        // The suggestion keeps the old file's extension: "data.csv" gives "data" plus the
        // localized suffix plus ".csv".
        var ext = Path.GetExtension(_pkg.Old);
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("SaveApplied"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(_pkg.Old) + Loc.T("AppliedSuffix") + ext,
        });
        // A cancelled picker or a file with no local path both end here without a message.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        await ApplyToAsync(path);
    }

    /// <summary>Write the file with the accepted rows applied as `apply`. Returns the outcome.</summary>
    internal async Task<UvdRunner.Outcome> ApplyToAsync(string outPath)
    {
        if (_index == null) return new UvdRunner.Outcome(2, "", "差分を読み終えていません");
        // Written next to the result file and overwritten on each apply.
        var sel = Path.Combine(Path.GetDirectoryName(_pkg.ResultFile)!, "selected.csv");
        await Task.Run(() =>
        {
            using var outFs = new FileStream(sel, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            var head = new ArrayBufferWriter<byte>();
            // Header names are written through WriteField with force off, while data rows below
            // are copied as raw bytes, keeping their original quoting.
            for (var i = 0; i < _header.Length; i++)
            {
                if (i > 0) head.Write(","u8);
                CsvBytes.WriteField(head, Encoding.UTF8.GetBytes(_header[i]), (byte)',', force: false);
            }
            head.Write("\n"u8);
            outFs.Write(head.WrittenSpan);
            // Held over the whole loop so Release cannot close the stream partway through.
            lock (_rawLock)
            {
                for (var i = 0; i < _index.Count; i++)
                {
                    if (!_taken[i]) continue;
                    outFs.Write(_index.RawRow(_raw, i));
                    outFs.WriteByte((byte)'\n');
                }
            }
        });
        var args = new List<string> { "apply", _pkg.Old, _pkg.New, sel, "-o", outPath, "-q" };
        if (_pkg.Delimiter != null) { args.Add("-d"); args.Add(_pkg.Delimiter); }
        if (!_pkg.Quotes) { args.Add("-quote"); args.Add("off"); }
        if (_pkg.OldEncoding != null) { args.Add("-enc-old"); args.Add(_pkg.OldEncoding); }
        if (_pkg.NewEncoding != null) { args.Add("-enc-new"); args.Add(_pkg.NewEncoding); }
        var o = await UvdRunner.RunAsync([.. args]);
        var msg = (o.Output + "\n" + o.Error).Trim();
        // Exit 0 reports success, 1 a partial apply with the tool's output, anything else failure;
        // the error flag is set only for 2.
        _status(o.ExitCode == 0 ? Loc.F("Applied", outPath)
              : o.ExitCode == 1 ? Loc.F("AppliedPartly", outPath, msg)
              : Loc.F("ApplyFailed", msg), o.ExitCode == 2);
        return o;
    }

    /// <summary>One diff row rendered as a grid, so the numbers line up under the column titles.</summary>
    sealed class DiffRowView : Grid
    {
        readonly TableDiffView _owner;
        readonly CheckBox _check = new() { MinWidth = 0, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
        DiffRow _row;

        public DiffRowView(TableDiffView owner)
        {
            _owner = owner;
            // At least five columns even when the header is shorter, matching Layout so rows line
            // up under the titles.
            var n = Math.Max(5, owner._header.Length);
            ColumnDefinitions = Columns(n);
            Height = 22;
            Children.Add(_check);
            for (var k = 0; k < n; k++)
            {
                var t = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                SetColumn(t, k + 1);           // the take box sits in column 0
                Children.Add(t);
            }
            ToolTip.SetTip(_check, Loc.T("TipTakeRow"));
            // A change that matches the row's state, such as the one OnDataContextChanged sets, is
            // ignored, so only user clicks reach Toggle.
            _check.IsCheckedChanged += (_, _) =>
            {
                if (_row != null && _check.IsChecked != _row.Taken) _owner.Toggle(_row, _check.IsChecked == true);
            };
        }

        /// <summary>
        /// Returns n+1 columns: the take box, a 50-wide column, n-4 fixed columns of 140, one of
        /// 120, then two star columns; n=5 gives 28,50,140,120,*,*.
        /// </summary>
        static ColumnDefinitions Columns(int n)
        {
            var w = new List<string> { "28", "50" };
            for (var k = 1; k < n - 3; k++) w.Add("140");
            w.AddRange(["120", "*", "*"]);
            return new ColumnDefinitions(string.Join(",", w));
        }

        /// <summary>The title row, built to the same column widths as the rows.</summary>
        public static Grid Layout(int n, bool isHeader)
        {
            // With isHeader false the take title is empty.
            var g = new Grid { ColumnDefinitions = Columns(Math.Max(5, n)) };
            g.Children.Add(new TextBlock { Text = isHeader ? Loc.T("Take") : "" });
            for (var k = 0; k < Math.Max(5, n); k++)
            {
                var t = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                SetColumn(t, k + 1);
                g.Children.Add(t);
            }
            return g;
        }

        /// <summary>
        /// Child k shows cell k-1: the first cell passes through Loc.Kind, others replace newlines
        /// with ⏎ to stay on one line, and missing cells show blank.
        /// </summary>
        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            _row = DataContext as DiffRow;
            if (_row == null) return;
            _check.IsChecked = _row.Taken;
            for (var k = 1; k < Children.Count; k++)
                ((TextBlock)Children[k]).Text = k - 1 < _row.Cells.Length
                    ? (k == 1 ? Loc.Kind(_row.Cells[0]) : _row.Cells[k - 1].Replace('\n', '⏎')) : "";
            Background = _row.Cells.Length > 0 ? Palette.OfKind(_row.Cells[0]) : null;
        }
    }

    /// <summary>
    /// Disposing and flagging inside the lock lets any read in progress finish first; Row then
    /// returns an empty row.
    /// </summary>
    public void Release()
    {
        Loc.Changed -= Texts;
        lock (_rawLock) { _raw?.Dispose(); _released = true; }
    }
}
