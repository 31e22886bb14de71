/*
 * Entry point: stores the arguments, loads the localized texts, then runs the Avalonia desktop
 * app, returning 1 with a console message when no display can be opened.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace RennoBex.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        App.StartArgs = args;
        Loc.Load();
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex) when (ex.Message.Contains("XOpenDisplay", StringComparison.Ordinal))
        {
            // 直接実行したが画面の無い所だった（ディスプレイが無い／繋ぎ方が違う）。
            Console.Error.WriteLine("RennoBex: 画面を出す先（DISPLAY）がありません。画面の無い所では CLI の uvd を使ってください。");
            // Only a display-open failure is caught here; any other exception still escapes Main.
            return 1;
        }
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
