// 仮の形だけ（作り手の UwView の代わりは別の課題で書く）。
namespace UwView.Core;
public enum CompressedKind { Unknown, Gzip }
public static class CompressedFormats { public static CompressedKind Sniff(string p) => CompressedKind.Unknown; public static Stream Open(string p, CompressedKind k) => throw new NotImplementedException(); public static string PlainPath(string p, CompressedKind k) => p; public static string Name(CompressedKind k) => ""; }
public static class CompressedInput { public static long GuessPlainSize(string p) => 0; }
