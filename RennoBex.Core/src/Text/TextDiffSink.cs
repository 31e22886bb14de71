/*
 * Collects the changed line ranges of a text diff as hunks and stores them in a flat file of
 * fixed-size records. Equal ranges are ignored, changes that touch the previous hunk are merged
 * into it, and End records the line count of both files.
 */
using System.Runtime.InteropServices;

namespace RennoBex.Core.Text;

/// <summary>
/// 旧ファイルの OldLine 行目から OldCount 行が、新ファイルの NewLine 行目から NewCount 行に置き換わる変化。
/// </summary>
public readonly record struct Hunk(long OldLine, int OldCount, long NewLine, int NewCount);

/// <summary>
/// 変化を行単位の hunk に束ねて集める。Save・Load は 1 hunk を 24 バイトの固定長
/// （i8 old_line / i4 old_count / i8 new_line / i4 new_count）で書き読みする。
/// </summary>
public sealed class HunkRecorder : ITextDiffSink
{
    public List<Hunk> Hunks { get; } = [];
    /// <summary>End で受けた旧ファイルの行数</summary>
    public long OldLines { get; private set; }
    public long NewLines { get; private set; }

    public void Equal(TextDiffCursor a, TextDiffCursor b, int count) { }

    public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
    {
        // 同じ帯の続きはひとつの hunk に束ねる（置換と追加の区別はビューアでは要らない）。
        // 個数が int を超える時は、黙って桁あふれさせずに別の hunk にする。
        if (Hunks.Count > 0 &&
            Hunks[^1] is var last &&
            last.OldLine + last.OldCount == a.LineNo &&
            last.NewLine + last.NewCount == b.LineNo &&
            last.OldCount + (long)del <= int.MaxValue &&
            last.NewCount + (long)ins <= int.MaxValue)
        {
            Hunks[^1] = last with { OldCount = last.OldCount + del, NewCount = last.NewCount + ins };
            return;
        }
        Hunks.Add(new Hunk(a.LineNo, del, b.LineNo, ins));
    }

    public void End(TextDiffCursor a, TextDiffCursor b)
    {
        OldLines = a.LineNo - 1;
        NewLines = b.LineNo - 1;
    }

    public static void Save(string path, IReadOnlyList<Hunk> hunks)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        Span<byte> b = stackalloc byte[24];
        foreach (var h in hunks)
        {
            // MemoryMarshal writes in the machine's byte order, so a saved file reads back
            // correctly only on a machine with the same byte order.
            MemoryMarshal.Write(b, h.OldLine);
            MemoryMarshal.Write(b[8..], h.OldCount);
            MemoryMarshal.Write(b[12..], h.NewLine);
            MemoryMarshal.Write(b[20..], h.NewCount);
            fs.Write(b);
        }
    }

    public static List<Hunk> Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var hunks = new List<Hunk>(bytes.Length / 24);
        // A trailing piece shorter than 24 bytes is ignored: a 50-byte file yields 2 hunks.
        for (int o = 0; o + 24 <= bytes.Length; o += 24)
        {
            var b = bytes.AsSpan(o, 24);
            hunks.Add(new Hunk(
                MemoryMarshal.Read<long>(b),
                MemoryMarshal.Read<int>(b[8..]),
                MemoryMarshal.Read<long>(b[12..]),
                MemoryMarshal.Read<int>(b[20..])));
        }
        return hunks;
    }
}
