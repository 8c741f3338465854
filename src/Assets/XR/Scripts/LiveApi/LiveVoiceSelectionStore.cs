/*
 * Saves the chosen Gemini Live voice, its gender and a playback pitch as JSON under
 * Application.persistentDataPath, and converts pitch between a float and integer steps. Save
 * clamps the pitch; TryLoad fills its outputs with female defaults first and returns true only
 * when the saved voice parses and belongs to the resolved gender's voice list.
 */
using System;
using System.IO;
using UnityEngine;

public static class LiveVoiceSelectionStore
{
    private const string FileName = "live_voice_selection.json";
    /// <summary>
    /// The pitch stays within 0.8 to 1.2; steps -2 to 2 map onto that range at 0.1 per step, so the
    /// default step 1 matches the default pitch 1.1.
    /// </summary>
    public const float DefaultPlaybackPitch = 1.1f;
    public const float MinPlaybackPitch = 0.8f;
    public const float MaxPlaybackPitch = 1.2f;
    public const int MinPitchStep = -2;
    public const int MaxPitchStep = 2;
    public const int DefaultPitchStep = 1;

    public static void Clear()
    {
        string path = GetFilePath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static void Save(GeminiLiveVoiceGender gender, GeminiLivePrebuiltVoice voice, float playbackPitch)
    {
        LiveVoiceSelectionData data = new LiveVoiceSelectionData
        {
            gender = gender.ToString(),
            voiceName = voice.ToString(),
            playbackPitch = ClampPlaybackPitch(playbackPitch)
        };

        File.WriteAllText(GetFilePath(), JsonUtility.ToJson(data));
    }

    /// <summary>
    /// Returns false for a missing file, an empty or unparsable voice, a read or parse exception,
    /// or a voice outside the gender's list. Once the voice parses, the outputs keep the parsed
    /// values even when false is returned.
    /// </summary>
    public static bool TryLoad(out GeminiLiveVoiceGender gender, out GeminiLivePrebuiltVoice voice, out float playbackPitch)
    {
        gender = GeminiLiveVoiceGender.Female;
        voice = GeminiLiveVoiceCatalog.DefaultFemaleVoice;
        playbackPitch = DefaultPlaybackPitch;

        string path = GetFilePath();
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            string json = File.ReadAllText(path);
            LiveVoiceSelectionData data = JsonUtility.FromJson<LiveVoiceSelectionData>(json);
            if (data == null || string.IsNullOrEmpty(data.voiceName))
            {
                return false;
            }

            if (!GeminiLiveVoiceCatalog.TryParseVoice(data.voiceName, out voice))
            {
                return false;
            }

            // A missing or unparsable gender falls back to the catalog gender of the voice.
            if (!string.IsNullOrEmpty(data.gender) && Enum.TryParse(data.gender, out GeminiLiveVoiceGender savedGender))
            {
                gender = savedGender;
            }
            else
            {
                gender = GeminiLiveVoiceCatalog.GetGenderForVoice(voice);
            }

            playbackPitch = NormalizePlaybackPitch(data.playbackPitch);
            return IsVoiceInGenderList(gender, voice);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"LiveVoiceSelectionStore: 読み込みに失敗しました: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Zero or less, including the 0 JsonUtility leaves when playbackPitch is absent, becomes 1.1;
    /// other values are clamped, so 1.5 becomes 1.2.
    /// </summary>
    public static float NormalizePlaybackPitch(float pitch)
    {
        if (pitch <= 0f)
        {
            return DefaultPlaybackPitch;
        }

        return ClampPlaybackPitch(pitch);
    }

    public static float ClampPlaybackPitch(float pitch)
    {
        return Mathf.Clamp(pitch, MinPlaybackPitch, MaxPlaybackPitch);
    }

    /// <summary>
    /// Step 5 clamps to 2 and gives 1.2; step -1 gives 0.9.
    /// </summary>
    public static float PitchFromStep(int step)
    {
        step = Mathf.Clamp(step, MinPitchStep, MaxPitchStep);
        return ClampPlaybackPitch(1f + step * 0.1f);
    }

    /// <summary>
    /// 1.13 gives 0.13 / 0.1 = 1.3, which rounds to step 1; a pitch of 0 first becomes 1.1, which
    /// also gives step 1.
    /// </summary>
    public static int StepFromPitch(float pitch)
    {
        float normalized = NormalizePlaybackPitch(pitch);
        return Mathf.Clamp(Mathf.RoundToInt((normalized - 1f) / 0.1f), MinPitchStep, MaxPitchStep);
    }

    private static bool IsVoiceInGenderList(GeminiLiveVoiceGender gender, GeminiLivePrebuiltVoice voice)
    {
        GeminiLivePrebuiltVoice[] voices = GeminiLiveVoiceCatalog.GetVoicesForGender(gender);
        foreach (GeminiLivePrebuiltVoice candidate in voices)
        {
            if (candidate == voice)
            {
                return true;
            }
        }

        return false;
    }

    private static string GetFilePath()
    {
        return Path.Combine(Application.persistentDataPath, FileName);
    }

    [Serializable]
    private class LiveVoiceSelectionData
    {
        public string gender;
        public string voiceName;
        public float playbackPitch;
    }
}
