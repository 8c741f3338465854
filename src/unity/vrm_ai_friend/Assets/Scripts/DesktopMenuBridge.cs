/*
 * On Windows, the player window's procedure is replaced by a static handler. That handler runs the
 * stored Help or About callback for its two command ids and passes every other message to the
 * previous procedure. The callbacks, the delegate and the previous procedure live in static fields
 * shared between installation and the handler. Setting the transparency check mark only reaches
 * the macOS bridge, and the About callback is used only on Windows.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

/// <summary>
/// デスクトップのネイティブメニュー（透過切り替え・ヘルプ・About）を OS ごとのブリッジへ振り分けます。
/// macOS は MacOsWindowMenuBridge、Windows はプレイヤーウィンドウのシステムメニュー（user32）、それ以外は非対応です。
/// </summary>
public static class DesktopMenuBridge
{
    private const string ProductHelpUrl = "https://www.google.com/search?q=VRM+AI+Friend";

    private const uint WmSysCommand = 0x0112;
    private const uint MfString = 0x0000;
    private const uint MfSeparator = 0x0800;
    /// <summary>
    /// GWLP_WNDPROC, the index that makes SetWindowLongPtr replace the window procedure and return
    /// the old one.
    /// </summary>
    private const int GwlpWndProc = -4;

    // WM_SYSCOMMAND の wParam の下位 4 ビットはシステムが使うため、項目 ID は 16 の倍数にする。
    private const int HelpCommandId = 0x1010;
    private const int AboutCommandId = 0x1020;

    private static Action _onHelp;
    private static Action _onAbout;
    /// <summary>
    /// Kept in a static field so the garbage collector keeps the delegate alive while native code
    /// still calls through its function pointer.
    /// </summary>
    private static WindowProc _windowProc;
    /// <summary>
    /// The procedure returned by the swap; the handler forwards every message it does not consume
    /// to it.
    /// </summary>
    private static IntPtr _previousWindowProc;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(IntPtr hMenu, uint flags, UIntPtr itemId, string text);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowLongPtrW(IntPtr hWnd, int index, IntPtr newLong);

    // 32 ビット版の user32 は SetWindowLongPtrW を持たない。
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr newLong);

    [DllImport("user32.dll")]
    private static extern IntPtr CallWindowProcW(IntPtr previous, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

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
            InstallWindowsSystemMenu(onHelp, onAbout);
        }
    }

    /// <summary>プレイヤーウィンドウのシステムメニューにヘルプと About を足し、選択をウィンドウプロシージャで受けます。</summary>
    private static void InstallWindowsSystemMenu(Action onHelp, Action onAbout)
    {
        // GetActiveWindow gives the window active for the calling thread, so installation depends
        // on the player window being active at that moment.
        var window = GetActiveWindow();
        var menu = GetSystemMenu(window, false);
        if (menu == IntPtr.Zero)
        {
            Debug.LogWarning("DesktopMenuBridge: プレイヤーウィンドウのメニューを取得できませんでした。");
            return;
        }

        _onHelp = onHelp;
        _onAbout = onAbout;
        AppendMenuW(menu, MfSeparator, UIntPtr.Zero, null);
        AppendMenuW(menu, MfString, (UIntPtr)HelpCommandId, "ヘルプ");
        AppendMenuW(menu, MfString, (UIntPtr)AboutCommandId, Application.productName + " について");

        _windowProc = HandleWindowMessage;
        var procPointer = Marshal.GetFunctionPointerForDelegate(_windowProc);
        _previousWindowProc = IntPtr.Size == 8
            ? SetWindowLongPtrW(window, GwlpWndProc, procPointer)
            : SetWindowLong32(window, GwlpWndProc, procPointer);
    }

    // ウィンドウプロシージャはウィンドウを持つプレイヤーのメインスレッドで呼ばれる。
    [MonoPInvokeCallback(typeof(WindowProc))]
    private static IntPtr HandleWindowMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WmSysCommand)
        {
            // Masks off the low 4 bits. For example, wParam 0x1013 becomes 0x1010, which selects
            // the Help callback.
            var command = (int)(wParam.ToInt64() & 0xFFF0);
            var action = command == HelpCommandId ? _onHelp : command == AboutCommandId ? _onAbout : null;
            if (action != null)
            {
                action();
                // Returning zero here means the command was handled, so it is not passed on to the
                // previous procedure.
                return IntPtr.Zero;
            }
        }

        return CallWindowProcW(_previousWindowProc, hWnd, msg, wParam, lParam);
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
