/*
 * Holds shared brushes, one muted text brush and three row backgrounds. OfKind maps the kind
 * strings from table and folder results, which TextDiffView also uses, onto those backgrounds.
 */
using Avalonia.Media;

namespace RennoBex.App;

/// <summary>画面の色。行の背景は区分（表は 追加・削除・変更、フォルダは 新だけ・旧だけ・違う）で決める。</summary>
public static class Palette
{
    /// <summary>説明の文字（薄い色）。</summary>
    public static readonly IBrush Muted = Brushes.Gray;

    private static readonly IBrush Added = new SolidColorBrush(Color.FromRgb(0xDD, 0xF4, 0xDD));
    private static readonly IBrush Deleted = new SolidColorBrush(Color.FromRgb(0xFA, 0xDD, 0xDD));
    private static readonly IBrush Changed = new SolidColorBrush(Color.FromRgb(0xFF, 0xF2, 0xCC));

    /// <summary>区分の行の背景。同じ（と知らない区分）は色を付けない。</summary>
    public static IBrush? OfKind(string kind) => kind switch
    {
        "追加" or "新だけ" => Added,
        "削除" or "旧だけ" => Deleted,
        "変更" or "違う" => Changed,
        _ => null,
    };
}
