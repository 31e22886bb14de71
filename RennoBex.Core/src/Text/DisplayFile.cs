/*
 * Turns any input into a plain file plus a line index for the text view. Office documents and
 * compressed files are first copied out to a temporary text file. The encoding is then detected or
 * taken from the caller, UTF-16 content is rewritten as UTF-8 in another temporary file, and the
 * index is built last. Each temporary file made along the way is deleted again if a later step
 * throws, and Temporary tells the caller that Path is a file created in tempDir rather than the
 * input.
 */
using UwView.Core.Documents;

namespace RennoBex.Core.Text;

/// <summary>
/// テキストビューが開くのはこれだけ。Office 文書や圧縮ファイルは本文を一時ファイルに書き出し、
/// UTF-16 は UTF-8 に写してから行索引を作る。符号化の検出もここでする。
/// </summary>
public sealed class DisplayFile
{
    public required string Path { get; init; }
    /// <summary>本文が始まる、ファイル先頭から数えたバイト位置</summary>
    public required long Offset { get; init; }
    public required FileEncoding Encoding { get; init; }
    public required LineIndex Index { get; init; }
    public bool Temporary { get; init; }

    public static DisplayFile Prepare(string path, FileEncoding? encoding, bool raw, string tempDir,
                                      Action<long, long>? progress = null,
                                      CancellationToken ct = default,
                                      string? savedIndex = null)
    {
        var probe = InputFile.Probe(path);
        // A saved index is used only when the caller names an encoding and the input is read
        // directly; if Load returns null, the full preparation below runs.
        if (savedIndex is not null && encoding is { } enc0)
        {
            if (!probe.IsOffice && !probe.IsCompressed)
            {
                var idx = LineIndex.Load(savedIndex, path);
                if (idx is not null)
                    return new DisplayFile
                    {
                        Path = path,
                        Offset = idx.StartOffset,
                        Encoding = enc0,
                        Index = idx,
                        Temporary = false,
                    };
            }
        }

        string work = path;
        bool isTemp = false;
        if (probe.IsOffice || probe.IsCompressed)
        {
            // 中身の文章はメモリに持たず一時ファイルへ書き出して、パスで開く経路に流す
            work = System.IO.Path.Combine(tempDir, $"view-{Guid.NewGuid():N}.txt");
            try
            {
                using (var src = probe.IsOffice
                           ? OfficeText.OpenStream(path, probe.Office, raw)
                           : probe.OpenContent())
                using (var dst = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                                1 << 20))
                {
                    // isTemp is set only after the copy; a failed copy deletes the partly written
                    // file below.
                    src.CopyTo(dst, 1 << 20);
                    isTemp = true;
                    if (probe.IsOffice)
                        encoding = FileEncoding.Utf8; // 書き出した一時ファイルは UTF-8
                }
            }
            catch { File.Delete(work); throw; }
        }

        // Only the first 1 MiB is read for detection. If fewer bytes come back, the whole file was
        // seen, and Detect then counts a character cut off at the end as an error.
        var head = new byte[1 << 20];
        int dn;
        using (var fs = new FileStream(work, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            dn = fs.ReadAtLeast(head, head.Length, false);

        var detected = TextEncodings.Detect(head.AsSpan(0, dn), dn < head.Length, out int bom);
        var enc = encoding ?? detected;
        // When the caller overrides detection, the detected BOM length no longer applies. Forcing
        // UTF-16LE on a file that starts with the UTF-8 BOM gives bom 0, since the file does not
        // start with FF FE, and those three bytes stay part of the text.
        if (encoding is not null && encoding != detected)
        {
            var bb = TextEncodings.Bom(enc, 1);
            bom = bb is { Length: > 0 } && head.AsSpan(0, dn).StartsWith(bb) ? bb.Length : 0;
        }

        if (!TextEncodings.IsAsciiCompatible(enc))
        {
            // UTF-16 は作業用の UTF-8 に写してから引く。1 バイトの探索はここでは使えない
            var tmp = System.IO.Path.Combine(tempDir, $"view-{Guid.NewGuid():N}.txt");
            try
            {
                using var fs = new FileStream(work, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                fs.Position = bom;
                using var tr = System.Text.Encoding.CreateTranscodingStream(fs, TextEncodings.Get(enc),
                                                                            new System.Text.UTF8Encoding(false));
                using var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                tr.CopyTo(dst, 1 << 20);
            }
            // 写し損ねたら、書きかけの写しと、前の一時ファイルを消す
            catch { File.Delete(tmp); if (isTemp) File.Delete(work); throw; }
            // The earlier temporary file is no longer needed once the UTF-8 copy exists.
            if (isTemp) File.Delete(work);
            work = tmp;
            isTemp = true;
            // The result therefore reports UTF-8 and offset 0 even when the caller chose UTF-16.
            enc = FileEncoding.Utf8;
            bom = 0;
        }

        LineIndex index;
        // 取り消されたり読めなかったりしたら、一時ファイルを消してから知らせる
        try { index = LineIndex.Build(work, bom, progress, ct); }
        catch { if (isTemp) File.Delete(work); throw; }
        return new DisplayFile { Path = work, Offset = bom, Encoding = enc, Index = index, Temporary = isTemp };
    }
}
