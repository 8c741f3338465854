/// <summary>AivisSpeech 警告ダイアログの種類。</summary>
public enum AivisAlertDialogKind
{
    /// <summary>
    /// Value 0, so an unset field means no dialog.
    /// </summary>
    None,
    NotInstalled,
}
