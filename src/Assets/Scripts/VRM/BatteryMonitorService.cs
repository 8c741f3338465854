/*
 * Polls the PC battery, and on Linux and macOS also peripheral batteries, every 60 seconds of real
 * time from Update, and has the avatar speak a warning when a level is at or below 20 percent.
 * TryReadBattery picks a reader by platform, and Update compares its result and
 * ReadDeviceBatteries' map against the threshold. Two latches keep each low episode to one warning
 * until the level recovers: a flag for the PC and a name set for peripherals. The speech player is
 * either injected through BindSpeechPlayer or looked up in the scene at the first announcement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// OS が報告する PC とマウス・キーボードのバッテリー残量を読み、少なくなったらアバターが声で知らせる。
/// PC は Linux: /sys/class/power_supply/BAT*、macOS: pmset -g batt、Windows: SystemInfo。
/// マウス・キーボードは Linux: /sys/class/power_supply の scope が Device のもの、macOS: ioreg の BatteryPercent。
/// </summary>
public sealed class BatteryMonitorService : MonoBehaviour
{
    /// <summary>
    /// Inclusive threshold: 20 percent is low and triggers a warning, while 21 is not. The same
    /// value also decides when a latch re-arms.
    /// </summary>
    public const int LowBatteryPercent = 20;

    /// <summary>
    /// Delay between polls, measured against Time.realtimeSinceStartup, so a paused time scale does
    /// not stop checks.
    /// </summary>
    private const float CheckIntervalSeconds = 60f;
    private const string LinuxPowerSupplyRoot = "/sys/class/power_supply";
    /// <summary>
    /// Key used when a peripheral reports no name. Several unnamed devices share this key, so the
    /// last one read overwrites the others.
    /// </summary>
    private const string DeviceFallbackName = "周辺機器";

    /// <summary>
    /// Takes the first number followed by % after InternalBattery, and the status text up to the
    /// next semicolon. For example, "InternalBattery-0 85%; charging;" gives 85 and "charging".
    /// </summary>
    private static readonly Regex PmsetBatteryPattern = new Regex(@"InternalBattery.*?(\d+)%;\s*([^;]+);", RegexOptions.Compiled);
    /// <summary>
    /// Finds the BatteryPercent value in one ioreg node's text. For example, "BatteryPercent" = 42
    /// gives 42.
    /// </summary>
    private static readonly Regex IoregBatteryPattern = new Regex(@"""BatteryPercent"" = (\d+)", RegexOptions.Compiled);
    private static readonly Regex IoregProductPattern = new Regex(@"""Product"" = ""([^""]+)""", RegexOptions.Compiled);

    private AivisSpeechPlayer _speechPlayer;
    private float _nextCheckTime;
    /// <summary>
    /// True once the PC warning has been spoken. It is cleared only by a successful reading that
    /// shows power connected or a level above the threshold.
    /// </summary>
    private bool _lowAnnounced;
    /// <summary>
    /// Names of peripherals already warned about. A name leaves the set only when that device
    /// reports above the threshold again.
    /// </summary>
    private readonly HashSet<string> _lowAnnouncedDevices = new HashSet<string>();

    /// <summary>
    /// While false, Update returns early without moving _nextCheckTime, so after re-enabling the
    /// next check runs on the first frame once the interval has passed.
    /// </summary>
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
        // Outputs are set before the switch, so the unsupported-platform branch returns zeros with
        // only error assigned.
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
                return TryReadWindows(out percent, out charging, out error);
            default:
                error = "no_battery";
                return false;
        }
    }

    private void Update()
    {
        // _nextCheckTime starts at zero, so the first Update after start checks immediately.
        if (!MonitorEnabled || Time.realtimeSinceStartup < _nextCheckTime)
        {
            return;
        }

        // The next check is scheduled before reading, so a failing read waits a full interval
        // instead of retrying every frame.
        _nextCheckTime = Time.realtimeSinceStartup + CheckIntervalSeconds;
        // A failed read leaves the PC latch unchanged, so an unreadable interval neither re-arms
        // nor repeats a warning.
        if (TryReadBattery(out int percent, out bool charging, out _))
        {
            if (charging || percent > LowBatteryPercent)
            {
                _lowAnnounced = false;
            }
            else if (!_lowAnnounced)
            {
                _lowAnnounced = true;
                AnnounceLow("パソコン", percent);
            }
        }

        // Devices missing from this reading keep their latch entries. A device that vanishes while
        // low is therefore not warned about again if it returns still low.
        foreach (var device in ReadDeviceBatteries())
        {
            // HashSet.Add returns false for a name already present, so a low device is announced
            // once per low episode. Rising above the threshold removes the name and re-arms it.
            if (device.Value > LowBatteryPercent)
            {
                _lowAnnouncedDevices.Remove(device.Key);
            }
            else if (_lowAnnouncedDevices.Add(device.Key))
            {
                AnnounceLow(device.Key, device.Value);
            }
        }
    }

    /// <summary>
    /// The message is always logged. Speech happens only when a player is bound or found, and a
    /// failed lookup is retried at the next announcement.
    /// </summary>
    private void AnnounceLow(string deviceName, int percent)
    {
        string message = $"{deviceName}のバッテリーが残り{percent}パーセントだよ。そろそろ充電してね。";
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

    /// <summary>
    /// Uses the first BAT* directory, in the order GetDirectories returns, whose capacity file
    /// parses as an integer. Batteries with a missing or unreadable capacity are skipped.
    /// </summary>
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
            if (!int.TryParse(ReadSysfs(dir, "capacity"), NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
            {
                continue;
            }

            string status = ReadSysfs(dir, "status");
            // Any status other than Discharging counts as powered, including Full, Not charging
            // and an empty or missing status file.
            charging = !string.Equals(status, "Discharging", StringComparison.OrdinalIgnoreCase);
            percent = Mathf.Clamp(percent, 0, 100);
            error = null;
            return true;
        }

        // Reached when the root has no BAT* directory or none has a parseable capacity; error
        // keeps no_battery.
        return false;
    }

    private static bool TryReadMac(out int percent, out bool charging, out string error)
    {
        percent = 0;
        charging = false;
        // A run failure returns the runner's own error text rather than no_battery.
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

        // The capture holds digits only, so int.Parse sees a plain integer, and clamping keeps the
        // value within 0 to 100.
        percent = Mathf.Clamp(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 0, 100);
        // Only the status discharging counts as unplugged; charging, charged or any other text
        // counts as powered.
        charging = !string.Equals(match.Groups[2].Value.Trim(), "discharging", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    private static bool TryReadWindows(out int percent, out bool charging, out string error)
    {
        // Unity reports batteryLevel as a fraction from 0 to 1, or -1 when unknown. For example,
        // 0.456 rounds to 46, while -1 gives -100, which is clamped to 0 and then marked
        // no_battery.
        percent = Mathf.Clamp(Mathf.RoundToInt(SystemInfo.batteryLevel * 100f), 0, 100);
        charging = SystemInfo.batteryStatus != BatteryStatus.Discharging;
        error = SystemInfo.batteryLevel < 0f || SystemInfo.batteryStatus == BatteryStatus.Unknown ? "no_battery" : null;
        return error == null;
    }

    /// <summary>
    /// OS が報告するマウス・キーボードなど周辺機器の残量（機器名→%）。読めない環境では空。
    /// </summary>
    private static Dictionary<string, int> ReadDeviceBatteries()
    {
        // Platforms other than Linux and macOS, Windows included, return an empty map, so no
        // peripheral warning is raised there.
        var devices = new Dictionary<string, int>();
        switch (Application.platform)
        {
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                ReadLinuxDevices(devices);
                break;
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                ReadMacDevices(devices);
                break;
        }

        return devices;
    }

    private static void ReadLinuxDevices(Dictionary<string, int> devices)
    {
        if (!Directory.Exists(LinuxPowerSupplyRoot))
        {
            return;
        }

        // Scans every power_supply entry, not only BAT*. Entries whose scope file is missing or
        // not Device are skipped by the check below.
        foreach (string dir in Directory.GetDirectories(LinuxPowerSupplyRoot))
        {
            if (!string.Equals(ReadSysfs(dir, "scope"), "Device", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(ReadSysfs(dir, "capacity"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent))
            {
                continue;
            }

            string name = ReadSysfs(dir, "model_name");
            // An empty model_name falls back to the shared key, and two devices with the same name
            // overwrite each other.
            devices[name.Length > 0 ? name : DeviceFallbackName] = Mathf.Clamp(percent, 0, 100);
        }
    }

    private static void ReadMacDevices(Dictionary<string, int> devices)
    {
        // A run failure leaves the map empty and discards the runner's error text.
        if (!ShellCommandRunner.TryRun("/usr/sbin/ioreg", "-r -k BatteryPercent", 3000, out string stdout, out _))
        {
            return;
        }

        // Splits ioreg tree output at each +-o node marker, so each chunk holds one node's
        // properties and its BatteryPercent and Product are read together.
        foreach (string entry in (stdout ?? string.Empty).Split("+-o"))
        {
            var battery = IoregBatteryPattern.Match(entry);
            if (!battery.Success)
            {
                continue;
            }

            var product = IoregProductPattern.Match(entry);
            // A node without a Product line is stored under the fallback name.
            devices[product.Success ? product.Groups[1].Value : DeviceFallbackName] =
                Mathf.Clamp(int.Parse(battery.Groups[1].Value, CultureInfo.InvariantCulture), 0, 100);
        }
    }

    /// <summary>
    /// power_supply の項目ファイルを読む。無いか、機器が値をまだ報告していなければ空。
    /// </summary>
    private static string ReadSysfs(string dir, string file)
    {
        // A missing file and an IOException both give an empty string, which callers treat as no
        // value: TryParse fails, status counts as powered and model_name falls back.
        string path = Path.Combine(dir, file);
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }
}
