/*
 * Turns an Excel workbook into one UTF-8 text file per sheet that holds only the cell values. It
 * streams OfficeText.Lines, takes the sheet name from the part before the tab, and opens a new
 * file from newTempPath whenever the sheet differs from the previous line's. A sheet that appears
 * again after another sheet gets a second entry and file.
 */
using UwView.Core;
using UwView.Core.Documents;

namespace RennoBex.Core;

/// <summary>Excel の本体を シートごとの 文章ファイルに 分ける道具。</summary>
public static class ExcelSheets
{
    /// <summary>Excel を「Sheet!セル[タブ]値」の行に起こし、シートが かわるたびに 新しい一時ファイルへ 値を書き分ける。
    /// 返すのは（シート名, ファイルのパス）の ならび。</summary>
    public static List<(string Sheet, string Path)> Split(string xlsxPath, bool raw, Func<string> newTempPath)
    {
        var result = new List<(string Sheet, string Path)>();
        string? current = null;
        StreamWriter? writer = null;
        try
        {
            foreach (string line in OfficeText.Lines(xlsxPath, OfficeKind.Excel, raw))
            {
                int tab = line.IndexOf('\t');
                string at = tab < 0 ? line : line[..tab];
                // The last '!' is used so that a '!' inside a sheet name stays part of the name. A
                // line without a tab gives an empty value.
                int bang = at.LastIndexOf('!');
                string sheet = bang < 0 ? at : at[..bang];
                string value = tab < 0 ? "" : line[(tab + 1)..];
                if (sheet != current)
                {
                    writer?.Dispose();
                    current = sheet;
                    string path = newTempPath();
                    result.Add((sheet, path));
                    writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(false), 64 * 1024) { NewLine = "\n" };
                }
                writer!.WriteLine(value);
            }
        }
        finally
        {
            writer?.Dispose();
        }
        return result;
    }
}
