namespace RennoBex.Core.Apply;

/// <summary>
/// What the apply function is told: where its three inputs live and where the result goes.
/// The encoding and delimiter are optional; when not supplied they are taken from the inputs.
/// </summary>
public sealed class ApplyOptions
{
    /// <summary>The old file, which the diff is applied to.</summary>
    public required string OldPath { get; init; }

    /// <summary>The new file; the rows the diff marks as added are taken from it.</summary>
    public required string NewPath { get; init; }

    /// <summary>
    /// The diff a keyed compare wrote to <see cref="Diff.KeyedDiffOptions.OutPath"/>, possibly with
    /// rows removed. It is what carries the key columns, which are ordinary columns in the changed
    /// file and cannot be passed any other way.
    /// </summary>
    public required string DiffPath { get; init; }

    /// <summary>Where the reconstructed file goes. It is written in the old file's encoding.</summary>
    public required string OutPath { get; init; }

    /// <summary>
    /// The encoding to write the reconstructed file in, overriding
    /// <see cref="ApplyResult.OldEncoding"/>.
    /// </summary>
    public FileEncoding? OldEncoding { get; init; }

    /// <summary>The encoding the changed file was stored in.</summary>
    public FileEncoding? NewEncoding { get; init; }

    /// <summary>The byte the columns were separated by in the original file.</summary>
    public byte? Delimiter { get; init; }

    /// <summary>Whether the original file could hold double quotes.</summary>
    public bool Quotes { get; init; } = true;
}
