/*
 * Receives a diff as calls for equal runs, changed runs and the end.
 */
namespace RennoBex.Core.Text;

public interface ITextDiffSink
{
    void Equal(TextDiffCursor a, TextDiffCursor b, int count);
    void Change(TextDiffCursor a, int del, TextDiffCursor b, int ins);
    void End(TextDiffCursor a, TextDiffCursor b);
}
