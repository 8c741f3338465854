using Xunit;

public class ConversationJobTests
{
    [Fact]
    public void UserSpeechIsAnsweredSpokenAndLogged()
    {
        using var app = App.Start();
        app.UntilLog("セッション準備完了", 20);
        app.Command("user 明日は晴れるかな");
        app.UntilLog("[AivisSpeech] synthesis", 20);
        var controller = LiveVoiceConversationController.Instance;
        app.Until(() => controller.ConversationLogEntries.Count >= 2);
        Assert.Equal(ConversationLogRole.User, controller.ConversationLogEntries[0].Role);
        Assert.Contains("明日は晴れるかな", controller.ConversationLogEntries[0].Text);
        Assert.Equal(ConversationLogRole.Ai, controller.ConversationLogEntries[1].Role);
    }
}
