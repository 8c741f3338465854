/*
 * Builds the menu object in a fresh engine and checks it through its UI Toolkit tree. It checks
 * that the layout is cloned with the AI panel hidden only by its class, that the collapse toggle
 * hides and shows the menu body, and that moving the volume slider updates its label and the saved
 * volume.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class MenuUiTests
{
    /// <summary>The scene's Menu object; returns the shown menu's root element.</summary>
    static VisualElement OpenMenu(out VrmMenuView view)
    {
        TestEnvironment.Fresh();
        var menu = new GameObject("Menu");
        menu.AddComponent<VrmMenuManager>();
        // The frames run before the view and document are read, so whatever the manager sets up
        // during its first updates is in place.
        EngineLoop.RunFrames(3);
        view = menu.GetComponent<VrmMenuView>();
        return menu.GetComponent<UIDocument>().rootVisualElement;
    }

    [Fact]
    public void MenuUxmlIsClonedAndHiddenClassHides()
    {
        var root = OpenMenu(out _);
        var toggle = root.Q<Button>("menu-collapse-toggle");
        Assert.Equal("▲", toggle.text);
        Assert.NotNull(root.Q<SliderInt>("speech-volume-slider"));
        Assert.Equal(DisplayStyle.Flex, root.Q("menu-body").resolvedStyle.display);
        Assert.Equal(DisplayStyle.None, root.Q("ai-panel").resolvedStyle.display);
        // Removing the class is enough to make resolvedStyle report Flex, so the panel's hiding
        // comes from that class alone.
        root.Q("ai-panel").RemoveFromClassList("hidden");
        Assert.Equal(DisplayStyle.Flex, root.Q("ai-panel").resolvedStyle.display);
    }

    [Fact]
    public void ClickingTheCollapseToggleCollapsesAndExpandsTheMenu()
    {
        var root = OpenMenu(out var view);
        var toggle = root.Q<Button>("menu-collapse-toggle");
        // Each pooled click flips the state, and the arrow text follows it: ▼ when collapsed, ▲
        // when expanded.
        toggle.SendEvent(ClickEvent.GetPooled());
        Assert.True(view.IsMenuCollapsed);
        Assert.Equal(DisplayStyle.None, root.Q("menu-body").resolvedStyle.display);
        Assert.Equal("▼", toggle.text);
        toggle.SendEvent(ClickEvent.GetPooled());
        Assert.False(view.IsMenuCollapsed);
        Assert.Equal(DisplayStyle.Flex, root.Q("menu-body").resolvedStyle.display);
    }

    [Fact]
    public void ChangingTheVolumeSliderReachesTheMenuHandler()
    {
        var root = OpenMenu(out _);
        root.Q<SliderInt>("speech-volume-slider").value = 40;
        Assert.Equal("40", root.Q<Label>("speech-volume-value").text);
        Assert.Equal(40, AivisSpeechVolumeStore.Load());
    }
}
