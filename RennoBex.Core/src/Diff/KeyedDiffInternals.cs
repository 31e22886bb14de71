/*
 * Matches the rows of an old and a new file by key inside one shard, holding each row until a row
 * with the same key arrives from the other side. Shard keeps an open-addressing table from key
 * hash to a location in an Arena, where pending rows are packed; a match is compared cell by cell
 * and both entries are dropped, and rows still left at the end are reported as added or deleted.
 * Allocation is tallied in a shared MemoryMeter; past the engine's limit the shard moves all
 * pending rows into a SpillFile, writes later rows there too, and re-matches that file in Finish,
 * splitting it by hash when it is too large. KeyLog gathers the key hashes of each side for
 * duplicate counting. Process is called for each row, then Finish once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace RennoBex.Core.Diff;

/// <summary>1 区画・片側ぶんのキーのハッシュの記録。メモリーに持つ上限を超えた分は一時ファイルへ書き出す</summary>
internal sealed class KeyLog : IDisposable
{
    /// <summary>
    /// Invoked only on the first spill, to name the temporary file.
    /// </summary>
    private readonly Func<string> _newPath;
    private readonly int _memCap;
    private FileStream? _file;
    private long _onDisk;  // _file に記録した件数

    /// <summary>
    /// Starts at 1024 entries; it grows toward _memCap and, once it has reached the cap, is reused
    /// after each spill.
    /// </summary>
    private ulong[] _buf = new ulong[1024];
    private int _n;  // _buf に入っている件数

    /// <param name="memCapEntries">メモリーに持つ件数の上限（1024 未満なら 1024）</param>
    /// <param name="newPath">一時ファイルのパスを作る</param>
    public KeyLog(int memCapEntries, Func<string> newPath)
    {
        // The floor of 1024 matches the starting buffer, so the buffer never has to shrink to fit
        // the cap.
        _memCap = Math.Max(1024, memCapEntries);
        _newPath = newPath;
    }

    /// <summary>記録した件数（メモリーとファイルの計）</summary>
    public long Count => _onDisk + _n;
    /// <summary>
    /// Counts only entries already written to the file, at 8 bytes each.
    /// </summary>
    public long BytesOnDisk => _onDisk * sizeof(ulong);

    public void Add(ulong keyHash)
    {
        // With a cap of 4000 the buffer grows 1024 → 1536 → 2304 → 3456 → 4000; when full at 4000
        // it is written out whole and refilled from index 0.
        if (_n == _buf.Length)
        {
            if (_buf.Length < _memCap)
            {
                // 1.5 倍ずつ広げる（_memCap まで）
                Array.Resize(ref _buf, Math.Min(_memCap, _buf.Length + _buf.Length / 2));
            }
            else
            {
                Spill();
            }
        }
        // After a Spill, _n is 0, so this write starts the emptied buffer again.
        _buf[_n++] = keyHash;
    }

    private void Spill()
    {
        if (_file is null)
        {
            // CreateNew throws if the path already exists; DeleteOnClose removes the file when the
            // stream is disposed.
            _file = new FileStream(_newPath(), FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
        }
        // Hashes are written as raw bytes in the machine's byte order and read back the same way
        // by TakeAll.
        _file.Write(MemoryMarshal.AsBytes(_buf.AsSpan(0, _n)));
        _onDisk += _n;
        _n = 0;
    }

    /// <summary>全件をまとめて持つ（件数から配列を取る。件数が <seealso cref="Array.MaxLength"/> を超えるなら例外）</summary>
    public ulong[] TakeAll(out int count)
    {
        var total = Count;
        // For example, 3,000,000,000 recorded keys exceed the largest array length and raise this
        // exception.
        if (total > Array.MaxLength)
            throw new InvalidOperationException("1 区画のキーが多すぎます（区画の数を増やしてください: -shards）");
        count = (int)total;

        if (_file is null)
        {
            // Without a file, the internal buffer itself is handed over and may be longer than
            // count; only the first count entries are valid. The log is left empty.
            var result = _buf;
            _buf = Array.Empty<ulong>();
            _n = 0;
            return result;
        }

        // Left uninitialized because every element is overwritten: the first _onDisk entries come
        // from the file and the rest from the buffer.
        var all = GC.AllocateUninitializedArray<ulong>(count, pinned: false);
        // Flush pushes buffered writes to the file so that reading from position 0 sees all of
        // them.
        _file.Flush();
        _file.Position = 0;
        var bytes = MemoryMarshal.AsBytes(all.AsSpan(0, (int)_onDisk));
        // Read may return fewer bytes than asked for, so the loop runs until the span is filled; a
        // return of 0 before then means the file is short.
        while (bytes.Length > 0)
        {
            var got = _file.Read(bytes);
            if (got == 0) throw new EndOfStreamException("キーの記録の一時ファイルが途中で切れています");
            bytes = bytes[got..];
        }
        // The in-memory tail is placed after the file entries, which keeps the order in which
        // hashes were added.
        _buf.AsSpan(0, _n).CopyTo(all.AsSpan((int)_onDisk));
        // Disposing the stream deletes the temporary file because it was opened with
        // DeleteOnClose.
        Dispose();
        _buf = Array.Empty<ulong>();
        _n = 0;
        _onDisk = 0;
        return all;
    }

    public void Dispose()
    {
        _file?.Dispose();
        _file = null;
    }
}

/// <summary>確保したバイト数をスレッドをまたいで数える計器</summary>
internal sealed class MemoryMeter
{
    /// <summary>
    /// A public field, so Interlocked and Volatile can take it by reference.
    /// </summary>
    public long Bytes;

    public void Add(long n) => Interlocked.Add(ref Bytes, n);
    public long Read() => Volatile.Read(in Bytes);
}

/// <summary>
/// 待ち行を詰めて置くアリーナ。1 件は 9 バイトの見出し（行の長さ 4・キーの位置 2・キーの長さ 2・引用符の有無 1）と行のバイト。
/// 位置は「チャンク番号 &lt;&lt; <see cref="ChunkBits"/> | チャンク内の位置」で表す。
/// </summary>
internal sealed class Arena
{
    /// <summary>
    /// 22 bits give 4 MiB chunks; for example, chunk 2 at offset 100 is the location (2 &lt;&lt;
    /// 22) | 100 = 8,388,708.
    /// </summary>
    public const int ChunkBits = 22;
    public const int ChunkSize = 1 << ChunkBits;
    public const int HeaderSize = 9;

    /// <summary>
    /// Static, so chunks recycled by any arena on any thread can be taken by any other arena.
    /// </summary>
    private static readonly ConcurrentBag<byte[]> s_spare = new();

    private readonly MemoryMeter _meter;
    public long Allocated;  // これまでに詰めたバイト数
    public long Live;       // まだ使われているバイト数
    public readonly List<byte[]> Chunks = new();
    /// <summary>
    /// Starting at ChunkSize makes the first Add allocate a chunk.
    /// </summary>
    private int _pos = ChunkSize;

    public Arena(MemoryMeter meter)
    {
        _meter = meter;
    }

    /// <summary>使い回し用に取っておいたチャンクを手放す</summary>
    public static void ReleaseSpare()
    {
        s_spare.Clear();
    }

    public long Add(ReadOnlySpan<byte> row, int keyStart, int keyLength, bool keyQuoted)
    {
        // For example, a 50-byte row takes 9 + 50 = 59 bytes.
        int size = HeaderSize + row.Length;
        byte[] chunk;
        int offset;
        if (size > ChunkSize)
        {
            // チャンクに収まらない行は専用の配列に置き、次の行は新しいチャンクから始める
            chunk = new byte[size];
            Chunks.Add(chunk);
            _meter.Add(size);
            offset = 0;
            // Setting _pos to ChunkSize keeps the next row out of this dedicated array, which is
            // now Chunks[^1].
            _pos = ChunkSize;
        }
        else
        {
            if (_pos + size > ChunkSize)
            {
                // A reused spare is counted again here because RecycleAll subtracted it from the
                // meter when it was released.
                Chunks.Add(s_spare.TryTake(out var spare) ? spare : GC.AllocateUninitializedArray<byte>(ChunkSize, pinned: false));
                _meter.Add(ChunkSize);
                _pos = 0;
            }
            chunk = Chunks[^1];
            offset = _pos;
            _pos += size;
        }
        var dest = chunk.AsSpan(offset);
        WriteHeader(dest, row.Length, keyStart, keyLength, keyQuoted);
        row.CopyTo(dest.Slice(HeaderSize));
        Allocated += size;
        Live += size;
        // The index of the chunk just written (the last one in Chunks) goes in the high bits and
        // the offset in the low 22 bits.
        return (long)(Chunks.Count - 1) << ChunkBits | (uint)offset;
    }

    /// <summary>
    /// Copies one record into this arena; a 0xFFFF key position read from the header passes through
    /// WriteHeader unchanged, because 65535 is above 65534.
    /// </summary>
    public long CopyFrom(Arena src, long loc)
    {
        var rec = src.Record(loc);
        int length = MemoryMarshal.Read<int>(rec);
        var row = rec.Slice(HeaderSize, length);
        ushort keyStart = MemoryMarshal.Read<ushort>(rec.Slice(4));
        ushort keyLength = MemoryMarshal.Read<ushort>(rec.Slice(6));
        return Add(row, keyStart, keyLength, rec[8] != 0);
    }

    /// <summary>見出しを書く。キーの位置か長さが 16 bit に収まらないときは位置と長さを 0xFFFF にする</summary>
    private static void WriteHeader(Span<byte> dest, int len, int keyStart, int keyLength, bool keyQuoted)
    {
        MemoryMarshal.Write(dest, in len);
        // 0xFFFF is reserved to mean that no key position is stored, so only values up to 65534
        // are kept; a key starting at byte 70000 stores 0xFFFF for both fields and GetKey then
        // parses the row instead.
        ushort start = keyStart > 65534 || keyLength > 65534 ? ushort.MaxValue : (ushort)keyStart;
        ushort length = start == ushort.MaxValue ? ushort.MaxValue : (ushort)keyLength;
        MemoryMarshal.Write(dest.Slice(4), in start);
        MemoryMarshal.Write(dest.Slice(6), in length);
        dest[8] = (byte)(keyQuoted ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ReadOnlySpan<byte> Record(long loc)
    {
        // The span runs from the record to the end of its chunk; callers read the length from the
        // header to slice out the row.
        return Chunks[(int)(loc >> ChunkBits)].AsSpan((int)(loc & (ChunkSize - 1)));
    }

    /// <summary>
    /// Only Live drops; the bytes stay in the chunk until MaybeCompact or RecycleAll reclaims them.
    /// </summary>
    public void Free(int rowLength)
    {
        Live -= HeaderSize + rowLength;
    }

    /// <summary>全チャンクを手放す。標準の大きさのチャンクは使い回し用に取っておく</summary>
    public void RecycleAll()
    {
        long released = 0;
        foreach (var chunk in Chunks)
        {
            // Every chunk is subtracted from the meter, but only standard 4 MiB chunks go to the
            // shared pool; dedicated larger arrays are simply dropped.
            released += chunk.Length;
            if (chunk.Length == ChunkSize)
                s_spare.Add(chunk);
        }
        _meter.Add(-released);
        Chunks.Clear();
        Live = Allocated = 0;
        _pos = ChunkSize;
    }
}

/// <summary>待ち行を書き出す一時ファイル。1 件は 22 バイトの見出し（側・キーのハッシュ・行の長さ・キーの位置と長さ・引用符の有無）と行のバイト</summary>
internal sealed class SpillFile : IDisposable
{
    /// <summary>
    /// 1 byte side, 8 bytes hash, 4 bytes length, 4 bytes key start, 4 bytes key length and 1 byte
    /// quote flag make 22.
    /// </summary>
    public const int RecordHeader = 22;

    public readonly string Path;
    private FileStream? _fs;
    public long Bytes;
    /// <summary>
    /// One header buffer is reused for every Write.
    /// </summary>
    private readonly byte[] _hdr = new byte[RecordHeader];

    public SpillFile(string path)
    {
        Path = path;
        // Opened without DeleteOnClose, so the file stays after Close until it is deleted by name.
        _fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
    }

    /// <summary>
    /// Only the row bytes are written; r.Start is not stored, and ReadAll sets it to 0.
    /// </summary>
    public void Write(ReadOnlySpan<byte> row, in RowRef r, byte side)
    {
        Span<byte> hdr = _hdr;
        hdr[0] = side;
        ulong keyHash = r.KeyHash;
        int length = row.Length;
        int keyStart = r.KeyStart;
        int keyLength = r.KeyLength;
        MemoryMarshal.Write(hdr.Slice(1), in keyHash);
        MemoryMarshal.Write(hdr.Slice(9), in length);
        MemoryMarshal.Write(hdr.Slice(13), in keyStart);
        MemoryMarshal.Write(hdr.Slice(17), in keyLength);
        hdr[21] = (byte)(r.KeyQuoted ? 1 : 0);
        _fs!.Write(hdr);
        _fs.Write(row);
        Bytes += RecordHeader + row.Length;
    }

    /// <summary>
    /// Close can be called more than once; later calls do nothing.
    /// </summary>
    public void Close()
    {
        _fs?.Dispose();
        _fs = null;
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>書き出した行を順に読んで渡す（行は渡したバッファの先頭にある）</summary>
    public static void ReadAll(string path, Action<byte[], RowRef, byte> action)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1 << 20, FileOptions.SequentialScan);
        var hdr = new byte[RecordHeader];
        var buf = new byte[1 << 16];
        while (true)
        {
            int got = ReadFully(fs, hdr);
            // Zero bytes at a record boundary is the normal end; a partial header means the file
            // is truncated.
            if (got == 0) return;
            if (got < RecordHeader)
                throw new EndOfStreamException("待ち行の一時ファイルが途中で切れています: " + path);

            byte side = hdr[0];
            RowRef r = default;
            r.KeyHash = MemoryMarshal.Read<ulong>(hdr.AsSpan(1));
            r.Length = MemoryMarshal.Read<int>(hdr.AsSpan(9));
            r.KeyStart = MemoryMarshal.Read<int>(hdr.AsSpan(13));
            r.KeyLength = MemoryMarshal.Read<int>(hdr.AsSpan(17));
            r.KeyQuoted = hdr[21] != 0;
            r.Start = 0;

            // The buffer grows to at least the row length or double its size; a 200,000-byte row
            // with a 65,536-byte buffer gets a 200,000-byte buffer.
            if (buf.Length < r.Length)
                buf = new byte[Math.Max(r.Length, buf.Length * 2)];
            if (ReadFully(fs, buf.AsSpan(0, r.Length)) < r.Length)
                throw new EndOfStreamException("待ち行の一時ファイルが途中で切れています: " + path);

            // The same buffer is passed for every record and overwritten by the next one, so the
            // callback must finish with the row before returning.
            action(buf, r, side);
        }
    }

    /// <summary>
    /// Returns less than dest.Length only when the stream ends first.
    /// </summary>
    private static int ReadFully(Stream s, Span<byte> dest)
    {
        int total = 0;
        while (total < dest.Length)
        {
            int got = s.Read(dest.Slice(total));
            if (got == 0) break;
            total += got;
        }
        return total;
    }
}

/// <summary>
/// 1 区画の照合。相手の来ていない行をキーのハッシュの開番地表とアリーナに置き、相手が来たら比べて捨てる。
/// メモリーが上限を超えたら待ち行を一時ファイルへ移し、以後の行もそこへ書いて最後にまとめて照合する。
/// </summary>
internal sealed class Shard
{
    /// <summary>
    /// One slot is two ulongs; this size is used only to tally table memory in the meter.
    /// </summary>
    private const int SlotBytes = 16;
    private const long CompactMinBytes = 16L << 20;
    private const int SubFiles = 16;
    private const int MaxResolveDepth = 3;

    private readonly KeyedDiffEngine _e;
    /// <summary>
    /// The table size is always a power of two so Home can mask the hash; 1024 slots give mask
    /// 1023.
    /// </summary>
    private Slot[] _slots = new Slot[1024];
    private int _mask = 1023;
    private int _used;
    private Arena _arena;
    private SpillFile? _spill;
    /// <summary>
    /// Set during Finish so that re-matching spilled rows never triggers another eviction.
    /// </summary>
    private bool _resolving;

    public readonly KeyLog OldKeys;
    public readonly KeyLog NewKeys;

    private readonly List<CsvBytes.Field> _fo = new(16);
    private readonly List<CsvBytes.Field> _fn = new(16);
    private readonly List<CsvBytes.Field> _keyParts = new(4);

    public Shard(KeyedDiffEngine e)
    {
        _e = e;
        _arena = new Arena(e.Meter);
        // The initial table of 1024 slots adds 16,384 bytes to the meter.
        e.Meter.Add(_slots.Length * (long)SlotBytes);
        OldKeys = new KeyLog(e.KeyLogEntriesPerSide, () => e.NewTempPath("keys"));
        NewKeys = new KeyLog(e.KeyLogEntriesPerSide, () => e.NewTempPath("keys"));
    }

    public long PendingRows => _used;
    public long PendingBytes => _arena.Live;
    public bool Spilled => _spill != null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Home(ulong h) => (int)(h & (ulong)_mask);

    /// <param name="side">0 が旧、1 が新</param>
    public void Process(byte[] data, ref RowRef r, byte side, DiffSink sink)
    {
        // Hashes are logged before the spill check, so every row counts toward duplicate checks
        // whether it is matched now or later.
        if (_e.CheckDuplicates)
        {
            if (side == 0) OldKeys.Add(r.KeyHash);
            else NewKeys.Add(r.KeyHash);
        }
        // Once the shard has spilled, rows go straight to the file without matching; they are
        // matched in Finish.
        if (_spill != null)
        {
            _spill.Write(data.AsSpan(r.Start, r.Length), in r, side);
            return;
        }
        ProcessCore(data, ref r, side, sink);
    }

    private void ProcessCore(byte[] data, ref RowRef r, byte side, DiffSink sink)
    {
        ReadOnlySpan<byte> row = data.AsSpan(r.Start, r.Length);
        // Linear probing from the home slot; an empty slot ends the search, and then the row is
        // stored.
        int i = Home(r.KeyHash);
        while (true)
        {
            ref Slot slot = ref _slots[i];
            if (slot.Loc == 0) break;
            // Only a slot from the other side with the same hash is a candidate, so two rows of
            // the same side with one key both stay pending.
            if (slot.KeyHash == r.KeyHash && (byte)(slot.Loc & 1) != side)
            {
                // Loc encodes (location + 1) << 1 | side; arena location 0 on side 1 gives Loc 3,
                // and (3 >> 1) - 1 recovers 0.
                long loc = (long)(slot.Loc >> 1) - 1;
                var rec = _arena.Record(loc);
                int length = MemoryMarshal.Read<int>(rec);
                var other = rec.Slice(Arena.HeaderSize, length);
                byte otherSide = (byte)(slot.Loc & 1);
                // Equal hashes are not enough; the key bytes themselves must match.
                if (KeyMatch(rec, other, otherSide, row, side, in r))
                {
                    // Compare always takes the old row first, whichever side arrived last.
                    if (side == 1) Compare(other, row, sink);
                    else Compare(row, other, sink);
                    _arena.Free(length);
                    RemoveAt(i);
                    return;
                }
            }
            i = (i + 1) & _mask;
        }

        // The +1 keeps Loc from being 0 for location 0 on side 0, since 0 marks an empty slot.
        long added = _arena.Add(row, r.KeyStart, r.KeyLength, r.KeyQuoted);
        Insert(r.KeyHash, (ulong)(added + 1) << 1 | side);
        MaybeCompact();
        // Eviction needs both this shard's live bytes at EvictMinBytes or more and the shared
        // meter over the limit.
        if (!_resolving && _arena.Live >= _e.EvictMinBytes && _e.Meter.Read() > _e.MemoryLimitBytes)
            Evict();
    }

    private bool KeyMatch(ReadOnlySpan<byte> rec, ReadOnlySpan<byte> other, byte otherSide, ReadOnlySpan<byte> row, byte side, in RowRef r)
    {
        // With a single key column, the stored row's key comes from its header and the incoming
        // row's key from r.
        if (_e.SingleKey)
        {
            GetKey(rec, other, otherSide, out var key, out bool quoted);
            return KeyEquals(key, quoted, row.Slice(r.KeyStart, r.KeyLength), r.KeyQuoted);
        }

        // With several key columns, each column is parsed from both rows; a missing field counts
        // as an empty, unquoted value.
        int[] otherIndexes = _e.KeyIndexes(otherSide);
        int[] rowIndexes = _e.KeyIndexes(side);
        byte otherDelim = _e.Delim(otherSide);
        byte rowDelim = _e.Delim(side);
        bool quotes = _e.Quotes;
        for (int k = 0; k < otherIndexes.Length; k++)
        {
            ReadOnlySpan<byte> otherValue = default;
            ReadOnlySpan<byte> rowValue = default;
            bool otherQuoted = false;
            bool rowQuoted = false;
            if (CsvBytes.TryGetField(other, otherDelim, otherIndexes[k], out var otherField, quotes))
            {
                otherValue = other.Slice(otherField.Start, otherField.Length);
                otherQuoted = otherField.Quoted;
            }
            if (CsvBytes.TryGetField(row, rowDelim, rowIndexes[k], out var rowField, quotes))
            {
                rowValue = row.Slice(rowField.Start, rowField.Length);
                rowQuoted = rowField.Quoted;
            }
            if (!KeyEquals(otherValue, otherQuoted, rowValue, rowQuoted))
                return false;
        }
        return true;
    }

    /// <summary>置いてある行のキーを取り出す。見出しに位置がなければ行を切って探す</summary>
    private void GetKey(ReadOnlySpan<byte> rec, ReadOnlySpan<byte> row, byte side, out ReadOnlySpan<byte> key, out bool quoted)
    {
        ushort keyStart = MemoryMarshal.Read<ushort>(rec.Slice(4));
        quoted = rec[8] != 0;
        // 0xFFFF is the marker written by WriteHeader when the key position did not fit in 16
        // bits.
        if (keyStart != ushort.MaxValue)
        {
            ushort keyLength = MemoryMarshal.Read<ushort>(rec.Slice(6));
            key = row.Slice(keyStart, keyLength);
            return;
        }
        if (CsvBytes.TryGetField(row, _e.Delim(side), _e.KeyIndexes(side)[0], out var field, _e.Quotes))
        {
            key = row.Slice(field.Start, field.Length);
            quoted = field.Quoted;
            return;
        }
        // A missing key field yields an empty key.
        key = default;
    }

    private void KeyParts(ReadOnlySpan<byte> row, byte side)
    {
        _keyParts.Clear();
        foreach (int index in _e.KeyIndexes(side))
        {
            _keyParts.Add(CsvBytes.TryGetField(row, _e.Delim(side), index, out var field, _e.Quotes)
                ? field
                : new CsvBytes.Field(row.Length, 0, false));
        }
    }

    private void Insert(ulong keyHash, ulong loc)
    {
        // Keeps the load at or under 0.7: with 1024 slots, inserting the 717th entry (7170 > 7168)
        // doubles the table first.
        if ((_used + 1) * 10 > _slots.Length * 7) Grow();
        int i = Home(keyHash);
        while (_slots[i].Loc != 0) i = (i + 1) & _mask;
        _slots[i].KeyHash = keyHash;
        _slots[i].Loc = loc;
        _used++;
    }

    private void Grow()
    {
        var old = _slots;
        _slots = new Slot[old.Length * 2];
        _mask = _slots.Length - 1;
        // Adding the old length times 16 equals the growth, because the new table is exactly twice
        // the old one.
        _e.Meter.Add(old.Length * (long)SlotBytes);
        foreach (var slot in old)
        {
            if (slot.Loc == 0) continue;
            int i = Home(slot.KeyHash);
            while (_slots[i].Loc != 0) i = (i + 1) & _mask;
            _slots[i] = slot;
        }
    }

    /// <summary>枠を空け、後ろに続く枠のうち詰められるものを詰める</summary>
    private void RemoveAt(int hole)
    {
        int j = hole;
        while (true)
        {
            j = (j + 1) & _mask;
            if (_slots[j].Loc == 0) break;
            int home = Home(_slots[j].KeyHash);
            // The entry at j must stay if its home lies cyclically in (hole, j]; with mask 7, hole
            // 6 and j 1, it stays for homes 7, 0 and 1 and otherwise moves into the hole.
            bool stays = hole <= j ? hole < home && home <= j : hole < home || home <= j;
            if (!stays)
            {
                _slots[hole] = _slots[j];
                hole = j;
            }
        }
        // The last hole reached is the one left empty.
        _slots[hole] = default;
        _used--;
    }

    private static bool KeyEquals(ReadOnlySpan<byte> a, bool aq, ReadOnlySpan<byte> b, bool bq)
    {
        // Two unquoted values are compared as raw bytes; if either is quoted, CsvBytes.ValueEquals
        // decides.
        if (!aq && !bq) return a.SequenceEqual(b);
        return CsvBytes.ValueEquals(a, aq, b, bq);
    }

    private void Compare(ReadOnlySpan<byte> oldRow, ReadOnlySpan<byte> newRow, DiffSink sink)
    {
        // Under SameLayout, byte-identical rows count as the same without being split.
        if (_e.SameLayout && oldRow.SequenceEqual(newRow))
        {
            sink.SameRows++;
            return;
        }

        bool quotes = _e.Quotes;
        CsvBytes.Split(oldRow, _e.DelimOld, _fo, quotes);
        CsvBytes.Split(newRow, _e.DelimNew, _fn, quotes);
        bool changed = false;
        foreach (CompareColumn column in _e.Columns)
        {
            ReadOnlySpan<byte> oldValue = default;
            ReadOnlySpan<byte> newValue = default;
            bool oldQuoted = false;
            bool newQuoted = false;
            // A column whose index is negative or beyond the row's fields compares as empty.
            if (column.Old >= 0 && column.Old < _fo.Count)
            {
                var field = _fo[column.Old];
                oldValue = oldRow.Slice(field.Start, field.Length);
                oldQuoted = field.Quoted;
            }
            if (column.New >= 0 && column.New < _fn.Count)
            {
                var field = _fn[column.New];
                newValue = newRow.Slice(field.Start, field.Length);
                newQuoted = field.Quoted;
            }
            if (CsvBytes.ValueEquals(oldValue, oldQuoted, newValue, newQuoted)) continue;

            // Key parts come from the old row's key columns and are gathered only once per changed
            // row, at its first differing cell.
            if (!changed)
            {
                changed = true;
                _keyParts.Clear();
                foreach (int index in _e.KeyIndexOld)
                    _keyParts.Add(index < _fo.Count ? _fo[index] : new CsvBytes.Field(oldRow.Length, 0, false));
            }
            // One output record is written for each differing cell.
            sink.WriteChanged(oldRow, _keyParts, column.NameUtf8, oldValue, oldQuoted, newValue, newQuoted);
        }

        if (changed) sink.ChangedRows++;
        else sink.SameRows++;
    }

    /// <summary>アリーナの使われていない分が多くなったら、生きている行だけを新しいアリーナへ移す</summary>
    private void MaybeCompact()
    {
        var old = _arena;
        // Runs when at least 16 MiB have been packed and that total is at least 1.25 times the
        // live bytes; 25 MiB packed with 20 MiB live compacts, 24 MiB does not.
        if (old.Allocated < CompactMinBytes || old.Allocated < old.Live + old.Live / 4) return;

        var fresh = new Arena(_e.Meter);
        for (int i = 0; i < _slots.Length; i++)
        {
            ulong l = _slots[i].Loc;
            if (l == 0) continue;
            long loc = (long)(l >> 1) - 1;
            long moved = fresh.CopyFrom(old, loc);
            // The side bit is kept while the location is rewritten to the new arena.
            _slots[i].Loc = (ulong)(moved + 1) << 1 | (l & 1);
        }
        fresh.Allocated = fresh.Live;
        // The old chunks leave the meter and go to the spare pool, while the fresh arena's chunks
        // were added as they were filled.
        old.RecycleAll();
        _arena = fresh;
        Interlocked.Increment(ref _e.Compactions);
    }

    /// <summary>待ち行をすべて一時ファイルへ移し、表を空にする</summary>
    private void Evict()
    {
        // Every pending row is written out, then the table is reset to 1024 slots and the arena is
        // recycled.
        _spill = new SpillFile(_e.NewTempPath("pending"));
        for (int i = 0; i < _slots.Length; i++)
        {
            ulong l = _slots[i].Loc;
            if (l != 0) WriteSlotTo(_spill, _slots[i].KeyHash, l);
        }
        ResetTable();
        Interlocked.Increment(ref _e.SpilledShards);
    }

    private void WriteSlotTo(SpillFile f, ulong keyHash, ulong l)
    {
        long loc = (long)(l >> 1) - 1;
        byte side = (byte)(l & 1);
        var rec = _arena.Record(loc);
        int length = MemoryMarshal.Read<int>(rec);
        var row = rec.Slice(Arena.HeaderSize, length);

        RowRef r = default;
        r.KeyHash = keyHash;
        if (_e.SingleKey)
        {
            GetKey(rec, row, side, out var key, out bool quoted);
            // The key's offset is measured from the addresses of the two spans; an empty key is
            // recorded at the row's end.
            r.KeyStart = key.IsEmpty
                ? length
                : (int)Unsafe.ByteOffset(ref MemoryMarshal.GetReference(row), ref MemoryMarshal.GetReference(key));
            r.KeyLength = key.Length;
            r.KeyQuoted = quoted;
        }
        else
        {
            // Storing 0xFFFF makes the arena header fall back to the no-position marker when these
            // rows are read back.
            r.KeyStart = ushort.MaxValue;
            r.KeyLength = ushort.MaxValue;
        }
        f.Write(row, in r, side);
    }

    private void ResetTable() => SetTable(1024);

    private void SetTable(int size)
    {
        // The meter is adjusted by the change in table size; the arena's chunks are released as
        // well.
        _e.Meter.Add((size - _slots.Length) * (long)SlotBytes);
        _slots = new Slot[size];
        _mask = size - 1;
        _used = 0;
        _arena.RecycleAll();
    }

    /// <summary>残った行を追加・削除として出す。一時ファイルへ移した区画はここで照合し直す</summary>
    public void Finish(DiffSink sink)
    {
        if (_spill == null)
        {
            Flush(sink);
            return;
        }
        // The file is closed before being read back, and its size is added to the engine's spill
        // total.
        _spill.Close();
        Interlocked.Add(ref _e.SpillBytes, _spill.Bytes);
        string path = _spill.Path;
        _spill = null;
        _resolving = true;
        ResolveFile(path, 0, sink);
    }

    /// <summary>ファイルがメモリーに収まれば照合する。収まらなければキーのハッシュで 16 本に分けて順に照合する</summary>
    private void ResolveFile(string path, int depth, DiffSink sink)
    {
        long size = new FileInfo(path).Length;
        // The file is matched in memory if 1.5 times its size fits within ResolveLimitBytes, or
        // regardless of size at depth 3; a 100 MB file needs a limit of at least 150 MB.
        if (size + size / 2 <= _e.ResolveLimitBytes || depth >= MaxResolveDepth)
        {
            ResetTable();
            // Rows go back through ProcessCore rather than Process, so their hashes are not logged
            // a second time.
            SpillFile.ReadAll(path, (buf, r, side) => ProcessCore(buf, ref r, side, sink));
            File.Delete(path);
            // Leftovers from this file are reported before the next file is read.
            Flush(sink);
            return;
        }

        var subs = new SpillFile[SubFiles];
        try
        {
            for (int i = 0; i < SubFiles; i++)
                subs[i] = new SpillFile(_e.NewTempPath("part"));
            // Each level takes a different 4-bit slice of the hash (bits 28–31, then 32–35, then
            // 36–39), so rows with equal hashes always land in the same part; a hash of 0x30000000
            // goes to part 3 at depth 0.
            int shift = 28 + 4 * depth;
            SpillFile.ReadAll(path, (buf, r, side) =>
                subs[(int)((r.KeyHash >> shift) & (SubFiles - 1))].Write(buf.AsSpan(0, r.Length), in r, side));
        }
        finally
        {
            // All parts are closed even if splitting throws, which frees their file handles.
            foreach (var sub in subs) sub?.Close();
        }
        File.Delete(path);
        foreach (var sub in subs)
            ResolveFile(sub.Path, depth + 1, sink);
    }

    private void Flush(DiffSink sink)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            ulong l = _slots[i].Loc;
            if (l == 0) continue;
            long loc = (long)(l >> 1) - 1;
            byte side = (byte)(l & 1);
            var rec = _arena.Record(loc);
            int length = MemoryMarshal.Read<int>(rec);
            var row = rec.Slice(Arena.HeaderSize, length);
            KeyParts(row, side);
            // Side 1 rows are reported as added, side 0 rows as deleted.
            sink.WriteAddedOrDeleted(side == 1, row, _keyParts);
        }
        // A one-slot table with an emptied arena leaves the finished shard holding almost no
        // memory.
        SetTable(1);
    }

    /// <summary>並べ替えて、2 回以上出てくるキーの種類を数える（例は 20 件まで）</summary>
    public static long CountDuplicates(ulong[] keys, int n, List<ulong>? examples)
    {
        if (n < 2) return 0;
        // Sorts the caller's array in place, so its order is changed.
        Array.Sort(keys, 0, n);
        long duplicates = 0;
        for (int i = 1; i < n; i++)
        {
            if (keys[i] != keys[i - 1]) continue;
            // A hash is counted once, at its second occurrence; [5, 5, 5, 7, 7] gives 2.
            if (i < 2 || keys[i - 1] != keys[i - 2])
            {
                duplicates++;
                if (examples != null && examples.Count < 20)
                    examples.Add(keys[i]);
            }
        }
        return duplicates;
    }

    private struct Slot
    {
        public ulong KeyHash;
        public ulong Loc;  // 0 は空き。それ以外は (アリーナの位置 + 1) << 1 | 側
    }
}
