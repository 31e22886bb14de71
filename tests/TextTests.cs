/*
 * Tests text comparison two ways. Through uvd, it checks unified diff output, options, encodings
 * and the result folder's line index. Through TextDiffEngine directly, it uses a sink that
 * rebuilds the new text. Rebuild tracks its own next line numbers and asserts that every Equal,
 * Change and End call arrives exactly where the previous call left both sides.
 */
using System.Text;
using RennoBex.Core;
using RennoBex.Core.Text;
using Xunit;

namespace RennoBex.Tests;

/// <summary>文字の比較：uvd の unified diff と、TextDiffEngine の分かれ道。</summary>
public class TextTests
{
    [Fact]
    public void UnifiedDiff_ChangedInsertedDeleted()
    {
        using var t = new Temp();
        var o = t.Write("old.txt", "a\nb\nc\nd\ne\nf\ng\nh\ni\nj\nk\nl\nm\n");
        var n = t.Write("new.txt", "a\nB\nc\nd\nx\ny\ne\nf\ng\nh\ni\nj\nm\nn");
        var (code, _, _) = Cli.Run(o, n, "-U", "1", "-o", t["d.diff"]);
        Assert.Equal(1, code);
        var lines = File.ReadAllText(t["d.diff"]).Split('\n', 3);
        Assert.StartsWith($"--- {o}\t", lines[0]);
        Assert.StartsWith($"+++ {n}\t", lines[1]);
        // 近い変化は 1 つの hunk にまとまり、離れた所は別の hunk。終わりの改行のない行には印が付く
        Assert.Equal("""
            @@ -1,5 +1,7 @@
             a
            -b
            +B
             c
             d
            +x
            +y
             e
            @@ -10,4 +12,3 @@
             j
            -k
            -l
             m
            +n
            \ No newline at end of file

            """.Replace("\r", ""), lines[2]);

        (code, _, _) = Cli.Run(o, o, "-o", t["same.diff"]);
        Assert.Equal(0, code);
        Assert.Equal("", File.ReadAllText(t["same.diff"]));
    }

    [Fact]
    public void CompareOptions_TakeEffect()
    {
        using var t = new Temp();
        var o = t.Write("old.txt", "a b\nX\nc\r\nlast");
        var n = t.Write("new.txt", "a  b\nx\nc\nlast");
        // The files differ in the spacing between a and b, the case of X, and a CR before c's line
        // end; -b or -w covers the spacing and -i the case.
        foreach (var (args, want) in new (string[], int)[]
        {
            ([], 1),
            (["-b"], 1),                        // X と x は違う
            (["-b", "-i"], 0),
            (["-w", "-i"], 0),
            (["-i"], 1),                        // 空白の数が違う
        })
            Assert.Equal(want, Cli.Run([o, n, .. args]).Code);
        // 改行の違い（c\r\n と c\n）は -strict-eol の時だけ違う
        Assert.Equal(0, Cli.Run(o, t.Write("lf.txt", "a b\nX\nc\nlast")).Code);
        Assert.Equal(1, Cli.Run(o, t["lf.txt"], "-strict-eol").Code);
    }

    [Fact]
    public void UnterminatedLastLine_DiffersFromTerminated()
    {
        using var t = new Temp();
        var o = t.Write("old.txt", "a\nb");
        Assert.Equal(0, Cli.Run(o, t.Write("same.txt", "a\nb")).Code);
        var (code, _, _) = Cli.Run(o, t.Write("new.txt", "a\nb\n"), "-U", "0", "-o", t["d.diff"]);
        Assert.Equal(1, code);
        // A missing final newline counts as a difference: with no context the hunk header drops
        // the count, and old's b is removed with the marker and added again with a newline.
        Assert.EndsWith("@@ -2 +2 @@\n-b\n\\ No newline at end of file\n+b\n", File.ReadAllText(t["d.diff"]));
    }

    [Fact]
    public void Encodings_TranscodedOrComparedAsCp932()
    {
        using var t = new Temp();
        const string text = "日本語の文章\nソース表示\n半角ｶﾅ\n";
        var sjis = TextEncodings.Get(FileEncoding.Cp932);
        File.WriteAllBytes(t["sjis.txt"], sjis.GetBytes(text));
        File.WriteAllBytes(t["u16.txt"], [0xFF, 0xFE, .. Encoding.Unicode.GetBytes(text)]);
        var u8 = t.Write("u8.txt", text);

        // CP932 against UTF-8 is transcoded to UTF-8 and reported as such; the UTF-16 file with a
        // little-endian BOM also matches.
        var (code, o, _) = Cli.Run(t["sjis.txt"], u8);
        Assert.Equal(0, code);
        Assert.Contains("UTF-8 にそろえて", o);
        Assert.Equal(0, Cli.Run(t["u16.txt"], u8).Code);

        // 両方 CP932 ならバイトのまま比べ、-i でも 2 バイト文字の後ろのバイト（ア 83 41・ヂ 83 61）は畳まない
        File.WriteAllBytes(t["a.txt"], sjis.GetBytes("ア\n"));
        File.WriteAllBytes(t["b.txt"], sjis.GetBytes("ヂ\n"));
        Assert.Equal(1, Cli.Run(t["a.txt"], t["b.txt"], "-i").Code);
    }

    [Fact]
    public void SmallLookahead_FallsBackToReplacement()
    {
        using var t = new Temp();
        string Lines(string p, int k) => string.Concat(Enumerable.Range(0, k).Select(i => $"{p}{i}\n"));
        var o = TextSource.FromFile(t.Write("old.txt", Lines("s", 10) + Lines("x", 6) + Lines("t", 10)));
        var newText = Lines("s", 10) + Lines("y", 6) + Lines("t", 10);
        var n = TextSource.FromFile(t.Write("new.txt", newText));

        foreach (var look in new[] { 4, 2_000_000 })
        {
            var sink = new Rebuild();
            // A lookahead of 4 is shorter than the six-line block and yields one fallback, yet
            // gives the same counts and rebuilt text as the large window, never holding more lines
            // than the lookahead.
            var r = new TextDiffEngine(new TextDiffOptions { MaxLookahead = look }).Run(o, n, sink);
            Assert.Equal(newText, sink.Text.ToString());
            Assert.Equal((6L, 6L, 1L), (r.DeletedLines, r.InsertedLines, r.Changes));
            Assert.Equal(look == 4 ? 1L : 0L, r.Fallbacks);
            Assert.True(r.PeakWindowLines <= look);
        }
    }

    [Fact]
    public void ResultPackage_LineIndexFromEngine()
    {
        using var t = new Temp();
        var body = string.Concat(Enumerable.Range(1, 3000).Select(i => $"line {i}\r\n"));
        File.WriteAllBytes(t["old.txt"], [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(body)]);
        var n = t.Write("new.txt", body.Replace("line 2500\r\n", ""));
        Assert.Equal(1, Cli.Run(t["old.txt"], n, "-result", t["res"]).Code);

        var idx = LineIndex.Load(t["res/old.idx"], t["old.txt"])!;
        Assert.Equal(3000, idx.Lines);
        Assert.Equal("line 2050", Encoding.UTF8.GetString(idx.Read(2050, 1)[0]));
        Assert.Equal("line 2501", Encoding.UTF8.GetString(LineIndex.Load(t["res/new.idx"], n)!.Read(2500, 1)[0]));
        // The single hunk covers one old line at 2500 against no new lines at 2500.
        Assert.Equal(new[] { new Hunk(2500, 1, 2500, 0) }, HunkRecorder.Load(t["res/hunks.bin"]));
    }

    /// <summary>等しい行は旧から、追加の行は新から取って新を組み立て直す。行番号が流れどおりかも見る。</summary>
    private sealed class Rebuild : ITextDiffSink
    {
        public readonly StringBuilder Text = new();
        /// <summary>
        /// Next expected line number on each side, starting at 1.
        /// </summary>
        private long _old = 1, _new = 1;

        public void Equal(TextDiffCursor a, TextDiffCursor b, int count)
        {
            Assert.Equal((_old, _new), (a.LineNo, b.LineNo));
            // Equal lines are copied from the old cursor, and each is ended with \n whatever its
            // original ending.
            for (int i = 0; i < count; i++) Text.Append(Encoding.UTF8.GetString(a.Line(i))).Append('\n');
            _old += count;
            _new += count;
        }

        public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins)
        {
            Assert.Equal((_old, _new), (a.LineNo, b.LineNo));
            for (int i = 0; i < ins; i++) Text.Append(Encoding.UTF8.GetString(b.Line(i))).Append('\n');
            _old += del;
            _new += ins;
        }

        public void End(TextDiffCursor a, TextDiffCursor b) => Assert.Equal((_old, _new), (a.LineNo, b.LineNo));
    }
}
