/*
 * Groups the prebuilt voice values into fixed female and male lists, maps between a voice and its
 * group, and parses voice names.
 */
using System;

/// <summary>
/// Gemini Live の既定ボイスと性別区分の対応。
/// </summary>
public static class GeminiLiveVoiceCatalog
{
    public const GeminiLivePrebuiltVoice DefaultFemaleVoice = GeminiLivePrebuiltVoice.Kore;

    private static readonly GeminiLivePrebuiltVoice[] FemaleVoices =
    {
        GeminiLivePrebuiltVoice.Aoede,
        GeminiLivePrebuiltVoice.Kore,
        GeminiLivePrebuiltVoice.Leda,
        GeminiLivePrebuiltVoice.Zephyr,
    };

    private static readonly GeminiLivePrebuiltVoice[] MaleVoices =
    {
        GeminiLivePrebuiltVoice.Puck,
        GeminiLivePrebuiltVoice.Charon,
        GeminiLivePrebuiltVoice.Fenrir,
        GeminiLivePrebuiltVoice.Orus,
    };

    public static GeminiLivePrebuiltVoice[] GetVoicesForGender(GeminiLiveVoiceGender gender)
    {
        // Any gender value other than Male gets the female list.
        return gender == GeminiLiveVoiceGender.Male ? MaleVoices : FemaleVoices;
    }

    public static GeminiLiveVoiceGender GetGenderForVoice(GeminiLivePrebuiltVoice voice)
    {
        // A voice that is not in the male list counts as female, including a voice in neither
        // list.
        return Array.IndexOf(MaleVoices, voice) >= 0 ? GeminiLiveVoiceGender.Male : GeminiLiveVoiceGender.Female;
    }

    /// <summary>ボイス名（大文字小文字は問わない）を列挙値に変換する。</summary>
    public static bool TryParseVoice(string name, out GeminiLivePrebuiltVoice voice)
    {
        // A null name fails. The IsDefined check rejects numeric strings that parse but match no
        // voice. Example: " kore " parses to Kore.
        return Enum.TryParse(name?.Trim(), true, out voice)
            && Enum.IsDefined(typeof(GeminiLivePrebuiltVoice), voice);
    }
}
