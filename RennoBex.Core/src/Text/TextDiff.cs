using System.Buffers;
using System.Collections.Concurrent;

namespace RennoBex.Core.Text;

/// <summary>
/// Options for a line-oriented diff.
/// </summary>
public sealed class TextDiffOptions
{
    public Action<long, long>? Progress { get; init; }
    public LineCompare Compare { get; init; } = new();
    /// <summary>When set, the start of every <see cref="LineIndex.Every"/>-th line of each side is
    /// collected while diffing, so a <see cref="LineIndex"/> can be built without a second read.</summary>
    public bool RecordLineIndex { get; init; }
    /// <summary>Cap on the lookahead window, in lines.</summary>
    public int MaxLookahead { get; init; } = 2_000_000;
    /// <summary>Cap on the edit script collected inside one resync window.</summary>
    public int MaxEditsPerSegment { get; init; } = 4000;
    /// <summary>
    /// Bytes per read chunk; a longer line makes the producer grow the chunk past this.
    /// </summary>
    public int ChunkBytes { get; init; } = 8 << 20;
}

public sealed class TextDiffResult
{
    public long OldLines;
    public long NewLines;
    public long EqualLines;
    public long DeletedLines;
    public long InsertedLines;
    /// <summary>Maximal blocks of consecutive non-equal runs.</summary>
    public long Changes;
    public bool Transcoded;
    public long Fallbacks;
    /// <summary>Largest lookahead window the engine ever held.</summary>
    public long PeakWindowLines;
    /// <summary>Offsets of every <see cref="LineIndex.Every"/>-th line (for <see cref="LineIndex.FromStarts"/>).</summary>
    public long[]? OldLineStarts;
    public long[]? NewLineStarts;
    public bool OldRaw;
    public bool NewRaw;
    public string OldEncoding = "";
    public string NewEncoding = "";
    public TimeSpan Total;
    /// <summary>
    /// Only counts matter, so two inputs that differ only in ignored whitespace, case or line
    /// endings count as the same.
    /// </summary>
    public bool Same => DeletedLines == 0 && InsertedLines == 0;
}

public sealed class TextDiffCursor
{
    /// <summary>
    /// Set by the engine before the cursor is handed out; it is null until then.
    /// </summary>
    internal LineWindow W = null!;
    public long LineNo => W.LineNo;
    public ReadOnlySpan<byte> Line(int i) => W.Line(i);
    public bool IsUnterminated(int i) => W.IsUnterminated(i);
}
