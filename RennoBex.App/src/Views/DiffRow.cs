/*
 * Holds one diff row: its position, the column values shown, and a Taken flag.
 */
using Avalonia.Controls.Templates;
using RennoBex.Core;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace RennoBex.App.Views;

/// <summary>1 行。Cells は表示用の列の値。</summary>
public sealed class DiffRow
{
    public int Index;
    public string[] Cells = [];
    public bool Taken;
}
