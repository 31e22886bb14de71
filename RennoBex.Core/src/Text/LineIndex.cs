/*
 * Maps line numbers to byte offsets of a text file by recording where every Every-th line starts,
 * so a range of lines can be read by seeking to the nearest anchor and scanning forward. Build
 * scans the file once; FromStarts takes anchors gathered elsewhere; Save and Load persist them
 * with the file's size and write time, so a changed file makes Load return null. Offsets are
 * absolute; starts[k] is where line k*Every+1 begins.
 */
using System.Buffers;

namespace RennoBex.Core.Text;

public sealed class LineIndex
{
    public const int Every = 1024;
    private readonly string _path;
    private readonly long[] _starts;
    public long Lines { get; }
    // Absolute file offset where line numbering begins.  0 for a normal file;
    // the stored line starts are absolute file offsets.
    public long StartOffset { get; }

    private LineIndex(string path, long[] starts, long lines, long startOffset)
    { _path = path; _starts = starts; Lines = lines; StartOffset = startOffset; }

    public static LineIndex Build(string path, long startOffset,
        Action<long, long>? progress = null, CancellationToken ct = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
            bufferSize: 1, FileOptions.SequentialScan);
        long size = fs.Length;
        fs.Position = startOffset;
        var starts = new List<long> { startOffset };
        // Uninitialized: every byte that matters was just read; no zero-fill of 4MB chunks.
        byte[] buf = GC.AllocateUninitializedArray<byte>(4 << 20);
        long pos = startOffset;
        long lines = 0;
        long lastReport = Environment.TickCount64;
        for (; ; )
        {
            ct.ThrowIfCancellationRequested();
            int r = fs.Read(buf, 0, buf.Length);
            if (r == 0) break;
            var span = buf.AsSpan(0, r);
            int off = 0;
            while (true)
            {
                int i = span[off..].IndexOf((byte)'\n');
                if (i < 0) break;
                off += i + 1;
                lines++;
                if (lines % Every == 0) starts.Add(pos + off);
            }
            pos += r;
            // Progress at most ~5 Hz.
            if (progress != null && Environment.TickCount64 - lastReport > 200)
            { lastReport = Environment.TickCount64; progress(pos, size); }
        }
        // Counts a last line that has no newline, including a non-empty file with no newline at
        // all.
        if (pos > startOffset && (lines == 0 || LastByte(path) != (byte)'\n')) lines++;
        // An anchor at the end of the file (after a final newline) starts no line.
        if (starts.Count > 1 && starts[^1] >= pos && lines % Every == 0) starts.RemoveAt(starts.Count - 1);
        return new LineIndex(path, starts.ToArray(), lines, startOffset);
    }

    // Builds the index from line starts collected while diffing (every Every-th line,
    // relative to startOffset), so the file need not be read a second time.
    public static LineIndex FromStarts(string path, long[] starts, long lines, long startOffset)
    {
        if (starts.Length == 0) starts = [0];
        return new LineIndex(path, starts.Select(s => s + startOffset).ToArray(), lines, startOffset);
    }
    public void Save(string file)
    {
        var fi = new FileInfo(_path);  // key on file size and write time so a stale index is rebuilt
        using var bw = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 65536));
        // Layout: file length, write-time ticks, line count, start offset, anchor count, then each
        // anchor as Int64; Load reads the same order.
        bw.Write(fi.Length); bw.Write(fi.LastWriteTimeUtc.Ticks); bw.Write(Lines); bw.Write(StartOffset);
        bw.Write(_starts.Length);
        foreach (var s in _starts) bw.Write(s);
    }
    public static LineIndex? Load(string file, string path)
    {
        if (!File.Exists(file)) return null;
        var fi = new FileInfo(path);
        using var br = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536));
        // A size or write-time mismatch means the file changed since Save, so the caller gets null
        // and must rebuild.
        if (br.ReadInt64() != fi.Length || br.ReadInt64() != fi.LastWriteTimeUtc.Ticks) return null;
        long lines = br.ReadInt64(), startOffset = br.ReadInt64();
        var starts = new long[br.ReadInt32()];
        for (int i = 0; i < starts.Length; i++) starts[i] = br.ReadInt64();
        return new LineIndex(path, starts, lines, startOffset);
    }
    private static byte LastByte(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (fs.Length == 0) return 0;
        fs.Position = fs.Length - 1; return (byte)fs.ReadByte();
    }
    public List<byte[]> Read(long first, int count)
    {
        var result = new List<byte[]>(count);
        if (first < 1 || first > Lines || count <= 0) return result;
        long want0 = first - 1;
        long kStart = want0 / Every;
        int skip = (int)(want0 % Every);
        using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
        fs.Position = _starts[kStart];
        var cur = new List<byte>(256);
        int b; int li = 0;
        while (result.Count < count && (b = fs.ReadByte()) >= 0)
        {
            if (b == '\n')
            {
                if (li >= skip) result.Add(Trim(cur));
                li++; cur.Clear();
            }
            else if (li >= skip) cur.Add((byte)b);
        }
        // A last line with no newline is added only if its number is still within Lines.
        if (result.Count < count && cur.Count > 0 && li >= skip && first - 1 + result.Count < Lines)
            result.Add(Trim(cur));
        return result;
    }
    private static byte[] Trim(List<byte> l)
    { int n = l.Count; if (n > 0 && l[n - 1] == '\r') n--; var r = new byte[n]; l.CopyTo(0, r, 0, n); return r; }
}
