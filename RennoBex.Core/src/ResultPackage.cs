/*
 * Holds the settings and summary lines of one comparison and stores them as result.json in a
 * package folder. NewFolder creates the folder under the temp directory, Save writes this object
 * there as indented JSON, and Load reads it back. Properties missing from the JSON keep their
 * defaults on Load, such as Mode "text" and Quotes true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RennoBex.Core;

/// <summary>比べた条件と 結果の まとめを result.json に 置く パッケージ。</summary>
public sealed class ResultPackage
{
    /// <summary>パッケージフォルダを わたす 引数。</summary>
    public const string Argument = "--result";

    public string Mode { get; set; } = "text";
    public string Old { get; set; } = "";
    public string New { get; set; } = "";
    public List<string> Keys { get; set; } = new();
    public string? OldEncoding { get; set; }
    public string? NewEncoding { get; set; }

    public string? ResultFile { get; set; }
    public string? Delimiter { get; set; }
    public bool Quotes { get; set; } = true;
    public string? OldIndex { get; set; }
    public string? NewIndex { get; set; }
    public bool IgnoreSpaceChange { get; set; }
    public bool IgnoreAllSpace { get; set; }
    public bool IgnoreCase { get; set; }
    public bool StrictEol { get; set; }

    /// <summary>結果の まとめの 行。</summary>
    public List<string> Summary { get; set; } = new();

    /// <summary>パッケージフォルダを 一時フォルダの下に つくる
    /// （フォルダなまえは 時刻＋ランダム）。</summary>
    public static string NewFolder(string? tempRoot = null)
    {
        // The folder name combines the local time to the second with 8 characters of a new Guid,
        // so packages made in the same second still get different names.
        string dir = Path.Combine(tempRoot ?? Path.GetTempPath(),
            $"uvd-result-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>フォルダに result.json を書く。</summary>
    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        // Property names are written as declared, with no naming policy, which matches the default
        // options Load reads with.
        File.WriteAllText(Path.Combine(dir, "result.json"), JsonSerializer.Serialize(this, JsonOptions), new System.Text.UTF8Encoding(false));
    }

    /// <summary>フォルダの result.json を読む。</summary>
    public static ResultPackage Load(string dir) =>
        JsonSerializer.Deserialize<ResultPackage>(File.ReadAllText(Path.Combine(dir, "result.json")))
            ?? throw new InvalidDataException($"result.json が読めません: {dir}");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
