/*
 * Turns the Equal and Change calls of a diff run into unified diff hunks. Equal keeps the last
 * context lines in _before and, while a hunk is open, adds trailing context to it. Change opens a
 * hunk if none is open, writes the held context and the - and + lines into _body, and resets the
 * gap counter _after. Flush writes a hunk when a gap grows past twice the context, and End writes
 * the last one, with the header first, since the line counts are only known by then. Dispose
 * releases the body and deletes any temporary file.
 */
using System.Globalization;
using System.Text;

namespace RennoBex.Core.Text;

/// <summary>
/// GNU patch・git apply が読める unified diff を書く。hunk の見出しには行数が要るので、本文はいったん
/// メモリに溜め、大きくなったら一時ファイルへ移す。同じファイルどうしなら何も書かない。
/// </summary>
public sealed class UnifiedDiffWriter(Stream output, TextSource oldSource, TextSource newSource, int context,
                                      Func<string> tempPath) : ITextDiffSink, IDisposable
{
    // hunk の本文がこれを超えたら一時ファイルへ移す
    private const int MemoryLimit = 4 << 20;
    private static readonly byte[] NoNewline = "\\ No newline at end of file\n"u8.ToArray();
    // 次の変化の前に置く文脈（最後の context 行）
    private readonly Queue<byte[]> _before = new();
    /// <summary>
    /// Starts as a MemoryStream and is swapped for a temporary FileStream once it passes
    /// MemoryLimit; because _temp stays set, that switch happens only once.
    /// </summary>
    private Stream _body = new MemoryStream();
    private string? _temp;
    private bool _open, _headed;
    private long _oldStart, _newStart, _oldCount, _newCount;
    // 最後の変化の後に来た等しい行の数
    private long _after;

    public long Hunks { get; private set; }

    public void Equal(TextDiffCursor a, TextDiffCursor b, int count)
    {
        int i = 0;
        // 変化の後の文脈は context 行まで今の hunk に入れる（行は旧の側のバイト）
        if (_open)
            for (; i < count && _after < context; i++, _after++) Context(a.Line(i), a.IsUnterminated(i));
        _after += count - i;
        // Only the last context lines of this run can become leading context; k starts after any
        // lines already written as trailing context, so no line is written twice.
        for (int k = Math.Max(i, count - context); k < count; k++)
        {
            _before.Enqueue(a.Line(k).ToArray());
            if (_before.Count > context) _before.Dequeue();
        }
    }

    public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
    {
        // 前の変化から 2×context 行より離れていれば別の hunk にする。近ければすき間の行ごとつなぐ
        if (_open && _after > 2L * context) Flush();
        if (!_open)
        {
            _open = true;
            _oldStart = a.LineNo - _before.Count;
            _newStart = b.LineNo - _before.Count;
            _oldCount = _newCount = 0;
        }
        foreach (var l in _before) Context(l, false);
        _before.Clear();
        for (int i = 0; i < del; i++, _oldCount++) Line((byte)'-', a.Line(i), a.IsUnterminated(i));
        for (int i = 0; i < ins; i++, _newCount++) Line((byte)'+', b.Line(i), b.IsUnterminated(i));
        _after = 0;
    }

    public void End(TextDiffCursor a, TextDiffCursor b)
    {
        if (_open) Flush();
        output.Flush();
    }

    private void Context(ReadOnlySpan<byte> line, bool unterminated)
    {
        Line((byte)' ', line, unterminated);
        _oldCount++;
        _newCount++;
    }

    private void Line(byte mark, ReadOnlySpan<byte> line, bool unterminated)
    {
        _body.WriteByte(mark);
        _body.Write(line);
        _body.WriteByte((byte)'\n');
        if (unterminated) _body.Write(NoNewline);
        // The size is checked after each line, so the body can pass MemoryLimit by up to one line
        // before it moves to disk.
        if (_temp == null && _body.Length > MemoryLimit)
        {
            _temp = tempPath();
            var f = new FileStream(_temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);
            ((MemoryStream)_body).WriteTo(f);
            _body = f;
        }
    }

    /// <summary>見出しを書いてから、溜めた本文を写す。</summary>
    private void Flush()
    {
        if (!_headed)
        {
            Write($"--- {Label(oldSource)}\n+++ {Label(newSource)}\n");
            _headed = true;
        }
        Write($"@@ -{Range(_oldStart, _oldCount)} +{Range(_newStart, _newCount)} @@\n");
        // Rewinding, copying and then truncating lets the same stream, in memory or on disk, serve
        // the next hunk.
        _body.Position = 0;
        _body.CopyTo(output);
        _body.SetLength(0);
        _open = false;
        Hunks++;
    }

    private void Write(string s) => output.Write(Encoding.UTF8.GetBytes(s));

    // 名前と更新時刻（GNU diff と同じ「2024-01-02 03:04:05.0000000 +0900」の形）
    private static string Label(TextSource s)
    {
        if (s.Modified is not { } t) return s.Name;
        string time = t.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);
        // zzz gives an offset such as +09:00; removing the character three from the end drops its
        // colon, which gives +0900.
        return s.Name + "\t" + time.Remove(time.Length - 3, 1);
    }

    // 1 行なら行数を省き、0 行なら直前の行の番号を書く（GNU diff の決まり）
    private static string Range(long start, long count)
        => count == 1 ? $"{start}" : $"{(count == 0 ? start - 1 : start)},{count}";

    public void Dispose()
    {
        _body.Dispose();
        // Deletes the temporary file only after _body, which holds it open, has been disposed.
        if (_temp != null) File.Delete(_temp);
    }
}
