// 仮の形だけ（作り手の UwView の代わりは別の課題で書く）。
namespace UwView.Core.Cli { public enum IgnoreMatch { NoRule, Blocked, Allowed }
 public static class Braces { public static IEnumerable<string> Expand(string s) => [s]; public static bool HasTopLevel(string s, char c) => false; public static IEnumerable<string> SplitTopLevel(string s, Func<char,bool> f) => [s]; }
 public sealed class IgnoreFile { public static IgnoreFile Parse(string r, string root) => new(); public static IgnoreFile? Load(string f, string root) => null; public IgnoreMatch Match(string p, bool d) => IgnoreMatch.NoRule; } }
