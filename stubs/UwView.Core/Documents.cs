// 仮の形だけ（作り手の UwView の代わりは別の課題で書く）。
namespace UwView.Core { public enum OfficeKind { Unknown, Word, Excel, Ppt, Pdf } }
namespace UwView.Core.Documents { using UwView.Core; public static class OfficeText { public static OfficeKind Check(string p) => OfficeKind.Unknown; public static IEnumerable<string> Lines(string p, OfficeKind k, bool raw) => throw new NotImplementedException(); public static Stream OpenStream(string p, OfficeKind k, bool raw, object? x = null) => throw new NotImplementedException(); } }
