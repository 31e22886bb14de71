/*
 * Compares two directory trees file by file and reports each relative path as present only in the
 * old tree, only in the new one, identical or different. Both trees are walked into dictionaries
 * keyed by '/'-joined relative path, using the platform's name comparison and one shared
 * PathFilter. Paths present on both sides are compared in parallel, largest first, with a pair of
 * 1 MiB buffers per worker. Pairs of unequal length are marked different without being read.
 * Results go into one array slot per pair; then all entries are sorted ordinally by path and
 * counted into FolderDiffResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RennoBex.Core.Folders;

/// <summary>フォルダとフォルダを突き合わせて、同じか・違うか・片方にだけあるかを出す。</summary>
public static class FolderDiff
{
    /// <summary>名前の比べ方。Windows と macOS では大文字小文字を区別しない。それ以外は区別する。</summary>
    public static StringComparer NameComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static FolderDiffResult Run(FolderDiffOptions o)
    {
        var sw = Stopwatch.StartNew();
        var result = new FolderDiffResult();
        var filter = new PathFilter(o.Include, o.Exclude, o.IgnoreFiles);

        // List throws DirectoryNotFoundException for a missing root before any comparison starts.
        var oldFiles = List(o.OldDir, filter);
        var newFiles = List(o.NewDir, filter);

        var both = new List<(string Rel, FileInfo Old, FileInfo New)>();
        var entries = new List<FolderEntry>();

        foreach (var (rel, fi) in oldFiles)
        {
            // The lookup uses NameComparer, so on Windows and macOS "A.txt" and "a.txt" count as
            // the same path.
            if (newFiles.TryGetValue(rel, out var other))
                both.Add((rel, fi, other));
            else
                entries.Add(new FolderEntry(rel, FolderEntryKind.OnlyOld, fi.Length, 0, fi.LastWriteTime, null));
        }
        foreach (var (rel, fi) in newFiles)
        {
            if (!oldFiles.ContainsKey(rel))
                entries.Add(new FolderEntry(rel, FolderEntryKind.OnlyNew, 0, fi.Length, null, fi.LastWriteTime));
        }

        // 中身を比べる量。同じ大きさの組だけ読むので、それだけを数える。
        var total = both.Sum(x => x.Old.Length == x.New.Length ? x.Old.Length * 2 : 0L);
        // done adds up the bytes read by all workers; lastShown holds the tick count of the last
        // progress callback.
        long done = 0, lastShown = 0;

        var results = new FolderEntry[both.Count];
        // Example: with Workers at 0, 16 processors give 8 workers and 1 processor gives 2.
        var workers = o.Workers > 0 ? o.Workers : Math.Clamp(Environment.ProcessorCount, 2, 8);
        // 大きいものから取る。最後に大きい組が残ると、そこだけ一本で残る尻尾になる。
        var order = Enumerable.Range(0, both.Count).OrderByDescending(i => both[i].Old.Length).ToArray();
        // localInit makes one buffer pair per worker, which each iteration hands back for reuse,
        // so memory stays at 2 MiB per worker.
        Parallel.ForEach(order,
            new ParallelOptions { MaxDegreeOfParallelism = workers },
            () => (a: new byte[1 << 20], b: new byte[1 << 20]),
            (i, _, buf) =>
        {
            var (rel, oldFi, newFi) = both[i];
            // && short-circuits, so files of different length are never opened.
            var same = oldFi.Length == newFi.Length &&
                       SameBytes(oldFi.FullName, newFi.FullName, buf.a, buf.b, n =>
                       {
                           var d = Interlocked.Add(ref done, n);
                           var now = Environment.TickCount64;
                           if (o.Progress is not null && now - Interlocked.Read(ref lastShown) > 500)
                           {
                               Interlocked.Exchange(ref lastShown, now);
                               o.Progress(d, total);
                           }
                       });
            // Each index is written by one iteration only, so the array needs no lock.
            results[i] = new FolderEntry(rel,
                same ? FolderEntryKind.Same : FolderEntryKind.Different,
                oldFi.Length, newFi.Length, oldFi.LastWriteTime, newFi.LastWriteTime);
            return buf;
        }, _ => { });
        entries.AddRange(results);

        // The ordinal sort is case-sensitive even where name matching is not, so the order follows
        // raw character codes.
        entries.Sort((x, y) => string.CompareOrdinal(x.RelPath, y.RelPath));
        result.Entries.AddRange(entries);
        foreach (var e in entries)
        {
            switch (e.Kind)
            {
                case FolderEntryKind.OnlyOld: result.OnlyOld++; break;
                case FolderEntryKind.OnlyNew: result.OnlyNew++; break;
                case FolderEntryKind.Same: result.Same++; break;
                default: result.Different++; break;
            }
        }
        // This can be below total when a mismatch ends a comparison early.
        result.BytesCompared = done;
        result.Total = sw.Elapsed;
        return result;
    }

    /// <summary>このフォルダの下にある、関係のあるファイルを、この場所から測った姿の辞書で返す。</summary>
    private static Dictionary<string, FileInfo> List(string dir, PathFilter filter)
    {
        // A relative dir is resolved against the current directory.
        var root = new DirectoryInfo(Path.GetFullPath(dir));
        if (!root.Exists)
            throw new DirectoryNotFoundException(dir);

        var found = new Dictionary<string, FileInfo>(NameComparer);
        // Setting AttributesToSkip to None lists hidden and system entries too; recursion is done
        // by hand below.
        var ei = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,   // 入れないフォルダは飛ばす
            AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false,
        };
        // スタックで下へたどる。フィルタには絶対パスで照らす
        var stack = new Stack<(DirectoryInfo Dir, string Rel)>();
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            var (cur, relBase) = stack.Pop();
            foreach (var e in cur.EnumerateFileSystemInfos("*", ei))
            {
                var isDir = e is DirectoryInfo;
                // An excluded directory is never pushed, so its whole subtree is skipped unread.
                if (filter.Excluded(root.FullName, e.FullName, isDir)) continue;

                // Example: relBase "src/app" and name "x.cs" give "src/app/x.cs" on every OS.
                var rel = relBase.Length == 0 ? e.Name : relBase + "/" + e.Name;
                if (e is DirectoryInfo d)
                {
                    // Directories that are reparse points, such as symlinks and junctions, are not
                    // followed, which keeps link cycles from looping.
                    if ((d.Attributes & FileAttributes.ReparsePoint) == 0)
                        stack.Push((d, rel));
                }
                else if (filter.Included(root.FullName, e.FullName))
                {
                    // Include rules apply only to files, so a directory outside the include set is
                    // still walked in case files below it match.
                    found[rel] = (FileInfo)e;
                }
            }
        }
        return found;
    }

    /// <summary>同じ中身か。渡された塊の大きさずつ比べ、読んだ量を届ける。</summary>
    private static bool SameBytes(string pa, string pb, byte[] ba, byte[] bb, Action<long> progress)
    {
        // A buffer size of 1 turns off FileStream's own buffering; the caller's 1 MiB arrays do
        // that work.
        using var fa = new FileStream(pa, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        using var fb = new FileStream(pb, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        while (true)
        {
            var na = ReadFully(fa, ba);
            var nb = ReadFully(fb, bb);
            // Progress is reported before the compare, so a mismatching chunk still counts as
            // read.
            progress(na + nb);
            // Unequal counts mean one file ended sooner than the other.
            if (na != nb) return false;
            if (!ba.AsSpan(0, na).SequenceEqual(bb.AsSpan(0, nb))) return false;
            // Example: two 2.5 MiB files read as 1, 1 and 0.5 MiB, and the short third chunk ends
            // the loop; exact multiples of 1 MiB need one more read that returns 0 bytes; two
            // empty files return true on the first pass.
            if (na < ba.Length) return true;
        }
    }

    /// <summary>欲しい分だけ読む。</summary>
    private static int ReadFully(Stream s, byte[] buf)
    {
        var n = 0;
        while (n < buf.Length)
        {
            // The result is shorter than buf only at end of stream.
            var r = s.Read(buf, n, buf.Length - n);
            if (r == 0) break;
            n += r;
        }
        return n;
    }
}
