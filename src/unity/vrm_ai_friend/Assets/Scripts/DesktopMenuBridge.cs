using System;
using UnityEngine;

/// <summary>
/// デスクトップのネイティブメニュー（透過切り替え・ヘルプ・About）を OS ごとのブリッジへ振り分けます。
/// macOS は MacOsWindowMenuBridge、Windows は WindowsMenuBridge、それ以外は非対応です。
/// </summary>
public static class DesktopMenuBridge
{
    private const string ProductHelpUrl = "https://www.google.com/search?q=VRM+AI+Friend";

    public static bool IsSupported => MacOsWindowMenuBridge.IsSupported || WindowsMenuBridge.IsSupported;

    public static void Install(Action onTransparencyToggle, Action onHelp, Action onAbout)
    {
        if (MacOsWindowMenuBridge.IsSupported)
        {
            // About はアプリメニューの標準項目が担うため、macOS では透過とヘルプだけを渡す。
            MacOsWindowMenuBridge.Install(onTransparencyToggle, onHelp, Application.productName, Application.version);
        }
        else if (WindowsMenuBridge.IsSupported)
        {
            WindowsMenuBridge.Install(onHelp, onAbout);
        }
    }

    /// <summary>製品のヘルプをブラウザで開きます。</summary>
    public static void OpenProductHelp()
    {
        Application.OpenURL(ProductHelpUrl);
    }

    public static void SetTransparencyChecked(bool isTransparent)
    {
        if (MacOsWindowMenuBridge.IsSupported)
        {
            MacOsWindowMenuBridge.SetTransparencyChecked(isTransparent);
        }
    }
}
