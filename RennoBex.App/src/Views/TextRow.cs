using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using RennoBex.Core;
using RennoBex.App.Formats;
#pragma warning disable CS8618
#pragma warning disable CS8602

namespace RennoBex.App.Views;

public sealed class TextRow
{
    public long? OldNo, NewNo;
    public string OldText, NewText;
    public RowKind Kind;
    /// <summary>
    /// Rows with a FoldCount of 0 are ordinary lines; a positive FoldCount marks a fold row
    /// standing for that many hidden rows.
    /// </summary>
    public long FoldCount;                      // > 0 on a fold row: how many rows it stands for
}
