/*
 * Refuses output paths that would land on an input file or inside compared folders. Output is
 * written through a temporary file next to the target, which replaces the target only on Commit.
 * Paths are compared after RealPath resolves links, walking up to the nearest existing folder for
 * paths that do not exist yet, and case is ignored on macOS and Windows. Resolve prefers libc
 * realpath and falls back to .NET link resolution, recorded in s_libc, once libc cannot be loaded.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RennoBex.Core;

/// <summary>書き出し先が 入力を こわさないかの しらべと、入れかえで書く 安全な書き出し。</summary>
public static class OutputGuard
{
    /// <summary>
    /// realpath called with a null buffer returns a newly allocated string, which is released with
    /// free below.
    /// </summary>
    [DllImport("libc", EntryPoint = "realpath", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void free(IntPtr p);

    /// <summary>書き出し先が 入力の いずれかと 同じファイルに なるとき 止める。</summary>
    public static void Check(string output, string what, params string[] inputs) =>
        CheckAgainst(output, what, inputs);

    /// <summary>書き出し先が 入力の いずれかと 同じファイルに なるとき ArgumentException。
    /// なまえが同じか リンクの 入力だけ 実体をたどって くらべる。</summary>
    public static void CheckAgainst(string output, string what, IEnumerable<string> inputs)
    {
        // An empty output means nothing is written, so there is nothing to check.
        if (string.IsNullOrEmpty(output)) return;
        string real = RealPath(output);
        string name = Path.GetFileName(real);
        var cmp = OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (string input in inputs)
        {
            if (string.IsNullOrEmpty(input)) continue;
            // Only inputs whose file name matches the output's, or that are links themselves, are
            // resolved and compared; all other inputs are passed over without resolving.
            if (string.Equals(Path.GetFileName(input), name, cmp) || IsLink(input))
            {
                if (Same(real, RealPath(input)))
                    throw new ArgumentException($"{what}の書き出し先が入力と同じファイルです（元のファイルを壊さないよう止めました）: {output}");
            }
        }
    }

    private static bool IsLink(string path)
    {
        // A link whose target cannot be read counts as not a link.
        try { return new FileInfo(path).LinkTarget != null; }
        catch (IOException) { return false; }
    }

    /// <summary>文章を UTF-8（BOM なし）で 入れかえ書きする。</summary>
    public static void WriteAllText(string path, string text)
    {
        // If writing throws before Commit, disposing the SafeFile deletes the temporary file and
        // leaves the target untouched.
        using var file = SafeFile.Create(path, 64 * 1024);
        byte[] bytes = new UTF8Encoding(false).GetBytes(text);
        file.Write(bytes);
        file.Commit();
    }

    /// <summary>書き出しフォルダが 比べるフォルダの いずれかの中に あるとき 止める。</summary>
    public static void CheckOutsideFolders(string dir, string what, params string[] roots)
    {
        if (string.IsNullOrEmpty(dir)) return;
        // A trailing separator is added to both paths, so /data/ab is not taken as inside /data/a,
        // while /data/a/out is.
        string d = RealPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var cmp = OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (string root in roots)
        {
            string r = RealPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (d.StartsWith(r, cmp))
                throw new ArgumentException($"{what}のフォルダが、比べるフォルダの中にあります（比べるファイルを上書きしうるので止めました）: {dir}");
        }
    }

    private static bool Same(string a, string b) =>
        string.Equals(a, b, OperatingSystem.IsMacOS() || OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>リンクをたどった 実体のパス。まだないところは そのまま つなぐ。</summary>
    public static string RealPath(string path)
    {
        string full = Path.GetFullPath(path);
        string tail = "";
        string real = full;
        // Example: for /x/y/new/out.txt where only /x/y exists, tail becomes new/out.txt and is
        // appended to the resolved /x/y. If even the root does not exist, the unresolved full path
        // is returned.
        while (!File.Exists(real) && !Directory.Exists(real))
        {
            string? up = Path.GetDirectoryName(real);
            if (up == null || up == real) return full;
            tail = tail.Length == 0 ? Path.GetFileName(real)! : Path.Combine(Path.GetFileName(real)!, tail);
            real = up;
        }
        string marked = Resolve(real);
        return tail.Length == 0 ? marked : Path.Combine(marked, tail);
    }

    private static string Resolve(string existing)
    {
        if (!OperatingSystem.IsWindows() && s_libc)
        {
            try
            {
                // A null result means realpath failed, and the path is then used unresolved.
                IntPtr p = realpath(existing, IntPtr.Zero);
                if (p != IntPtr.Zero)
                {
                    try { return Marshal.PtrToStringUTF8(p) ?? existing; }
                    finally { free(p); }
                }
                return existing;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                s_libc = false; // libc が つかえないので 以後は .NET で たどる。
            }
        }
        try
        {
            // The link is followed to its final target. For a path that is not a link, the parent
            // folder is resolved recursively and the name reattached, so links higher up the path
            // are still followed.
            FileSystemInfo? r = File.Exists(existing) ? new FileInfo(existing).ResolveLinkTarget(true)
                                                      : new DirectoryInfo(existing).ResolveLinkTarget(true);
            if (r != null) return Path.GetFullPath(r.FullName);

            string? dir = Path.GetDirectoryName(existing);
            return dir == null ? existing : Path.Combine(Resolve(dir), Path.GetFileName(existing)!);
        }
        catch (IOException) { return existing; }
    }

    private static bool s_libc = true;

    /// <summary>となりの 一時ファイルに書いて、Commit したときだけ 本来の場所へ 入れかえる 書き出し。</summary>
    public sealed class SafeFile : FileStream
    {
        private readonly string _target;
        private readonly string _temp;
        private bool _committed;
        private bool _done;

        public string TempPath => _temp;

        /// <summary>
        /// FileMode.CreateNew fails if the temporary name already exists instead of overwriting it.
        /// </summary>
        private SafeFile(string temp, string target, int bufferSize)
            : base(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, bufferSize)
        {
            _target = target;
            _temp = temp;
        }

        public static SafeFile Create(string path, int bufferSize = 1024 * 1024)
        {
            string real = RealPath(path);
            if (Directory.Exists(real))
                throw new ArgumentException($"書き出し先がフォルダです（ファイルの名前を指定してください）: {path}");
            string dir = Path.GetDirectoryName(real) ?? ".";
            Directory.CreateDirectory(dir);
            // The temporary file sits in the target's own folder and is named from the target, the
            // process id and 8 characters of a new Guid, so File.Move stays within one folder.
            return new SafeFile(Path.Combine(dir, $".{Path.GetFileName(real)}.uvd-{Environment.ProcessId}-{Guid.NewGuid().ToString("N")[..8]}.tmp"), real, bufferSize);
        }

        /// <summary>書き終えて 本来の場所へ 入れかえる。</summary>
        public void Commit()
        {
            // base.Dispose() runs the overridden Dispose(true), which performs the move, so
            // _committed must be set before it.
            Flush();
            _committed = true;
            base.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // _done makes the move-or-delete run once, even though Commit disposes and a using
            // block disposes again. Without Commit, or after a failed move, the temporary file is
            // deleted, and errors while deleting are ignored.
            if (!disposing || _done) return;
            _done = true;
            try
            {
                if (_committed) File.Move(_temp, _target, true);
            }
            finally
            {
                if (File.Exists(_temp))
                {
                    try { File.Delete(_temp); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
    }
}
