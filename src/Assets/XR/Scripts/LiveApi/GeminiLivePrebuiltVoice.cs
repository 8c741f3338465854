/// <summary>Gemini Live の既定ボイス名（名前のまま保存する）。</summary>
public enum GeminiLivePrebuiltVoice
{
    Aoede,
    Kore,
    Leda,
    Zephyr,
    Puck,
    Charon,
    Fenrir,
    Orus,
}
