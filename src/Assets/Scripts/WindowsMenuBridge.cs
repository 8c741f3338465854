using System;
using UnityEngine;

/// <summary>
/// 旧 P/Invoke ブリッジ。DesktopMenuBridge に置き換えたため、スクリプト参照が残っても安全に無効化する。
/// </summary>
public static class WindowsMenuBridge
{
    public static bool IsSupported => Application.platform == RuntimePlatform.WindowsPlayer && !Application.isEditor;

    /// <summary>
    /// Both callbacks are ignored, and nothing is registered whether or not IsSupported is true.
    /// </summary>
    public static void Install(Action onHelp, Action onAbout)
    {
        // DesktopMenuBridge.Install を使用すること
    }
}
