/*
 * MainWindow calls Release on a result tab's content before removing the tab.
 */
namespace RennoBex.App;

/// <summary>結果のタブに置く画面。タブを閉じるとき、持っているファイルや購読を放す。</summary>
public interface IResultView
{
    void Release();
}
