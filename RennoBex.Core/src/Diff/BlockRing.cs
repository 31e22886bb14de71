/*
 * Streams a file into pooled, fixed-size blocks that a consumer takes from a BlockingCollection,
 * and can convert the text to UTF-8 on the way. FileReader rents a Block from BlockPool and fills
 * it after a reserved gap. A short read marks the final block, and each block is then handed to
 * the output queue. A block goes back to the free list once Release drops its count to zero. Rent
 * waits while the pool is empty, so the pool size limits how many blocks are in flight. Two
 * readers can share one Pacer, which keeps their progress in proportion to the two file sizes so
 * one side never runs far ahead.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace RennoBex.Core.Diff;

/// <summary>読み込みの塊。参照数が 0 になったら置き場に戻る。</summary>
internal sealed class Block
{
    public readonly byte[] Data;
    public int Start;
    public int End;       // データの終わり（この位置の手前まで）
    public bool Last;     // 最後の塊
    public int Ref;       // 参照数
    private readonly BlockPool _pool;

    public Block(int size, BlockPool pool)
    {
        // Contents start as leftover memory; only the range Start..End means anything after a
        // reader fills it.
        Data = GC.AllocateUninitializedArray<byte>(size);
        _pool = pool;
    }

    public void AddRef() => Interlocked.Increment(ref Ref);
    public void Release()
    {
        // Only the call that brings the count to zero returns the block, so balanced
        // AddRef/Release pairs put it back in the pool once.
        if (Interlocked.Decrement(ref Ref) == 0) _pool.Return(this);
    }
}

/// <summary>塊を使い回す置き場。</summary>
internal sealed class BlockPool
{
    /// <summary>
    /// Starts holding every block; Take waits while all are rented, which limits readers to the
    /// pool size.
    /// </summary>
    private readonly BlockingCollection<Block> _free = new();   // 使える塊

    public BlockPool(int count, int size)
    {
        for (var i = 0; i < count; i++) _free.Add(new Block(size, this));
    }

    public Block Rent(CancellationToken ct)
    {
        // Waits until some block is returned; cancelling the token makes Take throw
        // OperationCanceledException.
        var b = _free.Take(ct);
        // Resets the count and flag left from the previous use; Start and End keep stale values
        // and the renter must set them.
        b.Ref = 1;
        b.Last = false;
        return b;
    }

    public void Return(Block b) => _free.Add(b);
}

/// <summary>両側の読み出しを、それぞれの大きさに比例して歩調を合わせる。
/// 片側が先に進みすぎたら、もう片側が追いつくまで待つ。</summary>
internal sealed class Pacer
{
    private readonly long[] _total;
    private readonly long _slack;
    private readonly long[] _read = new long[2];
    private readonly bool[] _done = new bool[2];
    private readonly object _lock = new();

    public Pacer(long total0, long total1, long slack)
    {
        // Clamping to 1 keeps WaitTurn from dividing by zero when a file is empty.
        _total = new[] { Math.Max(1, total0), Math.Max(1, total1) };
        _slack = slack;
    }

    public void Advance(int side, long n)
    {
        lock (_lock)
        {
            _read[side] += n;
            // Wakes any side sleeping in WaitTurn so it checks its lead again at once.
            Monitor.PulseAll(_lock);
        }
    }

    public void Done(int side)
    {
        lock (_lock)
        {
            _done[side] = true;
            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>相手側の進みに比べて、この側が slack を超えて先に進んでいれば待つ。
    /// 相手が読み終えたか、中止されたら待たない。</summary>
    public void WaitTurn(int side, CancellationToken ct)
    {
        lock (_lock)
        {
            // The loop ends without waiting once the other side is done or the token is cancelled,
            // so a finished or failed partner never holds this side back.
            while (!_done[1 - side] && !ct.IsCancellationRequested)
            {
                // 相手の進みをこの側の大きさに換算した位置
                var expected = (double)_read[1 - side] * _total[side] / _total[1 - side];
                // Example: totals of 100 and 200 MB with the other side at 50 MB give an expected
                // 25 MB here; with a slack of 4 MB this side keeps going until it has read more
                // than 29 MB.
                if (_read[side] - expected <= _slack) return;
                // The timed wait checks cancellation again every 50 ms, because cancelling the
                // token does not pulse the lock.
                Monitor.Wait(_lock, 50);
            }
        }
    }
}

/// <summary>ファイルを塊に読み、出口へ流す。文字コードが指定されていれば UTF-8 に直しながら読む。</summary>
internal sealed class FileReader
{
    private readonly Func<Stream> _open;
    private readonly BlockPool _pool;
    private readonly int _reserve;    // 塊の先頭に空けておく余白
    private readonly int _payload;    // 1塊に読む量
    private readonly System.Text.Encoding? _transcodeFrom;
    private readonly int _skip;
    public long BytesRead;            // 読んだバイト数（進み具合に使う）
    private readonly Pacer? _pacer;
    private readonly int _side;

    public FileReader(Func<Stream> open, BlockPool pool, int reserve, int payload,
        System.Text.Encoding? transcodeFrom, int bomLength, Pacer? pacer = null, int side = 0)
    {
        _open = open;
        _pool = pool;
        _reserve = reserve;
        _payload = payload;
        _transcodeFrom = transcodeFrom;
        // The BOM is skipped only when transcoding; a raw read passes it through in the first
        // block.
        _skip = transcodeFrom != null ? bomLength : 0;
        _pacer = pacer;
        _side = side;
    }

    public void Run(BlockingCollection<Block> output, CancellationToken ct)
    {
        try
        {
            using var fs = _open();
            if (_skip > 0) RowReader.Skip(fs, _skip);

            if (_transcodeFrom == null) ReadRaw(fs, output, ct);
            else                        ReadTranscoded(fs, output, ct);
        }
        finally
        {
            // These run in finally so that, even after an exception or cancellation, the partner's
            // WaitTurn stops waiting and the consumer's enumeration of output ends.
            _pacer?.Done(_side);
            output.CompleteAdding();
        }
    }

    private void ReadRaw(Stream fs, BlockingCollection<Block> output, CancellationToken ct)
    {
        Block block;
        do
        {
            block = _pool.Rent(ct);
            _pacer?.WaitTurn(_side, ct);
            // Writes after the reserved gap; blocks must hold at least _reserve + _payload bytes
            // or AsSpan throws.
            var n = ReadFully(fs, block.Data.AsSpan(_reserve, _payload));
            Interlocked.Add(ref BytesRead, n);
            _pacer?.Advance(_side, n);
            block.Start = _reserve;
            block.End = _reserve + n;
            // A short read marks the end, so an empty file, or one whose length is an exact
            // multiple of _payload, ends with an extra block of zero bytes.
            block.Last = n < _payload;
            // After Add the block belongs to the consumer; the reader keeps no reference to it and
            // does not release it.
            output.Add(block, ct);
        } while (!block.Last);
    }

    /// <summary>元の文字コードから UTF-8 に直しながら読む。</summary>
    private void ReadTranscoded(Stream fs, BlockingCollection<Block> output, CancellationToken ct)
    {
        // Example: a payload of 65536 gives 21829 input bytes and a 21845-char buffer; at most 3
        // UTF-8 bytes per char makes at most 65535 output bytes, which fits the payload.
        var inBuf = _payload / 3 - 16;                 // UTF-8 は1字最大3バイトなので、塊に収まる量だけ読む
        var inBytes = GC.AllocateUninitializedArray<byte>(inBuf);
        var chars = GC.AllocateUninitializedArray<char>(inBuf + 16);
        // The decoder and encoder live across loop iterations, so a multi-byte sequence split
        // between two reads is carried over to the next one.
        var dec = _transcodeFrom!.GetDecoder();
        var enc = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetEncoder();

        int gotBytes;
        bool flush;
        do
        {
            // Pacing counts source bytes, not UTF-8 output, and here the wait comes before
            // renting, unlike ReadRaw.
            _pacer?.WaitTurn(_side, ct);
            gotBytes = ReadFully(fs, inBytes);
            Interlocked.Add(ref BytesRead, gotBytes);
            _pacer?.Advance(_side, gotBytes);
            // flush on the final short read makes the decoder and encoder emit whatever they still
            // hold.
            flush = gotBytes < inBuf;
            var chs = dec.GetChars(inBytes, 0, gotBytes, chars, 0, flush);
            var block = _pool.Rent(ct);
            var bytes = enc.GetBytes(chars, 0, chs, block.Data, _reserve, flush);
            block.Start = _reserve;
            block.End = _reserve + bytes;
            block.Last = flush;
            output.Add(block, ct);
        } while (!flush);
    }

    private static int ReadFully(Stream fs, Span<byte> dest)
    {
        var total = 0;
        while (total < dest.Length)
        {
            // The result is shorter than dest only when the stream reports end of data.
            var n = fs.Read(dest[total..]);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
}
