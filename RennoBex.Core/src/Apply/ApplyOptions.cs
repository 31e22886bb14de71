namespace RennoBex.Core.Apply;

/// <summary>
/// What the apply function is told: where its three inputs live and where the result goes.
/// The encoding and delimiter are optional; when not supplied they are taken from the inputs.
/// </summary>
public sealed class ApplyOptions
{
    /// <summary>The original this library encoded the file from.</summary>
    public required string OldPath { get; init; }

    /// <summary>The file the difference is taken against, full or delta-compressed.</summary>
    public required string NewPath { get; init; }

    /// <summary>
    /// The difference this library wrote with
    /// <see cref="Compress.CompressOptions.DiffPath"/>. It is what carries the key columns, which are
    /// ordinary columns in the changed file and cannot be passed any other way.
    /// </summary>
    public required string DiffPath { get; init; }

    /// <summary>Where the reconstructed file goes. It is written as this library's own encoding.</summary>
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
