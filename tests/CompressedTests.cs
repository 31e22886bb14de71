/*
 * Checks that a keyed table comparison reads both inputs through every compression format listed,
 * with files named a.csv or b.csv plus the extension. Pack writes the same two tables each time,
 * so every case expects the same summary: id 1 the same, id 2 changed and id 3 added.
 */
using System.IO.Compression;
using K4os.Compression.LZ4.Streams;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using ZstdSharp;
using Xunit;

namespace RennoBex.Tests;

public class CompressedTests
{
    const string Old = "id,v\n1,a\n2,b\n", New = "id,v\n1,a\n2,c\n3,d\n";

    // xz は読めるパッケージしか無いので、xz コマンドで包んだものを持っておく
    static readonly Dictionary<string, string> Xz = new()
    {
        [Old] = "/Td6WFoAAATm1rRGAgAhARYAAAB0L+WjAQAMaWQsdgoxLGEKMixiCgAAAADE3ohjYq3OdQABJQ1xGcS2H7bzfQEAAAAABFla",
        [New] = "/Td6WFoAAATm1rRGAgAhARYAAAB0L+WjAQAQaWQsdgoxLGEKMixjCjMsZAoAAAAAxL0G/VpLcD4AASkRMgpwDh+2830BAAAAAARZWg==",
    };

    // 旧・新とも包んだ表を、キーで照合する（中身が ほどけて .csv と分かれば、行と区切りが数えられる）
    [Theory]
    [InlineData(".gz")]
    [InlineData(".bz2")]
    [InlineData(".xz")]
    [InlineData(".lzma")]
    [InlineData(".zst")]
    [InlineData(".lz4")]
    [InlineData(".br")]
    public void ComparesCompressedTablesByKey(string ext)
    {
        using var t = new Temp();
        var r = Cli.Run(Pack(t["a.csv" + ext], Old), Pack(t["b.csv" + ext], New), "-key", "id", "-o", t["d.csv"]);
        Assert.Equal(1, r.Code);
        Assert.Contains("旧 2 行（UTF-8・カンマ・", r.Out);
        Assert.Contains("追加 1／削除 0／変更 1 行（1 セル）／同じ 1", r.Out);
    }

    static string Pack(string path, string text)
    {
        var plain = System.Text.Encoding.UTF8.GetBytes(text);
        using var fs = File.Create(path);
        switch (Path.GetExtension(path))
        {
            // No xz encoder is used here, so the stored bytes for exactly this text are written,
            // and only Old or New can be looked up.
            case ".xz": fs.Write(Convert.FromBase64String(Xz[text])); break;
            case ".lzma":
                // 性質 5 バイト＋中身の長さ 8 バイトの頭のあとに本体
                using (var lz = new LzmaStream(new LzmaEncoderProperties(), false, fs))
                {
                    // The encoder's properties come first and the uncompressed length second, both
                    // written to fs before any compressed data.
                    fs.Write(lz.Properties);
                    fs.Write(BitConverter.GetBytes((long)plain.Length));
                    lz.Write(plain);
                }
                break;
            default:
                // Each remaining format wraps fs in its encoder, which is disposed after the
                // single write; LZ4 takes any other extension.
                using (var z = Path.GetExtension(path) switch
                {
                    ".gz" => new GZipStream(fs, CompressionLevel.Optimal),
                    ".br" => new BrotliStream(fs, CompressionLevel.Optimal),
                    ".bz2" => new BZip2Stream(fs, SharpCompress.Compressors.CompressionMode.Compress, false),
                    ".zst" => new CompressionStream(fs),
                    _ => (Stream)LZ4Stream.Encode(fs),
                })
                    z.Write(plain);
                break;
        }
        return path;
    }
}
