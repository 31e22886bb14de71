// 仮の形だけ（中身は別の課題で書く）。
namespace RennoBex.Core.Text;
public sealed class TextDiffEngine(TextDiffOptions o) { public TextDiffResult Run(TextSource a, TextSource b, ITextDiffSink s) => throw new NotImplementedException(); }
