/// <summary>設定グリッド項目のグループ（色分けに使う）。</summary>
public enum CharacterSettingsGridGroup
{
    Profile,
    Appearance,
    Talk,
    Mind,
    Utility,
}
