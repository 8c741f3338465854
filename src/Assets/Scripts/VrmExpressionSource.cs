/// <summary>表情を設定した要因（タッチか会話か）。</summary>
public enum VrmExpressionSource
{
    Touch,
    Conversation,
}
