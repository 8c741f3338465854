/*
 * Gives the character menu its back-navigation tree and its header titles, as two switches over
 * CharacterMenuScreen. ParentOf sends the settings grid to Home and sends each of its fourteen
 * listed sub-screens to the settings grid, so going back from any of those sub-screens takes two
 * steps to reach Home. TitleOf returns a fixed label for each screen. Both fall back to Home's
 * answer for any value they do not list.
 */
using System;
using UnityEngine;

public static class CharacterMenuNavigation
{
    /// <summary>
    /// Home itself and any unlisted value reach the default and map to Home. Asking for Home's
    /// parent therefore returns Home again, so a loop that walks upward should stop when it reaches
    /// Home.
    /// </summary>
    public static CharacterMenuScreen ParentOf(CharacterMenuScreen screen)
    {
        switch (screen)
        {
            case CharacterMenuScreen.SettingsGrid:
                return CharacterMenuScreen.Home;
            case CharacterMenuScreen.Basics:
            case CharacterMenuScreen.Model:
            case CharacterMenuScreen.Voice:
            case CharacterMenuScreen.Personality:
            case CharacterMenuScreen.Emotion:
            case CharacterMenuScreen.Memory:
            case CharacterMenuScreen.TalkMode:
            case CharacterMenuScreen.TalkTopics:
            case CharacterMenuScreen.SystemPrompt:
            case CharacterMenuScreen.Features:
            case CharacterMenuScreen.Todo:
            case CharacterMenuScreen.Background:
            case CharacterMenuScreen.ConversationLog:
            case CharacterMenuScreen.Position:
                return CharacterMenuScreen.SettingsGrid;
            default:
                return CharacterMenuScreen.Home;
        }
    }

    /// <summary>
    /// A new screen needs a case here and another in ParentOf; without them it shows Home's title
    /// and backs out to Home.
    /// </summary>
    public static string TitleOf(CharacterMenuScreen screen)
    {
        switch (screen)
        {
            case CharacterMenuScreen.Home:
                return "キャラ";
            case CharacterMenuScreen.SettingsGrid:
                return "設定";
            case CharacterMenuScreen.Basics:
                return "基本設定";
            case CharacterMenuScreen.Model:
                return "モデル";
            case CharacterMenuScreen.Voice:
                return "音声";
            case CharacterMenuScreen.Personality:
                return "性格";
            case CharacterMenuScreen.Emotion:
                return "好感度";
            case CharacterMenuScreen.Memory:
                return "記憶";
            case CharacterMenuScreen.TalkMode:
                return "会話モード";
            case CharacterMenuScreen.TalkTopics:
                return "話題";
            case CharacterMenuScreen.SystemPrompt:
                return "指示文";
            case CharacterMenuScreen.Features:
                return "機能";
            case CharacterMenuScreen.Todo:
                return "ToDo";
            case CharacterMenuScreen.Background:
                return "背景";
            case CharacterMenuScreen.ConversationLog:
                return "会話ログ";
            case CharacterMenuScreen.Position:
                return "位置";
            default:
                return "キャラ";
        }
    }
}
