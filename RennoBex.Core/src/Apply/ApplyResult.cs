using System;
using System.Collections.Generic;

namespace RennoBex.Core.Apply;

/// <summary>
/// Counts are plain fields so the apply step can increment them in place. The Diff counts show what
/// the difference recorded, and the other counts show what applying it actually did.
/// </summary>
public sealed class ApplyResult
{
    // What the difference recorded, before it was applied.
    public long DiffAdded;
    public long DiffDeleted;
    public long DiffChanged;

    // How many rows the original file held, and what became of them.
    public long OldRows;
    public long KeptRows;
    public long DeletedRows;
    public long ChangedRows;
    public long ChangedCells;
    public long AddedRows;

    /// <summary>
    /// A changed cell applied on top of a value the original file no longer holds.
    /// </summary>
    public long Conflicts;

    /// <summary>A cell or key name that could not be written in the original file's encoding.</summary>
    public long Unencodable;

    /// <summary>A changed row whose key identifies no row of the original file.</summary>
    public long MissingKeys;

    /// <summary>
    /// A column in the changed file the original has no column by.
    /// </summary>
    public long UnknownColumns;

    /// <summary>The key columns the difference was written with.</summary>
    public string[] KeyColumnNames { get; set; } = Array.Empty<string>();

    /// <summary>The encoding the reconstructed file was written in.</summary>
    public string OldEncoding { get; set; } = "";

    /// <summary>The delimiter the original file's columns were separated by.</summary>
    public string OldDelimiter { get; set; } = "";

    /// <summary>
    /// Wall-clock time of the whole apply.
    /// </summary>
    public TimeSpan Total { get; set; }

    /// <summary>
    /// Problems are listed in the order they were met, and an empty list means none were recorded.
    /// </summary>
    public List<string> Problems { get; } = new();
}
