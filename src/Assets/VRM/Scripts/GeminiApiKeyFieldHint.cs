/// <summary>
/// 設定タブの API キー欄（非フォーカス時）に出す、保存済みキーの伏せ字表示。
/// </summary>
public static class GeminiApiKeyFieldHint
{
    private const char MaskChar = '•';
    private const string NotSetText = "（未設定）";

    /// <summary>保存済みキーの先頭・末尾 4 文字だけを見せた表示。未保存なら「（未設定）」。</summary>
    public static string Format()
    {
        var key = GeminiApiKeyStore.LoadKey();
        if (string.IsNullOrEmpty(key))
        {
            return NotSetText;
        }

        // Keys of eight characters or fewer show only eight dots; a 12-character key shows its
        // first 4, eight dots, then its last 4.
        return key.Length <= 8
            ? new string(MaskChar, 8)
            : key.Substring(0, 4) + new string(MaskChar, 8) + key.Substring(key.Length - 4);
    }

    /// <summary>入力値が伏せ字表示（実キーではない）に見えるか。</summary>
    public static bool LooksLikeHint(string value)
    {
        // Any value containing the mask dot counts as a hint.
        return !string.IsNullOrEmpty(value)
            && (value == NotSetText || value.IndexOf(MaskChar) >= 0);
    }
}
