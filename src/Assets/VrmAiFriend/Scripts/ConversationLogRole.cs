/// <summary>会話ログ 1 行の話者（ユーザーか AI か）。</summary>
public enum ConversationLogRole
{
    User,
    Ai,
}
