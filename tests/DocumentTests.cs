/*
 * Builds Excel workbooks, Word documents and PDFs in code and runs uvd on them. With -key,
 * workbooks are compared sheet by sheet on displayed values (or on stored values under -raw), and
 * Word is refused. Without a key, each format is compared as extracted text. Books makes two
 * workbooks whose 商品 sheets differ in one date and one boolean, each also holding a sheet the
 * other lacks.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace RennoBex.Tests;

/// <summary>Office の入力（Excel をシートごとの表として、Word・PDF・Excel を文章として）を uvd で比べる。</summary>
public class DocumentTests
{
    static readonly object?[] Head = ["ID", "名前", "日付", "在庫", "値"];

    // 見出しの文字列は共有の文字列、ほかの行の文字列は セルの中に、日付は 組み込みの書式 14、null は空のセル
    static string Xlsx(Temp t, string name, params (string Sheet, object?[][] Rows)[] sheets)
    {
        using (var doc = SpreadsheetDocument.Create(t[name], SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook(new Sheets());
            var sst = wb.AddNewPart<SharedStringTablePart>();
            sst.SharedStringTable = new SharedStringTable();
            wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Stylesheet(
                new Fonts(new Font()), new Fills(new Fill()), new Borders(new Border()),
                new CellFormats(new CellFormat(), new CellFormat { NumberFormatId = 14 }));
            // SheetId counts up from 1 in the order the sheets are given.
            uint id = 0;
            foreach (var (sheet, rows) in sheets)
            {
                var ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new Worksheet(new SheetData(rows.Select((r, i) => new Row(r.Select((v, j) =>
                {
                    // Column letters come from 'A' plus the index, which covers these sheets of at
                    // most five columns.
                    var c = new Cell { CellReference = $"{(char)('A' + j)}{i + 1}" };
                    switch (v)
                    {
                        case string s when i == 0:
                            sst.SharedStringTable.AppendChild(new SharedStringItem(new Text(s)));
                            c.DataType = CellValues.SharedString;
                            // The shared string just appended has index count minus one, so the
                            // first header cell of the first sheet gets 0.
                            c.CellValue = new CellValue(sst.SharedStringTable.ChildElements.Count - 1);
                            break;
                        case string s: c.DataType = CellValues.InlineString; c.InlineString = new InlineString(new Text(s)); break;
                        case bool b: c.DataType = CellValues.Boolean; c.CellValue = new CellValue(b); break;
                        // StyleIndex 1 selects the second cell format, number format 14, and the
                        // date is stored as its OA serial, such as 45293 for the first 商品 date, as
                        // the -raw test expects.
                        case DateTime d: c.StyleIndex = 1; c.CellValue = new CellValue(d.ToOADate()); break;
                        case double n: c.CellValue = new CellValue(n); break;
                        // A null value returns no cell and OfType<Cell> drops it; later cells keep
                        // their columns through CellReference, so the empty 日付 leaves 在庫 in column
                        // D.
                        default: return null;
                    }
                    return c;
                }).OfType<Cell>()) { RowIndex = (uint)i + 1 })));
                // The Sheet's Id ties its name to the worksheet part just added.
                wb.Workbook.Sheets!.Append(new Sheet { Name = sheet, SheetId = ++id, Id = wb.GetIdOfPart(ws) });
            }
        }
        return t[name];
    }

    static (string Old, string New) Books(Temp t) => (
        Xlsx(t, "a.xlsx",
            ("商品", [Head, [1.0, "りんご", new DateTime(2024, 1, 2), true, 1.5], [2.0, "みかん", null, false, 2.0]]),
            ("旧だけ", [["ID", "X"], [1.0, "a"]])),
        Xlsx(t, "b.xlsx",
            ("商品", [Head, [1.0, "りんご", new DateTime(2024, 1, 3), true, 1.5], [2.0, "みかん", null, true, 2.0]]),
            ("新だけ", [["ID", "X"], [1.0, "b"]])));

    [Fact]
    public void ExcelByKey_ComparesSheetBySheet()
    {
        using var t = new Temp();
        var (a, b) = Books(t);
        var r = Cli.Run(a, b, "-key", "ID", "-o", t["d.csv"]);
        Assert.Equal(1, r.Code);
        Assert.Contains("シート「旧だけ」は旧にだけある", r.Out);
        Assert.Contains("シート「新だけ」は新にだけある", r.Out);
        // Each 商品 row changes in exactly one cell, the date for ID 1 and 在庫 for ID 2, so both rows
        // count as changed and none as same.
        Assert.Contains("シート「商品」: 追加 0／削除 0／変更 2 行（2 セル）／同じ 0", r.Out);
        var csv = File.ReadAllText(t["d.csv"]);
        Assert.Contains("シート", csv.Split('\n')[0]);
        // 見える形: 日付は日付、真偽は TRUE/FALSE。空のセルが列を保つので 在庫 は 在庫 どうしで比べる
        Assert.Contains("日付,2024/01/02,2024/01/03", csv);
        Assert.Contains("在庫,FALSE,TRUE", csv);
    }

    [Fact]
    public void ExcelByKey_Raw_ComparesStoredValues()
    {
        using var t = new Temp();
        var (a, b) = Books(t);
        Assert.Equal(1, Cli.Run(a, b, "-key", "ID", "-raw", "-o", t["d.csv"]).Code);
        var csv = File.ReadAllText(t["d.csv"]);
        // Raw values are the stored date serials and lower-case booleans rather than the displayed
        // forms.
        Assert.Contains("日付,45293,45294", csv);
        Assert.Contains("在庫,false,true", csv);
    }

    // 段落ごと（Word）・行ごと（PDF）に書く
    static string Doc(Temp t, string name, params string[] lines)
    {
        if (name.EndsWith(".docx"))
        {
            using var doc = WordprocessingDocument.Create(t[name], WordprocessingDocumentType.Document);
            doc.AddMainDocumentPart().Document = new(new W.Body(lines.Select(l => new W.Paragraph(new W.Run(new W.Text(l))))));
            return t[name];
        }
        var b = new PdfDocumentBuilder();
        var page = b.AddPage(PageSize.A4);
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        // Each line sits 20 points below the previous one, starting at y 700.
        for (int i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 12, new PdfPoint(50, 700 - 20 * i), font);
        File.WriteAllBytes(t[name], b.Build());
        return t[name];
    }

    [Theory]
    [InlineData("docx", "-old line", "+new line")]
    [InlineData("pdf", "-old line", "+new line")]
    // Excel は 1 行が「シート!A行[タブ]値…」。空のセルも列を保つ
    [InlineData("xlsx", "-商品!A3\t2\tみかん\t\tFALSE\t2\n", "+商品!A3\t2\tみかん\t\tTRUE\t2\n")]
    public void Text_ComparesExtractedText(string ext, string minus, string plus)
    {
        using var t = new Temp();
        var (a, b) = ext == "xlsx" ? Books(t)
            : (Doc(t, "a." + ext, "Title", "old line", "end"), Doc(t, "b." + ext, "Title", "new line", "end"));
        // No -key here, so each format goes through text comparison into a diff file of - and +
        // lines.
        var r = Cli.Run(a, b, "-o", t["d.diff"]);
        Assert.Equal(1, r.Code);
        var diff = File.ReadAllText(t["d.diff"]);
        Assert.Contains(minus, diff);
        Assert.Contains(plus, diff);
    }

    [Fact]
    public void WordWithKey_IsRefused()
    {
        using var t = new Temp();
        var a = Doc(t, "a.docx", "x");
        // The same Word file on both sides still exits 2, because -key cannot be used with Word
        // input.
        var r = Cli.Run(a, a, "-key", "ID");
        Assert.Equal(2, r.Code);
        Assert.Contains("Word は表として照合できません", r.Err);
    }
}
