namespace RennoBex.Core.Folders;

/// <summary>
/// How one folder entry compares between the OLD and NEW folders.
/// </summary>
public enum FolderEntryKind
{
    /// <summary>OLD フォルダのみに存在</summary>
    OnlyOld,
    /// <summary>NEW フォルダのみに存在</summary>
    OnlyNew,
    /// <summary>両側に存在、かつ完全一致</summary>
    Same,
    /// <summary>両側に存在、内容が異なる</summary>
    Different,
}
