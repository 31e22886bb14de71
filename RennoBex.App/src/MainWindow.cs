/*
 * Builds the main window from a menu row with a language box, a compare panel for old and new
 * paths and options, result tabs and a status line. Compare turns the panel into uvd arguments and
 * runs uvd in-process with a fresh -result folder. OpenResult then loads that folder and picks a
 * folder, text or table view for a new tab. A folder view calls back with a pair of paths, and
 * that pair is compared again using the options recorded in its result package rather than the
 * panel. Texts sets every label and reruns on Loc.Changed, so switching language updates the
 * window in place.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RennoBex.App.Views;
using RennoBex.Core;

namespace RennoBex.App;

/// <summary>主画面。上に比べる条件、下に結果のタブと状態の行。比べるのは uvd を同じプロセスで呼ぶ。</summary>
public sealed class MainWindow : Window
{
    // ---- menus ----
    readonly MenuItem _fileMenu = new(), _openOld = new(), _openNew = new(), _closeTab = new(), _closeAll = new(), _quit = new();
    readonly MenuItem _compareMenu = new(), _cmd = new(), _openResult = new(), _settings = new();
    readonly MenuItem _helpMenu = new(), _howTo = new(), _news = new(), _support = new(), _cliSetup = new(), _about = new();
    /// <summary>
    /// The box comes from the shared LangBox helper, the same one the settings window uses, so both
    /// switch language through Loc.Set.
    /// </summary>
    internal readonly ComboBox _lang = LangBox(120);

    // ---- compare panel ----
    readonly TextBlock _oldLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    readonly TextBlock _newLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    internal readonly TextBox _old = new(), _new = new();
    readonly Button _oldFile = new(), _oldFolder = new(), _newFile = new(), _newFolder = new();
    internal readonly TextBox _key = new() { Width = 320 };
    internal readonly CheckBox _b = new(), _w = new(), _i = new(), _unordered = new();
    readonly TextBlock _includeLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    readonly TextBlock _excludeLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) };
    internal readonly TextBox _include = new() { Width = 220 }, _exclude = new() { Width = 220 };
    internal readonly Button _compare = new() { Margin = new Thickness(12, 0, 0, 0) };
    readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Width = 200, IsVisible = false, Margin = new Thickness(12, 0, 0, 0) };

    // ---- results ----
    internal readonly TabControl _tabs = new();
    internal readonly TextBlock _status = new() { Margin = new Thickness(8, 4), TextWrapping = TextWrapping.Wrap };

    public MainWindow()
    {
        Width = 1100; Height = 720;
        Title = "RennoBex";

        _fileMenu.Items.Add(_openOld); _fileMenu.Items.Add(_openNew); _fileMenu.Items.Add(new Separator());
        _fileMenu.Items.Add(_closeTab); _fileMenu.Items.Add(_closeAll); _fileMenu.Items.Add(new Separator());
        _fileMenu.Items.Add(_quit);
        _compareMenu.Items.Add(_cmd); _compareMenu.Items.Add(_openResult);
        _helpMenu.Items.Add(_howTo); _helpMenu.Items.Add(_news); _helpMenu.Items.Add(_support); _helpMenu.Items.Add(_cliSetup);
        _helpMenu.Items.Add(new Separator()); _helpMenu.Items.Add(_about);
        var menu = new Menu { Items = { _fileMenu, _compareMenu, _settings, _helpMenu } };
        // 言語の箱はメニューの行の右端に置く。
        DockPanel.SetDock(_lang, Dock.Right);
        // The language box is docked first so the menu, as the last child, takes the remaining
        // width.
        var menuRow = new DockPanel { Children = { _lang, menu } };

        _openOld.Click += async (_, _) => await PickAsync(_old, folder: false);
        _openNew.Click += async (_, _) => await PickAsync(_new, folder: false);
        _closeTab.Click += (_, _) => { if (_tabs.SelectedItem is TabItem t) CloseTab(t); };
        _closeAll.Click += (_, _) => CloseAll();
        _quit.Click += (_, _) => Close();
        // The command-line window is non-modal with this window as owner, and it sends its results
        // back here through OpenResult.
        _cmd.Click += (_, _) => new CommandLineWindow(this).Show(this);
        _openResult.Click += async (_, _) => await OpenResultAsync();
        _settings.Click += async (_, _) => await SettingsWindow().ShowDialog(this);
        _howTo.Click += (_, _) => Links.Open(Links.HowTo);
        _news.Click += (_, _) => Links.Open(Links.News);
        _support.Click += (_, _) => Links.Open(Links.Support);
        _cliSetup.Click += async (_, _) => await new CliSetup().RunAsync(this);
        _about.Click += async (_, _) => await AboutWindow().ShowDialog(this);

        _oldFile.Click += async (_, _) => await PickAsync(_old, folder: false);
        _oldFolder.Click += async (_, _) => await PickAsync(_old, folder: true);
        _newFile.Click += async (_, _) => await PickAsync(_new, folder: false);
        _newFolder.Click += async (_, _) => await PickAsync(_new, folder: true);
        // Editing either path re-checks whether include and exclude apply.
        _old.TextChanged += (_, _) => FolderOptions();
        _new.TextChanged += (_, _) => FolderOptions();
        _compare.Click += async (_, _) => await CompareAsync();

        // 旧・新の行: ラベル、パス、ファイル…、フォルダ…
        var paths = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        Place(paths, 0, _oldLabel, _old, _oldFile, _oldFolder);
        Place(paths, 1, _newLabel, _new, _newFile, _newFolder);
        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 4), Children = { _key, _b, _w, _i, _unordered } };
        var folders = new StackPanel { Orientation = Orientation.Horizontal, Children = { _includeLabel, _include, _excludeLabel, _exclude, _compare, _progress } };
        var panel = new StackPanel { Margin = new Thickness(8, 6), Children = { paths, options, folders } };

        var root = new DockPanel();
        DockPanel.SetDock(menuRow, Dock.Top); root.Children.Add(menuRow);
        DockPanel.SetDock(panel, Dock.Top); root.Children.Add(panel);
        DockPanel.SetDock(_status, Dock.Bottom); root.Children.Add(_status);
        // The tab control is added last so it fills the space left between the docked rows.
        root.Children.Add(_tabs);
        Content = root;
        // 落としたファイル・フォルダのパスを旧・新へ入れる（比べるのは「比べる」を押してから）。
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, (_, e) => Drop(e));

        Texts();
        Loc.Changed += Texts;
    }

    /// <summary>
    /// Places the cells in one grid row, column by column, giving every cell after the first a
    /// 4-unit left gap.
    /// </summary>
    static void Place(Grid g, int row, params Control[] cells)
    {
        for (var c = 0; c < cells.Length; c++)
        {
            Grid.SetRow(cells[c], row); Grid.SetColumn(cells[c], c);
            cells[c].Margin = new Thickness(c == 0 ? 0 : 4, 2, 0, 2);
            g.Children.Add(cells[c]);
        }
    }

    /// <summary>表示中の言語で文言を入れ直す。</summary>
    void Texts()
    {
        _fileMenu.Header = Loc.T("FileMenu");
        _openOld.Header = Loc.T("OpenOld");
        _openNew.Header = Loc.T("OpenNew");
        _closeTab.Header = Loc.T("CloseTab");
        _closeAll.Header = Loc.T("CloseAll");
        _quit.Header = Loc.T("Quit");
        _compareMenu.Header = Loc.T("CompareMenu");
        _cmd.Header = Loc.T("CmdMenu");
        _openResult.Header = Loc.T("OpenResult");
        _settings.Header = Loc.T("AppSettings");
        _helpMenu.Header = Loc.T("HelpMenu");
        _howTo.Header = Loc.T("HelpHowTo");
        _news.Header = Loc.T("HelpNews");
        _support.Header = Loc.T("HelpSupport");
        _cliSetup.Header = Loc.T("CliCommandMenu");
        _about.Header = Loc.T("AppAbout");
        LangTexts(_lang);
        ToolTip.SetTip(_lang, Loc.T("TipLangBox"));

        _oldLabel.Text = Loc.T("Old");
        _newLabel.Text = Loc.T("New");
        _old.PlaceholderText = Loc.T("OldPlaceholder");
        _new.PlaceholderText = Loc.T("NewPlaceholder");
        ToolTip.SetTip(_old, Loc.T("TipOld"));
        ToolTip.SetTip(_new, Loc.T("TipNew"));
        foreach (var b in new[] { _oldFile, _newFile }) { b.Content = Loc.T("PickFile"); ToolTip.SetTip(b, Loc.T("TipPickFile")); }
        foreach (var b in new[] { _oldFolder, _newFolder }) { b.Content = Loc.T("PickFolder"); ToolTip.SetTip(b, Loc.T("TipPickFolder")); }
        _key.PlaceholderText = Loc.T("KeyPlaceholder");
        ToolTip.SetTip(_key, Loc.T("TipKey"));
        _b.Content = Loc.T("IgnoreSpaceChange"); ToolTip.SetTip(_b, Loc.T("TipIgnoreSpaceChange"));
        _w.Content = Loc.T("IgnoreAllSpace"); ToolTip.SetTip(_w, Loc.T("TipIgnoreAllSpace"));
        _i.Content = Loc.T("IgnoreCase"); ToolTip.SetTip(_i, Loc.T("TipIgnoreCase"));
        _unordered.Content = Loc.T("Unordered"); ToolTip.SetTip(_unordered, Loc.T("TipUnordered"));
        _includeLabel.Text = Loc.T("Include");
        _excludeLabel.Text = Loc.T("Exclude");
        _include.PlaceholderText = Loc.T("IncludePlaceholder");
        _exclude.PlaceholderText = Loc.T("ExcludePlaceholder");
        _compare.Content = Loc.T("Compare");
        ToolTip.SetTip(_compare, Loc.T("TipCompare"));
        // FolderOptions runs here too because its tooltips are localized.
        FolderOptions();
    }

    /// <summary>含める・除くは、旧と新がどちらもフォルダのときだけ使える。</summary>
    void FolderOptions()
    {
        // Directory.Exists is false for null or missing paths, so the options are enabled only
        // while both boxes name existing folders.
        var on = Directory.Exists(_old.Text) && Directory.Exists(_new.Text);
        _include.IsEnabled = _exclude.IsEnabled = on;
        ToolTip.SetTip(_include, Loc.T(on ? "TipInclude" : "TipFolderOnly"));
        ToolTip.SetTip(_exclude, Loc.T(on ? "TipExclude" : "TipFolderOnly"));
        // Tooltips stay visible on the disabled boxes so the folder-only hint can explain why they
        // are off.
        ToolTip.SetShowOnDisabled(_include, true);
        ToolTip.SetShowOnDisabled(_exclude, true);
    }

    /// <summary>落とされたパス: 2 つなら旧・新へその順に、1 つなら落とした先の旧か新の箱へ。</summary>
    void Drop(DragEventArgs e)
    {
        // Only items with a local path are kept, and when nothing is offered the array is empty
        // and no box changes.
        var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray() ?? [];
        if (paths.Length == 2) (_old.Text, _new.Text) = (paths[0], paths[1]);
        else if (paths.Length == 1 && (e.Source as Visual)?.FindAncestorOfType<TextBox>(includeSelf: true) is { } box && (box == _old || box == _new))
            box.Text = paths[0];
    }

    /// <summary>状態の行に出す（誤りは赤）。</summary>
    void Status(string text, bool error)
    {
        _status.Text = text;
        if (error) _status.Foreground = Brushes.Red;
        else _status.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>
    /// Either picker may return nothing on cancel, or an item with no local path; in both cases the
    /// box keeps its text.
    /// </summary>
    async Task PickAsync(TextBox box, bool folder)
    {
        string? path;
        if (folder)
            path = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions())).FirstOrDefault()?.TryGetLocalPath();
        else
            path = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions())).FirstOrDefault()?.TryGetLocalPath();
        if (path != null) box.Text = path;
    }

    async Task OpenResultAsync()
    {
        var dir = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Loc.T("OpenResultTitle") }))
            .FirstOrDefault()?.TryGetLocalPath();
        if (dir != null) OpenResult(dir);
    }

    /// <summary>比べる（ボタン）。旧と新が両方フォルダなら含める・除くも渡す。</summary>
    internal Task CompareAsync()
    {
        var (o, n) = (_old.Text?.Trim() ?? "", _new.Text?.Trim() ?? "");
        if (o.Length == 0 || n.Length == 0) { Status(Loc.T("NeedBoth"), true); return Task.CompletedTask; }
        // _include.IsEnabled is kept by FolderOptions, so it doubles as the both-are-folders test.
        var folders = _include.IsEnabled;
        var args = new List<string> { o, n };
        // For example, old a.csv, new b.csv, key id and the space-change box checked give [a.csv,
        // b.csv, -key, id, -b]; the -result pair is added by the overload.
        if (_key.Text?.Trim() is { Length: > 0 } key) { args.Add("-key"); args.Add(key); }
        if (_b.IsChecked == true) args.Add("-b");
        if (_w.IsChecked == true) args.Add("-w");
        if (_i.IsChecked == true) args.Add("-i");
        if (_unordered.IsChecked == true) args.Add("-unordered");
        if (folders && _include.Text?.Trim() is { Length: > 0 } inc) { args.Add("-include"); args.Add(inc); }
        if (folders && _exclude.Text?.Trim() is { Length: > 0 } exc) { args.Add("-exclude"); args.Add(exc); }
        return CompareAsync(args);
    }

    /// <summary>フォルダの結果の「違う」の組は、パネルでなくその結果を作った条件で比べる。
    /// キーは uvd の -detail が表として比べる組にだけ渡す。</summary>
    static List<string> PairArgs(ResultPackage pkg, string oldPath, string newPath)
    {
        var args = new List<string> { oldPath, newPath };
        // The recorded keys are joined with commas and passed only when Probe reports the old file
        // is compared as a table.
        if (pkg.Keys.Count > 0 && InputFile.Probe(oldPath).KeyedAsTable) { args.Add("-key"); args.Add(string.Join(",", pkg.Keys)); }
        if (pkg.IgnoreSpaceChange) args.Add("-b");
        if (pkg.IgnoreAllSpace) args.Add("-w");
        if (pkg.IgnoreCase) args.Add("-i");
        if (pkg.StrictEol) args.Add("-strict-eol");
        if (pkg.Delimiter != null) { args.Add("-d"); args.Add(pkg.Delimiter); }
        // Quotes is on by default, so only the off setting is written out.
        if (!pkg.Quotes) { args.Add("-quote"); args.Add("off"); }
        if (pkg.OldEncoding != null) { args.Add("-enc-old"); args.Add(pkg.OldEncoding); }
        if (pkg.NewEncoding != null) { args.Add("-enc-new"); args.Add(pkg.NewEncoding); }
        return args;
    }

    /// <summary>uvd を同じプロセスで走らせ、書いた結果を新しいタブで開く（フォルダの「違う」の組もここを通る）。</summary>
    async Task CompareAsync(List<string> args)
    {
        // Every run writes to a new result folder, so tabs already open keep their own results.
        var dir = ResultPackage.NewFolder();
        args.Add("-result"); args.Add(dir);

        Status(Loc.T("Comparing"), false);
        _progress.Value = 0;
        _progress.IsVisible = true;
        // 進み具合は比べている側のスレッドから来る。
        var o = await UvdRunner.RunAsync([.. args], p => Dispatcher.UIThread.Post(() => _progress.Value = p));
        _progress.IsVisible = false;
        // 0 同じ・1 違う。2 は uvd が「uvd: …」で知らせた誤り。
        if (o.ExitCode == 2) { Status(Loc.F("CannotCompare", o.Error), true); return; }
        OpenResult(dir);
    }

    /// <summary>結果の置き場所（uvd -result・-open が書いたフォルダ）を読んで、新しいタブで開く。</summary>
    public void OpenResult(string dir)
    {
        ResultPackage pkg;
        // Only these read and parse failures become a status message, and the tabs stay as they
        // were.
        try { pkg = ResultPackage.Load(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            Status(Loc.F("CannotLoadResult", ex.Message), true);
            return;
        }
        // The folder and text modes get their own views, and every other mode gets the table view,
        // which also receives Status for its messages. The folder callback starts a pair
        // comparison without awaiting it.
        Control view = pkg.Mode switch
        {
            "folder" => new FolderDiffView(pkg, (o, n) => _ = CompareAsync(PairArgs(pkg, o, n))),
            "text" => new TextDiffView(pkg),
            _ => new TableDiffView(pkg, Status),
        };
        var tab = new TabItem { Content = view };
        var close = new Button { Content = "×", Padding = new Thickness(4, 0), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(close, Loc.T("TipCloseTab"));
        close.Click += (_, _) => CloseTab(tab);
        tab.Header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { new TextBlock { Text = ShortName(pkg.Old) + " ↔ " + ShortName(pkg.New), FontSize = 14, VerticalAlignment = VerticalAlignment.Center }, close },
        };
        _tabs.Items.Add(tab);
        _tabs.SelectedItem = tab;
        Status(Loc.F("ResultOpened", dir), false);
    }

    static string ShortName(string path) => Path.GetFileName(Path.TrimEndingDirectorySeparator(path));

    void CloseTab(TabItem tab)
    {
        ((IResultView)tab.Content!).Release();
        _tabs.Items.Remove(tab);
    }

    internal void CloseAll()
    {
        // The tab list is copied first because CloseTab removes items during the loop.
        foreach (var t in _tabs.Items.OfType<TabItem>().ToList()) CloseTab(t);
    }

    /// <summary>設定…（言語）。切り替えは Loc.Set がすぐ保存し、開いている画面へ知らせる。</summary>
    internal Window SettingsWindow()
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var lang = LangBox(180);
        var close = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        var w = new Window
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 12,
                Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { label, lang } }, close },
            },
        };
        // texts is a named local so the same delegate can be removed from Loc.Changed when the
        // window closes.
        void texts()
        {
            w.Title = Loc.T("SettingsTitle");
            label.Text = Loc.T("Language");
            LangTexts(lang);
            ToolTip.SetTip(lang, Loc.T("TipLanguage"));
            close.Content = Loc.T("Close");
        }
        texts();
        Loc.Changed += texts;
        w.Closed += (_, _) => Loc.Changed -= texts;
        close.Click += (_, _) => w.Close();
        return w;
    }

    /// <summary>言語の箱（設定… と主画面）。選ぶと Loc.Set が切り替えて保存する。</summary>
    static ComboBox LangBox(double width)
    {
        var lang = new ComboBox { Width = width };
        // Relabeling resets SelectedIndex; Set with the current value does nothing.
        lang.SelectionChanged += (_, _) => { if (lang.SelectedIndex >= 0) Loc.Set(lang.SelectedIndex == 0); };
        return lang;
    }

    /// <summary>言語の箱の選択肢を表示中の言語で入れ直し、今の言語を選ぶ。</summary>
    static void LangTexts(ComboBox lang)
    {
        // New item objects each time: with plain strings, "English" is in both lists, so a box that
        // showed it would select it again in the new list and switch back to English.
        lang.ItemsSource = new[] { new ComboBoxItem { Content = Loc.T("LangJa") }, new ComboBoxItem { Content = Loc.T("LangEn") } };
        // Index 0 is Japanese and index 1 is English, matching LangBox, which passes SelectedIndex
        // == 0 to Loc.Set.
        lang.SelectedIndex = Loc.Ja ? 0 : 1;
    }

    /// <summary>RennoBex について: 説明と、案内のページへのリンク。</summary>
    Window AboutWindow()
    {
        var close = new Button { Content = Loc.T("Close"), HorizontalAlignment = HorizontalAlignment.Right };
        var body = new StackPanel { Margin = new Thickness(16), Spacing = 6, MaxWidth = 460 };
        body.Children.Add(new TextBlock { Text = "RennoBex", FontSize = 18, FontWeight = FontWeight.SemiBold });
        body.Children.Add(new TextBlock { Text = Loc.T("AboutText"), TextWrapping = TextWrapping.Wrap });
        // RepoHome serves as both the label and the target, and each link opens its URL through
        // Links.Open.
        foreach (var (text, url) in new[] { (Links.RepoHome, Links.RepoHome), (Loc.T("License"), Links.LicenseFile),
                                            (Loc.T("AboutNews"), Links.News), (Loc.T("AboutHowTo"), Links.HowTo) })
        {
            var link = new HyperlinkButton { Content = text, Padding = new Thickness(0) };
            link.Click += (_, _) => Links.Open(url);
            body.Children.Add(link);
        }
        body.Children.Add(close);
        // The window is built fresh on each call and keeps the language current at that moment,
        // since it does not subscribe to Loc.Changed.
        var w = new Window { Title = Loc.T("AppAbout"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, Content = body };
        close.Click += (_, _) => w.Close();
        return w;
    }
}
