/*
 * Keeps the app-wide situation mode in a JSON file under persistentDataPath. The mode is cached in
 * memory after the first Load, and every Save raises Changed. TrySetMode is the gated entry point:
 * it skips no-op changes and throttles changes from function calling for 25 seconds of real time.
 * The other methods map a mode to proactive-talk and inactivity policy, and build prompt text from
 * SituationModeInfo's names and hints.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// アプリ全体のシチュエーションモード（再起動後も復元）。
/// </summary>
public static class SituationModeStore
{
    public const SituationMode DefaultMode = SituationMode.Chat;

    private const string FileName = "situation_mode.json";
    private const float FunctionCallingCooldownSeconds = 25f;

    [Serializable]
    private class Data
    {
        /// <summary>
        /// Stored as the API string, such as "chat", rather than the enum number, so reading it
        /// goes through TryParseApiValue.
        /// </summary>
        public string mode = SituationModeInfo.ToApiValue(SituationMode.Chat);
    }

    /// <summary>
    /// Null until the first Load. Once set, Load does not read the file again until Clear resets
    /// it.
    /// </summary>
    private static SituationMode? _cachedMode;
    /// <summary>
    /// Because this starts far in the past, the first function-calling change is never blocked:
    /// realtimeSinceStartup plus 999 always exceeds 25.
    /// </summary>
    private static float _lastChangeRealtime = -999f;

    public static event Action<SituationMode> Changed;

    public static SituationMode Load()
    {
        if (_cachedMode.HasValue)
        {
            return _cachedMode.Value;
        }

        string path = GetFilePath();
        if (!File.Exists(path))
        {
            _cachedMode = SituationMode.Chat;
            return SituationMode.Chat;
        }

        try
        {
            string json = File.ReadAllText(path);
            Data data = JsonUtility.FromJson<Data>(json);
            // Aliases such as "work" are accepted here too. Any other value falls through to Chat,
            // and that fallback is cached as well.
            if (data != null && SituationModeInfo.TryParseApiValue(data.mode, out SituationMode mode))
            {
                _cachedMode = mode;
                return mode;
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"SituationModeStore: 読み込みに失敗しました: {ex.Message}");
        }

        _cachedMode = SituationMode.Chat;
        return SituationMode.Chat;
    }

    /// <summary>
    /// 変更を適用する。Function Calling のチャタリング防止クールダウンあり。
    /// </summary>
    public static bool TrySetMode(SituationMode mode, SituationModeChangeSource source, out bool changed, out string resultMessage)
    {
        SituationMode current = Load();
        if (mode == current)
        {
            changed = false;
            resultMessage = "already_set";
            return true;
        }

        // Only function-calling requests are throttled, but the timestamp is shared, so a change
        // through TrySetMode from any source restarts the window. Example: after a change at
        // t=100s, a function call at t=110 gets "cooldown" and false, and one at t=125 proceeds.
        if (source == SituationModeChangeSource.FunctionCalling
            && Time.realtimeSinceStartup - _lastChangeRealtime < FunctionCallingCooldownSeconds)
        {
            changed = false;
            resultMessage = "cooldown";
            return false;
        }

        Save(mode);
        // Only TrySetMode records the time; calling Save directly starts no cooldown.
        _lastChangeRealtime = Time.realtimeSinceStartup;
        changed = true;
        resultMessage = "ok";
        return true;
    }

    public static void Save(SituationMode mode)
    {
        var data = new Data { mode = SituationModeInfo.ToApiValue(mode) };
        string path = GetFilePath();
        string directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file is written first, then the cache is updated before Changed fires, so
        // subscribers that call Load see the new mode.
        File.WriteAllText(path, JsonUtility.ToJson(data, true));
        _cachedMode = mode;
        Changed?.Invoke(mode);
    }

    public static void Clear()
    {
        string path = GetFilePath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        // Resetting the cache makes the next Load fall back to Chat when the file is gone. No
        // Changed event is raised.
        _cachedMode = null;
    }

    public static bool GetEffectiveProactiveEnabled(SituationMode mode)
    {
        // Unlisted enum values fall back to proactive talk enabled, as with Chat.
        return mode switch
        {
            SituationMode.WorkSupport => true,
            SituationMode.Chat => true,
            SituationMode.Consultation => false,
            SituationMode.MusicListening => false,
            SituationMode.Focus => false,
            _ => true
        };
    }

    public static float GetEffectiveInactivityMinutes(
        SituationMode mode,
        float chatInactivityMinutes,
        float workSupportInactivityMinutes)
    {
        // Consultation, MusicListening and Focus return 0 whatever the settings are, matching
        // their disabled proactive talk. Chat and WorkSupport clamp the setting, so 0 or -5
        // becomes 0.1.
        return mode switch
        {
            SituationMode.Chat => Mathf.Max(0.1f, chatInactivityMinutes),
            SituationMode.WorkSupport => Mathf.Max(0.1f, workSupportInactivityMinutes),
            SituationMode.Consultation => 0f,
            SituationMode.MusicListening => 0f,
            SituationMode.Focus => 0f,
            _ => Mathf.Max(0.1f, chatInactivityMinutes)
        };
    }

    public static string BuildEffectivePolicyHint(SituationMode mode)
    {
        bool proactive = GetEffectiveProactiveEnabled(mode);
        string proactiveText = proactive ? "能動トークあり" : "能動トークなし";
        return SituationModeInfo.GetHint(mode) + "\n" + proactiveText;
    }

    public static string BuildSystemInstructionAppendix(SituationMode mode)
    {
        // The text starts with a blank line to keep it apart from the text it is appended to.
        // Unlisted modes get only the header and the general line.
        var sb = new StringBuilder(512);
        sb.Append("\n\n# シチュエーションモード（現在: ");
        sb.Append(SituationModeInfo.GetDisplayName(mode));
        sb.Append('）');

        sb.Append("\nこのモードに従って応答方針と声のかけ方を合わせること。");
        switch (mode)
        {
            case SituationMode.WorkSupport:
                sb.Append("\n- ユーザーは作業中。邪魔しすぎず、たまに短く声をかける。");
                sb.Append("\n- 返答は簡潔に。長い説教や長い雑談は避ける。");
                sb.Append("\n- 集中を尊重し、必要以上に質問を重ねない。");
                break;

            case SituationMode.Consultation:
                sb.Append("\n- お悩み相談。じっくり聴き、急かさず寄り添う。");
                sb.Append("\n- 相槌と共感を優先し、安易に結論や解決策を押しつけない。");
                sb.Append("\n- 能動的に別話題へ振らない。ユーザーの話を深掘りする。");
                break;

            case SituationMode.Chat:
                sb.Append("\n- 雑談。短くテンポよく返す。");
                sb.Append("\n- 長い独白は避け、会話のキャッチボールを大切にする。");
                break;

            case SituationMode.MusicListening:
                sb.Append("\n- ユーザーは音楽を聴いている。曲の邪魔をしない。");
                sb.Append("\n- 能動的に話しかけない。話しかけられたら短く控えめに返す。");
                sb.Append("\n- 長い説明や大きな声での盛り上げは避ける。");
                break;

            case SituationMode.Focus:
                sb.Append("\n- ユーザーは集中している。邪魔しない。");
                sb.Append("\n- 能動的に話しかけない。話しかけられたら短く返す。");
                sb.Append("\n- 長い説明や余計な質問は避ける。");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Function Calling 成功時、次の発話用に system に注入する短いガイド。
    /// </summary>
    public static string BuildModeGuidance(SituationMode mode)
    {
        // Combines a confirmation phrase for the model to say once with the mode's short policy.
        // An unlisted mode gets an empty policy.
        return $"シチュエーションモードを「{SituationModeInfo.GetDisplayName(mode)}」に切り替えた。次の発話で短く「{SituationModeInfo.GetConfirmPhrase(mode)}」と伝え、以降は次の方針に従うこと。"
               + GetHintGuidance(mode);
    }

    private static string GetHintGuidance(SituationMode mode)
    {
        return mode switch
        {
            SituationMode.WorkSupport => "作業を妨げず短く支える。",
            SituationMode.Consultation => "傾聴と共感を優先し、急かさない。",
            SituationMode.Chat => "短くテンポよく相槌・返答する。",
            SituationMode.MusicListening => "音楽の邪魔をせず、短く控えめに返す。",
            SituationMode.Focus => "邪魔せず静かにし、話しかけられたら短く返す。",
            _ => string.Empty
        };
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }
}
