/*
 * Serves as the uvd command line entry point, turning arguments into one comparison mode and
 * mapping the outcome to an exit code of 0 for same, 1 for different and 2 for errors. Run sends
 * "apply" to its own parser; everything else is parsed into CliArgs and passed to Dispatch, which
 * picks the folder, unordered, keyed-table or text command. With a result folder, standard output
 * is copied through a tee so the printed summary can be saved with the result package and
 * optionally opened in the GUI. The file also holds shared helpers for sizes, numbers and JSON
 * text used by the commands.
 */
using System.Diagnostics;
using System.Reflection;
using RennoBex.Core;

namespace Uvd.Cli;

/// <summary>
/// 差分のコマンド（uvd）。
///
/// 使い方:
///   uvd 旧 新 [-o 差分]                         テキストの比較（行の並びを保つ。unified diff）
///   uvd 旧 新 -key 列名 [-o 差分.csv]           表（CSV・TSV・Excel）をキー列で照合する
///   uvd 旧 新 -unordered [-o 差分.csv]          行の順番を問わずに比べる（同じ行の数まで）
///   uvd 旧フォルダ 新フォルダ [-o 一覧.csv]      フォルダどうしを比べる（ファイル名で対応付け）
///   uvd apply 旧 新 差分.csv -o 結果             表の差分（採る行だけ残したもの）を旧に反映する
///   uvd -open                                   画面（RennoBex）を開く
///   uvd --version                               版数
///
/// 共通:
///   -o 出力              差分の書き出し先（無ければ要約だけ）
///   -enc 文字コード      旧・新の両方（auto・utf8・cp932・eucjp・utf16le・utf16be。既定 auto）
///   -enc-old / -enc-new  片方だけ
///   -json 結果.json      要約を JSON で書く
///   -tmp フォルダ        一時ファイルの置き場所（既定は OS の一時フォルダ）
///   -q                   進み具合を出さない
///   -open                結果を画面（RennoBex）で開く（画面はもう一度比べない）
///   圧縮（gz・bz2・xz・lzma・zst・lz4・br）は中身を、Word（.docx）・PDF は取り出した文字を、Excel（.xlsx）は
///   -key があればシートごとの表、無ければ取り出した文字を比べる。
///
/// テキストの比較:
///   -U 行数              前後の文脈の行数（既定 3）
///   -b                   空白の量の違いを無視する（続いた空白を 1 つとみなし、行頭・行末の空白は無視）
///   -w                   空白・タブをすべて無視する
///   -i                   英字の大文字・小文字を区別しない
///   -strict-eol          改行コード（\r\n と \n）の違いも違いとみなす（既定は無視）
///
/// 表の比較:
///   -key 列名            キー列（見出しの名前か #1 のような列番号）。複数は -key A,B か -key A -key B
///   -d 区切り            auto・,・tab（既定 auto: .tsv・.tab はタブ、.csv はカンマ、ほかは見出しの行から）
///   -quote on|off        引用符（"）を CSV の決まりどおり扱うか（既定 on。引用符を使わない TSV は off）
///   -mem 大きさ          待ち行に使うメモリの上限（例 4GB・512MB。既定は実メモリの 4 割）。超えた分は一時ファイルへ
///   -nodup               キーの重複を数えない
///   -raw                 Excel のセルを表示の形でなく元の値で比べる
///   （試験用: -block MB・-workers N・-shards N・-serial・-parseonly）
///
/// フォルダの比較:
///   -include 指定        比べるファイル（uvf のファイルの指定と同じ書き方。例 "*.csv,**/*.log"。既定はすべて）
///                        区切りはカンマ（無ければ空白）。* ? はフォルダをまたがない・** は何段でも・{a,b} は a か b
///                        フォルダから見たパスに当てる: *.csv は直下だけ、**/*.csv は下の階層も
///   -exclude 指定        除くファイル・フォルダ（uvf の除外と同じ .gitignore の書き方。例 ".git,*.tmp"）
///                        / が無ければどの深さの名前にも当たる・末尾 / はフォルダだけ・! で取り消し
///   --ignore-file ファイル  除外の規則をファイルから足す（何回でも。.gitignore と同じ書き方。uvf と同じ）
///   -detail フォルダ     中身が違うファイルの差分を 1 本ずつ書く（テキストは .diff、-key があれば表の .csv）
///
/// 反映のオプション:
///   -o 結果              書き出し先（旧の文字コード・BOM・区切り・改行・引用符を保つ）
///   -enc・-enc-old・-enc-new・-d・-quote は表の比較と同じ
/// </summary>
public static partial class Program
{
    internal const string Usage = """
        使い方:
          uvd 旧 新 [-o 差分]                         テキストの比較（行の並びを保つ。unified diff）
          uvd 旧 新 -key 列名 [-o 差分.csv]           表（CSV・TSV・Excel）をキー列で照合する
          uvd 旧 新 -unordered [-o 差分.csv]          行の順番を問わずに比べる（同じ行の数まで）
          uvd 旧フォルダ 新フォルダ [-o 一覧.csv]      フォルダどうしを比べる（ファイル名で対応付け）
          uvd apply 旧 新 差分.csv -o 結果             表の差分（採る行だけ残したもの）を旧に反映する
          uvd -open                                   画面（RennoBex）を開く
          uvd --version                               版数

        共通:
          -o 出力              差分の書き出し先（無ければ要約だけ）
          -enc 文字コード      旧・新の両方（auto・utf8・cp932・eucjp・utf16le・utf16be。既定 auto）
          -enc-old / -enc-new  片方だけ
          -json 結果.json      要約を JSON で書く
          -tmp フォルダ        一時ファイルの置き場所（既定は OS の一時フォルダ）
          -q                   進み具合を出さない
          -open                結果を画面（RennoBex）で開く（画面はもう一度比べない）
          圧縮（gz・bz2・xz・lzma・zst・lz4・br）は中身を、Word（.docx）・PDF は取り出した文字を、Excel（.xlsx）は
          -key があればシートごとの表、無ければ取り出した文字を比べる。

        テキストの比較:
          -U 行数              前後の文脈の行数（既定 3）
          -b                   空白の量の違いを無視する（続いた空白を 1 つとみなし、行頭・行末の空白は無視）
          -w                   空白・タブをすべて無視する
          -i                   英字の大文字・小文字を区別しない
          -strict-eol          改行コード（\r\n と \n）の違いも違いとみなす（既定は無視）

        表の比較:
          -key 列名            キー列（見出しの名前か #1 のような列番号）。複数は -key A,B か -key A -key B
          -d 区切り            auto・,・tab（既定 auto: .tsv・.tab はタブ、.csv はカンマ、ほかは見出しの行から）
          -quote on|off        引用符（"）を CSV の決まりどおり扱うか（既定 on。引用符を使わない TSV は off）
          -mem 大きさ          待ち行に使うメモリの上限（例 4GB・512MB。既定は実メモリの 4 割）。超えた分は一時ファイルへ
          -nodup               キーの重複を数えない
          -raw                 Excel のセルを表示の形でなく元の値で比べる
          （試験用: -block MB・-workers N・-shards N・-serial・-parseonly）

        フォルダの比較:
          -include 指定        比べるファイル（uvf のファイルの指定と同じ書き方。例 "*.csv,**/*.log"。既定はすべて）
                               区切りはカンマ（無ければ空白）。* ? はフォルダをまたがない・** は何段でも・{a,b} は a か b
                               フォルダから見たパスに当てる: *.csv は直下だけ、**/*.csv は下の階層も
          -exclude 指定        除くファイル・フォルダ（uvf の除外と同じ .gitignore の書き方。例 ".git,*.tmp"）
                               / が無ければどの深さの名前にも当たる・末尾 / はフォルダだけ・! で取り消し
          --ignore-file ファイル  除外の規則をファイルから足す（何回でも。.gitignore と同じ書き方。uvf と同じ）
          -detail フォルダ     中身が違うファイルの差分を 1 本ずつ書く（テキストは .diff、-key があれば表の .csv）

        反映のオプション:
          -o 結果              書き出し先（旧の文字コード・BOM・区切り・改行・引用符を保つ）
          -enc・-enc-old・-enc-new・-d・-quote は表の比較と同じ
        """;

    /// <summary>
    /// The process exit code is whatever Run returns.
    /// </summary>
    static int Main(string[] args)
    {
        return Run(args);
    }

    /// <summary>引数を読んで比べる（RennoBex も同じプロセスの中からこれを呼ぶ）。
    /// 0 同じ・1 違う・2 引数や入力の誤り（「uvd: …」を 1 行）。</summary>
    public static int Run(string[] args)
    {
        try
        {
            // apply is recognised only as the first argument, and the rest goes to Apply's own
            // parser, which accepts only format options, -o and -q.
            if (args.Length > 0 && args[0] == "apply") return Apply.Run(args[1..]);
            // The version is printed only when --version is the sole argument.
            if (args is ["--version"]) { Console.WriteLine($"uvd {Version} (build {BuildNumber})"); return 0; }
            var a = CliArgs.Parse(args);
            if (a.Help) { Console.WriteLine(Usage); return 0; }
            // -open without inputs just starts the GUI, returning 2 if it cannot be found.
            if (a.Open && a.Positional.Count == 0) return LaunchGui(null) ? 0 : 2;
            if (a.Positional.Count != 2) throw new ArgumentException("使い方: uvd 旧 新 [オプション]（-h で詳しく）");
            // -open without -result still needs a folder to hand to the GUI, so a new one is
            // created under the temp location.
            if (a.Open) a.ResultDir ??= ResultPackage.NewFolder(a.TempDir);
            if (a.ResultDir == null) return Dispatch(a);
            // The result folder becomes an absolute path, so paths built from it stay valid
            // whatever working directory the GUI later uses.
            Directory.CreateDirectory(a.ResultDir = Path.GetFullPath(a.ResultDir));
            var kept = new StringWriter();
            var stdout = Console.Out;
            // Only standard output is copied into kept; stderr progress and error lines stay out
            // of the saved summary.
            Console.SetOut(new TeeWriter(stdout, kept));
            int code;
            // The finally block restores the real console even if the command throws, and the
            // catch below then reports the error.
            try { code = Dispatch(a); }
            finally { Console.SetOut(stdout); }
            // Trimming removes any \r and surrounding spaces, and empty lines are dropped, so the
            // summary keeps one entry for each non-blank printed line.
            a.Result.Summary = [.. kept.ToString().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];
            // This reads a.Result, so it depends on the dispatched command having called
            // NewResult, as FolderCommand does.
            a.Result.Save(a.ResultDir);
            // The exit code stays the comparison result even if the GUI could not be started.
            if (a.Open) LaunchGui(a.ResultDir);
            return code;
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or DirectoryNotFoundException or InvalidDataException
            or IOException or NotSupportedException or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            // For a missing file whose name is known, the name is added after the message.
            Console.Error.WriteLine("uvd: " + (ex is FileNotFoundException { FileName: { } f } ? ex.Message + ": " + f : ex.Message));
            return 2;
        }
    }

    /// <summary>
    /// The order of checks sets priority: two folders first, then -unordered, then -key, so
    /// -unordered with -key runs the unordered comparison.
    /// </summary>
    static int Dispatch(CliArgs a)
    {
        // 対になるのは「両方フォルダ」か「両方ファイル」だけ。かみ合わない組では比べない。
        if (Directory.Exists(a.Positional[0]) && Directory.Exists(a.Positional[1]))
            return FolderCommand.Run(a);
        // After the folder pair is handled, one folder alone means a file was paired with a
        // folder.
        if (Directory.Exists(a.Positional[0]) || Directory.Exists(a.Positional[1]))
            throw new ArgumentException("ファイルとフォルダは比べられません（両方ファイルか、両方フォルダにしてください）");
        if (a.Unordered)
            return TableCommand.RunUnordered(a);
        if (a.Keys.Count > 0)
            return TableCommand.Run(a);
        return TextCommand.Run(a);
    }

    /// <summary>画面（RennoBex）を結果の場所を渡して起動する。
    /// UVD_GUI の指定か、同じフォルダの RennoBex を使う。</summary>
    static bool LaunchGui(string? resultDir)
    {
        // The search folder is the tool's own base directory, which is also named in the not-found
        // message.
        var baseDir = AppContext.BaseDirectory;
        var gui = Environment.GetEnvironmentVariable("UVD_GUI");
        // UVD_GUI overrides the search. Otherwise RennoBex.exe is tried before RennoBex in the tool's
        // own folder.
        if (string.IsNullOrEmpty(gui))
            foreach (var name in new[] { "RennoBex.exe", "RennoBex" })
            {
                var cand = Path.Combine(baseDir, name);
                if (File.Exists(cand)) { gui = cand; break; }
            }
        // A UVD_GUI value that points to a missing file fails here; no search of the base
        // directory is made in that case.
        if (string.IsNullOrEmpty(gui) || !File.Exists(gui))
        {
            Console.Error.WriteLine("uvd: 画面（RennoBex）が見つかりません（" + baseDir + "）" + (resultDir != null ? "。結果は " + resultDir + " にあります" : ""));
            return false;
        }
        // The GUI is started without waiting for it, and the result folder is passed as --result
        // followed by the path.
        var psi = new ProcessStartInfo(gui) { UseShellExecute = false };
        if (resultDir != null) { psi.ArgumentList.Add("--result"); psi.ArgumentList.Add(resultDir); }
        Process.Start(psi);
        return true;
    }

    /// <summary>
    /// Converts a size text such as 4GB or 512MB into bytes using 1024-based units. The suffix is
    /// removed and the rest is read as an invariant-culture number, so 512MB gives 512 × 1048576 =
    /// 536870912 and 1.5G gives 1610612736. Text without a known suffix is taken as bytes, and
    /// zero, negative or unreadable values raise ArgumentException.
    /// </summary>
    internal static long ParseSize(string s)
    {
        var t = s.Trim().ToUpperInvariant();
        long mul = 1;
        if (t.EndsWith("GB")) { mul = 1024L * 1024 * 1024; t = t[..^2]; }
        else if (t.EndsWith("MB")) { mul = 1024L * 1024; t = t[..^2]; }
        else if (t.EndsWith("KB")) { mul = 1024; t = t[..^2]; }
        else if (t.EndsWith('G')) { mul = 1024L * 1024 * 1024; t = t[..^1]; }
        else if (t.EndsWith('M')) { mul = 1024L * 1024; t = t[..^1]; }
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0)
            throw new ArgumentException("大きさは 4GB・512MB のように: " + s);
        // The cast drops any fractional byte.
        return (long)(v * mul);
    }

    /// <summary>
    /// When the informational version attribute is missing, the version shows as "?".
    /// </summary>
    public static string Version => typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
        .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "?";
    /// <summary>
    /// The build number comes from assembly metadata with the key BuildNumber, or "?" when that
    /// entry is absent.
    /// </summary>
    public static string BuildNumber => typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .OfType<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == "BuildNumber")?.Value ?? "?";

    /// <summary>
    /// Bytes are shown as whole megabytes of 1048576 bytes, so 5242880 gives "5 MB".
    /// </summary>
    internal static string FormatMegabytes(long b) { return (b / (1024.0 * 1024.0)).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " MB"; }
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes and control characters are
    /// not doubled again; only these five characters are escaped.
    /// </summary>
    internal static string JsonString(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\""; }
    /// <summary>
    /// Invariant culture keeps the decimal point a dot in JSON, for example 1.5 becomes 1.500.
    /// </summary>
    internal static string FormatSeconds(double d) { return d.ToString("F3", System.Globalization.CultureInfo.InvariantCulture); }
    internal static string JsonArray(IEnumerable<string> xs) { return "[" + string.Join(",", xs.Select(x => JsonString(x))) + "]"; }

    /// <summary>
    /// Sends every write to both writers, the real console first and then the capture buffer.
    /// </summary>
    private sealed class TeeWriter(TextWriter a, TextWriter b) : TextWriter
    {
        public override System.Text.Encoding Encoding => a.Encoding;
        public override void Write(char value) { a.Write(value); b.Write(value); }
        public override void Write(string? value) { a.Write(value); b.Write(value); }
        public override void WriteLine(string? value) { a.WriteLine(value); b.WriteLine(value); }
        public override void Flush() { a.Flush(); b.Flush(); }
    }

    /// <summary>入出力の形式の指定（-enc・-d 等）。
    /// 省いた所は <see cref="InputFile.Probe"/> が自動で見分ける。</summary>
    public sealed class FormatOptions
    {
        /// <summary>
        /// A null encoding or delimiter means the input is detected automatically.
        /// </summary>
        public FileEncoding? OldEncoding;
        public FileEncoding? NewEncoding;
        public byte? Delimiter;
        /// <summary>
        /// Quote handling is on unless -quote turns it off.
        /// </summary>
        public bool Quotes = true;

        /// <summary>入出力の形式に関する指定なら読んで、そうでなければ false（呼ぶ側がほかを読む）。</summary>
        public bool TryParse(string a, Func<string> next)
        {
            switch (a)
            {
                // -enc sets both sides; a later -enc-old or -enc-new then changes just one side.
                case "-enc": OldEncoding = NewEncoding = TextEncodings.Parse(next()); return true;
                case "-enc-old": OldEncoding = TextEncodings.Parse(next()); return true;
                case "-enc-new": NewEncoding = TextEncodings.Parse(next()); return true;
                case "-d":
                    // Stored as the ASCII byte. "auto" clears it so InputFile.Probe decides.
                    Delimiter = next() switch
                    {
                        "auto" => (byte?)null,
                        "tab" or "\\t" or "\t" => (byte)'\t',
                        "comma" or "," => (byte)',',
                        ";" => (byte)';',
                        "|" => (byte)'|',
                        var x => throw new ArgumentException("-d は auto・,・tab・;・| のどれか: " + x),
                    };
                    return true;
                case "-quote":
                    // The -quote value is lowercased before matching, so ON and Off work, while
                    // the -d values above must match exactly as typed.
                    Quotes = next().ToLowerInvariant() switch
                    {
                        "on" or "yes" => true,
                        "off" or "no" or "none" => false,
                        var x => throw new ArgumentException("-quote は on か off: " + x),
                    };
                    return true;
                default:
                    // Returning false lets the caller treat the argument as one of its own options
                    // or as a positional.
                    return false;
            }
        }
    }
}

/// <summary>
/// Holds everything parsed from the command line and, when a result folder is used, the result
/// package that the command fills and Program.Run saves.
/// </summary>
public sealed class CliArgs
{
    public readonly List<string> Positional = [];
    public readonly List<string> Keys = [];
    public string? OutPath, JsonPath, TempDir, DetailDir, Include, Exclude;
    /// <summary>除外の規則を読むファイル（uvf と同じ。何回でも）。</summary>
    public readonly List<string> IgnoreFiles = [];
    /// <summary>
    /// The default block size is 32, and the default context for text diffs is 3 lines.
    /// </summary>
    public int Block = 32;
    public int Workers, Shards, Context = 3;
    public long Mem;
    public bool Serial, Quiet, ParseOnly, Help, Unordered, Raw;
    /// <summary>
    /// Duplicate keys are counted unless -nodup clears Dup.
    /// </summary>
    public bool IgnoreSpaceChange, IgnoreAllSpace, IgnoreCase, StrictEol, Dup = true;
    /// <summary>作る物をまとめるフォルダ（-result）。
    /// -o がなければ既定の名前でその中に作る。</summary>
    public string? ResultDir;
    /// <summary>結果を画面（RennoBex）で開く（-open）。画面はもう一度比べない（結果を読んで見せる）。</summary>
    public bool Open;
    public readonly Program.FormatOptions Format = new();

    /// <summary>画面に渡すしるしを組む（入力の場所・作り方の指定・文字コード・区切り）。</summary>
    internal ResultPackage Result = null!;
    /// <summary>
    /// Records the absolute input and result paths plus the comparison settings so the GUI can show
    /// the result without comparing again. A delimiter is stored as "tab" or as its single
    /// character, and it stays null when detection is automatic.
    /// </summary>
    internal ResultPackage NewResult(string mode, string? resultFile)
    {
        return Result = new ResultPackage
        {
            Mode = mode,
            Old = Path.GetFullPath(Positional[0]),
            New = Path.GetFullPath(Positional[1]),
            ResultFile = resultFile == null ? null : Path.GetFullPath(resultFile),
            Keys = [.. Keys],
            IgnoreSpaceChange = IgnoreSpaceChange,
            IgnoreAllSpace = IgnoreAllSpace,
            IgnoreCase = IgnoreCase,
            StrictEol = StrictEol,
            Delimiter = Format.Delimiter == null ? null : Format.Delimiter == (byte)'\t' ? "tab" : ((char)Format.Delimiter.Value).ToString(),
            Quotes = Format.Quotes,
            OldEncoding = Format.OldEncoding?.ToString(),
            NewEncoding = Format.NewEncoding?.ToString(),
        };
    }

    /// <summary>
    /// Reads the arguments left to right, so a later value for the same option replaces an earlier
    /// one, while -key and --ignore-file add to their lists.
    /// </summary>
    public static CliArgs Parse(string[] args)
    {
        var a = new CliArgs();
        for (var i = 0; i < args.Length; i++)
        {
            var s = args[i];
            string NextValue()
            {
                if (i + 1 >= args.Length) throw new ArgumentException(s + " の後に値が要ります");
                return args[++i];
            }
            // A non-number raises FormatException, which Program.Run turns into exit code 2.
            int NextInt() { return int.Parse(NextValue(), System.Globalization.CultureInfo.InvariantCulture); }
            if (a.Format.TryParse(s, NextValue)) continue;
            switch (s)
            {
                // Comma lists and repeated -key both add to the list, with spaces trimmed and
                // empty pieces dropped, so " A , ,B" gives A and B.
                case "-key": a.Keys.AddRange(NextValue().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                case "-o": a.OutPath = NextValue(); break;
                case "-json": a.JsonPath = NextValue(); break;
                case "-mem": a.Mem = Program.ParseSize(NextValue()); break;
                case "-tmp": a.TempDir = NextValue(); break;
                case "-detail": a.DetailDir = NextValue(); break;
                case "-include": a.Include = NextValue(); break;
                case "-exclude": a.Exclude = NextValue(); break;
                // Both spellings are accepted and each use adds one more file.
                case "--ignore-file" or "-ignore-file": a.IgnoreFiles.Add(NextValue()); break;
                case "-block": a.Block = NextInt(); break;
                case "-workers": a.Workers = NextInt(); break;
                case "-shards": a.Shards = NextInt(); break;
                case "-U": a.Context = NextInt(); break;
                case "-b": a.IgnoreSpaceChange = true; break;
                case "-w": a.IgnoreAllSpace = true; break;
                case "-i": a.IgnoreCase = true; break;
                case "-strict-eol": a.StrictEol = true; break;
                case "-unordered": a.Unordered = true; break;
                case "-raw": a.Raw = true; break;
                case "-result": a.ResultDir = NextValue(); break;
                case "-open": a.Open = true; break;
                case "-nodup": a.Dup = false; break;
                case "-serial": a.Serial = true; break;
                case "-q": a.Quiet = true; break;
                case "-parseonly": a.ParseOnly = true; break;
                case "-h" or "--help": a.Help = true; break;
                default:
                    // A lone "-" is too short to count as an option, so it is kept as a positional
                    // argument.
                    if (s.StartsWith('-') && s.Length > 1) throw new ArgumentException("知らないオプション: " + s);
                    a.Positional.Add(s);
                    break;
            }
        }
        return a;
    }
}
