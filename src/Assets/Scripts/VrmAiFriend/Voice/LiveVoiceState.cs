/// <summary>
/// Static shortcuts to the controller singleton's speaking and microphone-block states; both return
/// false when no instance exists.
/// </summary>
public static class LiveVoiceState
{
    public static bool IsSpeaking()
    {
        return LiveVoiceConversationController.Instance != null && LiveVoiceConversationController.Instance.IsSpeaking;
    }

    public static bool ShouldBlockMicrophone()
    {
        return LiveVoiceConversationController.Instance != null && LiveVoiceConversationController.Instance.ShouldBlockMicrophone;
    }
}
