using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// OS が報告する PC のバッテリー残量を読み、少なくなったらアバターが声で知らせる。
/// Linux: /sys/class/power_supply/BAT*、macOS: pmset -g batt。
/// </summary>
public sealed class BatteryMonitorService : MonoBehaviour
{
    public const int LowBatteryPercent = 20;

    private const float CheckIntervalSeconds = 60f;
    private const string LinuxPowerSupplyRoot = "/sys/class/power_supply";

    private static readonly Regex PmsetBatteryPattern = new Regex(@"InternalBattery.*?(\d+)%;\s*([^;]+);", RegexOptions.Compiled);

    private AivisSpeechPlayer _speechPlayer;
    private float _nextCheckTime;
    private bool _lowAnnounced;

    public bool MonitorEnabled { get; set; } = true;

    public void BindSpeechPlayer(AivisSpeechPlayer speechPlayer)
    {
        _speechPlayer = speechPlayer;
    }

    /// <summary>
    /// 現在の残量を読む。charging は電源接続中（充電中・満充電を含む）。読めない環境では false と理由。
    /// </summary>
    public bool TryReadBattery(out int percent, out bool charging, out string error)
    {
        percent = 0;
        charging = false;
        switch (Application.platform)
        {
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                return TryReadLinux(out percent, out charging, out error);
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                return TryReadMac(out percent, out charging, out error);
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                error = "unsupported_platform";
                return false;
            default:
                error = "no_battery";
                return false;
        }
    }

    private void Update()
    {
        if (!MonitorEnabled || Time.realtimeSinceStartup < _nextCheckTime)
        {
            return;
        }

        _nextCheckTime = Time.realtimeSinceStartup + CheckIntervalSeconds;
        if (!TryReadBattery(out int percent, out bool charging, out _))
        {
            return;
        }

        if (charging || percent > LowBatteryPercent)
        {
            _lowAnnounced = false;
            return;
        }

        if (_lowAnnounced)
        {
            return;
        }

        _lowAnnounced = true;
        string message = $"パソコンのバッテリーが残り{percent}パーセントだよ。そろそろ充電してね。";
        Debug.Log($"<color=yellow>BatteryMonitorService: 残量低下 {percent}% → {message}</color>");
        if (_speechPlayer == null)
        {
            _speechPlayer = FindAnyObjectByType<AivisSpeechPlayer>();
        }

        if (_speechPlayer != null)
        {
            _speechPlayer.EnqueueSentence(message);
        }
    }

    private static bool TryReadLinux(out int percent, out bool charging, out string error)
    {
        percent = 0;
        charging = false;
        error = "no_battery";
        if (!Directory.Exists(LinuxPowerSupplyRoot))
        {
            return false;
        }

        foreach (string dir in Directory.GetDirectories(LinuxPowerSupplyRoot, "BAT*"))
        {
            string capacityPath = Path.Combine(dir, "capacity");
            if (!File.Exists(capacityPath)
                || !int.TryParse(File.ReadAllText(capacityPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
            {
                continue;
            }

            string statusPath = Path.Combine(dir, "status");
            string status = File.Exists(statusPath) ? File.ReadAllText(statusPath).Trim() : string.Empty;
            charging = !string.Equals(status, "Discharging", StringComparison.OrdinalIgnoreCase);
            percent = Mathf.Clamp(percent, 0, 100);
            error = null;
            return true;
        }

        return false;
    }

    private static bool TryReadMac(out int percent, out bool charging, out string error)
    {
        percent = 0;
        charging = false;
        if (!ShellCommandRunner.TryRun("/usr/bin/pmset", "-g batt", 3000, out string stdout, out error))
        {
            return false;
        }

        var match = PmsetBatteryPattern.Match(stdout ?? string.Empty);
        if (!match.Success)
        {
            error = "no_battery";
            return false;
        }

        percent = Mathf.Clamp(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 0, 100);
        charging = !string.Equals(match.Groups[2].Value.Trim(), "discharging", StringComparison.OrdinalIgnoreCase);
        return true;
    }
}
