/// <summary>キャラクタータブ内のサブタブ。</summary>
public enum CharacterSubTab
{
    /// <summary>
    /// Basics is value 0, the default for unset fields.
    /// </summary>
    Basics,
    Appearance,
    Voice,
    Personality,
    Emotion,
    Memory,
}
