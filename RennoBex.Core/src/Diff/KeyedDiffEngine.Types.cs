/*
 * Holds the settings for a keyed comparison of an old and a new delimited file, and the figures
 * that describe one run. KeyedDiffOptions is immutable after its object initializer (init-only
 * members), while KeyedDiffResult exposes public setters so its counters, byte sizes, encodings
 * and timings can be written after construction, plus get-only lists for duplicate examples and
 * for columns present on one side only.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace RennoBex.Core.Diff;

public sealed class KeyedDiffOptions
{
    /// <summary>
    /// OldPath, NewPath and KeyColumns are C# required members, so an object initializer that omits
    /// any of them does not compile.
    /// </summary>
    public required string OldPath { get; init; }
    public required string NewPath { get; init; }
    /// <summary>
    /// Optional stream factories kept alongside the paths; null when not set.
    /// </summary>
    public Func<Stream>? OldOpen { get; init; }
    public Func<Stream>? NewOpen { get; init; }
    /// <summary>
    /// Both lengths default to 0 when not set.
    /// </summary>
    public long OldLength { get; init; }
    public long NewLength { get; init; }

    public required IReadOnlyList<string> KeyColumns { get; init; }
    public FileEncoding? OldEncoding { get; init; }
    public FileEncoding? NewEncoding { get; init; }
    public byte? Delimiter { get; init; }
    /// <summary>
    /// Nullable name/value pair; null means no extra column is given.
    /// </summary>
    public (string Name, string Value)? ExtraColumn { get; init; }
    public bool WholeLine { get; init; }
    /// <summary>
    /// These defaults (Quotes, BlockSizeMB 32, BlocksPerFile 4, CheckDuplicates, ReadConcurrently)
    /// apply whenever the initializer does not set them.
    /// </summary>
    public bool Quotes { get; init; } = true;
    public bool AppendOutput { get; init; }
    public string? OutPath { get; init; }

    public int Workers { get; init; }
    public int Shards { get; init; }
    public long MemoryLimitBytes { get; init; }
    public int BlockSizeMB { get; init; } = 32;
    public int BlocksPerFile { get; init; } = 4;
    public bool CheckDuplicates { get; init; } = true;
    public bool ParseOnly { get; init; }
    public bool ReadConcurrently { get; init; } = true;
    public string? TempDirectory { get; init; }
    public Action<long, long>? Progress { get; init; }
}

public sealed class KeyedDiffResult
{
    public long OldRows { get; set; }
    public long NewRows { get; set; }
    public long Added { get; set; }
    public long Deleted { get; set; }
    public long ChangedRows { get; set; }
    public long ChangedCells { get; set; }
    public long SameRows { get; set; }
    public long OldDuplicateKeys { get; set; }
    public long NewDuplicateKeys { get; set; }
    /// <summary>
    /// The lists are get-only, so callers add to the existing instances instead of replacing them.
    /// </summary>
    public List<string> DuplicateExamples { get; } = new();
    public bool Transcoded { get; set; }
    public bool SameLayout { get; set; }
    public long OldBytes { get; set; }
    public long NewBytes { get; set; }
    public string OldEncoding { get; set; } = "";
    public string NewEncoding { get; set; } = "";
    public string OldDelimiter { get; set; } = "";
    public string NewDelimiter { get; set; } = "";
    public string[] KeyColumnNames { get; set; } = Array.Empty<string>();
    public List<string> OldOnlyColumns { get; } = new();
    public List<string> NewOnlyColumns { get; } = new();
    public TimeSpan Total { get; set; }
    public TimeSpan ReadAndMatch { get; set; }
    public TimeSpan Finish { get; set; }
    public long PeakPendingBytes { get; set; }
    public long PeakPendingRows { get; set; }
    public long PeakManagedBytes { get; set; }
    public TimeSpan ParseOldBusy { get; set; }
    public TimeSpan ParseNewBusy { get; set; }
    public TimeSpan MatchBusy { get; set; }
    public int Compactions { get; set; }
    public long MemoryLimitBytes { get; set; }
    public int SpilledShards { get; set; }
    public long SpillBytes { get; set; }
    public long KeyLogBytesOnDisk { get; set; }
    public int Workers { get; set; }
    public int Shards { get; set; }
}
