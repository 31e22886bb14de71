/*
 * Builds the body of a CSV diff as UTF-8 bytes and keeps counts of added rows, deleted rows and
 * changed cells, even when output is disabled. Each row holds a kind marker, the optional extra
 * column and the key fields, which are sliced out of the source row by offset. Changed rows then
 * add the column name, the old value and the new value. After each row, a buffer that has reached
 * 32 MiB is moved into a temp file that is deleted on close, so file bytes always come before
 * buffer bytes. CopyTo writes both parts in that order.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RennoBex.Core.Diff;

/// <summary>並列ワーカーが積む CSV 本文。メモリが膨らんだら一時ファイルへ逃がす。</summary>
internal sealed class DiffSink : IDisposable
{
    // 種別マーカーは固定値なのでそのまま書く。
    // 他は CsvBytes.WriteField でクォートする。
    private static readonly byte[] KindAdded = Encoding.UTF8.GetBytes("追加");
    private static readonly byte[] KindDeleted = Encoding.UTF8.GetBytes("削除");
    private static readonly byte[] KindChanged = Encoding.UTF8.GetBytes("変更");

    private readonly bool _enabled;
    private readonly Encoding _enc;
    private readonly bool _encIsUtf8;
    private readonly Func<string> _newPath;
    // 種別の直後、キー列の前に付ける追加列（先頭のカンマ込み）。
    private readonly byte[] _extra;

    /// <summary>
    /// This is checked only after a whole row has been written, so the buffer can go past the
    /// threshold by one row before it spills.
    /// </summary>
    private const int SpillAt = 32 * 1024 * 1024;
    private readonly ArrayBufferWriter<byte> _buf = new(1024 * 1024);
    /// <summary>
    /// This stays null until the first spill, and while it is null all output is in _buf.
    /// </summary>
    private FileStream? _file;

    /// <summary>
    /// These scratch buffers are reused across calls and grow to twice the needed length when too
    /// small.
    /// </summary>
    private char[] _chars = new char[1024];
    private byte[] _tmp = new byte[4096];

    public DiffSink(bool enabled, Encoding workEncoding, bool workIsUtf8, Func<string> newPath, string? extraColumn = null)
    {
        if (extraColumn != null)
        {
            // The leading comma and the quoted field are built once here, so each row only copies
            // these bytes.
            var h = new ArrayBufferWriter<byte>();
            h.Write(","u8);
            CsvBytes.WriteField(h, Encoding.UTF8.GetBytes(extraColumn), (byte)',');
            _extra = h.WrittenSpan.ToArray();
        }
        _enabled = enabled;
        _enc = workEncoding;
        _encIsUtf8 = workIsUtf8;
        // 一時ファイルのパスは溢れたときに初めて作る。
        _newPath = newPath;
    }

    public long Added, Deleted, ChangedRows, ChangedCells, SameRows;

    public void WriteAddedOrDeleted(bool added, ReadOnlySpan<byte> row,
        List<CsvBytes.Field> keyParts)
    {
        if (added) Added++; else Deleted++;
        if (!_enabled) return;
        Put(added ? KindAdded : KindDeleted);
        if (_extra != null) Put(_extra);
        PutKey(row, keyParts);
        // Added and deleted rows leave the column, old and new fields empty, so they keep the same
        // column count as changed rows.
        Put(",,,\n"u8);
        MaybeSpill();
    }

    public void WriteChanged(ReadOnlySpan<byte> row, List<CsvBytes.Field> keyParts,
        byte[] columnNameUtf8, ReadOnlySpan<byte> oldRaw, bool oldQuoted,
        ReadOnlySpan<byte> newRaw, bool newQuoted)
    {
        ChangedCells++;
        // 出力しない場合も件数は数える。
        if (!_enabled) return;
        Put(KindChanged);
        if (_extra != null) Put(_extra);
        PutKey(row, keyParts);
        PutByte((byte)',');
        CsvBytes.WriteField(_buf, columnNameUtf8, (byte)','); // 列名は CSV 由来で任意を含む
        PutByte((byte)',');
        PutValue(oldRaw, oldQuoted); // 原文はクォート付きのまま出さない
        PutByte((byte)',');
        PutValue(newRaw, newQuoted);
        PutByte((byte)'\n');
        MaybeSpill();
    }

    /// <summary>組み立てた本文を output へ。溢れた分は一時ファイルから戻す。</summary>
    public void CopyTo(Stream output)
    {
        if (_file != null)
        {
            _file.Flush();
            // Flush pushes out the 64 KiB stream buffer, and the rewind makes the spilled bytes
            // read from the start.
            _file.Position = 0;
            _file.CopyTo(output, 1024 * 1024);
        }
        // The buffer holds the rows written since the last spill, so it goes after the file to
        // keep row order.
        output.Write(_buf.WrittenSpan);
    }

    public void Dispose()
    {
        // DeleteOnClose で自動的に消える。
        _file?.Dispose();
        _file = null;
    }

    // ---- 下請け ----

    private void MaybeSpill()
    {
        if (_buf.WrittenCount < SpillAt) return;
        // CreateNew throws if the path already exists, and the path factory is called only on the
        // first spill.
        _file ??= new FileStream(_newPath(), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
        _file.Write(_buf.WrittenSpan);
        // This resets the written count so the next rows start at the beginning of the buffer.
        _buf.Clear();
    }

    private void PutKey(ReadOnlySpan<byte> row, List<CsvBytes.Field> keyParts)
    {
        foreach (var f in keyParts)
        {
            PutByte((byte)',');
            PutValue(row.Slice(f.Start, f.Length), f.Quoted);
        }
    }

    private void Put(ReadOnlySpan<byte> s) => _buf.Write(s);

    private void PutByte(byte b) { _buf.GetSpan(1)[0] = b; _buf.Advance(1); }

    /// <summary>入力エンコで書かれたフィールドを抜き出し、UTF-8 にして再クォートして書く。</summary>
    private void PutValue(ReadOnlySpan<byte> raw, bool quoted)
    {
        // For example, a 5000-byte field with a 4096-byte _tmp replaces _tmp with a 10000-byte
        // array.
        if (_tmp.Length < raw.Length) _tmp = new byte[raw.Length * 2];
        int n = CsvBytes.Unquote(raw, quoted, _tmp);
        var inner = _tmp.AsSpan(0, n);

        if (_encIsUtf8)
        {
            CsvBytes.WriteField(_buf, inner, (byte)',');
            return;
        }
        // utf-8 以外: いったん文字にしてから UTF-8 へ。
        int chars = _enc.GetMaxCharCount(n);
        if (_chars.Length < chars) _chars = new char[chars * 2];
        int cc = _enc.GetChars(inner, _chars);
        int bytes = Encoding.UTF8.GetMaxByteCount(cc);
        // The rented array may be longer than requested, and only its first bc bytes are written
        // out.
        byte[] tmp = System.Buffers.ArrayPool<byte>.Shared.Rent(bytes);
        try
        {
            int bc = Encoding.UTF8.GetBytes(_chars.AsSpan(0, cc), tmp);
            CsvBytes.WriteField(_buf, tmp.AsSpan(0, bc), (byte)',');
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(tmp); }
    }
}
