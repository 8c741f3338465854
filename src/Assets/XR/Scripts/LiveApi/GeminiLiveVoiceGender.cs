/// <summary>Gemini Live の声の性別区分。</summary>
public enum GeminiLiveVoiceGender
{
    Female,
    Male,
}
