/*
 * Runs the uvd command line end to end through Cli.Run. Each test writes its inputs into its own
 * Temp folder, then checks the exit code, the captured output and the files written. Here 0 goes
 * with matching inputs, a clean apply or help; 1 with differences or apply conflicts; and 2 with
 * an error printed on stderr as one line starting "uvd: ".
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace RennoBex.Tests;

/// <summary>uvd の表・順不同・反映・要約・結果のフォルダ・誤りの扱い（Program.Run を通す）。</summary>
public class CliTests
{
    [Fact]
    public void TableByTwoKeysReportsColumnsOnOneSideAndDuplicates()
    {
        using var t = new Temp();
        var o = t.Write("o.csv", "k1,k2,name,gone\n1,a,x,g1\n1,b,y,g2\n2,a,z,g3\n2,a,zz,g4\n");
        var n = t.Write("n.csv", "k1,k2,name\n1,a,x\n1,b,Y\n3,a,w\n");
        var (code, output, _) = Cli.Run(o, n, "-key", "k1", "-key", "k2", "-o", t["d.csv"], "-q");
        Assert.Equal(1, code);
        Assert.Contains("キーの重複: 旧 1・新 0", output);
        var rows = File.ReadAllLines(t["d.csv"]);
        Assert.Equal("区分,k1,k2,列,旧値,新値", rows[0]);
        Assert.Contains("変更,1,b,name,y,Y", rows);
        // The column gone exists only in old, so row (1,a) still reports its old value g1 against
        // an empty new value.
        Assert.Contains("変更,1,a,gone,g1,", rows);
        Assert.Contains("追加,3,a,,,", rows);
        // Each of the two old rows under the duplicate key (2,a) becomes its own deletion line.
        Assert.Equal(2, rows.Count(r => r == "削除,2,a,,,"));
    }

    [Fact]
    public void TableAcrossEncodingsWithTabAndNoQuotes()
    {
        // GetEncoding(932) needs the code-pages provider registered first, as .NET has no code
        // page 932 built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var t = new Temp();
        File.WriteAllText(t["o.txt"], "id\t名前\n1\t\"山田\n2\t鈴木\n", Encoding.GetEncoding(932));
        var n = t.Write("n.txt", "id\t名前\n1\t\"山田\n2\t佐藤\n");
        // With -quote off, the lone double quote before 山田 is plain text on both sides, so row 1
        // matches across the two encodings and only row 2 is reported.
        var (code, _, _) = Cli.Run(t["o.txt"], n, "-key", "id", "-d", "tab", "-quote", "off", "-o", t["d.csv"], "-q");
        Assert.Equal(1, code);
        Assert.Equal(["区分,id,列,旧値,新値", "変更,2,名前,鈴木,佐藤"], File.ReadAllLines(t["d.csv"]));
    }

    [Fact]
    public void UnorderedCountsLinesOnEachSideAndWritesJson()
    {
        using var t = new Temp();
        var o = t.Write("o.txt", "a\nb\nb\nc\n");
        var n = t.Write("n.txt", "c\nb\na\nd\n");
        var (code, _, _) = Cli.Run(o, n, "-unordered", "-json", t["s.json"], "-q");
        Assert.Equal(1, code);
        var j = JsonDocument.Parse(File.ReadAllText(t["s.json"])).RootElement;
        Assert.Equal("unordered", j.GetProperty("mode").GetString());
        // Lines are counted per side: a and c appear once on each side, b twice in old but once in
        // new, and d only in new, giving 3 same, 1 deleted and 1 added.
        Assert.Equal((1, 1, 3), (j.GetProperty("added").GetInt32(), j.GetProperty("deleted").GetInt32(), j.GetProperty("same").GetInt32()));
        Assert.Equal(0, Cli.Run(o, t.Write("m.txt", "c\nb\na\nb\n"), "-unordered", "-q").Code);
    }

    [Fact]
    public void ApplyKeepsOldFormatAndReportsConflicts()
    {
        using var t = new Temp();
        // Old has a BOM, semicolons, CRLF and quoted names; against new, id 1 changes v from 10 to
        // 11, id 2 is deleted and id 4 is added.
        var o = t.Write("o.csv", "\uFEFFid;name;v\r\n1;\"a\";10\r\n2;\"b\";20\r\n3;\"c\";30\r\n");
        var n = t.Write("n.csv", "id;name;v\r\n1;\"a\";11\r\n3;\"c\";30\r\n4;\"d\";40\r\n");
        Assert.Equal(1, Cli.Run(o, n, "-key", "id", "-d", ";", "-o", t["d.csv"], "-q").Code);
        var diff = File.ReadAllLines(t["d.csv"]);
        // Only the deletion lines are dropped, so applying keeps id 2 while taking the change and
        // the addition.
        File.WriteAllLines(t["taken.csv"], diff.Where(l => !l.StartsWith("削除")));
        Assert.Equal(0, Cli.Run("apply", o, n, t["taken.csv"], "-o", t["r.csv"], "-d", ";", "-q").Code);
        // The result keeps old's BOM, CRLF line ends and quoting, with id 4 appended after the
        // existing rows.
        Assert.Equal("\uFEFFid;name;v\r\n1;\"a\";11\r\n2;\"b\";20\r\n3;\"c\";30\r\n4;\"d\";40\r\n", Encoding.UTF8.GetString(File.ReadAllBytes(t["r.csv"])));

        // Rewriting the change line so its old value reads 99 instead of the file's 10 makes apply
        // report a mismatch and exit 1.
        File.WriteAllLines(t["bad.csv"], diff.Select(l => l.Replace(",10,11", ",99,11")));
        var (code, output, _) = Cli.Run("apply", o, n, t["bad.csv"], "-o", t["r2.csv"], "-d", ";", "-q");
        Assert.Equal(1, code);
        Assert.Contains("旧値が違う 1", output);

        // -quote off: 区切りの違う新から足す行に、旧の区切りを含む値があれば書かずに止める（列がずれない）。
        var tn = t.Write("n.tsv", "id\tname\n1\ta\n5\tx,y\n");
        var to = t.Write("o2.csv", "id,name\n1,a\n");
        Assert.Equal(1, Cli.Run(to, tn, "-key", "id", "-quote", "off", "-o", t["d2.csv"], "-q").Code);
        var (code2, _, err2) = Cli.Run("apply", to, tn, t["d2.csv"], "-o", t["r3.csv"], "-quote", "off", "-q");
        Assert.Equal(2, code2);
        Assert.Contains("区切りや改行を含む値を書けません", err2);
        Assert.False(File.Exists(t["r3.csv"]));
    }

    [Fact]
    public void ResultFolderKeepsSummaryAndOpenSaysWhereItIs()
    {
        using var t = new Temp();
        var o = t.Write("o.csv", "id,v\n1,a\n");
        var n = t.Write("n.csv", "id,v\n1,b\n");
        // UVD_GUI points at a path that is never created, and finally restores the old value
        // because environment variables are process-wide.
        var gui = Environment.GetEnvironmentVariable("UVD_GUI");
        Environment.SetEnvironmentVariable("UVD_GUI", t["no-such-viewer"]);
        try
        {
            var (code, output, err) = Cli.Run(o, n, "-key", "id", "-result", t["r"], "-open", "-q");
            Assert.Equal(1, code);
            Assert.Contains("結果は " + t["r"] + " にあります", err);
            var pkg = RennoBex.Core.ResultPackage.Load(t["r"]);
            Assert.Equal(("table", o, n, t["r/diff.csv"]), (pkg.Mode, pkg.Old, pkg.New, pkg.ResultFile));
            // The stored summary equals stdout split into lines, trimmed, with blank lines
            // dropped.
            Assert.Equal(output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), pkg.Summary);
        }
        finally { Environment.SetEnvironmentVariable("UVD_GUI", gui); }
    }

    [Theory]
    [InlineData("-nosuch", "知らないオプション: -nosuch")]
    [InlineData("folder", "ファイルとフォルダは比べられません")]
    [InlineData("missing.csv", "ファイルが見つかりません")]
    [InlineData("-key", "列「nokey」が見出しにありません")]
    [InlineData("one", "使い方: uvd 旧 新")]
    public void ErrorsAreOneLineWithExitTwo(string what, string message)
    {
        using var t = new Temp();
        var o = t.Write("o.csv", "id,v\n1,a\n");
        Directory.CreateDirectory(t["folder"]);
        // Besides the key and single-argument cases, the unknown option follows both files, and
        // the rest pair a file with a folder or an absent path.
        string[] args = what switch
        {
            "-key" => [o, o, "-key", "nokey"],
            "one" => [o],
            "-nosuch" => [o, o, what],
            _ => [o, t[what]],
        };
        var (code, _, err) = Cli.Run(args);
        Assert.Equal(2, code);
        Assert.StartsWith("uvd: ", err);
        Assert.Contains(message, err);
        Assert.Single(err.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void HelpAndVersion()
    {
        var (code, output, _) = Cli.Run("-h");
        Assert.Equal((0, true), (code, output.Contains("uvd apply 旧 新 差分.csv -o 結果")));
        Assert.StartsWith("uvd ", Cli.Run("--version").Out);
    }
}
