/*
 * Registers or unregisters the uvd executable next to the app, so a terminal can run it by name.
 * RunAsync reads the current state through Check and asks the user in small modal dialogs. It then
 * runs Change on a worker thread and reports the outcome in one more dialog. On Windows the app
 * folder is added to or removed from the user-level PATH. Elsewhere a symbolic link named uvd is
 * created or deleted in linkDir, and the work falls back to an elevated sh script when the plain
 * file operations are denied.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RennoBex.App;

/// <summary>コマンドライン設定（ヘルプ → コマンドライン設定…）。RennoBex と同じフォルダの uvd を、端末で
/// 名前だけで使えるようにする（Linux・macOS は linkDir/uvd へのリンク、Windows はユーザーの PATH）。解除もする。</summary>
public sealed class CliSetup(string linkDir = "/usr/local/bin")
{
    /// <summary>
    /// Installed means the registration already points at this app's uvd, and Other means some
    /// other uvd or file holds the name.
    /// </summary>
    enum State { None, Installed, Other }

    static string AppDir => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
    /// <summary>このアプリの uvd（Program.LaunchGui が uvd の横の RennoBex を探すのと同じ並び）。</summary>
    static string Uvd => Path.Combine(AppDir, OperatingSystem.IsWindows() ? "uvd.exe" : "uvd");
    string Link => Path.Combine(linkDir, "uvd");

    /// <summary>今の登録を見て尋ね、選ばれたこと（登録・登録し直し・置き換え・解除）をして、結果を知らせる。</summary>
    public async Task RunAsync(Window owner)
    {
        if (!File.Exists(Uvd)) { await Ask(owner, Loc.T("CliMissing"), "Ok"); return; }
        if (OperatingSystem.IsMacOS() && AppDir.StartsWith("/Volumes/", StringComparison.Ordinal)) { await Ask(owner, Loc.T("CliNotInPlace"), "Ok"); return; }
        var plan = OperatingSystem.IsWindows() ? Loc.F("CliPlanWin", AppDir) : Loc.F("CliPlanLink", Link, Uvd);
        var (state, where) = Check();
        var choice = state switch
        {
            State.Installed => await Ask(owner, Loc.F("CliInstalled", where), "CliReinstall", "CliRemove", "Cancel"),
            State.Other => await Ask(owner, Loc.F("CliOther", where, plan), "CliReplace", "Cancel"),
            _ => await Ask(owner, Loc.F("CliAsk", plan), "CliDoInstall", "Cancel"),
        };
        // Closing the dialog without pressing a button gives null, which is handled the same as
        // Cancel.
        if (choice is null or "Cancel") return;
        // Install, reinstall and replace all take the same path, because Change clears any earlier
        // registration before adding the new one.
        var remove = choice == "CliRemove";
        // 管理者のパスワードを聞くあいだ画面を止めないよう、裏で走らせる。
        var error = await Task.Run(() => Change(remove));
        await Ask(owner, error != null ? Loc.F("CliFailed", error)
                       : remove ? Loc.T("CliRemoved")
                       : Loc.F("CliDone", OperatingSystem.IsWindows() ? AppDir : Link), "Ok");
    }

    /// <summary>登録の様子: このアプリの uvd か、別の uvd（その場所）か、無いか。</summary>
    (State, string?) Check()
    {
        if (OperatingSystem.IsWindows())
        {
            var dirs = UserPath();
            // SameDir trims a trailing separator from the PATH entry and ignores case, so
            // "C:\Tools\App\" matches "c:\tools\app".
            if (dirs.Any(d => SameDir(d, AppDir))) return (State.Installed, AppDir);
            var other = dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "uvd.exe")));
            return other != null ? (State.Other, Path.Combine(other, "uvd.exe")) : (State.None, null);
        }
        var link = new FileInfo(Link);
        // LinkTarget is non-null only for a symbolic link. A relative target is resolved against
        // linkDir before it is compared with this app's uvd, and a plain file at the link path
        // counts as Other.
        if (link.LinkTarget is { } target)
            return Path.GetFullPath(target, linkDir) == Uvd ? (State.Installed, Link) : (State.Other, target);
        return link.Exists ? (State.Other, Link) : (State.None, null);
    }

    /// <summary>登録する（前の登録は置き換える）か、解除する。できなければその訳を返す。</summary>
    string? Change(bool remove)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var dirs = UserPath();
                // Removing every matching entry before inserting at index 0 means a reinstall
                // never duplicates the folder, and it puts this app's folder ahead of any other
                // uvd.exe on the user PATH.
                dirs.RemoveAll(d => SameDir(d, AppDir));
                if (!remove) dirs.Insert(0, AppDir);
                Environment.SetEnvironmentVariable("PATH", string.Join(";", dirs), EnvironmentVariableTarget.User);
                return null;
            }
            try
            {
                if (!remove) Directory.CreateDirectory(linkDir);
                // Deleting first lets the same three steps serve first install, replace and
                // remove. File.Delete does not throw for a missing file.
                File.Delete(Link);
                if (!remove) File.CreateSymbolicLink(Link, Uvd);
            }
            catch (UnauthorizedAccessException)
            {
                // 書けないフォルダ（/usr/local/bin）には、管理者のパスワードを聞いて作る・消す。
                if (remove) Elevated("rm -f \"$1\"", Link);
                else Elevated("mkdir -p \"$1\" && ln -sf \"$2\" \"$3\"", linkDir, Uvd, Link);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            return ex.Message;
        }
    }

    /// <summary>sh の script を管理者として走らせる（Linux は pkexec、macOS は osascript の with administrator privileges）。
    /// 引数は script の中で $1 $2 … として受ける。</summary>
    static void Elevated(string script, params string[] args)
    {
        ProcessStartInfo psi;
        if (OperatingSystem.IsMacOS())
        {
            // quote wraps a value in single quotes for sh and turns each embedded single quote
            // into '\'' so that quoting closes, escapes it and reopens.
            static string quote(string s) => "'" + s.Replace("'", "'\\''") + "'";
            // The trailing "sh" fills $0, so the first argument becomes $1 inside the script.
            var sh = "/bin/sh -c " + quote(script) + " sh " + string.Join(" ", args.Select(quote));
            psi = new ProcessStartInfo("/usr/bin/osascript")
            { ArgumentList = { "-e", "do shell script \"" + sh.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" with administrator privileges" } };
        }
        else
        {
            // pkexec takes the same sh -c form, but each argument is its own ArgumentList entry,
            // so no shell quoting is needed.
            psi = new ProcessStartInfo("pkexec") { ArgumentList = { "/bin/sh", "-c", script, "sh" } };
            foreach (var a in args) psi.ArgumentList.Add(a);
        }
        psi.RedirectStandardError = true;
        using var p = Process.Start(psi)!;
        // Standard error is read to the end before WaitForExit, so the child cannot stall on a
        // full pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit becomes an IOException that carries the trimmed stderr. If stderr is
        // empty, it carries the program name and exit code instead.
        if (p.ExitCode != 0) throw new IOException(err.Trim() is { Length: > 0 } e ? e : $"{psi.FileName}: exit {p.ExitCode}");
    }

    /// <summary>
    /// Entries are split on semicolons with empty segments dropped, and a missing user PATH gives
    /// an empty list.
    /// </summary>
    static List<string> UserPath() =>
        [.. (Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)];

    static bool SameDir(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>文と、Loc の名前で並べたボタンの小さな窓を開き、押されたボタンの名前を返す（閉じただけなら null）。</summary>
    static Task<string?> Ask(Window owner, string text, params string[] buttons)
    {
        var w = new Window { Title = Loc.T("CliCommandMenu"), SizeToContent = SizeToContent.WidthAndHeight, CanResize = false };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in buttons)
        {
            var button = new Button { Content = Loc.T(b) };
            button.Click += (_, _) => w.Close(b);
            row.Children.Add(button);
        }
        w.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12, MaxWidth = 560,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, row },
        };
        // ShowDialog completes with the value passed to Close, which is the pressed button's Loc
        // key, or null when the window is closed any other way.
        return w.ShowDialog<string?>(owner);
    }
}
