/*
 * Streams lines from a text source to a consumer on another thread: LineProducer reads large
 * chunks, splits them at newlines, hashes each normalized line and posts the chunks to a
 * BlockingCollection; LineWindow takes chunks on demand and presents unconsumed lines as one
 * indexed sequence, dropping chunks once all their lines are consumed. A line never straddles
 * chunks, because bytes after the last newline are carried into the next chunk.
 */
using System.Collections.Concurrent;

namespace RennoBex.Core.Text;

/// <summary>
/// Holds one chunk's bytes plus parallel per-line arrays of offset, length (without the newline)
/// and hash; they start at 4096 entries and double when full.
/// </summary>
internal sealed class LineChunk
{
    public byte[] Data = Array.Empty<byte>();
    public int[] Start = new int[4096];
    public int[] Length = new int[4096];
    public ulong[] Hash = new ulong[4096];
    public int Count;
    public bool LastUnterminated;

    public void Add(int start, int length, ulong hash)
    {
        if (Count == Start.Length)
        {
            int size = Count * 2;
            Array.Resize(ref Start, size);
            Array.Resize(ref Length, size);
            Array.Resize(ref Hash, size);
        }
        Start[Count] = start;
        Length[Count] = length;
        Hash[Count] = hash;
        Count++;
    }
}

// Reads a stream in chunks, splits it into lines and hashes each normalized line.
internal sealed class LineProducer
{
    /// <summary>
    /// Seed for hashing a final line with no newline, so it is hashed with a different seed than
    /// the same text followed by one.
    /// </summary>
    private const ulong UnterminatedSalt = 25358104869732353UL;
    private readonly Stream _s;
    private readonly LineCompare _cmp;
    private readonly int _chunkBytes;
    private long _chunkBase;
    public long BytesRead;
    public List<long>? LineStarts;
    public long Lines;

    public LineProducer(Stream s, LineCompare cmp, int chunkBytes)
    { _s = s; _cmp = cmp; _chunkBytes = chunkBytes; }

    public void Run(BlockingCollection<LineChunk> output, CancellationToken ct)
    {
        try
        {
            byte[] carry = Array.Empty<byte>();
            int carryLen = 0;
            byte[] tmp = new byte[256];
            bool eof = false;
            while (!eof)
            {
                ct.ThrowIfCancellationRequested();
                var chunk = new LineChunk();
                // Twice the carried length always leaves room for new bytes. Example: a 12 MB line
                // with 8 MB chunks yields an 8 MB chunk with no complete line, carried whole, then
                // a 16 MB chunk.
                int size = Math.Max(_chunkBytes, carryLen * 2);
                chunk.Data = GC.AllocateUninitializedArray<byte>(size);
                carry.AsSpan(0, carryLen).CopyTo(chunk.Data);
                int filled = carryLen;
                while (filled < size)
                {
                    int r = _s.Read(chunk.Data, filled, size - filled);
                    if (r == 0) { eof = true; break; }
                    filled += r;
                    BytesRead += r;
                }
                ReadOnlySpan<byte> span = chunk.Data.AsSpan(0, filled);
                int pos = 0;
                while (pos < filled)
                {
                    int i = span[pos..].IndexOf((byte)'\n');
                    if (i < 0) break;
                    AddLine(chunk, pos, i, ref tmp);
                    pos += i + 1;
                }
                if (eof && pos < filled)
                {
                    AddLine(chunk, pos, filled - pos, ref tmp, UnterminatedSalt);
                    chunk.LastUnterminated = true;
                    pos = filled;
                }
                // The partial last line moves to the front of the next chunk.
                carryLen = filled - pos;
                _chunkBase += pos;
                if (carryLen > 0)
                {
                    if (carry.Length < carryLen) carry = new byte[Math.Max(carryLen, carry.Length * 2)];
                    chunk.Data.AsSpan(pos, carryLen).CopyTo(carry);
                }
                // A chunk with no complete line is posted only at end of stream.
                if (chunk.Count > 0 || eof) output.Add(chunk, ct);
            }
        }
        finally
        {
            // Completing in finally lets the consumer's TryTake return false after a failure or
            // cancellation instead of blocking.
            output.CompleteAdding();
        }
    }

    private void AddLine(LineChunk c, int start, int len, ref byte[] tmp, ulong seed = 0)
    {
        if (LineStarts != null && Lines % LineIndex.Every == 0) LineStarts.Add(_chunkBase + start);
        Lines++;
        var line = _cmp.Normalize(c.Data.AsSpan(start, len), ref tmp);
        c.Add(start, len, Hashing.Hash(line, seed));
    }
}

// Sliding window over the lines handed over by a LineProducer.
internal sealed class LineWindow
{
    private readonly BlockingCollection<LineChunk> _q;
    private readonly CancellationToken _ct;
    private readonly List<LineChunk> _chunks = new();
    /// <summary>
    /// _head is the first unconsumed line within _chunks[0]; _avail counts unconsumed lines across
    /// all held chunks.
    /// </summary>
    private int _head;
    private int _avail;
    private bool _eof;
    private bool _lastUnterminated;

    public LineWindow(BlockingCollection<LineChunk> q, CancellationToken ct)
    { _q = q; _ct = ct; }

    public int Available => _avail;
    public bool Eof => _eof;
    public long BufferedBytes { get; private set; }
    public long LineNo { get; private set; } = 1;
    public bool AtEnd => _avail == 0 && Ensure(1) == 0;

    public int Ensure(int n)
    {
        // Blocks until n lines are buffered; TryTake returns false only once the producer has
        // completed and the queue is empty, which marks end of input.
        while (_avail < n && !_eof)
        {
            if (_q.TryTake(out var chunk, Timeout.Infinite, _ct))
            {
                _chunks.Add(chunk);
                _avail += chunk.Count;
                BufferedBytes += chunk.Data.Length;
                if (chunk.LastUnterminated) _lastUnterminated = true;
            }
            else _eof = true;
        }
        return Math.Min(n, _avail);
    }

    public void Get(int i, out byte[] data, out int start, out int length, out ulong hash)
    {
        // Indices are relative to the first unconsumed line; the chunk list is walked linearly.
        i += _head;
        foreach (var c in _chunks)
        {
            if (i < c.Count)
            {
                data = c.Data;
                start = c.Start[i];
                length = c.Length[i];
                hash = c.Hash[i];
                return;
            }
            i -= c.Count;
        }
        throw new ArgumentOutOfRangeException(nameof(i));
    }

    public ReadOnlySpan<byte> Line(int i)
    {
        Get(i, out var data, out int start, out int length, out _);
        return data.AsSpan(start, length);
    }

    public ulong HashAt(int i)
    {
        Get(i, out _, out _, out _, out ulong hash);
        return hash;
    }

    /// <summary>
    /// Only the last buffered line can be unterminated, and only once the final chunk has been
    /// taken.
    /// </summary>
    public bool IsUnterminated(int i) => _lastUnterminated && i == _avail - 1;

    internal LineChunk? FirstChunk(out int index)
    {
        index = _head;
        return _chunks.Count > 0 ? _chunks[0] : null;
    }

    public void Consume(int n)
    {
        _head += n;
        _avail -= n;
        LineNo += n;
        while (_chunks.Count > 0 && _head >= _chunks[0].Count)
        {
            _head -= _chunks[0].Count;
            // Subtracts the allocated chunk size, matching what Ensure added, not the filled
            // length.
            BufferedBytes -= _chunks[0].Data.Length;
            _chunks.RemoveAt(0);
        }
    }
}
