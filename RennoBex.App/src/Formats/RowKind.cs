namespace RennoBex.App.Formats;

/// <summary>テキストの結果の 1 行の種類（同じ・旧だけの行・新だけの行・旧と新の対になった行）。</summary>
public enum RowKind { Same, Deleted, Added, Changed }
