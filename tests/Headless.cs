using Avalonia;
using Avalonia.Headless;

// Program.Run と UvdRunner は Console を入れ替えるので、試験は 1 本ずつ走らせる。
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RennoBex.Tests;

/// <summary>画面の試験を Avalonia.Headless の上で走らせる（ディスプレイは要らない）。</summary>
public static class Headless
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Headless));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<RennoBex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>UI のスレッドで test を走らせ、終わるまで待つ。</summary>
    public static Task Run(Func<Task> test) => Session.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);
}
