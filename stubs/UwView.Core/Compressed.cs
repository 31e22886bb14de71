// 作り手の UwView ライブラリの代わり（stand-in）。包みの見分けと ほどきだけを、公開のパッケージ
// （System.IO.Compression・SharpCompress・ZstdSharp.Port・K4os.Compression.LZ4.Streams）に渡して行う。
using System.Buffers.Binary;
using System.IO.Compression;
using K4os.Compression.LZ4.Streams;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.Xz;
using ZstdSharp;

namespace UwView.Core;

/// <summary>包みの しかた。Unknown は 包まれていない。</summary>
public enum CompressedKind { Unknown, Gzip, Bzip2, Xz, Lzma, Zstd, Lz4, Brotli }

public static class CompressedFormats
{
    // 拡張子・表示名・先頭のバイト（brotli と lzma には無いので拡張子で見分ける）
    private static readonly (CompressedKind Kind, string Ext, string Name, byte[] Magic)[] Formats =
    [
        (CompressedKind.Gzip, ".gz", "gzip", [0x1F, 0x8B]),
        (CompressedKind.Bzip2, ".bz2", "bzip2", "BZh"u8.ToArray()),
        (CompressedKind.Xz, ".xz", "xz", [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]),
        (CompressedKind.Lzma, ".lzma", "lzma", []),
        (CompressedKind.Zstd, ".zst", "zstd", [0x28, 0xB5, 0x2F, 0xFD]),
        (CompressedKind.Lz4, ".lz4", "lz4", [0x04, 0x22, 0x4D, 0x18]),
        (CompressedKind.Brotli, ".br", "brotli", []),
    ];

    /// <summary>先頭のバイトから、無い形式は拡張子から しらべる。</summary>
    public static CompressedKind Sniff(string path)
    {
        var head = new byte[6];
        int n;
        using (var fs = File.OpenRead(path)) n = fs.ReadAtLeast(head, head.Length, false);
        var ext = Path.GetExtension(path);
        foreach (var f in Formats)
        {
            if (f.Magic.Length > 0 ? head.AsSpan(0, n).StartsWith(f.Magic) : ext.Equals(f.Ext, StringComparison.OrdinalIgnoreCase))
                return f.Kind;
        }
        return CompressedKind.Unknown;
    }

    /// <summary>ほどきながら読む ながれ。</summary>
    public static Stream Open(string path, CompressedKind kind)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return kind switch
        {
            CompressedKind.Gzip => new GZipStream(fs, CompressionMode.Decompress),
            CompressedKind.Brotli => new BrotliStream(fs, CompressionMode.Decompress),
            CompressedKind.Bzip2 => new BZip2Stream(fs, SharpCompress.Compressors.CompressionMode.Decompress, true),
            CompressedKind.Xz => new ClosingBoth(new XZStream(fs), fs),
            CompressedKind.Zstd => new DecompressionStream(fs, leaveOpen: false),
            CompressedKind.Lz4 => LZ4Stream.Decode(fs),
            CompressedKind.Lzma => OpenLzma(fs),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    // .lzma（alone）: 性質 5 バイト＋中身の長さ 8 バイト（-1 は不明で、終わりの印まで）のあとに本体
    private static LzmaStream OpenLzma(FileStream fs)
    {
        var h = new byte[13];
        fs.ReadExactly(h);
        return new LzmaStream(h[..5], fs, fs.Length - 13, BinaryPrimitives.ReadInt64LittleEndian(h.AsSpan(5)));
    }

    // XZStream は下のファイルを閉じないので、閉じるときに いっしょに閉じる
    private sealed class ClosingBoth(Stream inner, Stream file) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) { inner.Dispose(); file.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>包みの拡張子を外した なまえ（foo.csv.gz → foo.csv）。</summary>
    public static string PlainPath(string path, CompressedKind kind)
    {
        var ext = Formats.First(f => f.Kind == kind).Ext;
        return path.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? path[..^ext.Length] : path;
    }

    /// <summary>形式の表示名。</summary>
    public static string Name(CompressedKind kind) => Formats.First(f => f.Kind == kind).Name;
}

public static class CompressedInput
{
    /// <summary>中身の長さの見積もり（gzip は末尾、zstd はフレームの頭に書いてある）。書いてなければ 0。</summary>
    public static long GuessPlainSize(string path)
    {
        var kind = CompressedFormats.Sniff(path);
        if (kind is not (CompressedKind.Gzip or CompressedKind.Zstd)) return 0;
        using var fs = File.OpenRead(path);
        if (kind == CompressedKind.Gzip)
        {
            // 末尾 4 バイトは 中身の長さを 2^32 で割った余り
            var t = new byte[4];
            fs.Seek(-4, SeekOrigin.End);
            fs.ReadExactly(t);
            return BinaryPrimitives.ReadUInt32LittleEndian(t);
        }
        // zstd のフレームの頭（最大 18 バイト）。書いてない・読めないときは long に収まらない値が返る
        var head = new byte[18];
        int n = fs.ReadAtLeast(head, head.Length, false);
        ulong size;
        unsafe { fixed (byte* p = head) size = ZstdSharp.Unsafe.Methods.ZSTD_getFrameContentSize(p, (nuint)n); }
        return size > long.MaxValue ? 0 : (long)size;
    }
}
