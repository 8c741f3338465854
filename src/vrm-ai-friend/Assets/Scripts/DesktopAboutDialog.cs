/*
 * Builds an About modal into a host VisualElement the first time it is needed and fills in the
 * product name, version and icon on each Show. The overlay is a single static element shared by
 * all calls; if Show receives a different host, the overlay is removed from the old one and
 * rebuilt under the new one. Visibility is toggled through the "hidden" class, and appearance
 * comes from the class names added here.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>About ダイアログ（ホストの VisualElement に動的構築）。</summary>
public static class DesktopAboutDialog
{
    private const string AppIconName = "AppIcon";

    private static VisualElement _overlay;
    private static bool _built;

    public static void Show(VisualElement hostRoot)
    {
        if (hostRoot == null)
        {
            return;
        }

        EnsureBuilt(hostRoot);
        if (_overlay == null)
        {
            return;
        }

        UpdateContent();
        _overlay.RemoveFromClassList("hidden");
        // BringToFront puts the overlay above siblings added to the host after it was built.
        _overlay.BringToFront();
    }

    private static void EnsureBuilt(VisualElement hostRoot)
    {
        // The overlay is rebuilt only when it is missing or attached to another host; otherwise
        // the existing tree is reused.
        if (_built && _overlay != null && _overlay.parent == hostRoot)
        {
            return;
        }

        _built = false;
        _overlay?.RemoveFromHierarchy();

        _overlay = new VisualElement { name = "about-dialog-overlay" };
        _overlay.AddToClassList("modal-overlay");
        _overlay.pickingMode = PickingMode.Position;

        VisualElement panel = new() { name = "about-dialog-panel" };
        panel.AddToClassList("modal-panel");
        panel.AddToClassList("about-dialog-panel");

        VisualElement icon = new() { name = "about-dialog-icon" };
        icon.AddToClassList("about-dialog-icon");

        Label appName = new() { name = "about-dialog-app-name" };
        appName.AddToClassList("about-dialog-app-name");

        Label version = new() { name = "about-dialog-version" };
        version.AddToClassList("about-dialog-version");

        Button closeButton = new() { text = "OK", name = "about-dialog-close" };
        closeButton.AddToClassList("button");
        closeButton.AddToClassList("modal-confirm-button");
        // Closing only hides the overlay, so it stays in the tree for the next Show; the handler
        // reads the static field when clicked.
        closeButton.clicked += () => _overlay.AddToClassList("hidden");

        panel.Add(icon);
        panel.Add(appName);
        panel.Add(version);
        panel.Add(closeButton);
        _overlay.Add(panel);

        hostRoot.Add(_overlay);
        // The overlay starts hidden, and Show removes the class after it has refreshed the
        // content.
        _overlay.AddToClassList("hidden");
        _built = true;
    }

    private static void UpdateContent()
    {
        if (_overlay == null)
        {
            return;
        }

        VisualElement icon = _overlay.Q<VisualElement>("about-dialog-icon");
        Label appName = _overlay.Q<Label>("about-dialog-app-name");
        Label version = _overlay.Q<Label>("about-dialog-version");

        if (appName != null)
        {
            appName.text = Application.productName;
        }

        string versionText = Application.version?.Trim();
        if (version != null)
        {
            // An empty version gives a blank label instead of a bare "Version ".
            version.text = string.IsNullOrEmpty(versionText)
                ? string.Empty
                : $"Version {versionText}";
        }

        if (icon == null)
        {
            return;
        }

        // The previous image is cleared first, so a missing icon leaves the area empty instead of
        // showing an old texture.
        icon.style.backgroundImage = (StyleBackground)(Texture2D)null;

        Texture2D iconTexture = LoadAppIcon();
        if (iconTexture == null)
        {
            return;
        }

        icon.style.backgroundImage = new StyleBackground(iconTexture);
    }

    private static Texture2D LoadAppIcon()
    {
        // FindObjectsOfTypeAll searches every loaded Texture2D, not only those in the scene, and
        // runs on each Show; it returns the first texture named AppIcon, or null if none is
        // loaded.
        Texture2D[] textures = Resources.FindObjectsOfTypeAll<Texture2D>();
        foreach (Texture2D texture in textures)
        {
            if (texture != null && texture.name == AppIconName)
            {
                return texture;
            }
        }

        return null;
    }
}
