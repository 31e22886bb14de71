/*
 * Data shapes for folder comparison: the options that FolderDiff.Run reads, one FolderEntry per
 * relative path, and a result that holds the sorted entries with per-kind counts, bytes read and
 * elapsed time.
 */
using System;
using System.Collections.Generic;

namespace RennoBex.Core.Folders;

/// <summary>フォルダの比較の結果の1行。</summary>
public sealed record FolderEntry(
    string RelPath,
    FolderEntryKind Kind,
    long OldSize,
    long NewSize,
    DateTime? OldTime,
    DateTime? NewTime)
{
    /// <summary>
    /// Any kind not listed, Different included, gets the last label.
    /// </summary>
    public static string KindName(FolderEntryKind k) => k switch
    {
        FolderEntryKind.OnlyOld => "旧だけ",
        FolderEntryKind.OnlyNew => "新だけ",
        FolderEntryKind.Same => "同じ",
        _ => "違う"
    };
}

/// <summary>2つのフォルダの比較の指示。</summary>
public sealed class FolderDiffOptions
{
    public required string OldDir { get; init; }
    public required string NewDir { get; init; }

    /// <summary>含める（--include 相当）。空なら全部含める。</summary>
    public string? Include { get; init; }
    /// <summary>除く（--exclude 相当）。</summary>
    public string? Exclude { get; init; }
    /// <summary>.gitignore 相当の読み込み元（--ignore-file 相当、同じ文法）。両方の木に当てる。</summary>
    public IReadOnlyList<string>? IgnoreFiles { get; init; }

    /// <summary>並べて比べる数。0以下は自動。</summary>
    public int Workers { get; init; }
    /// <summary>(bytes_done, bytes_total)。同じ大きさの組だけ数える。</summary>
    public Action<long, long>? Progress { get; init; }
}

/// <summary>2つのフォルダを比べた結果。</summary>
public sealed class FolderDiffResult
{
    public List<FolderEntry> Entries { get; } = new();
    /// <summary>
    /// FolderDiff.Run fills these counters from the final entry list; BytesCompared is the number
    /// of bytes actually read from both sides.
    /// </summary>
    public long OnlyOld, OnlyNew, Same, Different, BytesCompared;
    public TimeSpan Total;
}
