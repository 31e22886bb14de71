/*
 * Compares an old and a new table and reports added, deleted and changed rows, with an exit code
 * of 1 when any difference is found and 0 otherwise. Run rejects Word and PowerPoint inputs,
 * registers a result record, then either runs one KeyedDiffEngine pass or hands Excel input to
 * RunExcel. RunExcel splits each workbook into per-sheet TSV files in a private temp folder, runs
 * the engine once per sheet, appends every sheet to one output with a sheet-name column, and sums
 * the counts. Engine turns CliArgs and the probed inputs into engine options, and Print writes the
 * console summary and optional JSON.
 */
using System.Diagnostics;
using RennoBex.Core;
using RennoBex.Core.Diff;
using UwView.Core;
using UwView.Core.Documents;

namespace Uvd.Cli;

internal static class TableCommand
{
    /// <summary>
    /// Positional[0] is the old input and Positional[1] the new one. The Word/PowerPoint check runs
    /// before PrepareResult, so a rejected input throws before any result record is created.
    /// </summary>
    public static int Run(CliArgs a)
    {
        var o = InputFile.Probe(a.Positional[0]);
        var n = InputFile.Probe(a.Positional[1]);
        foreach (var f in new[] { o, n })
        {
            // word や ppt は行が無い。表の照合には使えない。-key を外すとテキストとして比べる
            if (f.Office is OfficeKind.Word or OfficeKind.Ppt)
                throw new ArgumentException(
                    $"{f.KindName} は表として照合できません（-key を外すとテキストとして比べます）: {f.Path}");
        }
        // This must run before Engine because it may fill a.OutPath, which Engine reads for the
        // output file.
        PrepareResult(a, "table");

        // Excel のシートは区切り名の違うファイル 1 つには収まらないので、シートごとに比べて束ねる
        if (o.Office == OfficeKind.Excel || n.Office == OfficeKind.Excel)
            return RunExcel(a, o, n);

        var r = Engine(a, o, n, a.OutPath).Run();
        Print(a, r);
        // A nonzero total of added rows, deleted rows or changed cells gives exit code 1.
        return r.Added + r.Deleted + r.ChangedCells > 0 ? 1 : 0;
    }

    // 表は順番が違うだけなら違いと数えない
    public static int RunUnordered(CliArgs a)
    {
        var oldIn = InputFile.Probe(a.Positional[0]);
        var newIn = InputFile.Probe(a.Positional[1]);

        // Unlike Run, this path neither rejects Word/PowerPoint nor splits Excel by sheet; Office
        // inputs are streamed as text through OpenInput. wholeLine makes the engine match whole
        // lines rather than key columns.
        PrepareResult(a, "unordered");
        var r = Engine(a, oldIn, newIn, a.OutPath, wholeLine: true).Run();
        Print(a, r, unordered: true);
        // Changed cells are not counted here, so only lines present on one side decide the exit
        // code.
        return r.Added + r.Deleted > 0 ? 1 : 0;
    }

    // 結果の箱を先に作る
    private static void PrepareResult(CliArgs a, string mode)
    {
        // Without a result folder nothing is registered and OutPath stays as given, which may be
        // null.
        if (a.ResultDir is null) return;
        // ??= keeps an output path the user already chose and only defaults it to diff.csv inside
        // the result folder.
        a.OutPath ??= Path.Combine(a.ResultDir, "diff.csv");
        a.NewResult(mode, a.OutPath);
    }

    // 旧・新がどんな入れ物（.office.gz・Excel）でも、きれいな行だけを流し込む
    private static KeyedDiffEngine Engine(CliArgs a, InputFile oldIn, InputFile newIn, string? outPath,
        (string Column, string Value)? extra = null, bool append = false,
        (string Old, string New)? sheetPaths = null, bool wholeLine = false)
    {
        // lastShown and clock are captured by ReportProgress, so they persist across its calls
        // during one engine run.
        long lastShown = 0;
        var clock = Stopwatch.StartNew();

        // Office files get an opener that produces a text stream through OfficeText, compressed
        // files get their own content opener, and plain files get null so the engine has only the
        // path.
        Func<Stream>? OpenInput(InputFile f)
        {
            if (f.IsOffice)
                return () => OfficeText.OpenStream(f.Path, f.Office, a.Raw, null);
            return f.IsCompressed ? f.OpenContent : null;
        }

        void ReportProgress(long done, long total)
        {
            long ms = clock.ElapsedMilliseconds;
            // This throttles output to about once a second: last shown at 1200 ms and now 2100 ms
            // gives 900, so nothing is written.
            if (ms - lastShown < 1000) return;
            lastShown = ms;
            // \r rewinds to the start of the line so each update overwrites the last. Math.Max(1,
            // total) keeps the division finite when the length is 0; done 50 of total 200 prints
            // 25.0%.
            Console.Error.Write($"\r  読み込み {done * 100.0 / Math.Max(1, total),5:F1}%  {clock.Elapsed.TotalSeconds,6:F1} 秒");
        }

        // With sheetPaths set, both sides are the temp TSV files: no opener, length 0, UTF-8, tab
        // delimiter and no quote handling. Office input is also read as UTF-8 whatever the format
        // options say.
        return new(new KeyedDiffOptions
        {
            OldPath = sheetPaths?.Old ?? oldIn.Path,
            NewPath = sheetPaths?.New ?? newIn.Path,
            OldOpen = sheetPaths is null ? OpenInput(oldIn) : null,
            NewOpen = sheetPaths is null ? OpenInput(newIn) : null,
            OldLength = sheetPaths is null ? oldIn.ContentLength : 0,
            NewLength = sheetPaths is null ? newIn.ContentLength : 0,
            OutPath = outPath,
            KeyColumns = a.Keys,
            WholeLine = wholeLine,
            // Excel のシートは TSV にして渡す
            OldEncoding = sheetPaths is not null || oldIn.IsOffice ? FileEncoding.Utf8 : a.Format.OldEncoding,
            NewEncoding = sheetPaths is not null || newIn.IsOffice ? FileEncoding.Utf8 : a.Format.NewEncoding,
            Delimiter = sheetPaths is not null ? (byte)'\t' : a.Format.Delimiter,
            Quotes = sheetPaths is null && a.Format.Quotes,
            ExtraColumn = extra,
            AppendOutput = append,
            BlockSizeMB = a.Block,
            Workers = a.Workers,
            Shards = a.Shards,
            MemoryLimitBytes = a.Mem,
            TempDirectory = a.TempDir,
            CheckDuplicates = a.Dup,
            ReadConcurrently = !a.Serial,
            ParseOnly = a.ParseOnly,
            Progress = a.Quiet ? null : ReportProgress,
        });
    }

    // Excel をシートごとに比べて束ねる。一時ファイルを作って回したら消す
    private static int RunExcel(CliArgs a, InputFile oldIn, InputFile newIn)
    {
        // The process id plus a GUID gives each run its own folder, under TempDir or the system
        // temp path.
        var tmp = Path.Combine(a.TempDir ?? Path.GetTempPath(), $"uvd-xlsx-{Environment.ProcessId}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tmp);
        // seq is shared by NextSheetPath for both workbooks and the padding files, so no two sheet
        // files get the same name.
        int seq = 0;
        try
        {
            // ReadSheets throws when either side is not Excel; this is inside the try, so the
            // finally still removes the temp folder.
            var so = ReadSheets(oldIn);
            var sn = ReadSheets(newIn);
            // Old sheet order comes first and new-only sheets follow, since Distinct keeps first
            // occurrences: old [A, B] and new [B, C] give [A, B, C].
            var names = so.Select(s => s.Name).Concat(sn.Select(s => s.Name)).Distinct().ToList();

            bool first = true;
            bool skipped = false;
            var sum = new KeyedDiffResult();
            foreach (var name in names)
            {
                // FirstOrDefault on the tuple list yields a default tuple whose Path is null when
                // the sheet is missing on that side.
                var pathOld = so.FirstOrDefault(s => s.Name == name).Path;
                var pathNew = sn.FirstOrDefault(s => s.Name == name).Path;
                // 片方にしか無いシートは空にして比べる（そのシートの行がまるごと違いになる）
                if (pathOld is null)
                {
                    pathOld = NextSheetPath();
                    File.WriteAllLines(pathOld, File.ReadLines(pathNew!).Take(1));
                    Console.WriteLine($"シート「{name}」は新にだけある");
                }
                if (pathNew is null)
                {
                    pathNew = NextSheetPath();
                    File.WriteAllLines(pathNew, File.ReadLines(pathOld).Take(1));
                    Console.WriteLine($"シート「{name}」は旧にだけある");
                }

                KeyedDiffResult r;
                try
                {
                    // The first counted sheet writes the output file and later ones append to it;
                    // the extra column tags each row with its sheet name.
                    r = Engine(a, oldIn, newIn, a.OutPath,
                        extra: ("シート", name), append: !first, sheetPaths: (pathOld, pathNew)).Run();
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine($"シート「{name}」: 照合できない（{e.Message}）");
                    // A sheet the engine rejects is skipped, first is left unchanged, and the run
                    // still ends with exit code 1.
                    skipped = true;
                    continue;
                }
                // 旧にも新にも行が無いシートは、最初のものを除いて数えない
                if (r.OldRows == 0 && r.NewRows == 0 && !first) continue;
                // Once a sheet has been counted, later sheets append, even if that first sheet was
                // empty on both sides.
                first = false;
                Console.WriteLine($"シート「{name}」: 追加 {r.Added:N0}／削除 {r.Deleted:N0}／変更 {r.ChangedRows:N0} 行（{r.ChangedCells:N0} セル）／同じ {r.SameRows:N0}");
                sum.Added += r.Added; sum.Deleted += r.Deleted; sum.ChangedRows += r.ChangedRows;
                sum.ChangedCells += r.ChangedCells; sum.SameRows += r.SameRows;
                sum.OldRows += r.OldRows; sum.NewRows += r.NewRows;
                // The key names reported overall are those of the last counted sheet.
                sum.KeyColumnNames = r.KeyColumnNames;
            }
            // names.Count includes skipped and empty sheets, not just the ones summed.
            Console.WriteLine($"合計（{names.Count} シート）: 追加 {sum.Added:N0}／削除 {sum.Deleted:N0}／変更 {sum.ChangedRows:N0} 行（{sum.ChangedCells:N0} セル）／同じ {sum.SameRows:N0}");
            // The JSON is assembled by hand; paths go through Program.JsonString and the key list
            // through Program.JsonArray.
            if (a.JsonPath is not null)
                OutputGuard.WriteAllText(a.JsonPath,
                    "{" + $"\"old\":{Program.JsonString(oldIn.Path)},\"new\":{Program.JsonString(newIn.Path)},\"sheets\":{names.Count},\"keys\":{Program.JsonArray(sum.KeyColumnNames)}," +
                    $"\"oldRows\":{sum.OldRows},\"newRows\":{sum.NewRows},\"added\":{sum.Added},\"deleted\":{sum.Deleted},\"changedRows\":{sum.ChangedRows},\"changedCells\":{sum.ChangedCells},\"same\":{sum.SameRows}" + "}\n");
            // skipped forces exit code 1 even when no differences were found, so a skipped sheet is
            // never taken as "same".
            return skipped || sum.Added + sum.Deleted + sum.ChangedCells > 0 ? 1 : 0;
        }
        finally
        {
            // Only IO and access errors are swallowed, so a temp file that cannot be removed does
            // not end the command with an error.
            try { Directory.Delete(tmp, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Excel のシートを TSV に分けて、名前とパスの並びを返す
        List<(string Name, string Path)> ReadSheets(InputFile f)
        {
            if (f.Office != OfficeKind.Excel)
                throw new ArgumentException("Excel と CSV・TSV の照合は、まだできません。Excel を CSV で保存してから比べてください");
            // NextSheetPath is passed in so each split sheet lands in the temp folder with a fresh
            // number.
            return ExcelSheets.Split(f.Path, a.Raw, NextSheetPath);
        }

        // The pre-increment makes the first file sheet-1.tsv.
        string NextSheetPath() => Path.Combine(tmp, $"sheet-{++seq}.tsv");
    }

    private static void Print(CliArgs a, KeyedDiffResult r, bool unordered = false)
    {
        // Progress lines end with \r and no newline, so this newline finishes that line before the
        // summary when progress was shown.
        if (!a.Quiet) Console.Error.WriteLine();
        var keyName = string.Join("＋", r.KeyColumnNames);
        var orderNote = unordered ? "行（順番を問わない）" : $"キー: {keyName}";
        // In unordered mode the delimiter is left out of each side's description.
        Console.WriteLine($"旧 {r.OldRows:N0} 行（{r.OldEncoding}・{(unordered ? "" : r.OldDelimiter + "・")}{Program.FormatMegabytes(r.OldBytes)}）／新 {r.NewRows:N0} 行（{r.NewEncoding}・{(unordered ? "" : r.NewDelimiter + "・")}{Program.FormatMegabytes(r.NewBytes)}）  {orderNote}");
        if (r.Transcoded) Console.WriteLine("  文字コードが違う（または UTF-16 の）ため、UTF-8 にそろえて比べた");
        if (!unordered)
        {
            if (!r.SameLayout) Console.WriteLine("  旧と新で列の並びか区切りが違うため、列の名前で対応付けて比べた");
            if (r.OldOnlyColumns.Count > 0) Console.WriteLine("  旧にしか無い列（新は空として比べた）: " + string.Join(", ", r.OldOnlyColumns));
            if (r.NewOnlyColumns.Count > 0) Console.WriteLine("  新にしか無い列（旧は空として比べた）: " + string.Join(", ", r.NewOnlyColumns));
            Console.WriteLine($"追加 {r.Added:N0}／削除 {r.Deleted:N0}／変更 {r.ChangedRows:N0} 行（{r.ChangedCells:N0} セル）／同じ {r.SameRows:N0}");
            if (a.Dup) Console.WriteLine($"キーの重複: 旧 {r.OldDuplicateKeys:N0}・新 {r.NewDuplicateKeys:N0}");
        }
        else
            Console.WriteLine($"新にだけある行 {r.Added:N0}／旧にだけある行 {r.Deleted:N0}／両方にある行 {r.SameRows:N0}（空の行は数えない）");
        Console.WriteLine($"時間: 合計 {r.Total.TotalSeconds:F2} 秒（読み込みと照合 {r.ReadAndMatch.TotalSeconds:F2}・後処理 {r.Finish.TotalSeconds:F2}）");
        Console.WriteLine($"待ち行の最大: {r.PeakPendingRows:N0} 行・{Program.FormatMegabytes(r.PeakPendingBytes)}／.NET のメモリの最大（見立て）: {Program.FormatMegabytes(r.PeakManagedBytes)}／上限 {Program.FormatMegabytes(r.MemoryLimitBytes)}");
        if (r.SpilledShards > 0)
            Console.WriteLine($"一時ファイルへ逃がした区画: {r.SpilledShards}／{r.Shards}（{Program.FormatMegabytes(r.SpillBytes)}）");
        Console.WriteLine($"内訳: 行に切る 旧 {r.ParseOldBusy.TotalSeconds:F2}・新 {r.ParseNewBusy.TotalSeconds:F2} 秒／照合 {r.MatchBusy.TotalSeconds:F2} 秒（{r.Workers} スレッドの合計）／詰め直し {r.Compactions} 回／キーの記録の一時ファイル {Program.FormatMegabytes(r.KeyLogBytesOnDisk)}");
        Console.WriteLine($"照合スレッド {r.Workers}・区画 {r.Shards}・塊 {a.Block} MB・{(a.Serial ? "1 本ずつ読む" : "2 本を同時に読む")}");

        // The JSON records the paths as typed on the command line, not as probed, and "key" is the
        // same joined name shown on screen.
        if (a.JsonPath is not null)
        {
            var j = "{" +
                $"\"old\":{Program.JsonString(a.Positional[0])},\"new\":{Program.JsonString(a.Positional[1])},\"mode\":{Program.JsonString(unordered ? "unordered" : "table")},\"key\":{Program.JsonString(keyName)},\"keys\":{Program.JsonArray(r.KeyColumnNames)}," +
                $"\"oldEncoding\":{Program.JsonString(r.OldEncoding)},\"newEncoding\":{Program.JsonString(r.NewEncoding)},\"transcoded\":{(r.Transcoded ? "true" : "false")}," +
                $"\"oldDelimiter\":{Program.JsonString(r.OldDelimiter)},\"newDelimiter\":{Program.JsonString(r.NewDelimiter)}," +
                $"\"oldOnlyColumns\":{Program.JsonArray(r.OldOnlyColumns)},\"newOnlyColumns\":{Program.JsonArray(r.NewOnlyColumns)}," +
                $"\"oldRows\":{r.OldRows},\"newRows\":{r.NewRows},\"oldBytes\":{r.OldBytes},\"newBytes\":{r.NewBytes}," +
                $"\"added\":{r.Added},\"deleted\":{r.Deleted},\"changedRows\":{r.ChangedRows},\"changedCells\":{r.ChangedCells},\"same\":{r.SameRows}," +
                $"\"oldDupKeys\":{r.OldDuplicateKeys},\"newDupKeys\":{r.NewDuplicateKeys}," +
                $"\"totalSec\":{Program.FormatSeconds(r.Total.TotalSeconds)},\"matchSec\":{Program.FormatSeconds(r.ReadAndMatch.TotalSeconds)},\"finishSec\":{Program.FormatSeconds(r.Finish.TotalSeconds)}," +
                $"\"peakPendingRows\":{r.PeakPendingRows},\"peakPendingBytes\":{r.PeakPendingBytes},\"peakManagedBytes\":{r.PeakManagedBytes}," +
                $"\"memoryLimit\":{r.MemoryLimitBytes},\"spilledShards\":{r.SpilledShards},\"spillBytes\":{r.SpillBytes},\"keyLogBytesOnDisk\":{r.KeyLogBytesOnDisk}," +
                $"\"parseOldSec\":{Program.FormatSeconds(r.ParseOldBusy.TotalSeconds)},\"parseNewSec\":{Program.FormatSeconds(r.ParseNewBusy.TotalSeconds)},\"matchBusySec\":{Program.FormatSeconds(r.MatchBusy.TotalSeconds)},\"compactions\":{r.Compactions}," +
                $"\"workers\":{r.Workers},\"shards\":{r.Shards},\"blockMB\":{a.Block},\"serial\":{(a.Serial ? "true" : "false")}" +
                "}\n";
            OutputGuard.WriteAllText(a.JsonPath, j);
        }
    }
    // 結果を画面に出さずに比べる。差があれば true、同じなら false
    internal static bool DiffQuiet(CliArgs a, InputFile oldIn, InputFile newIn, string? outPath)
    {
        // A fresh CliArgs with Quiet set means no progress output. Only the keys and the fields
        // copied by MergeFormat come from a; everything else keeps the CliArgs defaults.
        var q = new CliArgs { Quiet = true };
        q.Keys.AddRange(a.Keys);
        var r = Engine(MergeFormat(q, a), oldIn, newIn, outPath).Run();
        // As in Run, added rows, deleted rows or changed cells make this true.
        return r.Added + r.Deleted + r.ChangedCells > 0;
    }
    private static CliArgs MergeFormat(CliArgs dst, CliArgs src)
    {
        // Only encodings, delimiter, quoting, temp folder, memory limit and the duplicate check
        // are copied; dst is returned so the call can be passed straight to Engine.
        dst.Format.OldEncoding = src.Format.OldEncoding; dst.Format.NewEncoding = src.Format.NewEncoding;
        dst.Format.Delimiter = src.Format.Delimiter; dst.Format.Quotes = src.Format.Quotes;
        dst.TempDir = src.TempDir; dst.Mem = src.Mem; dst.Dup = src.Dup;
        return dst;
    }
}
