using System;
using UnityEngine;

/// <summary>固定キャラの setId と、その見た目に使う Prefab の組（Inspector で設定）。</summary>
[Serializable]
public class FixedCharacterPrefabEntry
{
    [Tooltip("固定キャラの setId（builtin-default / preset-miku など）")]
    public string setId;

    [Tooltip("この固定キャラの VRM を含む Prefab")]
    public GameObject prefab;
}
