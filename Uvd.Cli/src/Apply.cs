/*
 * Applies a table diff file to an old table and writes the result, then reports what was applied
 * and what was not. Run parses its own small option set, checks the output path against the three
 * inputs, passes the paths and format settings to ApplyEngine, and prints counts from the returned
 * result. It returns 1 when any change was not applied and 0 otherwise.
 */
using RennoBex.Core;
using RennoBex.Core.Apply;

namespace Uvd.Cli;

/// <summary>
/// 表の差分（採る行だけ残したもの）を旧に反映する。
/// 結果は旧の文字コード・区切り・改行・引用符のままで書く。
/// </summary>
static class Apply
{
    public static int Run(string[] args)
    {
        var positional = new List<string>();
        Program.FormatOptions format = new();
        string? outPath = null;
        bool quiet = false;
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // The local function advances the loop index itself, so the value it returns is
            // skipped by the for loop and never read as a positional argument.
            string NextValue()
            {
                if (i + 1 >= args.Length) throw new ArgumentException(a + " の後に値が要ります");
                return args[++i];
            }
            // Format options are tried first; only arguments they do not claim reach the switch,
            // so -o and -q cannot clash with them.
            if (!format.TryParse(a, NextValue)) switch (a)
            {
                case "-o": outPath = NextValue(); break;
                case "-q": quiet = true; break;
                default:
                    if (a.StartsWith('-') && a.Length > 1) throw new ArgumentException("知らないオプション: " + a);
                    positional.Add(a);
                    break;
            }
        }
        // Exactly three positionals are required, in the order old, new, diff, and -o has no
        // default.
        if (positional.Count != 3 || outPath == null)
            throw new ArgumentException("使い方: uvd apply 旧 新 差分.csv -o 結果（-h で詳しく）");
        OutputGuard.Check(outPath, "反映の結果（-o）", [positional[0], positional[1], positional[2]]);
        var result = new ApplyEngine(new ApplyOptions
        {
            OldPath = positional[0],
            NewPath = positional[1],
            DiffPath = positional[2],
            OutPath = outPath,
            OldEncoding = format.OldEncoding,
            NewEncoding = format.NewEncoding,
            Delimiter = format.Delimiter,
            Quotes = format.Quotes,
        }).Run();
        // These four counts are summed so a single number decides both the extra report line and
        // the exit code.
        var notApplied = result.Conflicts + result.Unencodable + result.MissingKeys + result.UnknownColumns;
        // With -q the summary is still printed whenever something was skipped, so failures are
        // never silent.
        if (!quiet || notApplied > 0)
        {
            Console.WriteLine($"差分: 追加 {result.DiffAdded:N0}・削除 {result.DiffDeleted:N0}・変更 {result.DiffChanged:N0} セル（キー: {string.Join("＋", result.KeyColumnNames)}）");
            Console.WriteLine($"結果: 旧 {result.OldRows:N0} 行 → 残す {result.KeptRows:N0}（うち変更 {result.ChangedRows:N0} 行・{result.ChangedCells:N0} セル）・削除 {result.DeletedRows:N0}・追加 {result.AddedRows:N0}（{result.OldEncoding}・{result.OldDelimiter}）  {result.Total.TotalSeconds:F2} 秒");
            if (notApplied > 0)
            {
                Console.WriteLine($"反映しなかったもの: 旧値が違う {result.Conflicts:N0}・文字コードで書けない {result.Unencodable:N0}・キーが見つからない {result.MissingKeys:N0}・旧に無い列 {result.UnknownColumns:N0}");
                foreach (var p in result.Problems) Console.WriteLine("  " + p);
            }
        }
        return notApplied > 0 ? 1 : 0;
    }
}
