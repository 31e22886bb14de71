/*
 * Holds the GUI display language as a static flag and turns string keys into Japanese or English
 * text. At startup Load reads settings.json from the settings folder, or else guesses the language
 * from the operating system. Load sets Ja directly, without saving or raising Changed. Set flips
 * the flag, writes it back through Save, and then raises Changed so subscribers can re-apply their
 * texts. T, F and Kind read Ja on every call, so text fetched after a switch follows the new
 * language. File, JSON and process errors of the listed types are swallowed, which leaves the
 * language at its fallback.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;

namespace RennoBex.App;

/// <summary>
/// Display language for the GUI (日本語 / English).
/// </summary>
public static class Loc
{
    /// <summary>True → Japanese, false → English.</summary>
    public static bool Ja { get; private set; } = true;

    /// <summary>Raised when the language is switched, so windows can re-apply their texts.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Each key maps to a (Ja, En) pair. Entries holding {0}-style placeholders are meant for F; T
    /// returns them with the placeholders unfilled. The initializer assigns through the indexer, so
    /// a repeated key silently replaces the earlier pair instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string Ja, string En)> Strings = new Dictionary<string, (string Ja, string En)>
    {
        // ---- app menu (About / Settings) --------------------------------------------
        ["AppAbout"]    = ("RennoBex について", "About RennoBex"),
        ["AppSettings"] = ("設定…", "Settings…"),

        // ---- File menu --------------------------------------------------------------
        ["FileMenu"] = ("ファイル", "File"),
        ["OpenOld"]  = ("旧を開く…", "Open Old…"),
        ["OpenNew"]  = ("新を開く…", "Open New…"),

        // ---- Compare menu -----------------------------------------------------------
        ["CompareMenu"] = ("比べる", "Compare"),
        ["CmdMenu"]     = ("コマンドライン…", "Command Line…"),
        ["OpenResult"]  = ("結果を開く…", "Open Result…"),

        // ---- File menu: closing tabs + quit -----------------------------------------
        ["CloseTab"] = ("閉じる", "Close"),
        ["CloseAll"] = ("すべて閉じる", "Close All"),
        ["Quit"]     = ("終了", "Quit"),

        // ---- Help menu: user manual / what's new / inquiry ---------------------------
        ["HelpMenu"]    = ("ヘルプ", "Help"),
        ["HelpHowTo"]   = ("使い方", "How to Use"),
        ["HelpNews"]    = ("最新情報", "What's New"),
        ["HelpSupport"] = ("お問い合わせ", "Contact"),
        ["CliCommandMenu"] = ("コマンドライン設定…", "Command Line Setup…"),

        // ---- option panel (main window) ---------------------------------------------
        ["Old"]               = ("旧",    "Old"),
        ["New"]               = ("新",    "New"),
        ["OldPlaceholder"]    = ("旧（ファイルかフォルダ。ここへ落としてもよい）", "Old (file or folder; you can drop it here)"),
        ["NewPlaceholder"]    = ("新",    "New"),
        ["PickFile"]          = ("ファイル…", "File…"),
        ["PickFolder"]        = ("フォルダ…", "Folder…"),
        ["KeyPlaceholder"]    = ("キー列（表として比べるとき。例: 点名,種別）", "Key columns (to compare as tables, e.g. ID,Type)"),
        ["IgnoreSpaceChange"] = ("空白の量を無視",          "Ignore whitespace amount"),
        ["IgnoreAllSpace"]    = ("空白をすべて無視",        "Ignore all whitespace"),
        ["IgnoreCase"]        = ("大文字・小文字を無視",    "Ignore case"),
        ["Unordered"]         = ("順番を問わない",          "Ignore order"),
        ["Include"]           = ("含める",   "Include"),
        ["Exclude"]           = ("除く",     "Exclude"),
        ["IncludePlaceholder"] = ("例: **/*.csv,**/*.log", "e.g. **/*.csv,**/*.log"),
        ["ExcludePlaceholder"] = ("例: .git,*.tmp",        "e.g. .git,*.tmp"),
        ["TipInclude"] = ("比べるファイル（uvf のファイルの指定と同じ書き方。-include）\n・区切りはカンマ（無ければ空白）\n・* ? はフォルダをまたがない、** は何段でも、{a,b} は a か b\n・*.csv は直下だけ、**/*.csv は下の階層も\n・空ならすべて",
            "Files to compare (same syntax as uvf file specifications; -include)\n- separate with commas (or spaces if there is no comma)\n- * and ? do not cross folders, ** spans any depth, {a,b} means a or b\n- *.csv = top folder only, **/*.csv = all subfolders too\n- empty = all files"),
        ["TipExclude"] = ("除くファイル・フォルダ（uvf の除外と同じ .gitignore の書き方。-exclude）\n・区切りはカンマ（無ければ空白）\n・/ が無ければどの深さの名前にも当たる（.git・*.tmp）\n・末尾の / はフォルダだけ、先頭の / は直下から、! で取り消し\n・フォルダに当たれば、その下をすべて除く",
            "Files / folders to skip (same .gitignore syntax as uvf exclusions; -exclude)\n- separate with commas (or spaces if there is no comma)\n- a pattern without / matches a name at any depth (.git, *.tmp)\n- trailing / = folders only, leading / = top folder, ! negates\n- a matching folder is skipped entirely"),
        ["TipFolderOnly"]         = ("旧と新にフォルダを指定したときだけ使える",
                                      "Available only when both old and new are folders"),
        ["Compare"]           = ("比べる", "Compare"),
        ["TipOld"]    = ("比べる元（旧）のファイルかフォルダ。窓へ 2 つ落とすと旧・新に入る", "The old file or folder. Drop two files on the window to fill both"),
        ["TipNew"]    = ("比べる先（新）のファイルかフォルダ",   "The new file or folder"),
        ["TipPickFile"]   = ("ファイルを選ぶ（テキスト・CSV・TSV・圧縮・Word・Excel・PDF）", "Choose a file (text, CSV, TSV, compressed, Word, Excel, PDF)"),
        ["TipPickFolder"] = ("フォルダを選ぶ（フォルダどうしを比べる）",   "Choose a folder (compare two folders)"),
        ["TipKey"]    = ("入れると表（CSV・TSV・Excel）としてキー列で照合する。行の順番が違ってもよい。複数はカンマで。空ならテキストとして比べる", "Compare as tables (CSV, TSV, Excel) by these key columns; row order may differ. Separate several with commas. Leave empty to compare as text"),
        ["TipIgnoreSpaceChange"] = ("テキスト: 続いた空白を 1 つとみなし、行頭・行末の空白を無視する（-b）", "Text: treat runs of spaces as one and ignore leading/trailing spaces (-b)"),
        ["TipIgnoreAllSpace"]    = ("テキスト: 空白・タブをすべて無視する（-w）",                 "Text: ignore all spaces and tabs (-w)"),
        ["TipIgnoreCase"]        = ("テキスト: 英字の大文字・小文字を区別しない（-i）",             "Text: ignore ASCII case (-i)"),
        ["TipUnordered"]         = ("行の順番を見ずに、増えた行・減った行だけを比べる（同じ行の数まで。-unordered）", "Compare which lines were added or removed, regardless of order (-unordered)"),
        ["TipCompare"] = ("旧と新を比べて、結果を新しいタブで開く",          "Compare old and new and open the result in a new tab"),

        // ---- text result view ----------------------------------------------------------
        ["TipCloseTab"]    = ("このタブを閉じる",                  "Close this tab"),
        ["PrevChange"]     = ("◀ 前の変更",                      "◀ Previous"),
        ["NextChange"]     = ("次の変更 ▶",                      "Next ▶"),
        ["ChangesOnly"]    = ("変更の所だけ",                    "Changes only"),
        ["TipPrevChange"]  = ("前の変更の所へ（Shift+F7）",          "Go to the previous change (Shift+F7)"),
        ["TipNextChange"]  = ("次の変更の所へ（F7）",                "Go to the next change (F7)"),
        ["TipChangesOnly"] = ("同じ行が続く所を、前後 3 行だけ残して畳む", "Fold unchanged runs, keeping 3 lines of context"),
        ["Indexing"]       = ("行の位置を調べています…",             "Indexing lines…"),
        ["CannotRead"]     = ("読めません: {0}",                  "Cannot read: {0}"),
        ["TextSame"]       = ("同じ（{0:N0} 行）",             "Same ({0:N0} lines)"),
        ["TextSummary"]    = ("変更 {0:N0} か所・削除 {1:N0} 行・追加 {2:N0} 行（旧 {3:N0} 行／新 {4:N0} 行）",
                              "{0:N0} change(s), {1:N0} deleted, {2:N0} added (old {3:N0} lines / new {4:N0} lines)"),
        ["FoldRow"]        = ("…… 同じ行 {0:N0} 行 ……", "…… {0:N0} unchanged lines ……"),
        ["LongLine"]       = (" …（長い行の残りは省略）", " … (rest of the long line omitted)"),

        // ---- table result view ----------------------------------------------------------
        // Console output (-q/-json) stays Japanese by design; GUI follows the setting.
        ["Kind"]              = ("区分",     "Kind"),
        ["All"]               = ("すべて",   "All"),
        ["Added"]             = ("追加",     "Added"),
        ["Deleted"]           = ("削除",     "Deleted"),
        ["Changed"]           = ("変更",     "Changed"),
        ["SearchPlaceholder"] = ("キー・値で探す（Enter）", "Search keys / values (Enter)"),
        ["TakeAll"]           = ("すべて採る",   "Take All"),
        ["TakeNone"]          = ("すべて外す",   "Take None"),
        ["Apply"]             = ("採った変更を反映…", "Apply Taken Changes…"),
        ["Take"]              = ("採る",     "Take"),
        ["TipKind"]           = ("区分で絞り込む",   "Filter by kind"),
        ["TipSearch"]         = ("キーや値に、この文字を含む行だけを出す（Enter で探す）", "Show only rows whose keys or values contain this text (press Enter)"),
        ["TipTakeAll"]        = ("表示している行をすべて採る", "Take all rows shown"),
        ["TipTakeNone"]       = ("表示している行をすべて外す", "Untake all rows shown"),
        ["TipApply"]          = ("採った変更だけを旧に当てた新しいファイルを書き出す（元のファイルは変えない。旧の文字コード・区切り・改行を保つ）", "Write a new file = old file with only the taken changes applied (originals are not modified; encoding, delimiter and line endings are kept)"),
        ["TipApplyDisabled"]  = ("Excel のシート・順番を問わない比較は、差分の一覧まで（反映はできない）", "Excel sheets and order-independent results can be listed but not applied"),
        ["TipTakeRow"]        = ("この変更を採る（反映する）", "Take (apply) this change"),
        ["Reading"]           = ("読んでいます…", "Reading…"),
        ["TableSummary"]      = ("追加 {0:N0}・削除 {1:N0}・変更 {2:N0} セル／表示 {3:N0}・採る {4:N0}",
                                 "{0:N0} added, {1:N0} deleted, {2:N0} changed cells / {3:N0} shown, {4:N0} taken"),
        ["SaveApplied"]       = ("反映したファイルの保存先", "Save the applied file as"),
        ["AppliedSuffix"]     = ("_反映", "_applied"),
        ["Applied"]           = ("反映しました: {0}", "Applied: {0}"),
        ["AppliedPartly"]     = ("反映しました（反映しなかったものがあります）: {0}\n{1}", "Applied (some changes were not applied): {0}\n{1}"),
        ["ApplyFailed"]       = ("反映できません: {0}", "Could not apply: {0}"),

        // ---- folder result view ---------------------------------------------------------
        ["DiffsOnly"]     = ("違いだけ", "Differences"),
        ["Different"]     = ("違う",     "Different"),
        ["OnlyOld"]       = ("旧だけ",   "Only old"),
        ["OnlyNew"]       = ("新だけ",   "Only new"),
        ["Same"]          = ("同じ",     "Same"),
        ["Path"]          = ("パス",         "Path"),
        ["OldSize"]       = ("旧の大きさ",   "Old size"),
        ["NewSize"]       = ("新の大きさ",   "New size"),
        ["OldTime"]       = ("旧の更新日時", "Old modified"),
        ["NewTime"]       = ("新の更新日時", "New modified"),
        ["FolderHint"]    = ("（「違う」の行をダブルクリックで差分を開く）", "(double-click a \"Different\" row to open its diff)"),
        ["FolderSummary"] = ("旧だけ {0:N0}・新だけ {1:N0}・違う {2:N0}・同じ {3:N0}",
                              "{0:N0} only old, {1:N0} only new, {2:N0} different, {3:N0} same"),
        ["TipFolderKind"] = ("区分で絞り込む（既定は違いだけ）", "Filter by kind (default: differences only)"),

        // ---- compare status lines (main window) --------------------------------------
        ["NeedBoth"]            = ("旧と新を選んでください", "Choose both old and new"),
        ["Comparing"]           = ("比べています…",          "Comparing…"),
        ["CannotCompare"]       = ("比べられません: {0}", "Cannot compare: {0}"),
        ["CannotLoadResult"]    = ("結果を読めません: {0}", "Cannot read the result: {0}"),
        ["ResultOpened"]        = ("{0} を開きました", "Opened {0}"),
        ["OpenResultTitle"]     = ("結果の置き場所（uvd -result・-open が書いたフォルダ）", "Result folder (written by uvd -result / -open)"),

        // ---- shared ---------------------------------------------------------------------
        ["Ok"]                = ("OK",       "OK"),
        ["Cancel"]            = ("やめる",   "Cancel"),
        ["Close"]             = ("閉じる",   "Close"),
        ["SettingsTitle"]     = ("設定", "Settings"),
        ["Language"]          = ("言語", "Language"),
        ["LangJa"]            = ("日本語", "日本語 (Japanese)"),
        ["LangEn"]            = ("English", "English"),
        ["TipLanguage"]       = ("画面の言語を切り替える（CLI の出力は日本語のまま）", "Switch the display language (CLI output stays Japanese)"),

        // ---- About window ------------------------------------------------------------------
        ["AboutText"]         = ("どんな形式・文字コード・OS でも、多数・巨大ファイルを高速に比べる無料の道具。", "A free tool that compares many and huge files fast — any format, any encoding, any OS."),
        ["License"]           = ("ライセンス", "License"),
        ["AboutNews"]         = ("最新情報（リリース）", "What's new (releases)"),
        ["AboutHowTo"]        = ("使い方（操作マニュアル）", "How to use (user manual)"),
        ["TipLangBox"]        = ("画面の言語（日本語・English）。設定… でも切り替えられる", "Display language (Japanese / English). Also in Settings…"),

        // ---- Command-line window (uvd -h / uvd <args>) ---------------------------------------
        ["CmdTitle"]          = ("コマンドライン（uvd）", "Command Line (uvd)"),
        ["CmdHelp"]           = ("uvd に渡す引数を入れて「実行」。比べた結果は新しいタブで開く（uvd -open と同じ）。例: 旧.csv 新.csv -key 点名／apply 旧.csv 新.csv 差分.csv -o 結果.csv", "Enter the arguments for uvd and click Run. Comparison results open in a new tab (same as uvd -open). e.g. old.csv new.csv -key ID / apply old.csv new.csv diff.csv -o out.csv"),
        ["Run"]               = ("実行", "Run"),
        ["TipRun"]            = ("uvd を実行する（Enter）", "Run uvd (Enter)"),
        ["TipCmdArgs"]        = ("uvd の引数（先頭の uvd は無くてもよい）。空白を含むパスは \" で囲む", "Arguments for uvd (the leading \"uvd\" is optional). Quote paths with spaces"),

        // ---- Command Line Setup (install/remove the uvd command) -------------------------------
        ["CmdHelpButton"]    = ("オプション一覧", "Options"),
        ["TipCmdHelpButton"] = ("uvd -h の出力を見る", "Show the output of uvd -h"),
        ["CliMissing"]       = ("この版には uvd が入っていません。配布版（dmg / zip / tar.gz）のアプリで実行してください。", "This build does not include uvd. Run this from the released app (dmg / zip / tar.gz)."),
        ["CliNotInPlace"]    = ("ディスクイメージ（dmg）から直接起動しています。\nアプリを「アプリケーション」フォルダへ移し、そこから起動してからもう一度実行してください。", "The app is running directly from the disk image (dmg).\nMove it to the Applications folder, launch it from there, and try again."),
        ["CliInstalled"]     = ("uvd はコマンドラインで使えます。\n\n{0}\n\nアプリを入れ替えたあとなどは「登録し直す」を選んでください。\n使うのをやめるときは「解除する」を選んでください。", "uvd is available on the command line.\n\n{0}\n\nAfter replacing the app, choose \"Re-install\". To stop using it, choose \"Remove\"."),
        ["CliReinstall"]     = ("登録し直す", "Re-install"),
        ["CliRemove"]        = ("解除する", "Remove"),
        ["CliOther"]         = ("uvd は既に別の場所で登録されています:\n  {0}\n\nこのアプリの uvd に置き換えますか？\n\n{1}", "uvd is already registered from another place:\n  {0}\n\nReplace it with this app's uvd?\n\n{1}"),
        ["CliReplace"]       = ("置き換える", "Replace"),
        ["CliAsk"]           = ("コンソールで uvd と打つだけで使えるようにします。\n\n{0}", "Make uvd available by name in a terminal.\n\n{0}"),
        ["CliDoInstall"]     = ("使えるようにする", "Install"),
        ["CliPlanWin"]       = ("ユーザーの環境変数 PATH に次のフォルダを追加します（管理者権限は要りません）:\n  {0}", "This adds the following folder to your user PATH (no administrator rights needed):\n  {0}"),
        ["CliPlanLink"]      = ("次のリンクを作ります:\n  {0} → {1}\n\n管理者のパスワードを聞かれることがあります。", "This creates the link:\n  {0} → {1}\n\nYou may be asked for an administrator password."),
        ["CliFailed"]        = ("できませんでした。\n{0}", "Failed.\n{0}"),
        ["CliRemoved"]       = ("uvd の登録を解除しました。", "Removed uvd."),
        ["CliDone"]          = ("uvd を使えるようにしました（{0}）。\n新しく開いたターミナルから使えます。\n\n  uvd -open\n  uvd 旧 新 -open\n  uvd 旧.csv 新.csv -key 点名 -o 差分.csv", "uvd is installed ({0}).\nOpen a new terminal window to use it.\n\n  uvd -open\n  uvd old new -open\n  uvd old.csv new.csv -key ID -o diff.csv"),
    };

    /// <summary>
    /// This Win32 entry point exists only on Windows. OsIsJapanese calls it only under
    /// OperatingSystem.IsWindows, and its catch also covers DllNotFoundException and
    /// EntryPointNotFoundException.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    /// <summary>
    /// An unknown key comes back unchanged, so a missing entry shows its key name instead of
    /// failing: T("Foo") returns "Foo". A null key makes Dictionary.TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    public static string T(string key) => Strings.TryGetValue(key, out var v) ? (Ja ? v.Ja : v.En) : key;

    /// <summary>
    /// Formatting with the invariant culture keeps N0 grouping the same on every machine. For
    /// example, F("TextSame", 12345) with Ja false gives "Same (12,345 lines)". A format string
    /// with more placeholders than args throws FormatException. An unknown key is used as the
    /// format string itself.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// <summary>The 区分 values stay Japanese in the data, as in the console output
    /// (-json, -q). GUI maps those for display only.</summary>
    public static string Kind(string kind) => Ja ? kind : kind switch
    {
        "追加" => "Added", "削除" => "Deleted", "変更" => "Changed",
        "旧だけ" => "Only old", "新だけ" => "Only new", "違う" => "Different", "同じ" => "Same",
        _ => kind,
    };

    /// <summary>
    /// Switches the display language, makes it persistent, and notifies listeners, in that order.
    /// </summary>
    public static void Set(bool ja)
    {
        // Picking the language already in force does nothing. The file is not rewritten and
        // Changed is not raised, so windows do not re-apply their texts for nothing.
        if (Ja == ja) return;
        Ja = ja;
        // Save runs before the event, so the choice is already on disk even if a Changed handler
        // throws. If Save fails, the new language still holds for this session.
        Save();
        // The event is null when nobody has subscribed. Handlers run synchronously on the thread
        // that called Set.
        Changed?.Invoke();
    }

    /// <summary>User settings folder. RENNOBEX_SETTINGS overrides it.</summary>
    public static string SettingsFolder
    {
        // Computed on each read and never cached. Reading it does not create the folder; only Save
        // creates it.
        get
        {
            // An empty RENNOBEX_SETTINGS counts as unset because of the Length > 0 pattern.
            var overridden = Environment.GetEnvironmentVariable("RENNOBEX_SETTINGS");
            // With no override, the folder is a RennoBex subfolder of the per-user
            // application-data folder that .NET reports for the platform.
            return overridden is { Length: > 0 }
                ? overridden
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RennoBex");
        }
    }

    /// <summary>
    /// Both Load and Save re-read SettingsFolder through this property, so a change to
    /// RENNOBEX_SETTINGS at run time redirects later reads and writes.
    /// </summary>
    private static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");

    /// <summary>Loads the saved choice; falls back to the OS locale (Japanese if the
    /// OS is Japanese, otherwise English), so the first launch matches the machine.</summary>
    public static void Load()
    {
        // Only IOException, JsonException and UnauthorizedAccessException are caught here.
        // FileNotFoundException derives from IOException, so a file deleted between the Exists
        // check and the read also falls through to OS detection.
        try
        {
            if (File.Exists(SettingsFile))
            {
                // JSON text that is just null deserializes to a null Settings, which the ?. below
                // handles. System.Text.Json matches property names case-sensitively by default, so
                // the key must be spelled Language.
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile));
                // Only the exact value "ja" selects Japanese. Any other value, such as "en" or
                // "JA", selects English and still skips OS detection. A missing or null Language
                // falls through to OS detection.
                if (settings?.Language is { } language) { Ja = language == "ja"; return; }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Reached when there is no file, the file cannot be read, the JSON is malformed, or
        // Language is absent.
        Ja = OsIsJapanese();
    }

    /// <summary>
    /// Writes a one-property JSON object, {"Language":"ja"} or {"Language":"en"}, to settings.json.
    /// It is called only from Set.
    /// </summary>
    private static void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. It is needed on first
            // save, or after RENNOBEX_SETTINGS points to a new folder.
            Directory.CreateDirectory(SettingsFolder);
            // If the write fails with IOException or UnauthorizedAccessException, the error is
            // dropped. The choice then lasts only until the app exits, and the next Load falls
            // back to the old file or to OS detection.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new Settings { Language = Ja ? "ja" : "en" }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool OsIsJapanese()
    {
        // If detection throws one of the listed exceptions, the catch returns true, so the GUI
        // starts in Japanese.
        try
        {
            // The 0x3FF mask keeps the primary-language part of the LANGID. For ja-JP, 0x0411 &
            // 0x3FF gives 0x11, which matches; for en-US, 0x0409 & 0x3FF gives 0x09, which does
            // not.
            if (OperatingSystem.IsWindows())
                return (GetUserDefaultUILanguage() & 0x3FF) == 0x11; // LANG_JAPANESE
            if (OperatingSystem.IsMacOS())
            {
                // Runs defaults to print the user's preferred language list. UseShellExecute must
                // be false for RedirectStandardOutput to work. The ! asserts Process.Start
                // returned a process, and a start failure surfaces as Win32Exception, which the
                // catch handles.
                using var process = Process.Start(new ProcessStartInfo("/usr/bin/defaults", "read -g AppleLanguages")
                { RedirectStandardOutput = true, UseShellExecute = false })!;
                // The output is read to the end before waiting, so the child cannot block on a
                // full pipe while this side waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                // Bounds the wait at two seconds. By now the output is already in hand, and the
                // result is decided from it whether or not the process has exited.
                process.WaitForExit(2000);
                // Only the first entry after "(" counts, which is the preferred language. It is
                // quoted ("ja-JP") or bare (ja), and both match; empty output gives false.
                var first = output.IndexOf('(');
                // With output like ( "ja-JP", "en-US" ), the text after "(" is trimmed of
                // whitespace and the leading quote to give ja-JP..., which matches. If there is no
                // "(", IndexOf returns -1, so first + 1 is 0 and the whole output is tested from
                // its start. The span StartsWith is ordinal and case-sensitive.
                return output.AsSpan(first + 1).TrimStart().TrimStart('"').StartsWith("ja");
            }
            // On other systems the checks follow the usual POSIX precedence: LC_ALL, then
            // LC_MESSAGES, then LANG. Empty LC_ALL or LC_MESSAGES values are skipped. An unset
            // LANG becomes "", which gives false.
            var locale = Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } all ? all
                       : Environment.GetEnvironmentVariable("LC_MESSAGES") is { Length: > 0 } msg ? msg
                       : Environment.GetEnvironmentVariable("LANG") ?? "";
            // The test is case-insensitive on the prefix. LANG=ja_JP.UTF-8 gives true, while
            // LC_ALL=C overrides it and gives false.
            return locale.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
                                   or InvalidOperationException or EntryPointNotFoundException or DllNotFoundException)
        { return true; }
    }

    /// <summary>Saved preference — small record for the JSON settings file.</summary>
    private sealed class Settings
    {
        /// <summary>
        /// Save writes only "ja" or "en" here. The property is nullable so that a file without it
        /// deserializes to null, which sends Load to OS detection.
        /// </summary>
        public string? Language { get; set; }
    }
}
