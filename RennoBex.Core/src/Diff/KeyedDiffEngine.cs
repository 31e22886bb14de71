/*
 * Compares two delimited text files by key columns and reports added, deleted and changed rows.
 * RunCore probes both files, chooses one working byte encoding, and maps key and compared columns
 * by header name. Reader threads then fill blocks that one parser thread per file splits into
 * rows. Each parser hashes the row key, picks a shard from the hash, and queues batches to the
 * worker that owns that shard. After every thread has joined, each worker finishes its shards and
 * can count duplicate key hashes. The sinks' output is then joined under one header, and Run's
 * finally disposes the sinks and key logs and deletes the temp directory.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime;
using System.Text;
using System.Threading.Tasks;

namespace RennoBex.Core.Diff;

/// <summary>
/// 主キー照合によるファイル間比較。
/// 行をキーのハッシュでシャードに分け、シャードごとに照合する。
/// </summary>
public sealed class KeyedDiffEngine
{
    /// <summary>
    /// Room kept in front of each block's data so a row fragment from the previous block can be
    /// copied just before it; it is also the longest row Parse accepts (4 MB).
    /// </summary>
    private const int Reserve = 4 << 20;
    /// <summary>
    /// Rows per batch sent to a worker; batch arrays are recycled through _batchPool.
    /// </summary>
    private const int BatchSize = 4096;

    private readonly KeyedDiffOptions _o;

    /// <summary>
    /// Side 0 is the old file and side 1 the new one, as Delim and KeyIndexes select.
    /// </summary>
    internal byte DelimOld, DelimNew;
    internal CompareColumn[] Columns = [];
    internal bool Quotes, SameLayout;
    internal Encoding WorkEncoding = Encoding.UTF8;
    internal bool WorkIsUtf8 = true;
    internal bool CheckDuplicates, SingleKey;
    /// <summary>
    /// Parallel arrays: entry i of each side names the same key column in that file's header.
    /// </summary>
    internal int[] KeyIndexOld = [], KeyIndexNew = [];
    internal byte Delim(byte side) => side == 0 ? DelimOld : DelimNew;
    internal int[] KeyIndexes(byte side) => side == 0 ? KeyIndexOld : KeyIndexNew;

    internal readonly MemoryMeter Meter = new();
    private Shard[] _shards = [];
    private Worker[] _workers = [];
    /// <summary>
    /// Arrays come back here after a worker finishes a batch, or straight from Send in parse-only
    /// mode, and parsers reuse them.
    /// </summary>
    private readonly ConcurrentBag<RowRef[]> _batchPool = [];
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds only the first failure; Fail stores it with CompareExchange.
    /// </summary>
    private Exception? _failure;
    private string? _tempDir;
    private int _tempSeq;
    private readonly object _tempLock = new();

    /// <summary>
    /// This class only reads these counters, copying them into the result at the end.
    /// </summary>
    internal int Compactions, SpilledShards;
    internal long SpillBytes, MemoryLimitBytes, EvictMinBytes, ResolveLimitBytes;
    internal int KeyLogEntriesPerSide;

    public KeyedDiffEngine(KeyedDiffOptions options) => _o = options;

    /// <summary>
    /// Creates one directory per engine on first use, named with the process id and a GUID, and
    /// numbers files prefix-1.tmp, prefix-2.tmp and so on; the lock keeps creation and numbering
    /// consistent when several threads ask at once.
    /// </summary>
    internal string NewTempPath(string prefix)
    {
        lock (_tempLock)
        {
            _tempDir ??= Directory.CreateDirectory(Path.Combine(
                _o.TempDirectory ?? Path.GetTempPath(), $"uvd-{Environment.ProcessId}-{Guid.NewGuid():N}")).FullName;
            return Path.Combine(_tempDir, $"{prefix}-{++_tempSeq}.tmp");
        }
    }

    /// <summary>
    /// The finally block runs on success and on failure alike; errors while deleting the temp
    /// directory are ignored.
    /// </summary>
    public KeyedDiffResult Run()
    {
        try { return RunCore(); }
        finally
        {
            foreach (Worker w in _workers) w.Sink.Dispose();
            foreach (Shard s in _shards) { s.OldKeys.Dispose(); s.NewKeys.Dispose(); }
            if (_tempDir != null) try { Directory.Delete(_tempDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private KeyedDiffResult RunCore()
    {
        var result = new KeyedDiffResult();
        var total = Stopwatch.StartNew();
        OutputGuard.Check(_o.OutPath, "差分", _o.OldPath, _o.NewPath);

        // ---- キー列。
        IReadOnlyList<string> keyCols = _o.WholeLine ? ["#1"] : _o.KeyColumns;
        // In whole-line mode the key is "#1" and the delimiter is forced to '\n', so each line is
        // one field and the whole line is the key.
        if (keyCols.Count == 0) throw new ArgumentException("キー列を 1 つ以上指定してください");
        bool whole = _o.WholeLine;
        // Duplicate checks and quote handling are turned off in whole-line mode.
        CheckDuplicates = _o.CheckDuplicates && !whole;
        Quotes = _o.Quotes && !whole;

        // ---- 双方のファイルを調べる。
        byte? forced = whole ? (byte)'\n' : _o.Delimiter;
        var oldFile = new InputSide { File = CsvFile.Probe(_o.OldPath, _o.OldEncoding, forced, Quotes, whole, _o.OldOpen, _o.OldLength), Side = 0 };
        var newFile = new InputSide { File = CsvFile.Probe(_o.NewPath, _o.NewEncoding, forced, Quotes, whole, _o.NewOpen, _o.NewLength), Side = 1 };
        DelimOld = oldFile.File.Delimiter; DelimNew = newFile.File.Delimiter;

        // ---- 同じ ASCII 互換エンコーディングならそのまま扱い、
        //      そうでなければ UTF-8 に変換して読む。
        var enc1 = oldFile.File.Encoding; var enc2 = newFile.File.Encoding;
        // When both files share one ASCII-compatible encoding, bytes are used as they are;
        // otherwise every side that is not UTF-8 is transcoded by its reader, so both sides are
        // compared as UTF-8 bytes.
        if (enc1 == enc2 && TextEncodings.IsAsciiCompatible(enc1))
        {
            WorkEncoding = TextEncodings.Get(enc1);
            WorkIsUtf8 = enc1 == FileEncoding.Utf8;
        }
        else
        {
            if (enc1 != FileEncoding.Utf8) oldFile.TranscodeFrom = TextEncodings.Get(enc1);
            if (enc2 != FileEncoding.Utf8) newFile.TranscodeFrom = TextEncodings.Get(enc2);
            result.Transcoded = true;
            WorkEncoding = new UTF8Encoding(false); WorkIsUtf8 = true;
        }

        // ---- 列の対応付け。 キー列は名前で突き合わせる（ヘッダ順が違ってもよい）。
        string[] oldHeader = oldFile.File.Header, newHeader = newFile.File.Header;
        // Old key columns are found by the requested names; each new key is matched by the exact
        // old header text first and by the requested name only when that fails.
        oldFile.KeyIndex = keyCols.Select(oldFile.File.FindColumn).ToArray();
        newFile.KeyIndex = new int[oldFile.KeyIndex.Length];
        for (int i = 0; i < oldFile.KeyIndex.Length; i++)
        {
            int j = Array.IndexOf(newHeader, oldHeader[oldFile.KeyIndex[i]]);
            newFile.KeyIndex[i] = j >= 0 ? j : newFile.File.FindColumn(keyCols[i]);
        }
        KeyIndexOld = oldFile.KeyIndex; KeyIndexNew = newFile.KeyIndex;
        SingleKey = KeyIndexOld.Length == 1;

        // Needs identical header order and the same delimiter.
        SameLayout = oldHeader.AsSpan().SequenceEqual(newHeader) && DelimOld == DelimNew;
        // Old columns come first in old order with their new index, or -1, and then new-only
        // columns with old index -1. Example: old [a,b,c] and new [a,c,d] give (0,0,a), (1,-1,b),
        // (2,1,c), (-1,2,d); b is old-only and d is new-only.
        var cols = new List<CompareColumn>();
        for (int i = 0; i < oldHeader.Length; i++)
        {
            int j = Array.IndexOf(newHeader, oldHeader[i]);
            cols.Add(new CompareColumn(i, j, Encoding.UTF8.GetBytes(oldHeader[i])));
            if (j < 0) result.OldOnlyColumns.Add(oldHeader[i]);
        }
        for (int j = 0; j < newHeader.Length; j++)
        {
            if (Array.IndexOf(oldHeader, newHeader[j]) < 0)
            {
                cols.Add(new CompareColumn(-1, j, Encoding.UTF8.GetBytes(newHeader[j])));
                result.NewOnlyColumns.Add(newHeader[j]);
            }
        }
        Columns = [.. cols];

        // ---- 並列度とシャード数。
        int workers = _o.Workers > 0 ? _o.Workers : Math.Max(2, Environment.ProcessorCount - 2);
        int shards = _o.Shards > 0 ? _o.Shards : workers * 8;
        result.Workers = workers; result.Shards = shards;

        // ---- メモリ上限。 明示がなければ利用可能メモリの 40%。
        //      シャードごとの退避閾値と照合時の上限もここから決める。
        long limit = _o.MemoryLimitBytes > 0 ? _o.MemoryLimitBytes
            : (long)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes * 0.4);
        result.MemoryLimitBytes = limit;
        MemoryLimitBytes = limit;
        // Example: an 8 GiB limit with 112 shards and 14 workers gives 8 GiB/896 ≈ 9.1 MiB per
        // shard and 8 GiB/14 ≈ 585 MiB for resolving.
        EvictMinBytes = Math.Max(16 << 10, limit / (shards * 8L));
        ResolveLimitBytes = Math.Max(16 << 20, limit / workers);

        // ---- キーログ（重複検出用）。 メモリ上限の 1/8（最大 512MB）をシャードと両側で分ける。
        long logBudget = Math.Min(512L << 20, limit / 8);
        // Each entry is an 8-byte hash, split over shards and both sides and capped below 2^30.
        // Example: 8 GiB → 512 MiB budget → 64 Mi entries / 224 ≈ 299,593 entries per shard per
        // side.
        KeyLogEntriesPerSide = (int)Math.Min((1L << 30) - 1, logBudget / 8 / (shards * 2L));

        // ---- シャードとワーカー。
        _shards = new Shard[shards];
        _workers = new Worker[workers];
        // Each worker writes to its own sink, so sinks need no locking between workers; sink temp
        // files use the "out" prefix.
        for (int w = 0; w < workers; w++)
            _workers[w] = new Worker(new DiffSink(_o.OutPath != null, WorkEncoding, WorkIsUtf8,
                () => NewTempPath("out"), _o.ExtraColumn?.Value));
        // Shard s belongs to worker s % workers, the same rule Send uses, so each shard is
        // processed and finished by a single worker.
        for (int s = 0; s < shards; s++)
        {
            _shards[s] = new Shard(this);
            _workers[s % workers].Shards.Add(s);
        }

        // ---- 読み込み。
        int blockBytes = _o.BlockSizeMB << 20;
        long bytesO = oldFile.File.Length, bytesN = newFile.File.Length;
        Pacer? pacer = _o.ReadConcurrently ? new Pacer(bytesO, bytesN, 2L * blockBytes) : null;
        oldFile.Reader = new FileReader(oldFile.File.Open, new BlockPool(_o.BlocksPerFile, Reserve + blockBytes),
            Reserve, blockBytes, oldFile.TranscodeFrom, oldFile.File.BomLength, pacer, side: 0);
        newFile.Reader = new FileReader(newFile.File.Open, new BlockPool(_o.BlocksPerFile, Reserve + blockBytes),
            Reserve, blockBytes, newFile.TranscodeFrom, newFile.File.BomLength, pacer, side: 1);

        var sw = Stopwatch.StartNew();
        long peakBytes = 0, peakRows = 0, peakManaged = 0;
        // Every 50 ms the monitor sums pending bytes and rows over all shards, keeps peak values
        // and reports progress. Only this thread writes the peaks, and they are read after Join.
        using var monitorStop = new ManualResetEventSlim();
        var monitor = new Thread(() =>
        {
            while (!monitorStop.Wait(50))
            {
                long b = 0, r = 0;
                foreach (Shard s in _shards) { b += s.PendingBytes; r += s.PendingRows; }
                peakBytes = Math.Max(peakBytes, b);
                peakRows = Math.Max(peakRows, r);
                peakManaged = Math.Max(peakManaged, GC.GetTotalMemory(false));
                _o.Progress?.Invoke(oldFile.Reader!.BytesRead + newFile.Reader!.BytesRead, bytesO + bytesN);
            }
        }) { IsBackground = true, Name = "uvd-monitor" };
        monitor.Start();

        var workerThreads = new List<Thread>();
        foreach (Worker w in _workers)
        {
            var wt = new Thread(() => WorkerLoop(w)) { IsBackground = true, Name = "uvd-match" };
            wt.Start(); workerThreads.Add(wt);
        }

        // 読み込みと解析はファイルごとに別スレッド。 両方の解析が終わったらワーカーのキューを閉じる。
        int parsersLeft = 2;
        var threads = new List<Thread>();
        // Capacity 2 makes readers wait when a parser falls behind.
        var oldBlocks = new BlockingCollection<Block>(2);
        var newBlocks = new BlockingCollection<Block>(2);
        Thread StartParser(string name, Action work)
        {
            var thread = new Thread(() =>
            {
                try { work(); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { Fail(ex); }
            }) { IsBackground = true, Name = name };
            thread.Start();
            threads.Add(thread);
            return thread;
        }
        void FinishParser()
        {
            if (Interlocked.Decrement(ref parsersLeft) == 0)
                foreach (Worker w in _workers) w.Queue.CompleteAdding();
        }
        if (_o.ReadConcurrently)
        {
            StartParser("uvd-read-old", () => oldFile.Reader!.Run(oldBlocks, _cts.Token));
            StartParser("uvd-read-new", () => newFile.Reader!.Run(newBlocks, _cts.Token));
        }
        else
        {
            // Sequential mode reads the old file fully before the new one, while the new parser
            // waits for blocks.
            StartParser("uvd-read", () => { oldFile.Reader!.Run(oldBlocks, _cts.Token); newFile.Reader!.Run(newBlocks, _cts.Token); });
        }
        StartParser("uvd-parse-old", () => { try { Parse(oldFile, oldBlocks); } finally { FinishParser(); } });
        StartParser("uvd-parse-new", () => { try { Parse(newFile, newBlocks); } finally { FinishParser(); } });
        // Readers and parsers are joined first; workers end only after their queues are completed
        // and drained.
        foreach (Thread t in threads) t.Join();
        foreach (Thread t in workerThreads) t.Join();
        sw.Stop();
        if (_failure != null) { monitorStop.Set(); monitor.Join(); throw new InvalidOperationException($"照合に失敗しました: {_failure.Message}", _failure); }

        // ---- シャードの仕上げと重複キーの集計を、ワーカーごとに並列で行う。
        var matchSw = Stopwatch.StartNew();
        ConcurrentBag<ulong> dupExamples = []; long oldDup = 0, newDup = 0, keyLogDisk = 0;
        // The monitor is stopped in finally, so a failure here does not leave it waiting on a
        // disposed event; the failure is reported like one in the read step above.
        try { Parallel.ForEach(_workers, new ParallelOptions { MaxDegreeOfParallelism = workers }, w =>
        {
            foreach (int s in w.Shards)
            {
                Shard shard = _shards[s];
                // Writes whatever the shard still holds into the owning worker's sink.
                shard.Finish(w.Sink);
                if (!CheckDuplicates) continue;
                Interlocked.Add(ref keyLogDisk, shard.OldKeys.BytesOnDisk + shard.NewKeys.BytesOnDisk);
                var examples = new List<ulong>();
                // The old array is dropped before the new key log is taken, so only one side's
                // array is held at a time.
                ulong[] oldKeys = shard.OldKeys.TakeAll(out int oldCount);
                Interlocked.Add(ref oldDup, Shard.CountDuplicates(oldKeys, oldCount, examples));
                oldKeys = [];
                ulong[] newKeys = shard.NewKeys.TakeAll(out int newCount);
                Interlocked.Add(ref newDup, Shard.CountDuplicates(newKeys, newCount, examples));
                foreach (ulong e in examples) dupExamples.Add(e);
            }
        }); }
        catch (AggregateException ex) { throw new InvalidOperationException($"照合に失敗しました: {ex.InnerException!.Message}", ex.InnerException); }
        finally { monitorStop.Set(); monitor.Join(); }

        // ---- 出力。 ヘッダに続けて各ワーカーの結果をつなぐ。
        if (_o.OutPath != null)
        {
            // Append mode writes to the existing file and skips the header; otherwise the SafeFile
            // is committed after all sink content is copied.
            using var dest = _o.AppendOutput
                ? new FileStream(_o.OutPath, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 20)
                : OutputGuard.SafeFile.Create(_o.OutPath, 1 << 20);
            // The header is 区分, then the optional extra column, then the key column names from the
            // old header, then 列,旧値,新値.
            var hd = new ArrayBufferWriter<byte>();
            hd.Write("区分"u8);
            if (_o.ExtraColumn is { } ex) { hd.Write(","u8); CsvBytes.WriteField(hd, Encoding.UTF8.GetBytes(ex.Name), (byte)',', false); }
            foreach (int k in oldFile.KeyIndex) { hd.Write(","u8); CsvBytes.WriteField(hd, Encoding.UTF8.GetBytes(oldHeader[k]), (byte)',', false); }
            hd.Write(",列,旧値,新値\n"u8);
            if (!_o.AppendOutput) dest.Write(hd.WrittenSpan);
            // Rows come out grouped by worker, not in file order.
            foreach (Worker w in _workers) w.Sink.CopyTo(dest);
            if (dest is OutputGuard.SafeFile sf) sf.Commit();
        }
        matchSw.Stop();

        Arena.ReleaseSpare();

        // ---- 集計。
        foreach (Worker w in _workers)
        {
            result.Added += w.Sink.Added; result.Deleted += w.Sink.Deleted;
            result.ChangedRows += w.Sink.ChangedRows; result.ChangedCells += w.Sink.ChangedCells;
            result.SameRows += w.Sink.SameRows;
        }
        result.OldRows = oldFile.Rows; result.NewRows = newFile.Rows;
        result.OldBytes = bytesO; result.NewBytes = bytesN;
        result.OldEncoding = TextEncodings.Name(enc1); result.NewEncoding = TextEncodings.Name(enc2);
        result.OldDelimiter = oldFile.File.DelimiterName; result.NewDelimiter = newFile.File.DelimiterName;
        result.SameLayout = SameLayout;
        result.KeyColumnNames = oldFile.KeyIndex.Select(i => oldHeader[i]).ToArray();
        result.OldDuplicateKeys = oldDup; result.NewDuplicateKeys = newDup;
        // At most ten examples, in no fixed order, shown as the key's 64-bit hash in hex rather
        // than the key text.
        foreach (ulong h in dupExamples.Take(10)) result.DuplicateExamples.Add($"キーのハッシュ {h:X16}");
        result.PeakPendingBytes = peakBytes; result.PeakPendingRows = peakRows;
        result.PeakManagedBytes = Math.Max(peakManaged, GC.GetGCMemoryInfo().HeapSizeBytes);
        result.ReadAndMatch = sw.Elapsed;
        // BusyTicks holds summed Stopwatch timestamp differences, converted to time through
        // GetElapsedTime from 0.
        result.ParseOldBusy = Stopwatch.GetElapsedTime(0, oldFile.BusyTicks);
        result.ParseNewBusy = Stopwatch.GetElapsedTime(0, newFile.BusyTicks);
        result.MatchBusy = Stopwatch.GetElapsedTime(0, _workers.Sum(w => w.BusyTicks));
        result.Compactions = Compactions; result.SpilledShards = SpilledShards; result.SpillBytes = SpillBytes;
        result.KeyLogBytesOnDisk = keyLogDisk;
        result.Finish = matchSw.Elapsed;
        result.Total = total.Elapsed;
        return result;
    }

    /// <summary>
    /// Cancelling the token unblocks readers and parsers waiting on collections, and completing the
    /// queues lets workers drain and exit; any exception from CompleteAdding is ignored.
    /// </summary>
    private void Fail(Exception ex)
    {
        Interlocked.CompareExchange(ref _failure, ex, null);
        _cts.Cancel();
        foreach (Worker w in _workers) try { w.Queue.CompleteAdding(); } catch { }
    }

    /// <summary>
    /// Per block: put the carried fragment back, split rows, skip empty lines and the header, hash
    /// the key, bin rows by shard, then send the bins and carry the unfinished tail forward.
    /// </summary>
    private void Parse(InputSide f, BlockingCollection<Block> blocks)
    {
        byte delim = f.File.Delimiter;
        bool quotes = Quotes;
        int[] keys = f.KeyIndex;
        bool oneKey = keys.Length == 1;
        int key0 = keys[0];
        // The BOM is skipped here only on the untranscoded path, and only if the first block holds
        // that many bytes.
        int skip = f.TranscodeFrom == null ? f.File.BomLength : 0;
        int shardCount = _shards.Length;

        // シャードごとに束ねてからワーカーへ配る。
        var bins = new RowRef[shardCount][];
        var fill = new int[shardCount];
        var carry = new byte[Reserve];
        int carried = 0;
        bool firstRow = !_o.WholeLine, firstBlock = true;
        long rows = 0;

        byte[] scratch = new byte[1024];
        foreach (Block b in blocks.GetConsumingEnumerable(_cts.Token))
        {
            long t0 = Stopwatch.GetTimestamp();
            int start = b.Start;
            // The carried fragment is copied into the bytes just before Start; carried never
            // exceeds Reserve, as checked below.
            if (firstBlock) { if (skip > 0 && b.End - start >= skip) start += skip; firstBlock = false; }
            if (carried > 0)
            {
                // 前のブロックで切れた行の断片をブロックの前に戻す。
                start -= carried;
                carry.AsSpan(0, carried).CopyTo(b.Data.AsSpan(start));
                carried = 0;
            }

            byte[] data = b.Data;
            // 行の終わりが見つからなかった末尾の断片は、次のブロックへ持ち越す。
            ReadOnlySpan<byte> view = data.AsSpan(0, b.End);
            int pos = start;
            while (pos < b.End)
            {
                // A negative result means no row end was found; in the last block the tail still
                // becomes a final row without a newline.
                int stop = CsvBytes.FindRowEnd(view, pos, quotes);
                int rowEnd;
                if (stop < 0)
                {
                    if (!b.Last) break;          // 行の途中で切れている → 次のブロックで読み直す
                    rowEnd = b.End;
                }
                else rowEnd = stop;
                int len = rowEnd - pos;
                // A CRLF ending loses its '\r'; empty rows are skipped and not counted, and the
                // first non-empty row is the header unless whole-line mode is on.
                if (len > 0 && data[pos + len - 1] == '\r') len--;
                int rowStart = pos;
                pos = stop < 0 ? b.End : stop + 1;
                if (len == 0) continue;
                if (firstRow) { firstRow = false; continue; }

                var row = data.AsSpan(rowStart, len);
                var r = new RowRef { Start = rowStart, Length = len };
                // A missing key field becomes an empty key at the row end; a quoted key is
                // unquoted into scratch, which grows to twice the needed size, so a quoted value
                // and the same bare value get the same hash.
                if (oneKey)
                {
                    // 引用符付きのキーだけは外してからハッシュする。
                    if (CsvBytes.TryGetField(row, delim, key0, out var kf, quotes))
                    { r.KeyStart = kf.Start; r.KeyLength = kf.Length; r.KeyQuoted = kf.Quoted; }
                    else
                    { r.KeyStart = len; r.KeyLength = 0; r.KeyQuoted = false; }
                    var keyText = row.Slice(r.KeyStart, r.KeyLength);
                    if (r.KeyQuoted)
                    {
                        if (scratch.Length < keyText.Length) scratch = new byte[keyText.Length * 2];
                        int un = CsvBytes.Unquote(keyText, true, scratch);
                        r.KeyHash = Hashing.Hash(scratch.AsSpan(0, un));
                    }
                    else r.KeyHash = Hashing.Hash(keyText);
                }
                else
                {
                    // ushort.MaxValue in both fields means no single key span exists.
                    r.KeyStart = ushort.MaxValue; r.KeyLength = ushort.MaxValue; r.KeyQuoted = false;
                    ulong h = 0;
                    for (int k = 0; k < keys.Length; k++)
                    {
                        ReadOnlySpan<byte> kt = default;
                        if (CsvBytes.TryGetField(row, delim, keys[k], out var kf, quotes))
                        {
                            kt = row.Slice(kf.Start, kf.Length);
                            if (kf.Quoted)
                            {
                                if (scratch.Length < kt.Length) scratch = new byte[kt.Length * 2];
                                kt = scratch.AsSpan(0, CsvBytes.Unquote(kt, true, scratch));
                            }
                        }
                        // 列の位置を混ぜてキーを合わせる。
                        h = Hashing.Hash(kt, h + (uint)k);
                    }
                    r.KeyHash = h;
                }

                rows++;
                // Uses bits 40–63 of the hash: 0x00000A0000000000 >> 40 = 10, so with 112 shards
                // it goes to shard 10.
                int shard = (int)((r.KeyHash >> 40) % (uint)shardCount);
                var bin = bins[shard];
                if (bin == null)
                {
                    bin = _batchPool.TryTake(out var recycled) ? recycled : new RowRef[BatchSize];
                    bins[shard] = bin;
                }
                bin[fill[shard]++] = r;
                // A full bin is sent at once, and a new bin is taken for that shard's next row.
                if (fill[shard] == BatchSize)
                {
                    Send(b, f.Side, shard, bin, fill[shard]);
                    bins[shard] = null!; fill[shard] = 0;
                }
            }

            // 残りをブロックごとに送る。
            for (int s = 0; s < shardCount; s++)
            {
                if (fill[s] == 0) continue;
                Send(b, f.Side, s, bins[s], fill[s]);
                bins[s] = null!; fill[s] = 0;
            }

            if (pos < b.End)
            {
                carried = b.End - pos;
                // A tail longer than Reserve would not fit before the next block's data, so it is
                // rejected.
                if (carried > Reserve) throw new InvalidDataException(
                    $"1 行が {Reserve >> 20}MB を超えています（{f.File.Path}）。引用符の閉じ忘れなら -quote off を試してください");
                b.Data.AsSpan(pos, carried).CopyTo(carry);
            }
            // Each Send took its own reference first, so the block stays alive until every worker
            // holding one of its batches releases it.
            b.Release();
            f.BusyTicks += Stopwatch.GetTimestamp() - t0;
        }
        f.Rows = rows;
    }

    private void Send(Block b, byte side, int shard, RowRef[] rows, int count)
    {
        // Parse-only mode returns the array at once and never touches workers or the block.
        if (_o.ParseOnly) { _batchPool.Add(rows); return; }
        b.AddRef();
        var batch = new Batch { Block = b, Rows = rows, Count = count, Shard = shard, Side = side };
        // The queue holds at most 256 batches, so Add blocks a parser until the worker catches up
        // or the token is cancelled.
        _workers[shard % _workers.Length].Queue.Add(batch, _cts.Token);
    }

    private void WorkerLoop(Worker w)
    {
        try
        {
            foreach (Batch batch in w.Queue.GetConsumingEnumerable())
            {
                long t0 = Stopwatch.GetTimestamp();
                Shard shard = _shards[batch.Shard];
                byte[] data = batch.Block.Data;
                RowRef[] rows = batch.Rows;
                // Rows are passed by ref, so Process can update each RowRef in place.
                for (int i = 0; i < batch.Count; i++) shard.Process(data, ref rows[i], batch.Side, w.Sink);
                batch.Block.Release();
                // The block is released before the array goes back to the pool for parsers to
                // reuse.
                _batchPool.Add(rows);
                w.BusyTicks += Stopwatch.GetTimestamp() - t0;
            }
        }
        catch (Exception ex) { Fail(ex); }
    }

    private sealed class Batch
    {
        public required Block Block;
        public required RowRef[] Rows;
        public int Count, Shard;
        public byte Side;
    }

    private sealed class Worker
    {
        public readonly BlockingCollection<Batch> Queue = new(256);
        public readonly List<int> Shards = [];
        public readonly DiffSink Sink;
        public long BusyTicks;
        public Worker(DiffSink sink) => Sink = sink;
    }

    /// <summary>
    /// Rows and BusyTicks are written only by the side's parser thread and read after the threads
    /// have joined.
    /// </summary>
    private sealed class InputSide
    {
        public required CsvFile File;
        public required byte Side;
        public Encoding? TranscodeFrom;
        public int[] KeyIndex = [];
        public long Rows, BusyTicks;
        public FileReader? Reader;
    }
}
