/*
 * Describes one input to diff: a display name, a factory that opens a fresh read stream on each
 * call, an optional encoding, and size and modification time.
 */
namespace RennoBex.Core.Text;

public sealed class TextSource
{
    public required string Name { get; init; }
    public required Func<Stream> Open { get; init; }
    public FileEncoding? Encoding { get; init; }
    public long Length { get; init; }
    public DateTime? Modified { get; init; }

    public static TextSource FromFile(string path, FileEncoding? enc = null)
    {
        // Length and time are captured now, not when Open is called.
        var fi = new FileInfo(path);
        return new TextSource
        {
            Name = path,
            Open = () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan),
            Encoding = enc,
            Length = fi.Length,
            Modified = fi.LastWriteTime
        };
    }
}
