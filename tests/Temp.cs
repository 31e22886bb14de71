/*
 * Gives each test a fresh temporary folder to build paths and write files in, and deletes the
 * whole tree on dispose.
 */
namespace RennoBex.Tests;

/// <summary>試験ごとの一時フォルダ（入力のファイルはここに作る）。</summary>
public sealed class Temp : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("rennobex-test-").FullName;

    /// <summary>Dir の下のパス。</summary>
    public string this[string name] => Path.Combine(Dir, name);

    /// <summary>UTF-8（BOM なし）で書いて、そのパスを返す。</summary>
    public string Write(string name, string text)
    {
        File.WriteAllText(this[name], text);
        return this[name];
    }

    /// <summary>
    /// An IOException while deleting is swallowed, so cleanup trouble of that kind does not fail
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
}
