// 作り手の UwView ライブラリの代わり（stand-in）。呼ばれるものだけを書く。
namespace UwView.Core.Cli;

/// <summary>{a,b} の括弧を扱う。括弧の中の区切りは区切りとみなさない。</summary>
public static class Braces
{
    /// <summary>{a,b} を a と b に開く（入れ子も）。閉じていない { はそのまま。</summary>
    public static IEnumerable<string> Expand(string s)
    {
        var open = s.IndexOf('{');
        var close = open < 0 ? -1 : Close(s, open);
        if (close < 0) return [s];
        var head = s[..open];
        var tails = Expand(s[(close + 1)..]).ToList();
        return SplitTopLevel(s[(open + 1)..close], c => c == ',')
            .SelectMany(Expand)
            .SelectMany(p => tails.Select(t => head + p + t));
    }

    /// <summary><paramref name="c"/> が括弧の外にあるか。</summary>
    public static bool HasTopLevel(string s, char c) => SplitTopLevel(s, x => x == c).Skip(1).Any();

    /// <summary>括弧の外で <paramref name="isSeparator"/> に当たる文字で分ける。</summary>
    public static IEnumerable<string> SplitTopLevel(string s, Func<char, bool> isSeparator)
    {
        int depth = 0, start = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '{') depth++;
            else if (s[i] == '}' && depth > 0) depth--;
            else if (depth == 0 && isSeparator(s[i]))
            {
                yield return s[start..i];
                start = i + 1;
            }
        }
        yield return s[start..];
    }

    /// <summary>open の { と対になる } の位置。無ければ -1。</summary>
    private static int Close(string s, int open)
    {
        var depth = 0;
        for (var i = open; i < s.Length; i++)
        {
            if (s[i] == '{') depth++;
            else if (s[i] == '}' && --depth == 0) return i;
        }
        return -1;
    }
}
