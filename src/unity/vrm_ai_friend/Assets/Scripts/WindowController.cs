/*
 * Sets a 30 fps frame rate and ties the window's transparency, the in-app menu and a native
 * desktop menu together through UniWindowController. Escape or the desktop menu's transparency
 * item calls ToggleTransparencyAndMenu, which flips transparency and shows the menu exactly when
 * the window is opaque, then syncs the desktop menu's checkmark. An end-of-frame coroutine keeps
 * hit testing off while the menu is visible. The menu objects are looked up again if they are
 * missing, so they may appear after Awake.
 */
using Kirurobo;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Runs after scripts that use the default execution order of 0.
/// </summary>
[DefaultExecutionOrder(100)]
public class WindowController : MonoBehaviour
{
    private UniWindowController uniWindowController;
    private VrmMenuView menuView;
    private VrmMenuManager menuManager;

    [SerializeField]
    private bool disableTransparencyInEditor = true;

    void Awake()
    {
        Application.targetFrameRate = 30;
        uniWindowController = UniWindowController.current;
        menuView = FindAnyObjectByType<VrmMenuView>();
        menuManager = FindAnyObjectByType<VrmMenuManager>();
    }

    void Start()
    {
        if (uniWindowController != null)
        {
            StartCoroutine(SyncClickThroughWithMenu());
        }

        if (DesktopMenuBridge.IsSupported)
        {
            StartCoroutine(InstallDesktopMenuWhenReady());
        }
    }

    System.Collections.IEnumerator InstallDesktopMenuWhenReady()
    {
        // Waits 30 frames before installing the native menu; the checkmark is synced right after
        // installing so it matches the current transparency.
        for (var i = 0; i < 30; i++)
        {
            yield return null;
        }

        DesktopMenuBridge.Install(
            ToggleTransparencyAndMenu,
            DesktopMenuBridge.OpenProductHelp,
            ShowAboutDialog);
        SyncMacOsTransparencyMenuState();
    }

    void ShowAboutDialog()
    {
        if (menuView == null)
        {
            menuView = FindAnyObjectByType<VrmMenuView>();
        }

        menuView?.ShowAboutDialog();
    }

    System.Collections.IEnumerator SyncClickThroughWithMenu()
    {
        for (;;)
        {
            yield return new WaitForEndOfFrame();

            if (uniWindowController == null)
            {
                continue;
            }

            if (menuView == null)
            {
                menuView = FindAnyObjectByType<VrmMenuView>();
            }

            // While the menu is visible, hit testing is turned off and click-through is forced
            // off. Once it is hidden, only hit testing is turned back on and click-through is left
            // as it was.
            if (menuView != null && menuView.IsMenuVisible)
            {
                uniWindowController.isHitTestEnabled = false;
                uniWindowController.isClickThrough = false;
            }
            else
            {
                if (!uniWindowController.isHitTestEnabled)
                {
                    uniWindowController.isHitTestEnabled = true;
                }
            }
        }
    }

    void Update()
    {
        if (uniWindowController == null)
        {
            return;
        }

        if (Keyboard.current != null && Keyboard.current.escapeKey.wasReleasedThisFrame)
        {
            ToggleTransparencyAndMenu();
        }
    }

    public void ToggleTransparencyAndMenu()
    {
        if (uniWindowController == null)
        {
            uniWindowController = UniWindowController.current;
        }

        if (uniWindowController == null)
        {
            return;
        }

        // After the flip, the menu is shown exactly when the window is opaque, so the two states
        // stay in step.
        uniWindowController.isTransparent = !uniWindowController.isTransparent;
        bool showMenu = !uniWindowController.isTransparent;

        if (menuManager == null)
        {
            menuManager = FindAnyObjectByType<VrmMenuManager>();
        }

        menuManager?.SetMenuVisible(showMenu);
        SyncMacOsTransparencyMenuState();
    }

    void SyncMacOsTransparencyMenuState()
    {
        if (uniWindowController == null)
        {
            return;
        }

        DesktopMenuBridge.SetTransparencyChecked(uniWindowController.isTransparent);
    }
}
