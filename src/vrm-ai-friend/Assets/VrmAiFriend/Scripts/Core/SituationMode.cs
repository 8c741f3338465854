/// <summary>会話の状況モード（雑談・作業サポート・相談・音楽鑑賞・集中・通常）。</summary>
public enum SituationMode
{
    Chat,
    WorkSupport,
    Consultation,
    MusicListening,
    Focus,
    Normal,
}
