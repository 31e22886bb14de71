/*
 * Gives a window where the user types uvd arguments, runs them in-process through UvdRunner and
 * shows the combined output and exit code. RunAsync rewrites the argument list first. It drops
 * -open and a leading uvd, and for comparisons it makes sure a -result folder exists so the owning
 * main window can open the result as a tab. Split turns the typed line into arguments, grouping
 * text inside double quotes. Texts sets every label and stays subscribed to Loc.Changed until the
 * window closes.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using RennoBex.Core;

namespace RennoBex.App;

/// <summary>コマンドラインの窓（比べる → コマンドライン…）。uvd の引数を入れて同じプロセスで走らせ、
/// 出力を見せる。比べた結果は主画面の新しいタブで開く（uvd -open と同じ）。</summary>
public sealed class CommandLineWindow : Window
{
    readonly MainWindow _main;
    readonly TextBlock _help = new() { TextWrapping = TextWrapping.Wrap };
    internal readonly TextBox _args = new();
    readonly Button _run = new() { Margin = new Thickness(6, 0, 0, 0) }, _options = new() { Margin = new Thickness(6, 0, 0, 0) };
    internal readonly TextBox _output = new() { IsReadOnly = true, AcceptsReturn = true, FontFamily = new FontFamily("monospace") };

    public CommandLineWindow(MainWindow main)
    {
        _main = main;
        Width = 860; Height = 520;
        // The Run button and the Enter key both run the current text, while the options button
        // runs -h to print usage.
        _run.Click += async (_, _) => await RunAsync(_args.Text ?? "");
        _args.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await RunAsync(_args.Text ?? ""); };
        _options.Click += async (_, _) => await RunAsync("-h");

        // 引数の行: 右にボタン、残りを引数の箱に。
        DockPanel.SetDock(_options, Dock.Right);
        DockPanel.SetDock(_run, Dock.Right);
        var line = new DockPanel { Children = { _options, _run, _args } };
        var top = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 6), Children = { _help, line } };
        DockPanel.SetDock(top, Dock.Top);
        Content = new DockPanel { Margin = new Thickness(8), Children = { top, _output } };

        Texts();
        Loc.Changed += Texts;
        // Unsubscribing on close keeps the static Loc.Changed event from holding on to this
        // window.
        Closed += (_, _) => Loc.Changed -= Texts;
    }

    /// <summary>表示中の言語で文言を入れ直す。</summary>
    void Texts()
    {
        Title = Loc.T("CmdTitle");
        _help.Text = Loc.T("CmdHelp");
        ToolTip.SetTip(_args, Loc.T("TipCmdArgs"));
        _run.Content = Loc.T("Run");
        ToolTip.SetTip(_run, Loc.T("TipRun"));
        _options.Content = Loc.T("CmdHelpButton");
        ToolTip.SetTip(_options, Loc.T("TipCmdHelpButton"));
    }

    /// <summary>uvd を走らせ、出力と終了コードを見せる（「uvd: …」の誤りは赤）。比べるときは -result を
    /// （無ければ）足し、書いた結果を主画面の新しいタブで開く。apply・-h・--version は出力だけ。
    /// -open は外す（タブで開くのが -open の代わりで、RennoBex をもう 1 つ起こさない）。</summary>
    internal async Task RunAsync(string line)
    {
        var args = Split(line).Where(a => a != "-open").ToList();
        // The list pattern removes only a leading uvd, so a line copied from a terminal still
        // works.
        if (args is ["uvd", ..]) args.RemoveAt(0);
        string? dir = null;
        // apply, help and version runs write no result to open, so dir stays null for them.
        if (!(args is ["apply", ..] || args.Contains("-h") || args.Contains("--help") || args.Contains("--version")))
        {
            var i = args.IndexOf("-result");
            // With no -result given, a fresh folder is appended. If -result is the last argument,
            // dir stays null and no tab opens.
            if (i < 0) { dir = ResultPackage.NewFolder(); args.Add("-result"); args.Add(dir); }
            else if (i + 1 < args.Count) dir = args[i + 1];
        }
        _output.ClearValue(ForegroundProperty);
        _output.Text = Loc.T("Comparing");
        var o = await UvdRunner.RunAsync([.. args]);
        // Empty parts are skipped. For example, stdout "same\n" with no stderr and exit 0 shows
        // "same\nexit 0".
        _output.Text = string.Join("\n", new[] { o.Output.TrimEnd(), o.Error }.Where(s => s.Length > 0)) + $"\nexit {o.ExitCode}";
        // 0 同じ・1 違う。2 は uvd が「uvd: …」で知らせた誤り。
        if (o.ExitCode == 2) _output.Foreground = Brushes.Red;
        else if (dir != null) _main.OpenResult(Path.GetFullPath(dir));
    }

    /// <summary>引数の行を分ける: 空白で区切り、" で囲んだ所は空白を含めて 1 つ（" そのものは外す）。</summary>
    internal static List<string> Split(string line)
    {
        var args = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in line)
        {
            // A quote flips quoting and marks an argument as present, so "" yields an empty
            // argument. For example, a "b c" gives [a, b c].
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) args.Add(cur.ToString());
                cur.Clear();
                any = false;
            }
            else { cur.Append(c); any = true; }
        }
        if (any) args.Add(cur.ToString());
        return args;
    }
}
