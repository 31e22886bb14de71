// 仮の形だけ（中身は別の課題で書く）。
namespace RennoBex.Core.Text;
public sealed class UnifiedDiffWriter(Stream s, TextSource a, TextSource b, int c, Func<string> t) : ITextDiffSink, IDisposable { public long Hunks; public void Equal(TextDiffCursor a, TextDiffCursor b, int count) { } public void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins) { } public void End(TextDiffCursor a, TextDiffCursor b) { } public void Dispose() {} }
