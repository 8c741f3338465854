/*
 * Serializable data for one catalog row, read and merged by DanceCatalog.
 */
using System;

/// <summary>ダンス 1 件（Resources/Dances/{folderId}/ のフォルダ名と呼び方）。</summary>
[Serializable]
public class DanceCatalogEntry
{
    public string folderId;
    public string[] aliases;
}
