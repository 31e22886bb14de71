/*
 * Compares two folder trees through -include, -exclude and an ignore file, then checks the listing
 * and the per-file detail for the one keyed table that differs.
 */
using Xunit;

namespace RennoBex.Tests;

public class FolderTests
{
    /// <summary>uvd 旧 新 -o 一覧 -include -exclude --ignore-file -detail。</summary>
    [Fact]
    public void FolderCompare_FiltersListAndDetail()
    {
        using var t = new Temp();
        void Put(string name, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(t[name])!);
            t.Write(name, text);
        }
        foreach (var side in new[] { "old", "new" })
        {
            Put($"{side}/same.csv", "a\n");
            Put($"{side}/data/diff.csv", side == "old" ? "id,v\n1,x\n" : "id,v\n1,y\n");
            Put($"{side}/notes.txt", side);       // -include に合わない
            Put($"{side}/drop.bak.csv", side);    // -exclude で除く
            Put($"{side}/gen/g.csv", side);       // 除外のファイルでフォルダごと除く
        }
        Put("old/gone.csv", "g\n");
        Put("new/keep.bak.csv", "k\n");           // ! で取り消して残す
        // Only gen/ is a rule; the comment line and the blank line are skipped.
        var rules = t.Write("rules.txt", "# 生成物\n\ngen/\n");

        var (code, output, _) = Cli.Run(t["old"], t["new"], "-o", t["list.csv"], "-include", "**/*.csv",
            "-exclude", "*.bak.csv,!keep.bak.csv", "--ignore-file", rules, "-key", "id", "-detail", t["detail"]);

        Assert.Equal(1, code);
        Assert.Contains("旧だけ 1／新だけ 1／違う 1／同じ 1", output);
        var rows = File.ReadAllLines(t["list.csv"]).Skip(1).Select(l => string.Join(",", l.Split(',').Take(2)));
        // notes.txt fails the include, drop.bak.csv is excluded, everything under gen/ is ignored
        // and keep.bak.csv survives through the ! entry; the four remaining rows come in path
        // order.
        Assert.Equal(["違う,data/diff.csv", "旧だけ,gone.csv", "新だけ,keep.bak.csv", "同じ,same.csv"], rows);
        // The detail file is named after the relative path with .csv appended.
        var detail = File.ReadAllText(Path.Combine(t["detail"], "data", "diff.csv.csv"));
        Assert.Contains("x", detail);
        Assert.Contains("y", detail);
    }
}
