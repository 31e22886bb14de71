// 仮の形だけ（stand-in の中身は別の課題で書く）。
namespace UwView.Core { public enum CompressedKind { Unknown, Gzip }
 public static class CompressedFormats { public static CompressedKind Sniff(string p) => CompressedKind.Unknown; public static Stream Open(string p, CompressedKind k) => throw new NotImplementedException(); public static string PlainPath(string p, CompressedKind k) => p; public static string Name(CompressedKind k) => ""; }
 public static class CompressedInput { public static long GuessPlainSize(string p) => 0; }
 public enum OfficeKind { Unknown, Word, Excel, Ppt, Pdf } }
namespace UwView.Core.Documents { using UwView.Core; public static class OfficeText { public static OfficeKind Check(string p) => OfficeKind.Unknown; public static IEnumerable<string> Lines(string p, OfficeKind k, bool raw) => throw new NotImplementedException(); public static Stream OpenStream(string p, OfficeKind k, bool raw, object? x = null) => throw new NotImplementedException(); } }
namespace UwView.Core.Cli { public enum IgnoreMatch { NoRule, Blocked, Allowed }
 public static class Braces { public static IEnumerable<string> Expand(string s) => [s]; public static bool HasTopLevel(string s, char c) => false; public static IEnumerable<string> SplitTopLevel(string s, Func<char,bool> f) => [s]; }
 public sealed class IgnoreFile { public static IgnoreFile Parse(string r, string root) => new(); public static IgnoreFile? Load(string f, string root) => null; public IgnoreMatch Match(string p, bool d) => IgnoreMatch.NoRule; } }
