/// <summary>設定グリッド項目を押したときの動作。</summary>
public enum CharacterSettingsGridActionKind
{
    Navigate,
    ResetFactory,
}
