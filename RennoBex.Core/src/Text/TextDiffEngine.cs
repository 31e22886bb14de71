/*
 * Runs a streaming line diff. Each input is opened, its encoding is settled and, if needed,
 * transcoded to UTF-8, then a LineProducer reads it on its own task into a bounded queue that a
 * LineWindow pulls from. The main loop passes the run of leading lines with equal hashes to Same;
 * when the first lines differ it calls Resync, which grows a lookahead window to find an anchor
 * and hands the part before it to Align. Same and Change are the only methods that call the sink
 * and consume lines, which keeps both cursors and the result counters in step.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Text;

namespace RennoBex.Core.Text;

/// <summary>
/// 2 つの文章を行の流れとして読み、等しい行の並びと変化をファイルの順に sink へ渡す。
/// ファイル全体は持たず、食い違った所から先だけを窓に取って目印を探す。
/// </summary>
public sealed class TextDiffEngine(TextDiffOptions o)
{
    // 目印は続けて一致する行の数。1 行だけの一致（空行・括弧など）は目印にせず Myers にまかせる
    private const int AnchorRun = 2;
    // 目印を探す最初の窓の行数。見つからなければ MaxLookahead まで倍にする
    private const int FirstLookahead = 64;

    /// <summary>
    /// Run sets these fields at its start and Resync, Align, Change and Same read them, so two Run
    /// calls on one instance must not overlap.
    /// </summary>
    private ITextDiffSink _sink = null!;
    private TextDiffResult _r = null!;
    private LineWindow _a = null!, _b = null!;
    private TextDiffCursor _ca = null!, _cb = null!;
    /// <summary>
    /// True while consecutive Change calls belong to one change region; Same clears it, so the next
    /// Change counts a new region.
    /// </summary>
    private bool _inChange;

    public TextDiffResult Run(TextSource a, TextSource b, ITextDiffSink sink)
    {
        var sw = Stopwatch.StartNew();
        var r = _r = new TextDiffResult();
        _sink = sink;
        _inChange = false;
        using var fa = Open(a, out var ea);
        using var fb = Open(b, out var eb);
        // 同じ ASCII 互換の符号化ならバイトのまま比べる。違えば UTF-8 でない側を UTF-8 に写す
        bool same = ea == eb && TextEncodings.IsAsciiCompatible(ea);
        // A side is raw when both sides share an ASCII-compatible encoding, or when that side
        // already is UTF-8. Example: with the old file in another encoding and the new one in
        // UTF-8, same is false, so only the old side is transcoded.
        r.OldRaw = same || ea == FileEncoding.Utf8;
        r.NewRaw = same || eb == FileEncoding.Utf8;
        r.Transcoded = !r.OldRaw || !r.NewRaw;
        r.OldEncoding = TextEncodings.Name(ea);
        r.NewEncoding = TextEncodings.Name(eb);

        using var sa = r.OldRaw ? fa : Encoding.CreateTranscodingStream(fa, TextEncodings.Get(ea), new UTF8Encoding(false));
        using var sb = r.NewRaw ? fb : Encoding.CreateTranscodingStream(fb, TextEncodings.Get(eb), new UTF8Encoding(false));
        using var cts = new CancellationTokenSource();
        // With a capacity of 2, a producer blocks once two chunks are waiting, so reading never
        // runs far ahead of the comparison.
        var qa = new BlockingCollection<LineChunk>(2);
        var qb = new BlockingCollection<LineChunk>(2);
        var pa = new LineProducer(sa, o.Compare.For(ea == FileEncoding.Cp932 && r.OldRaw), ChunkBytes(a))
        { LineStarts = o.RecordLineIndex ? new() : null };
        var pb = new LineProducer(sb, o.Compare.For(eb == FileEncoding.Cp932 && r.NewRaw), ChunkBytes(b))
        { LineStarts = o.RecordLineIndex ? new() : null };
        var ta = Task.Run(() => pa.Run(qa, cts.Token));
        var tb = Task.Run(() => pb.Run(qb, cts.Token));
        try
        {
            _a = new LineWindow(qa, cts.Token);
            _b = new LineWindow(qb, cts.Token);
            _ca = new TextDiffCursor { W = _a };
            _cb = new TextDiffCursor { W = _b };
            for (; ; )
            {
                _a.Ensure(1);
                _b.Ensure(1);
                // k counts leading lines whose hashes agree, and only lines already in both
                // windows are compared, so a long equal stretch may take several passes. Equality
                // is judged by hash alone. When k is 0 and both windows are empty, the diff is
                // done. Otherwise the first lines differ, or one side has ended, and Resync takes
                // over.
                int n = Math.Min(_a.Available, _b.Available), k = 0;
                while (k < n && _a.HashAt(k) == _b.HashAt(k)) k++;
                if (k > 0) Same(k);
                else if (_a.Available == 0 && _b.Available == 0) break;
                else Resync();
                o.Progress?.Invoke(pa.BytesRead + pb.BytesRead, a.Length + b.Length);
            }
            // 読み手の失敗（読み込みの誤りなど）はここで投げ直す。途中までの結果で End しない
            ta.GetAwaiter().GetResult();
            tb.GetAwaiter().GetResult();
            sink.End(_ca, _cb);
        }
        finally
        {
            // Unblocks any producer still waiting on a full queue, for example when the loop
            // leaves through an exception.
            cts.Cancel();
            // 読み手が止まってから流れを閉じる
            try { Task.WaitAll(ta, tb); } catch (AggregateException) { }
        }

        r.OldLines = _a.LineNo - 1;
        r.NewLines = _b.LineNo - 1;
        r.OldLineStarts = pa.LineStarts?.ToArray();
        r.NewLineStarts = pb.LineStarts?.ToArray();
        r.Total = sw.Elapsed;
        return r;
    }

    /// <summary>開いて、指定がなければ先頭で符号化を当て、BOM の後ろに置いて返す。
    /// 戻せない流れ（包みの中身）だけ開き直す（Office の文章などを 2 度起こさない）。</summary>
    private static Stream Open(TextSource s, out FileEncoding enc)
    {
        // Without a given encoding, up to 1 MiB is read for detection; with one, 3 bytes are
        // enough to check for its BOM.
        var head = new byte[s.Encoding is null ? 1 << 20 : 3];
        var st = s.Open();
        // With throwOnEndOfStream false, a short file simply gives a smaller n, and n <
        // head.Length tells Detect it has seen the whole file.
        int n = st.ReadAtLeast(head, head.Length, false), bom;
        if (s.Encoding is { } e)
        {
            var bb = TextEncodings.Bom(e, 1);
            bom = head.AsSpan(0, n).StartsWith(bb) ? bb.Length : 0;
            enc = e;
        }
        else enc = TextEncodings.Detect(head.AsSpan(0, n), n < head.Length, out bom);
        // A seekable stream is moved to just past the BOM. Any other stream is reopened and the
        // BOM bytes are read away, because the bytes already read can't be put back.
        if (st.CanSeek) { st.Position = bom; return st; }
        st.Dispose();
        st = s.Open();
        st.ReadExactly(new byte[bom]);
        return st;
    }

    // 小さいファイルに大きな読み込み単位を取らない
    private int ChunkBytes(TextSource s) => s.Length > 0 ? (int)Math.Min(o.ChunkBytes, s.Length + 1) : o.ChunkBytes;

    /// <summary>
    /// 先頭の行が食い違った所から、AnchorRun 行続けて一致する所（目印）を窓を広げながら探し、
    /// その手前を Myers でそろえる。窓が MaxLookahead に達しても無ければ窓ごと置き換えにする。
    /// </summary>
    private void Resync()
    {
        // ha and hb keep hashes across window doublings, so each round hashes only the newly added
        // lines; first maps each AnchorRun-line gram on the new side to its earliest start.
        var ha = new List<ulong>();
        var hb = new List<ulong>();
        // 新の側の AnchorRun 行ごとのハッシュ → 最初に出る位置
        var first = new Dictionary<ulong, int>();
        // look starts at 64, or at MaxLookahead if that is smaller, and doubles up to the cap.
        // With MaxLookahead 300 the windows are 64, 128, 256 and 300.
        for (int look = Math.Min(FirstLookahead, o.MaxLookahead); ; look = (int)Math.Min(2L * look, o.MaxLookahead))
        {
            int la = _a.Ensure(look), lb = _b.Ensure(look);
            _r.PeakWindowLines = Math.Max(_r.PeakWindowLines, Math.Max(la, lb));
            // 片方が尽きていれば、もう片方の残りは削除か追加だけ
            if (la == 0 || lb == 0) { Change(_a.Available, _b.Available); return; }
            for (int i = ha.Count; i < la; i++) ha.Add(_a.HashAt(i));
            for (int j = hb.Count; j < lb; j++)
            {
                hb.Add(_b.HashAt(j));
                // j + 1 - AnchorRun is where the gram ending at line j starts; TryAdd keeps the
                // first start, so later repeats never replace it.
                if (j + 1 >= AnchorRun) first.TryAdd(Gram(hb, j + 1 - AnchorRun), j + 1 - AnchorRun);
            }
            // 旧と新の位置の和がいちばん小さい目印（変化の行数が少ない方）を取る
            int bi = -1, bj = -1;
            // The scan stops once i reaches bi + bj, because no later i can give a smaller sum.
            // Matches checks the line hashes again, since different grams can share one Gram
            // value. Example: of the anchors (3,10) and (5,1), (5,1) wins with sum 6 against 13.
            for (int i = 0; i + AnchorRun <= la && (bi < 0 || i < bi + bj); i++)
                if (first.TryGetValue(Gram(ha, i), out int j) && (bi < 0 || i + j < bi + bj) && Matches(ha, i, hb, j))
                { bi = i; bj = j; }
            // Only the lines before the anchor are aligned; the anchor lines stay in both windows
            // and the main loop then consumes them as equal.
            if (bi >= 0) { Align(ha, bi, hb, bj); return; }
            // 両方とも終わりまで窓に入っていれば、ファイルの終わりを目印にする
            if (la < look && lb < look) { Align(ha, la, hb, lb); return; }
            // Still no anchor at the largest window, so the whole window is reported as one change
            // and counted in Fallbacks.
            if (look >= o.MaxLookahead) { _r.Fallbacks++; Change(la, lb); return; }
        }
    }

    private static ulong Gram(List<ulong> h, int i)
    {
        ulong g = 0;
        // Rotating by 23 bits between the line hashes makes the order of the lines affect the
        // gram, not only which lines it holds.
        for (int k = 0; k < AnchorRun; k++) g = BitOperations.RotateLeft(g, 23) ^ h[i + k];
        return g;
    }

    private static bool Matches(List<ulong> ha, int i, List<ulong> hb, int j)
    {
        for (int k = 0; k < AnchorRun; k++)
            if (ha[i + k] != hb[j + k]) return false;
        return true;
    }

    /// <summary>
    /// 旧の n 行と新の m 行を Myers でそろえて出す。編集が MaxEditsPerSegment を超えれば、範囲ごと 1 つの
    /// 置き換えにする（Fallbacks に数える）。
    /// </summary>
    private void Align(List<ulong> ha, int n, List<ulong> hb, int m)
    {
        var runs = Myers.Diff(n, m, (x, y) => ha[x] == hb[y], o.MaxEditsPerSegment);
        if (runs == null) { _r.Fallbacks++; Change(n, m); return; }
        // Deletes and inserts are added up and passed as one Change before each equal run and once
        // at the end, so a mixed stretch of edits reaches the sink as a single replacement.
        int del = 0, ins = 0;
        foreach (var run in runs)
        {
            if (run.Kind == EditKind.Delete) del += run.Count;
            else if (run.Kind == EditKind.Insert) ins += run.Count;
            else { Change(del, ins); del = ins = 0; Same(run.Count); }
        }
        Change(del, ins);
    }

    private void Change(int del, int ins)
    {
        // Empty changes are dropped, so they neither reach the sink nor end an equal stretch.
        if (del == 0 && ins == 0) return;
        // The sink is called before the lines are consumed, while they are still at the front of
        // each window.
        _sink.Change(_ca, del, _cb, ins);
        _a.Consume(del);
        _b.Consume(ins);
        _r.DeletedLines += del;
        _r.InsertedLines += ins;
        // 続けて来た置き換えは 1 つの変化の箇所として数える
        if (!_inChange) _r.Changes++;
        _inChange = true;
    }

    private void Same(int n)
    {
        _sink.Equal(_ca, _cb, n);
        _a.Consume(n);
        _b.Consume(n);
        _r.EqualLines += n;
        _inChange = false;
    }
}
