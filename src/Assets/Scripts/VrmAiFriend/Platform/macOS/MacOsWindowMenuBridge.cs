/*
 * Bridges a native macOS menu plugin. Install stores two managed actions and gives the plugin two
 * static callbacks that forward menu clicks to those actions. SetTransparencyChecked pushes the
 * checkmark state back to the native menu. Both calls do nothing outside a built macOS player, and
 * a missing native library is logged as a warning instead of thrown.
 */
using System;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;

// macOS 専用: ネイティブメニューバーに「ウィンドウ」メニューを追加するブリッジ。
// ネイティブプラグインへの P/Invoke をまとめる。
// 非 macOS では何もしない。
public static class MacOsWindowMenuBridge
{
    private const string NativeLibrary = "MacOsWindowMenuBridge";

    /// <summary>
    /// Set by Install and read on every native callback, so a later Install call replaces the click
    /// targets.
    /// </summary>
    private static Action _onTransparencyToggle;
    private static Action _onHelp;

    // ネイティブ側が保持する関数ポインタの寿命を保つため、デリゲートを静的に保持する。
    private static readonly NativeMenuCallback TransparencyCallback = HandleNativeTransparencyToggle;
    private static readonly NativeMenuCallback HelpCallback = HandleNativeHelp;

    /// <summary>
    /// Marshalled as a cdecl function pointer that takes no arguments and returns nothing.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeMenuCallback();

    [DllImport(NativeLibrary, EntryPoint = "MacOsWindowMenu_Install")]
    private static extern void MacOsWindowMenu_Install(
        NativeMenuCallback transparencyCallback,
        NativeMenuCallback helpCallback,
        string appName,
        string appVersion);

    [DllImport(NativeLibrary, EntryPoint = "MacOsWindowMenu_SetTransparencyChecked")]
    private static extern void MacOsWindowMenu_SetTransparencyChecked(int isChecked);

    /// <summary>
    /// The editor is excluded even when it runs on macOS, so the native plugin is only called from
    /// a standalone macOS build.
    /// </summary>
    public static bool IsSupported => Application.platform == RuntimePlatform.OSXPlayer && !Application.isEditor;

    /// <summary>
    /// Under AOT builds, native code can only call static methods marked with this attribute; the
    /// method must stay static.
    /// </summary>
    [MonoPInvokeCallback(typeof(NativeMenuCallback))]
    private static void HandleNativeTransparencyToggle()
    {
        _onTransparencyToggle?.Invoke();
    }

    [MonoPInvokeCallback(typeof(NativeMenuCallback))]
    private static void HandleNativeHelp()
    {
        _onHelp?.Invoke();
    }

    public static void Install(Action onTransparencyToggle, Action onHelp, string appName, string appVersion)
    {
        if (!IsSupported)
        {
            return;
        }

        _onTransparencyToggle = onTransparencyToggle;
        _onHelp = onHelp;

        try
        {
            // A null appName falls back to the built-in default name, and a null version becomes
            // an empty string.
            MacOsWindowMenu_Install(
                TransparencyCallback,
                HelpCallback,
                appName ?? "VrmAiFriend",
                appVersion ?? string.Empty);
        }
        catch (DllNotFoundException ex)
        {
            Debug.LogWarning("MacOsWindowMenuBridge: ネイティブプラグインを読み込めませんでした。 (" + ex.Message + ")");
        }
    }

    // 透明度メニューのチェック表示を外部状態と同期する。
    public static void SetTransparencyChecked(bool isTransparent)
    {
        if (!IsSupported)
        {
            return;
        }

        try
        {
            // The native side takes an int flag: 1 means checked and 0 means unchecked.
            MacOsWindowMenu_SetTransparencyChecked(isTransparent ? 1 : 0);
        }
        catch (DllNotFoundException ex)
        {
            Debug.LogWarning("MacOsWindowMenuBridge: チェック状態を同期できませんでした。 (" + ex.Message + ")");
        }
    }
}
