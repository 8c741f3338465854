/*
 * Builds toggle-button grids for assistant features and talk topics in UI Toolkit. Each Fill
 * method clears the container and rebuilds it in catalog display order. It reads each item's on
 * state once and gives each button a closure over that item, which forwards the click to the
 * caller's callback. A button never changes its own look when clicked, so the caller has to refill
 * the grid to show the new state.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public static class CharacterMenuToggleGrid
{
    /// <summary>
    /// Grey background shared by every off button, including the talk-mode buttons styled in
    /// CharacterTalkModePanelBinder.
    /// </summary>
    public static readonly Color OffColor = new Color(0.78f, 0.80f, 0.82f, 1f);

    public static void FillFeatures(VisualElement grid, Action<AssistantFunctionFeature> onToggle)
    {
        if (grid == null)
        {
            return;
        }

        grid.Clear();
        AssistantFunctionFeature[] order = AssistantFunctionFeatureCatalog.DisplayOrder;
        for (int i = 0; i < order.Length; i++)
        {
            AssistantFunctionFeature feature = order[i];
            bool on = AssistantFunctionSettingsStore.IsEnabled(feature);
            AssistantFunctionFeature captured = feature;
            grid.Add(CreateButton(
                AssistantFunctionFeatureCatalog.GetLabel(feature),
                AssistantFunctionFeatureCatalog.GetCategoryColor(feature),
                on,
                () => onToggle?.Invoke(captured)));
        }
    }

    public static void FillTalkTopics(VisualElement grid, Func<int, bool> isEnabled, Action<int> onToggle)
    {
        if (grid == null)
        {
            return;
        }

        grid.Clear();
        int[] order = TalkTopicCatalog.DisplayOrder;
        for (int i = 0; i < order.Length; i++)
        {
            int topicId = order[i];
            // Ids outside 0 to Count-1 are skipped rather than passed to the catalog, so a bad
            // display-order entry yields no button.
            if (topicId < 0 || topicId >= TalkTopicCatalog.Count)
            {
                continue;
            }

            // When isEnabled is null, every topic is shown as off.
            bool on = isEnabled != null && isEnabled(topicId);
            int captured = topicId;
            grid.Add(CreateButton(
                TalkTopicCatalog.GetLabel(topicId),
                TalkTopicCatalog.GetCategoryColor(topicId),
                on,
                () => onToggle?.Invoke(captured)));
        }
    }

    public static Button CreateButton(string label, Color onColor, bool on, Action onClick)
    {
        // The visible text is shortened by TruncateLabel with a limit of 6, while the tooltip
        // keeps the full label. An on button also gets a check-mark line above the text.
        string safeLabel = CharacterSettingsGridCatalog.TruncateLabel(label, 6);
        string text = on ? "✓\n" + safeLabel : safeLabel;
        Button button = new Button(onClick)
        {
            text = text,
            tooltip = label
        };
        button.AddToClassList("character-settings-grid-button");
        if (on)
        {
            button.AddToClassList("character-feature-button-on");
        }
        else
        {
            button.AddToClassList("character-feature-button-off");
        }

        button.style.backgroundColor = on ? onColor : OffColor;
        return button;
    }
}
