/*
 * Compares two inputs line by line as text and reports the result. Run opens both inputs as text
 * sources, builds engine options from the command-line flags, and streams the engine's output into
 * one sink. That sink is a hunk counter when there is no output path, or a unified diff writer
 * otherwise, with a recorder added beside it when a result folder is set. After the run it saves
 * the recorded hunks and byte-offset line indexes, prints a summary, optionally writes a JSON
 * summary, and returns 0 when the inputs are the same and 1 otherwise. DiffQuiet is a smaller path
 * that only writes the diff file.
 */
using System.Diagnostics;
using System.Text;
using RennoBex.Core;
using RennoBex.Core.Text;
using static RennoBex.Core.OutputGuard;

namespace Uvd.Cli;

/// <summary>テキストの差分（-key も -unordered も無いとき）</summary>
internal static class TextCommand
{
    public static int Run(CliArgs a)
    {
        var oldIn = InputFile.Probe(a.Positional[0]);
        var newIn = InputFile.Probe(a.Positional[1]);

        TextSource o = oldIn.AsText(a.Format.OldEncoding, a.Raw);
        TextSource n = newIn.AsText(a.Format.NewEncoding, a.Raw);

        bool toStdout = a.OutPath == "-";
        // When the diff itself goes to standard output ("-"), the summary lines go to standard
        // error so they never mix into the diff stream.
        var info = toStdout ? Console.Error : Console.Out;

        var sw = Stopwatch.StartNew();
        long lastShown = 0;
        // Line byte offsets are recorded only when a result folder is wanted. The progress
        // callback is null under Quiet. Otherwise it prints at most once per 1000 ms, clamps total
        // to at least 1 to avoid dividing by zero, and uses "\r" to overwrite the same console
        // line.
        var engine = new TextDiffEngine(Options(a, a.ResultDir != null, progress: a.Quiet ? null : (done, total) =>
        {
            long ms = sw.ElapsedMilliseconds;
            if (ms - lastShown < 1000) return;
            lastShown = ms;
            Console.Error.Write($"\r  読み込み {done * 100.0 / Math.Max(1, total),5:F1}%  {sw.Elapsed.TotalSeconds,6:F1} 秒");
        }));

        // Only Office or compressed inputs get a kind prefix in the summary, for example KindName
        // followed by "・".
        string Kind(InputFile f) => f.IsOffice || f.IsCompressed ? f.KindName + "・" : "";

        TextDiffResult r;
        long hunks = 0;
        HunkRecorder? rec = a.ResultDir != null ? new HunkRecorder() : null;

        if (a.OutPath == null)
        {
            // Without an output file the engine still needs a sink; the counting sink counts the
            // hunks, and the recorder joins it when a result package is wanted.
            var counter = new CountingSink(a.Context);
            r = engine.Run(o, n, rec != null ? new TeeSink(counter, rec) : counter);
            hunks = counter.Hunks;
        }
        else
        {
            // Standard output is never a SafeFile, so only a real output file is committed below,
            // and only after the engine has finished.
            using var stream = toStdout ? Console.OpenStandardOutput() : SafeFile.Create(a.OutPath, 1024 * 1024);
            using var dw = new UnifiedDiffWriter(stream, o, n, a.Context, TempPath(a));
            r = engine.Run(o, n, rec != null ? new TeeSink(dw, rec) : dw);
            hunks = dw.Hunks;
            if (stream is SafeFile sf) sf.Commit();
        }

        // 結果パッケージ：画面が読む hunk と、両側の行の索引を残す。
        if (rec != null)
        {
            // The recorder's hunks are written to hunks.bin inside the result folder and
            // registered as the "text" result.
            string p = Path.Combine(a.ResultDir!, "hunks.bin");
            HunkRecorder.Save(p, rec.Hunks);
            var pkg = a.NewResult("text", p);
            pkg.OldEncoding = r.OldEncoding;
            pkg.NewEncoding = r.NewEncoding;
            // Either index can be null when SaveIndex declines to write one.
            pkg.OldIndex = SaveIndex(oldIn, r.OldRaw, r.OldLineStarts, r.OldLines, Path.Combine(a.ResultDir!, "old.idx"));
            pkg.NewIndex = SaveIndex(newIn, r.NewRaw, r.NewLineStarts, r.NewLines, Path.Combine(a.ResultDir!, "new.idx"));
        }

        // Ends the progress line that was drawn with "\r", even if no progress was printed.
        if (!a.Quiet) Console.Error.WriteLine();
        info.WriteLine($"旧 {r.OldLines:N0} 行（{Kind(oldIn)}{r.OldEncoding}）／新 {r.NewLines:N0} 行（{Kind(newIn)}{r.NewEncoding}）");
        if (r.Transcoded)
            info.WriteLine("  文字コードが違う（または UTF-16 の）ため、UTF-8 にそろえて比べた（差分の行も UTF-8）");
        if (oldIn.IsOffice || newIn.IsOffice)
            info.WriteLine("  Word・Excel・PDF は、取り出した文字を比べた（書式・図・数式は比べない）");
        info.WriteLine(r.Same ? "同じ"
            : $"削除 {r.DeletedLines:N0} 行／追加 {r.InsertedLines:N0} 行／変更の箇所 {r.Changes:N0}／同じ {r.EqualLines:N0} 行");
        if (r.Fallbacks > 0)
            info.WriteLine($"  目印が見つからず範囲ごと置き換えとして出した所: {r.Fallbacks:N0}（大きく入れ替わった所）");
        info.WriteLine($"時間: {r.Total.TotalSeconds:F2} 秒／目印を探した範囲の最大 {r.PeakWindowLines:N0} 行");

        if (a.JsonPath != null)
        {
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append($"\"old\":{Program.JsonString(oldIn.Path)},\"new\":{Program.JsonString(newIn.Path)},\"mode\":\"text\",\"oldKind\":{Program.JsonString(oldIn.KindName)},\"newKind\":{Program.JsonString(newIn.KindName)},");
            sb.Append($"\"oldEncoding\":{Program.JsonString(r.OldEncoding)},\"newEncoding\":{Program.JsonString(r.NewEncoding)},\"transcoded\":{(r.Transcoded ? "true" : "false")},");
            sb.Append($"\"oldLines\":{r.OldLines},\"newLines\":{r.NewLines},\"equal\":{r.EqualLines},\"deleted\":{r.DeletedLines},\"inserted\":{r.InsertedLines},");
            sb.Append($"\"changes\":{r.Changes},\"hunks\":{hunks},\"fallbacks\":{r.Fallbacks},\"peakWindowLines\":{r.PeakWindowLines},\"totalSec\":{Program.FormatSeconds(r.Total.TotalSeconds)}");
            sb.Append("}\n");
            WriteAllText(a.JsonPath, sb.ToString());
        }

        // The exit code follows the comparison: 0 for the same content, 1 for any difference.
        return r.Same ? 0 : 1;
    }

    /// <summary>生バイトで見たときの行頭のバイト番号を保存して、保存先のファイルの場所を返す。
    /// 文字を変換したとき（Office・圧縮・生で見ないとき）は、元のファイルと行が合わないので保存しない。</summary>
    private static string? SaveIndex(InputFile f, bool raw, long[]? starts, long lines, string file)
    {
        // Offsets only match the file on disk when its raw bytes were compared, so converted or
        // unrecorded inputs get no index.
        if (!raw || starts == null || f.IsOffice || f.IsCompressed) return null;
        // 最初の文字が BOM（UTF-8 の EF BB BF）のとき、変換のファイルは BOM を落としてそろえ、比較の行はそのファイル（UTF-8・BOM を数えない）でそろう。
        // 生のファイルは BOM があるので、BOM の 3 バイトのずれをここで引く。
        byte[] bom = new byte[4];
        int got;
        // FileShare.ReadWrite lets the file open even while another process has it open for
        // writing. ReadAtLeast with throwOnEndOfStream false returns fewer bytes for a short file
        // instead of throwing.
        using (var fs = new FileStream(f.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            got = fs.ReadAtLeast(bom, 4, false);
        // A file starting EF BB BF gives lead 3. A 2-byte file gives got 2, so lead is 0.
        long lead = got >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF ? 3 : 0;
        LineIndex.FromStarts(f.Path, starts, lines, lead).Save(file);
        return file;
    }

    /// <summary>
    /// Overload for callers that need no line index.
    /// </summary>
    internal static TextDiffOptions Options(CliArgs a, Action<long, long>? progress)
        => Options(a, false, progress);

    /// <summary>recordIndex が true のとき、行頭のバイト番号を記録する（結果パッケージの索引に使う）</summary>
    internal static TextDiffOptions Options(CliArgs a, bool recordIndex, Action<long, long>? progress) => new()
    {
        RecordLineIndex = recordIndex,
        Compare = new LineCompare
        {
            IgnoreEol = !a.StrictEol,
            IgnoreSpaceChange = a.IgnoreSpaceChange,
            IgnoreAllSpace = a.IgnoreAllSpace,
            IgnoreCase = a.IgnoreCase
        },
        Progress = progress
    };

    /// <summary>
    /// Each call of the returned function yields a new name, made unique by process id and GUID. It
    /// uses the system temp folder when TempDir is not set.
    /// </summary>
    internal static Func<string> TempPath(CliArgs a)
        => () => Path.Combine(a.TempDir ?? Path.GetTempPath(), $"uvd-hunk-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp");

    /// <summary>フォルダー比較から呼ぶ最小の差分（明細だけ・詳しく比べない）。true なら差分あり</summary>
    internal static bool DiffQuiet(CliArgs a, InputFile oldIn, InputFile newIn, string outPath)
    {
        var o = oldIn.AsText(a.Format.OldEncoding, a.Raw);
        var n = newIn.AsText(a.Format.NewEncoding, a.Raw);
        OutputGuard.Check(outPath, "明細", oldIn.Path, newIn.Path);
        using var stream = SafeFile.Create(outPath, 1024 * 1024);
        using var dw = new UnifiedDiffWriter(stream, o, n, a.Context, TempPath(a));
        var engine = new TextDiffEngine(Options(a, progress: null));
        bool same = engine.Run(o, n, dw).Same;
        // Committed only after Run has returned.
        stream.Commit();
        return !same;
    }

    /// <summary>
    /// Lets one engine run feed two sinks, forwarding each call to x first and then to y with the
    /// same arguments.
    /// </summary>
    sealed class TeeSink : ITextDiffSink
    {
        readonly ITextDiffSink x, y;
        public TeeSink(ITextDiffSink x, ITextDiffSink y) { this.x = x; this.y = y; }
        public void Equal(TextDiffCursor a, TextDiffCursor b, int count)
        {
            x.Equal(a, b, count);
            y.Equal(a, b, count);
        }

        public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
        {
            x.Change(a, del, b, ins);
            y.Change(a, del, b, ins);
        }

        public void End(TextDiffCursor a, TextDiffCursor b)
        {
            x.End(a, b);
            y.End(a, b);
        }
    }

    /// <summary>明細を出力しないとき（-o が無いとき）の受け口。差分の数だけ数える
    /// （hunk の数。UnifiedDiffWriter と同じく、2×context 行より離れた変化は別の hunk）</summary>
    sealed class CountingSink(int context) : ITextDiffSink
    {
        /// <summary>
        /// _open stays false until the first change, and _after counts equal lines since the last
        /// change. A change opens a new hunk if it is the first one, or if more than 2×context
        /// equal lines precede it. With context 3, six equal lines between two changes keep one
        /// hunk, while seven start a second.
        /// </summary>
        bool _open;
        long _after;
        public long Hunks { get; private set; }
        public void Equal(TextDiffCursor a, TextDiffCursor b, int count) => _after += count;
        public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
        {
            if (!_open || _after > 2L * context) Hunks++;
            _open = true;
            _after = 0;
        }
        /// <summary>
        /// Nothing to flush, because Hunks is already final once Run returns.
        /// </summary>
        public void End(TextDiffCursor a, TextDiffCursor b) { }
    }
}
