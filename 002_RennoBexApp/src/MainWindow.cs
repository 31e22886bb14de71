// 仮の形だけ（主画面は別の課題で書く）。
using Avalonia.Controls;
namespace RennoBex.App;
public sealed class MainWindow : Window { public void OpenResult(string dir) { } }
