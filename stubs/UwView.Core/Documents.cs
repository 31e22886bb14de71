// 作り手の UwView ライブラリの代わり（stand-in）。Word・Excel・PowerPoint は DocumentFormat.OpenXml に、
// PDF は PdfPig に読ませて、文章の行に起こす。
using System.Globalization;
using System.IO.Packaging;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace UwView.Core
{
    /// <summary>中身から見た 文書の種類。</summary>
    public enum OfficeKind { Unknown, Word, Excel, Ppt, Pdf }
}

namespace UwView.Core.Documents
{
    /// <summary>Word・Excel・PowerPoint・PDF を 行の文章にする。</summary>
    public static class OfficeText
    {
        /// <summary>中身から種類を見る（OOXML は本体の部品の型、PDF は %PDF-）。ほかは Unknown（ただの zip も）。</summary>
        public static OfficeKind Check(string path)
        {
            var head = new byte[5];
            using (var fs = File.OpenRead(path))
                fs.ReadAtLeast(head, head.Length, false);
            if (head.AsSpan().SequenceEqual("%PDF-"u8)) return OfficeKind.Pdf;
            if (!head.AsSpan().StartsWith("PK\u0003\u0004"u8)) return OfficeKind.Unknown;
            try
            {
                using var package = Package.Open(path, FileMode.Open, FileAccess.Read);
                var main = package.GetRelationshipsByType(
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument").FirstOrDefault();
                if (main is null) return OfficeKind.Unknown;
                var type = package.GetPart(PackUriHelper.ResolvePartUri(main.SourceUri, main.TargetUri)).ContentType;
                return type.Contains("wordprocessingml") || type.Contains("ms-word") ? OfficeKind.Word
                    : type.Contains("spreadsheetml") || type.Contains("ms-excel") ? OfficeKind.Excel
                    : type.Contains("presentationml") || type.Contains("ms-powerpoint") ? OfficeKind.Ppt
                    : OfficeKind.Unknown;
            }
            catch (Exception e) when (e is FileFormatException or InvalidDataException) { return OfficeKind.Unknown; }
        }

        /// <summary>文章を行で返す。Word は段落、PDF はページごとの行、スライドは段落。
        /// Excel は 1 行が「シート!A行[タブ]値[タブ]値…」（A 列から、空のセルも列を保つ）。raw なら セルは しまってある値のまま。</summary>
        public static IEnumerable<string> Lines(string path, OfficeKind kind, bool raw) => kind switch
        {
            OfficeKind.Word => WordLines(path),
            OfficeKind.Excel => ExcelLines(path, raw),
            OfficeKind.Ppt => SlideLines(path),
            _ => PdfLines(path),
        };

        /// <summary>Lines を UTF-8（行末は \n）の流れにする。tempDir（無ければ一時フォルダ）の一時ファイルに書き、閉じると消える。</summary>
        public static Stream OpenStream(string path, OfficeKind kind, bool raw, string? tempDir = null)
        {
            var fs = new FileStream(Path.Combine(tempDir ?? Path.GetTempPath(), $"uwview-{Guid.NewGuid():N}.txt"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
            try
            {
                using (var w = new StreamWriter(fs, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { NewLine = "\n" })
                    foreach (var line in Lines(path, kind, raw)) w.WriteLine(line);
                fs.Position = 0;
                return fs;
            }
            catch { fs.Dispose(); throw; }
        }

        private static IEnumerable<string> WordLines(string path)
        {
            using var doc = WordprocessingDocument.Open(path, false);
            foreach (var p in doc.MainDocumentPart?.Document?.Body?.Descendants<W.Paragraph>() ?? [])
                yield return string.Concat(p.Descendants<W.Text>().Select(t => t.Text));
        }

        private static IEnumerable<string> SlideLines(string path)
        {
            using var doc = PresentationDocument.Open(path, false);
            var pres = doc.PresentationPart!;
            foreach (var id in pres.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? [])
                foreach (var p in ((SlidePart)pres.GetPartById(id.RelationshipId!.Value!)).Slide?.Descendants<A.Paragraph>() ?? [])
                    yield return string.Concat(p.Descendants<A.Text>().Select(t => t.Text));
        }

        private static IEnumerable<string> PdfLines(string path)
        {
            using var doc = PdfDocument.Open(path);
            foreach (var page in doc.GetPages())
                foreach (var line in ContentOrderTextExtractor.GetText(page).Split('\n'))
                    yield return line.TrimEnd('\r');
        }

        private static IEnumerable<string> ExcelLines(string path, bool raw)
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            var wb = doc.WorkbookPart!;
            var strings = wb.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().ToArray() ?? [];
            var stylesheet = wb.WorkbookStylesPart?.Stylesheet;
            var custom = stylesheet?.NumberingFormats?.Elements<S.NumberingFormat>()
                .ToDictionary(f => f.NumberFormatId!.Value, f => f.FormatCode!.Value!) ?? [];
            // スタイルの番号 → 数の書式（General は null）
            var formats = stylesheet?.CellFormats?.Elements<S.CellFormat>()
                .Select(f => f.NumberFormatId?.Value is uint id ? custom.GetValueOrDefault(id) ?? BuiltinFormat(id) : null)
                .ToArray() ?? [];
            foreach (var sheet in wb.Workbook?.Sheets?.Elements<S.Sheet>() ?? [])
            {
                // グラフだけのシートは表が無い
                if (wb.GetPartById(sheet.Id!.Value!) is not WorksheetPart part) continue;
                using var reader = OpenXmlReader.Create(part);
                int rowNo = 0;
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.ElementType != typeof(S.Row) || !reader.IsStartElement) { reader.Read(); continue; }
                    var row = (S.Row)reader.LoadCurrentElement()!;
                    rowNo = (int?)row.RowIndex?.Value ?? rowNo + 1;
                    var values = new List<string>();
                    foreach (var c in row.Elements<S.Cell>())
                    {
                        int col = c.CellReference?.Value is string r ? Column(r) : values.Count;
                        while (values.Count < col) values.Add("");
                        values.Add(Value(c, raw, strings, formats));
                    }
                    // 末尾の空のセルは落とし、値の無い行は出さない
                    while (values.Count > 0 && values[^1] == "") values.RemoveAt(values.Count - 1);
                    if (values.Count > 0)
                        yield return $"{sheet.Name}!A{rowNo}\t" + string.Join('\t', values);
                }
            }
        }

        // "AB12" → 27（A が 0）
        private static int Column(string reference)
        {
            int n = 0;
            foreach (char ch in reference.TakeWhile(char.IsAsciiLetter))
                n = n * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            return n - 1;
        }

        // セルの値。数は書式どおり（日付は日付）、真偽は TRUE/FALSE。raw なら しまってある値。タブと改行は空白にして 1 行に収める
        private static string Value(S.Cell c, bool raw, S.SharedStringItem[] strings, string?[] formats)
        {
            var type = c.DataType?.Value ?? S.CellValues.Number;
            string v = c.CellValue?.Text ?? "";
            string s = type == S.CellValues.SharedString ? RichText(strings[int.Parse(v, CultureInfo.InvariantCulture)])
                : type == S.CellValues.InlineString ? RichText(c.InlineString!)
                : raw || v == "" ? v
                : type == S.CellValues.Boolean ? (v is "1" or "true" ? "TRUE" : "FALSE")
                : type == S.CellValues.Number
                    ? Number(double.Parse(v, CultureInfo.InvariantCulture), formats.ElementAtOrDefault((int)(c.StyleIndex?.Value ?? 0)))
                : v;
            return s.ReplaceLineEndings(" ").Replace('\t', ' ');
        }

        // 文字列（書式つきの連なりも）。ふりがなは入れない
        private static string RichText(OpenXmlElement e) =>
            e.GetFirstChild<S.Text>()?.Text ?? string.Concat(e.Elements<S.Run>().Select(r => r.Text?.Text));

        // 組み込みの書式の番号 → 書式（日付・時刻は 種類が分かれば足りる）。General・@・分数は null
        private static string? BuiltinFormat(uint id) => id switch
        {
            1 => "0", 2 => "0.00", 3 => "#,##0", 4 => "#,##0.00", 9 => "0%", 10 => "0.00%", 11 => "0.00E+00",
            (>= 14 and <= 17) or (>= 27 and <= 31) or (>= 34 and <= 36) or (>= 50 and <= 58) => "yyyy/m/d",
            (>= 18 and <= 21) or 32 or 33 or (>= 45 and <= 47) => "h:mm:ss",
            22 => "yyyy/m/d h:mm",
            37 or 38 => "#,##0 ;(#,##0)", 39 or 40 => "#,##0.00;(#,##0.00)", 48 => "##0.0E+0",
            _ => null,
        };

        // 数を書式で見える形にする。日付・時刻は yyyy/MM/dd・HH:mm:ss、ほかは .NET の数の書式に渡す
        private static string Number(double v, string? code)
        {
            // 色やロケールの [..]、幅だけの _x、埋めの *x は 見える文字にならない
            code = code is null ? null : Regex.Replace(code, @"\[[^\]]*\]|[_*].", "");
            if (code is null || code == "@" || code.Equals("General", StringComparison.OrdinalIgnoreCase))
                return v.ToString("G15", CultureInfo.InvariantCulture);
            var letters = Regex.Replace(code.Split(';')[0], "\"[^\"]*\"|\\\\.", "").ToLowerInvariant();
            bool time = letters.IndexOfAny(['h', 's']) >= 0;
            bool date = letters.IndexOfAny(['y', 'd']) >= 0 || !time && letters.Contains('m');
            if ((date || time) && v is >= 0 and < 2958466)
                return DateTime.FromOADate(v).ToString(date && time ? "yyyy/MM/dd HH:mm:ss" : date ? "yyyy/MM/dd" : "HH:mm:ss",
                    CultureInfo.InvariantCulture);
            // 分数（?/?）は .NET の書式に無い
            if (date || time || letters.IndexOfAny(['?', '/']) >= 0)
                return v.ToString("G15", CultureInfo.InvariantCulture);
            return v.ToString(string.Join(';', code.Split(';').Take(3)), CultureInfo.InvariantCulture);
        }
    }
}
