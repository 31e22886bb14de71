/*
 * Starts the desktop app by adding the Fluent theme and creating the main window. If the start
 * arguments contain the result-package flag followed by a value, it opens that folder as a result
 * tab.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using RennoBex.Core;

namespace RennoBex.App;

/// <summary>RennoBex の本体。起動すると主画面を開き、--result フォルダ があればその結果をタブで開く。</summary>
public sealed class App : Application
{
    /// <summary>起動の引数（Program.Main が入れる）。</summary>
    public static string[] StartArgs = [];

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            // IndexOf returns -1 when the flag is absent, and the length check ignores a flag that
            // ends the array with no folder after it.
            int i = Array.IndexOf(StartArgs, ResultPackage.Argument);
            if (i >= 0 && i + 1 < StartArgs.Length) window.OpenResult(StartArgs[i + 1]);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
