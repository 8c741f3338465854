/*
 * Splits Unity's microphone list into physical and virtual inputs by case-insensitive substring
 * match against a fixed list of virtual-device name fragments. It then orders the physical ones
 * best-first by a name-based score. GetPreferredPhysicalDeviceName takes the first entry of that
 * list, which MicrophonePcmCapture uses to choose its device and MicrophoneStatusProbe uses to
 * judge readiness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 物理マイクと仮想マイク（BlackHole / VB-CABLE 等）を分ける。
/// </summary>
public static class MicrophoneDeviceFilter
{
    /// <summary>
    /// Lowercase fragments; a name containing any one of them, anywhere, counts as virtual. This
    /// also drops phone Continuity mics and aggregate or multi-output devices.
    /// </summary>
    private static readonly string[] VirtualDevicePatterns =
    {
        "vb-audio",
        "vb audio",
        "virtual cable",
        "cable output",
        "cable input",
        "voicemeeter",
        "blackhole",
        "soundflower",
        "loopback audio",
        "loopback",
        "stereo mix",
        "ステレオ ミキサー",
        "obs virtual",
        "nvidia broadcast",
        "steam streaming",
        "wave link",
        "elgato virtual",
        "virtual audio",
        "virtual mic",
        "virtual microphone",
        "microsoft teams",
        "teams audio",
        "zoomaudio",
        "zoom audio",
        "zoom mic",
        "iphone",
        "ipad",
        "continuity",
        "aggregate device",
        "multi-output",
    };

    public static bool IsLikelyVirtualDevice(string deviceName)
    {
        // Blank names are not treated as virtual, so they stay in the physical list and later
        // score lowest.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return false;
        }

        // Lowercasing lets the ordinal Contains match the lowercase patterns, e.g. "BlackHole 2ch"
        // hits "blackhole".
        string normalized = deviceName.ToLowerInvariant();
        for (int i = 0; i < VirtualDevicePatterns.Length; i++)
        {
            if (normalized.Contains(VirtualDevicePatterns[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// <see cref="Microphone.devices"/> から仮想マイクを除いた一覧を返す。
    /// </summary>
    public static string[] GetPhysicalMicrophoneDevices()
    {
        string[] devices = Microphone.devices;
        if (devices == null || devices.Length == 0)
        {
            return Array.Empty<string>();
        }

        var physicalDevices = new List<string>(devices.Length);
        for (int i = 0; i < devices.Length; i++)
        {
            string deviceName = devices[i];
            if (IsLikelyVirtualDevice(deviceName))
            {
                continue;
            }

            physicalDevices.Add(deviceName);
        }

        // Sorted best-first, so index 0 is the preferred device.
        physicalDevices.Sort(CompareDevicePreference);
        return physicalDevices.ToArray();
    }

    /// <summary>
    /// 物理マイクの既定候補。USB を OS 既定より優先し、仮想入力を除外済み。
    /// </summary>
    public static string GetPreferredPhysicalDeviceName()
    {
        string[] physicalDevices = GetPhysicalMicrophoneDevices();
        return physicalDevices.Length > 0 ? physicalDevices[0] : null;
    }

    private static int CompareDevicePreference(string left, string right)
    {
        // Arguments are swapped to sort by descending score; equal scores fall back to ordinal
        // name order, so the order is the same on every call.
        int scoreCompare = GetDevicePreferenceScore(right).CompareTo(GetDevicePreferenceScore(left));
        if (scoreCompare != 0)
        {
            return scoreCompare;
        }

        return string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// Bonuses add up: "USB Microphone" scores 100 + 10 = 110, "MacBook Pro Microphone" 80 + 10 =
    /// 90, "Headset Mic" 40 + 10 = 50, and an unrecognised name 0. A blank name gets -1000 so it
    /// sorts last.
    /// </summary>
    private static int GetDevicePreferenceScore(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return -1000;
        }

        string normalized = deviceName.ToLowerInvariant();
        int score = 0;

        // USB 接続のマイクを最優先する。
        if (normalized.Contains("usb", StringComparison.Ordinal))
        {
            score += 100;
        }

        // USB 未接続時の内蔵マイクを次候補にする。
        if (normalized.Contains("built-in", StringComparison.Ordinal)
            || normalized.Contains("builtin", StringComparison.Ordinal)
            || normalized.Contains("macbook", StringComparison.Ordinal)
            || normalized.Contains("internal", StringComparison.Ordinal))
        {
            score += 80;
        }

        // ヘッドセット・ヘッドホンは内蔵より下、未知のマイクがその次。
        if (normalized.Contains("headset", StringComparison.Ordinal)
            || normalized.Contains("headphone", StringComparison.Ordinal)
            || normalized.Contains("airpods", StringComparison.Ordinal))
        {
            score += 40;
        }

        // 平文のデバイス名にだけ意味のある語が入っている場合の弱い候補。
        if (normalized.Contains("microphone", StringComparison.Ordinal)
            || normalized.Contains("mic", StringComparison.Ordinal))
        {
            score += 10;
        }

        return score;
    }
}
