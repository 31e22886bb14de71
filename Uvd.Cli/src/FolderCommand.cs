/*
 * Compares two folders, prints counts, and can also write a CSV list of entries, a per-file detail
 * diff for each changed file, and a JSON summary. FolderDiff does the matching and content
 * comparison while a throttled callback draws progress on stderr. All output paths are checked
 * against the compared files before any of them is written. When a result folder is set, the
 * command records itself in the result package that Program.Run saves afterwards. It returns 1 if
 * any file exists on only one side or differs, and 0 otherwise.
 */
using System.Globalization;
using System.Text;
using RennoBex.Core;
using RennoBex.Core.Folders;

namespace Uvd.Cli;

/// <summary>
/// フォルダどうしを比べる。中身が違うファイルは、求めれば 1 本ずつの差分も書く。
/// </summary>
static class FolderCommand
{
    public static int Run(CliArgs a)
    {
        // The detail folder is checked before the comparison starts, so a bad -detail fails before
        // the slow work.
        OutputGuard.CheckOutsideFolders(a.DetailDir, "明細（-detail）", [a.Positional[0], a.Positional[1]]);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // 進み具合は 1 秒に 1 回まで出す。
        long lastShown = 0;
        var r = FolderDiff.Run(new FolderDiffOptions
        {
            OldDir = a.Positional[0], NewDir = a.Positional[1],
            Include = a.Include, Exclude = a.Exclude,
            IgnoreFiles = a.IgnoreFiles,
            Workers = a.Workers,
            Progress = a.Quiet ? null : (done, total) =>
            {
                // The callback shares sw and lastShown with this method, which makes it update at
                // most about once per second, for example at 1000 ms, 2000 ms and so on.
                var ms = sw.ElapsedMilliseconds;
                if (ms - lastShown < 1000) return;
                lastShown = ms;
                // A leading \r rewrites the same stderr line each time; Math.Max(1, total) makes a
                // total of 0 show 0.0% instead of NaN.
                Console.Error.Write($"\r  中身の比較 {done * 100.0 / Math.Max(1, total),5:F1}%  {sw.Elapsed.TotalSeconds,6:F1} 秒");
            },
        });
        // This ends the progress line with a newline even if no update was drawn.
        if (!a.Quiet) Console.Error.WriteLine();  // 進み具合の行を終える
        if (a.ResultDir != null)
        {
            // The default name is used only when -o was not given, so an explicit -o still wins
            // inside the result folder.
            // 既定の一覧の場所も、下の確かめに掛ける（比べたフォルダの中のファイルを上書きしない）。
            a.OutPath ??= Path.Combine(a.ResultDir, "folder.csv");
            // This sets a.Result, which Program.Run later fills with the captured summary and
            // saves, so a folder run with a result folder depends on this call.
            a.NewResult("folder", a.OutPath);
        }
        // 比べたフォルダの中の実ファイルには書かない（結果は、調べた場所と別にする）。
        OutputGuard.CheckAgainst(a.OutPath, "一覧（-o）", r.Entries.SelectMany(e => new[]
            { e.Kind == FolderEntryKind.OnlyNew ? null : Path.Combine(a.Positional[0], e.RelPath),
              e.Kind == FolderEntryKind.OnlyOld ? null : Path.Combine(a.Positional[1], e.RelPath) }).OfType<string>());
        // The JSON path gets the same check against the same list of compared files as the CSV
        // list.
        OutputGuard.CheckAgainst(a.JsonPath, "要約（-json）", r.Entries.SelectMany(e => new[]
            { e.Kind == FolderEntryKind.OnlyNew ? null : Path.Combine(a.Positional[0], e.RelPath),
              e.Kind == FolderEntryKind.OnlyOld ? null : Path.Combine(a.Positional[1], e.RelPath) }).OfType<string>());
        if (a.OutPath != null)
        {
            using var file = OutputGuard.SafeFile.Create(a.OutPath, 1024 * 1024);
            // The writer uses UTF-8 without a BOM and "\n" line ends, and leaves the file open so
            // Commit can run after it.
            var w = new StreamWriter(file, new UTF8Encoding(false), 65536, true) { NewLine = "\n" };
            w.WriteLine("区分,パス,旧の大きさ,新の大きさ,旧の更新日時,新の更新日時");
            foreach (var e in r.Entries)
                w.WriteLine($"{FolderEntry.KindName(e.Kind)},{CsvEscape(e.RelPath)},{(e.Kind == FolderEntryKind.OnlyNew ? "" : (object)e.OldSize)},{(e.Kind == FolderEntryKind.OnlyOld ? "" : (object)e.NewSize)},{FormatTime(e.OldTime)},{FormatTime(e.NewTime)}");
            // Disposing the writer flushes its buffer into the file first; calling Commit before
            // this could lose the last rows.
            w.Dispose();
            file.Commit();
        }
        Console.WriteLine($"ファイル: 旧だけ {r.OnlyOld:N0}／新だけ {r.OnlyNew:N0}／違う {r.Different:N0}／同じ {r.Same:N0}");
        Console.WriteLine($"時間: {r.Total.TotalSeconds:F2} 秒（中身を読んで比べた量 {Program.FormatMegabytes(r.BytesCompared)}）");
        // These counters are updated from parallel workers through Interlocked and are also
        // written to the JSON, where both stay 0 without -detail.
        long detailed = 0, detailFailed = 0;
        // 中身が違うファイルの差分を 1 本ずつ書く。ファイルごとに別なので並列に動かす。
        if (a.DetailDir != null && r.Different > 0)
        {
            Directory.CreateDirectory(a.DetailDir);
            var changed = r.Entries.Where(e => e.Kind == FolderEntryKind.Different).ToList();
            // -key があって表どうしなら表の CSV に、そうでなければ diff に書く。
            // 並列の数は CPU の数の 4 分の 1 に抑える。
            var workers = Math.Max(1, Environment.ProcessorCount / 4);
            Parallel.ForEach(changed, new ParallelOptions { MaxDegreeOfParallelism = workers }, e =>
            {
                var oldP = Path.Combine(a.Positional[0], e.RelPath);
                var newP = Path.Combine(a.Positional[1], e.RelPath);
                try
                {
                    var oldF = InputFile.Probe(oldP);
                    var newF = InputFile.Probe(newP);
                    // The choice of table or text output looks only at the keys and the old file's
                    // probe result.
                    var asTable = a.Keys.Count > 0 && oldF.KeyedAsTable;
                    // The detail name is the relative path plus an extension, so sub/a.txt becomes
                    // sub/a.txt.diff under the detail folder.
                    var outp = Path.Combine(a.DetailDir, e.RelPath + (asTable ? ".csv" : ".diff"));
                    // This recreates the source subfolder structure under the detail folder for
                    // each changed file.
                    Directory.CreateDirectory(Path.GetDirectoryName(outp)!);
                    if (asTable) TableCommand.DiffQuiet(a, oldF, newF, outp);   // 表どうし: 表の CSV
                    else TextCommand.DiffQuiet(a, oldF, newF, outp);               // それ以外: 行で比べた diff
                    Interlocked.Increment(ref detailed);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
                {
                    // ファイル単位の失敗で止めず、件数と作れなかった物を報告する。
                    Interlocked.Increment(ref detailFailed);
                    // The result object serves as the lock, so error lines from different workers
                    // do not interleave.
                    lock (r) Console.Error.WriteLine($"  明細を作れない: {e.RelPath}（{ex.Message}）");
                }
            });
            Console.WriteLine($"明細: {detailed:N0} 本を {a.DetailDir} に書いた" + (detailFailed > 0 ? $"（作れなかった {detailFailed:N0} 本）" : ""));
        }
        if (a.JsonPath != null)
            OutputGuard.WriteAllText(a.JsonPath, "{" +
                $"\"old\":{Program.JsonString(a.Positional[0])},\"new\":{Program.JsonString(a.Positional[1])},\"mode\":\"folder\"," +
                $"\"onlyOld\":{r.OnlyOld},\"onlyNew\":{r.OnlyNew},\"different\":{r.Different},\"same\":{r.Same}," +
                $"\"bytesCompared\":{r.BytesCompared},\"detailed\":{detailed},\"detailFailed\":{detailFailed},\"totalSec\":" + Program.FormatSeconds(r.Total.TotalSeconds) + "}\n");
        // Files that are the same do not affect the exit code.
        return r.OnlyOld + r.OnlyNew + r.Different > 0 ? 1 : 0;
    }

    /// <summary>
    /// Invariant culture keeps the timestamp format fixed whatever the system locale is; a null
    /// time becomes an empty field.
    /// </summary>
    internal static string FormatTime(DateTime? t) { return t?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? ""; }
    /// <summary>
    /// A field is quoted only if it contains a comma, quote or line break, with inner quotes
    /// doubled, so say "hi" becomes "say ""hi""".
    /// </summary>
    internal static string CsvEscape(string s) { return s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
}
