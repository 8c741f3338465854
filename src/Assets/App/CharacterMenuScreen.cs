/// <summary>キャラクターメニューの画面。</summary>
public enum CharacterMenuScreen
{
    /// <summary>
    /// Home has value 0, so an unset screen field means Home.
    /// </summary>
    Home,
    SettingsGrid,
    Basics,
    Personality,
    SystemPrompt,
    Model,
    Voice,
    Background,
    TalkMode,
    TalkTopics,
    Features,
    Emotion,
    Memory,
    Todo,
    ConversationLog,
    Position,
}
