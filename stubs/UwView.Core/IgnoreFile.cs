// 作り手の UwView ライブラリの代わり（stand-in）。.gitignore の書き方で、root から見たパスを照らす。
using System.Text;
using System.Text.RegularExpressions;

namespace UwView.Core.Cli;

/// <summary>照らした結果。Allowed は最後に当たった規則が ! の取り消しだったとき。</summary>
public enum IgnoreMatch { NoRule, Blocked, Allowed }

/// <summary>.gitignore と同じ書き方の規則の並び。あとの規則ほど強い。</summary>
public sealed class IgnoreFile
{
    private readonly string _root;
    private readonly List<(Regex Rx, bool Negate, bool DirOnly)> _rules = [];

    private IgnoreFile(string root) { _root = root; }

    /// <summary>規則を 1 行に 1 つ読む。空行と # で始まる行は飛ばす。</summary>
    public static IgnoreFile Parse(string rules, string root)
    {
        var f = new IgnoreFile(root);
        foreach (var raw in rules.Split('\n'))
        {
            var p = raw.TrimEnd();
            if (p.Length == 0 || p[0] == '#') continue;
            var negate = p[0] == '!';
            if (negate) p = p[1..];
            // 末尾の / はフォルダだけ。
            var dirOnly = p.EndsWith('/');
            p = p.TrimEnd('/');
            if (p.Length == 0) continue;
            // / を含めば root から（先頭の / は外す）、含まなければどの深さの名前にも当たる。
            var anchored = p.Contains('/');
            p = p.TrimStart('/');
            var rx = "^" + (anchored ? "" : "(?:.*/)?") + GlobToRegex(p) + "$";
            f._rules.Add((new Regex(rx, RegexOptions.CultureInvariant), negate, dirOnly));
        }
        return f;
    }

    /// <summary>ファイルから読む。規則が 1 つも無ければ null。</summary>
    public static IgnoreFile? Load(string file, string root)
    {
        var f = Parse(File.ReadAllText(file), root);
        return f._rules.Count > 0 ? f : null;
    }

    /// <summary>最後に当たった規則で決める。</summary>
    public IgnoreMatch Match(string fullPath, bool isDirectory)
    {
        var rel = Path.GetRelativePath(_root, fullPath).Replace('\\', '/');
        for (var i = _rules.Count - 1; i >= 0; i--)
        {
            var (rx, negate, dirOnly) = _rules[i];
            if ((!dirOnly || isDirectory) && rx.IsMatch(rel))
                return negate ? IgnoreMatch.Allowed : IgnoreMatch.Blocked;
        }
        return IgnoreMatch.NoRule;
    }

    /// <summary>* ? はフォルダをまたがない、** は何段でも、[...] は文字の組、\ は次の 1 文字をそのまま。</summary>
    private static string GlobToRegex(string p)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c == '*' && i + 1 < p.Length && p[i + 1] == '*' && (i == 0 || p[i - 1] == '/')
                && (i + 2 == p.Length || p[i + 2] == '/'))
            {
                // **/ は 0 段以上のフォルダ、末尾の /** はその下のすべて。
                if (i + 2 == p.Length) sb.Append(".*");
                else sb.Append("(?:.*/)?");
                i += 2;
            }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else if (c == '\\' && i + 1 < p.Length) sb.Append(Regex.Escape(p[++i].ToString()));
            else if (c == '[' && i + 2 < p.Length && p.IndexOf(']', i + 2) is var end && end > 0)
            {
                var body = p[(i + 1)..end];
                var not = body[0] is '!' or '^';
                sb.Append(not ? "[^/" : "(?!/)[");
                foreach (var b in not ? body[1..] : body)
                    sb.Append(b is '\\' or '[' or ']' or '^' ? "\\" + b : b.ToString());
                sb.Append(']');
                i = end;
            }
            else sb.Append(Regex.Escape(c.ToString()));
        }
        return sb.ToString();
    }
}
