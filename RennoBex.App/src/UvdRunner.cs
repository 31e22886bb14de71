/*
 * Runs the uvd command-line entry point in-process on a worker thread, capturing standard output
 * as text and passing standard error through a writer that turns percentage lines into progress
 * callbacks. A semaphore lets only one run at a time redirect the process-wide console, and the
 * original writers are restored even if Run throws.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Uvd.Cli;

namespace RennoBex.App;

/// <summary>uvd の Program.Run を呼び、結果と進捗を GUI へ渡す。</summary>
public static partial class UvdRunner
{
    /// <summary>
    /// Capacity one, so concurrent RunAsync callers queue here and never swap each other's console
    /// writers.
    /// </summary>
    private static readonly SemaphoreSlim s_one = new(1, 1);

    public sealed record Outcome(int ExitCode, string Output, string Error);

    /// <summary>
    /// 比較には時間がかかることがあるので、UI へ進捗を渡す。
    /// Console.Out/Error は大域状態なので、読取りと比較は直列化する。
    /// </summary>
    public static async Task<Outcome> RunAsync(string[] args, Action<double>? progress = null)
    {
        await s_one.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                var originalOut = Console.Out;
                var originalErr = Console.Error;
                var captured = new StringWriter();
                // Reading and comparison lines go to the progress callback; other nonblank lines
                // become the Outcome's Error text.
                var err = new ProgressWriter(progress);

                Console.SetOut(captured);
                Console.SetError(err);
                try
                {
                    int code = Uvd.Cli.Program.Run(args);
                    return new Outcome(code, captured.ToString(), err.Text);
                }
                finally
                {
                    // Restored inside the worker before the semaphore is released, so the next
                    // queued run starts from the original writers.
                    Console.SetOut(originalOut);
                    Console.SetError(originalErr);
                }
            });
        }
        finally
        {
            s_one.Release();
        }
    }

    /// <summary>
    /// Console の SetError で受け、途中の「〜 読み込み N%」を数値へ直す。
    /// </summary>
    private sealed class ProgressWriter : TextWriter
    {
        private readonly StringBuilder _text;
        private readonly StringBuilder _line;
        private Action<double>? _progress;

        public ProgressWriter(Action<double>? progress)
        {
            _progress = progress;
            _text = new StringBuilder();
            _line = new StringBuilder();
        }

        public override void Write(char value)
        {
            // A CR or LF ends the buffered line, and the empty line between "\r\n" is dropped; for
            // example, a reading line ending "42.5%" calls progress with 0.425.
            if (value == '\r' || value == '\n')
            {
                var line = _line.ToString();
                _line.Clear();
                var m = Percent().Match(line);
                if (line.Contains("読み込み", StringComparison.Ordinal) ||
                    line.Contains("中身の比較", StringComparison.Ordinal))
                {
                    if (m.Success &&
                        double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double pct))
                    {
                        _progress?.Invoke(pct / 100.0);
                    }
                }
                else if (line.Trim().Length > 0)
                {
                    _text.AppendLine(line);
                }
                return;
            }
            _line.Append(value);
        }

        public override Encoding Encoding => Encoding.UTF8;

        public string Text => _text.ToString().Trim();
    }

    /// <summary>
    /// Captures an integer with at most one fractional digit before a percent sign, e.g. "7%" gives
    /// 7 and "42.5%" gives 42.5.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:\.\d)?)%")]
    private static partial Regex Percent();
}
