/*
 * Decides whether a path found during a tree walk is skipped and, for files, whether it counts,
 * from include rules, exclude rules and ignore files, all matched through IgnoreFile. Rule strings
 * are split once in the constructor. Because IgnoreFile.Parse and Load take the root, matchers are
 * built per root directory on first use and cached. Exclusion asks the exclude rules first and
 * then the ignore files, and the first matcher that has any rule for the path decides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UwView.Core.Cli;

namespace RennoBex.Core.Folders;

/// <summary>含める・除く・.gitignore 相当のファイルで、パスを数えるかを決める。</summary>
public sealed class PathFilter
{
    private readonly string[] _includeRules;
    private readonly string[] _excludeRules;
    /// <summary>
    /// Matchers cached by root path; For fills an entry the first time a root is seen.
    /// </summary>
    private readonly Dictionary<string, (IgnoreFile? Inc, IgnoreFile? Exc, List<IgnoreFile> Ignore)> _byRoot = new();
    private readonly IReadOnlyList<string> _ignoreFiles;

    public bool HasInclude => _includeRules.Length > 0;

    /// <summary>src/**/*.rs のように、含める規則。除くに当たらなくても、これに合わなければ数えない。</summary>
    public PathFilter(string? include, string? exclude, IReadOnlyList<string>? ignoreFiles = null)
    {
        // 区切りを / に直し、先頭の ./ を外して / から始まる形にそろえる。
        _includeRules = Split(include)
            .SelectMany(Braces.Expand)
            .Select(p => p.Replace('\\', '/'))
            .Select(p => p.StartsWith("./", StringComparison.Ordinal) ? p[2..] : p)
            .Where(p => p.Length > 0)
            .Select(p => p.StartsWith('/') ? p : "/" + p)
            .ToArray();
        // Exclude rules are kept as written, without the separator and leading-slash changes that
        // include rules get.
        _excludeRules = Split(exclude).ToArray();
        _ignoreFiles = ignoreFiles ?? Array.Empty<string>();
        // A missing ignore file fails here, at construction, rather than partway through a walk.
        foreach (var f in _ignoreFiles)
            if (!File.Exists(f)) throw new FileNotFoundException("除外のファイルが見つかりません", f);
    }

    /// <summary>規則の並びを分ける。括弧の外に , か ; があればそれで、
    /// なければスペースとタブで分ける。前後の空白は除く。</summary>
    public static IEnumerable<string> Split(string? spec) =>
        string.IsNullOrWhiteSpace(spec) ? Array.Empty<string>()
        : (Braces.HasTopLevel(spec, ',') || Braces.HasTopLevel(spec, ';')
            ? Braces.SplitTopLevel(spec, c => c == ',' || c == ';')
            : Braces.SplitTopLevel(spec, c => c == '\t' || c == ' '))
            .Select(p => p.Trim())
            .Where(p => p.Length > 0);

    private (IgnoreFile? Inc, IgnoreFile? Exc, List<IgnoreFile> Ignore) For(string root)
    {
        if (_byRoot.TryGetValue(root, out var v)) return v;
        // Rules are joined by newlines so each one reads as its own line in ignore-file syntax.
        var inc = _includeRules.Length > 0 ? IgnoreFile.Parse(string.Join("\n", _includeRules), root) : null;
        var exc = _excludeRules.Length > 0 ? IgnoreFile.Parse(string.Join("\n", _excludeRules), root) : null;
        var ign = new List<IgnoreFile>();
        foreach (var f in _ignoreFiles)
        {
            var s = IgnoreFile.Load(f, root);
            // A file for which Load returns null adds no matcher.
            if (s != null) ign.Add(s);
        }
        // Reversed so that Excluded asks the matcher from the last listed file first.
        ign.Reverse();   // あとに置かれたほうが効く

        return _byRoot[root] = (inc, exc, ign);
    }

    /// <summary><paramref name="fullPath"/> を除くか。</summary>
    public bool Excluded(string root, string fullPath, bool isDirectory)
    {
        var (_, exc, ignore) = For(root);
        if (exc is not null)
        {
            var m = exc.Match(fullPath, isDirectory);
            // A decisive answer from the exclude rules overrides every ignore file.
            if (m != IgnoreMatch.NoRule) return m == IgnoreMatch.Blocked;
        }
        foreach (var f in ignore)
        {
            var m = f.Match(fullPath, isDirectory);
            if (m != IgnoreMatch.NoRule) return m == IgnoreMatch.Blocked;
        }
        return false;
    }

    /// <summary><paramref name="fullPath"/> を含めるか。含める規則が無ければ「含める」。</summary>
    public bool Included(string root, string fullPath)
    {
        var inc = For(root).Inc;
        // Include patterns are parsed in ignore syntax, so Blocked here means the file matched an
        // include rule; a file that matches no include rule is left out.
        return inc is null || inc.Match(fullPath, false) == IgnoreMatch.Blocked;
    }
}
