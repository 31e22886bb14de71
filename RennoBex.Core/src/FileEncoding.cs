/*
 * Names the five character encodings that a file's text can be in.
 */
namespace RennoBex.Core;

public enum FileEncoding
{
    Utf8,
    Cp932,
    EucJp,
    Utf16Le,
    Utf16Be,
}
