/*
 * Describes one input given to compare or diff: whether it is a Word, Excel or PDF file, whether
 * it is compressed, and its length. Probe fills these in once. OpenContent, ContentLength and
 * AsText then supply the decompressed content, or for Office files the extracted text stream, to
 * the text comparison.
 */
using UwView.Core;
using UwView.Core.Documents;
using RennoBex.Core.Text;

namespace RennoBex.Core;

/// <summary>compare と diff にわたす1つぶん。包んで書かれていても、数えるのは中身のバイト。</summary>
public sealed class InputFile
{
    /// <summary>書いてあるとおりの パス。</summary>
    public required string Path { get; init; }
    /// <summary>包みの しかた（しらべつき）。</summary>
    public CompressedKind Compression { get; init; }
    /// <summary>Word・Excel・PDF。Office なら Compression は なし。</summary>
    public OfficeKind Office { get; init; }
    /// <summary>バイト数（包まれた状態のままの長さ）。</summary>
    public long Length { get; init; }
    public bool IsCompressed => Compression != CompressedKind.Unknown;
    public bool IsOffice => Office != OfficeKind.Unknown;
    /// <summary>中身の なまえ（foo.csv.gz → foo.csv、包みでなければ そのまま）。</summary>
    public string InnerName => IsCompressed ? CompressedFormats.PlainPath(Path, Compression) : Path;
    /// <summary>中身の 拡張子が CSV・TSV か。</summary>
    public bool LooksTable
    {
        // Uses the name with the compression extension removed, so foo.csv.gz counts as a table.
        get { var e = System.IO.Path.GetExtension(InnerName).ToLowerInvariant(); return e is ".csv" or ".tsv" or ".tab"; }
    }

    /// <summary>キーが あるとき 表として 比べるか（フォルダの -detail と、画面で開く「違う」の組）。</summary>
    public bool KeyedAsTable => (LooksTable || Office == OfficeKind.Excel) && !IsOffice;

    /// <summary>中身がなんであるかの 表示名（ファイル欄に出す）。</summary>
    public string KindName =>
        IsOffice ? Office switch { OfficeKind.Word => "Word", OfficeKind.Excel => "Excel", _ => "PDF" }
        : IsCompressed ? CompressedFormats.Name(Compression) + " の中身"
        : "テキスト";

    public static InputFile Probe(string path)
    {
        // Throws FileNotFoundException when the path does not exist. Length is the size on disk,
        // before any decompression.
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("ファイルが見つかりません", path);
        // Office detection runs first and compression is sniffed only for other files, so an
        // Office input has Compression Unknown.
        var office = OfficeText.Check(path);
        var c = office == OfficeKind.Unknown ? CompressedFormats.Sniff(path) : CompressedKind.Unknown;
        return new InputFile { Path = path, Compression = c, Office = office, Length = info.Length };
    }

    /// <summary>中身のながれ（包みは ほどきながら）。</summary>
    public Stream OpenContent() => IsCompressed
        ? CompressedFormats.Open(Path, Compression)
        : new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);

    /// <summary>中身の長さ。包みは 見積もり。</summary>
    public long ContentLength =>
        IsCompressed ? Math.Max(Length, CompressedInput.GuessPlainSize(Path)) : Length;

    /// <summary>Diff への わたし（Office は文章に起こして→行のながれ、包みはほどきながら）。</summary>
    public TextSource AsText(FileEncoding? encoding, bool raw = false) => new()
    {
        Name = Path,
        Open = IsOffice ? () => OfficeText.OpenStream(Path, Office, raw) : OpenContent,
        Encoding = IsOffice ? FileEncoding.Utf8 : encoding,
        Length = IsOffice ? Length : ContentLength,
        Modified = File.GetLastWriteTime(Path),
    };
}
