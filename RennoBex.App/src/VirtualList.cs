/*
 * Exposes count items without storing any of them: each read through the indexer, the enumerator
 * or CopyTo calls make with the index, so the same index gives a freshly built item each time. The
 * non-generic IList members forward reads to the same indexer and reject every change with
 * NotSupportedException.
 */
using System.Collections;

namespace RennoBex.App;

/// <summary>ListBox の ItemsSource に渡す読み取り専用の並び。項目は画面がその番号を求めたときにだけ作る
/// （大きな結果はディスクに置いたままにする）。IList なので画面は全部を写し取らない。</summary>
public sealed class VirtualList<T>(int count, Func<int, T> make) : IReadOnlyList<T>, IList
{
    /// <summary>
    /// The uint cast folds both bounds into one comparison: -1 becomes 4294967295, which is never
    /// below count, so negative and too-large indices both throw before make is called.
    /// </summary>
    public T this[int index] => (uint)index < (uint)count ? make(index) : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => count;
    public IEnumerator<T> GetEnumerator() { for (var i = 0; i < count; i++) yield return make(i); }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    object? IList.this[int index] { get => this[index]; set => throw new NotSupportedException(); }
    bool IList.IsFixedSize => true;
    bool IList.IsReadOnly => true;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
    // 項目は求められるたびに作り直すので、前に渡した項目はこの並びの中に見つからない。
    int IList.IndexOf(object? value) => -1;
    bool IList.Contains(object? value) => false;
    /// <summary>
    /// Builds every item again, so copying a list of count items calls make count times; the array
    /// needs room for count slots from index on.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) { for (var i = 0; i < count; i++) array.SetValue(make(i), index + i); }
    int IList.Add(object? value) => throw new NotSupportedException();
    void IList.Clear() => throw new NotSupportedException();
    void IList.Insert(int index, object? value) => throw new NotSupportedException();
    void IList.Remove(object? value) => throw new NotSupportedException();
    void IList.RemoveAt(int index) => throw new NotSupportedException();
}
