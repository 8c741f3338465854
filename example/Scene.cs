// Unity プロジェクトのシーンの代わり: シーンが持つ GameObject とコンポーネントを作り、
// シーンが設定するシリアライズフィールドを（private のものはリフレクションで）設定する。
using System;
using System.Reflection;
using Kirurobo;
using UnityEngine;

public static class Scene
{
    /// <summary>
    /// Builds every object inactive, wires fields while inactive, then activates them all at once.
    /// </summary>
    public static void Build(StandInServices services)
    {
        // シーンを開く前の設定（インスペクタの値の代わり）: 代役サービスの宛先。
        services?.ApplySettings();

        var cameraObject = Create("Main Camera");
        // The MainCamera tag lets Camera.main find this camera, which
        // ConversationBackgroundView.Start uses.
        cameraObject.tag = "MainCamera";
        cameraObject.transform.position = new Vector3(0f, 1.3f, 6f);
        // The camera sits at z = 6, turned 180 degrees about Y so it faces back toward the origin.
        cameraObject.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        var camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<CameraController>();

        var conversation = Create("Conversation");
        var player = Create("Player");
        player.AddComponent<VrmPlayerSetup>();
        var idle = player.AddComponent<IdleMotion>();
        player.AddComponent<AutoBlinker>();
        var expression = player.AddComponent<VrmExpressionController>();
        player.AddComponent<TouchReactor>();
        // Each Set names a field by string, and the name must match the component's field exactly
        // or MissingFieldException is thrown.
        Set(player.AddComponent<VrmTrackMouse>(), "targetCamera", camera);
        var dance = player.AddComponent<DanceController>();
        Set(dance, "idleMotion", idle);
        // Resources.Load returns null when the asset is missing, and that null is stored in the
        // field.
        Set(dance, "catalog", Resources.Load<DanceCatalog>("Dances/DanceCatalog"));
        var pose = player.AddComponent<PosePhotoController>();
        Set(pose, "idleMotion", idle);

        var session = conversation.AddComponent<GeminiLiveSession>();
        // The endpoint is set while the object is inactive, so the session's Awake already sees
        // it.
        services?.ApplyTo(session);
        var microphone = conversation.AddComponent<MicrophonePcmCapture>();
        var host = conversation.AddComponent<AssistantFunctionHost>();
        var live = conversation.AddComponent<LiveVoiceConversationController>();
        // Looks up an AivisSpeechPlayer already present on the Conversation object instead of
        // adding one.
        var aivis = conversation.GetComponent<AivisSpeechPlayer>();
        services?.ApplyTo(aivis);
        Set(live, "geminiSession", session);
        Set(live, "microphoneCapture", microphone);
        Set(live, "expressionController", expression);
        Set(live, "danceController", dance);
        Set(live, "posePhotoController", pose);
        Set(live, "aivisPlayer", aivis);
        Set(host, "posePhotoController", pose);
        Set(host, "danceController", dance);
        Set(host, "expressionController", expression);
        Set(host, "aivisSpeechPlayer", aivis);

        Create("Menu").AddComponent<VrmMenuManager>();

        var window = Create("Window");
        window.AddComponent<UniWindowController>();
        window.AddComponent<WindowController>();

        var standby = Create("Standby").AddComponent<StandbyAnimationController>();
        Set(standby, "idleMotion", idle);
        Set(standby, "liveVoice", live);
        Set(standby, "danceController", dance);
        Set(standby, "posePhotoController", pose);
        Set(standby, "touchReactor", player.GetComponent<TouchReactor>());

        Create("Background").AddComponent<ConversationBackgroundView>();

        // シーンの読み込みと同じく、フィールドを設定し終えてから有効にする（ここで Awake / OnEnable が走る）。
        foreach (var go in _objects)
        {
            go.SetActive(true);
        }

        // Emptying the list releases the references and lets a later Build start from an empty
        // list.
        _objects.Clear();
    }

    /// <summary>
    /// Holds the objects made by Create during one Build until they are activated.
    /// </summary>
    static readonly System.Collections.Generic.List<GameObject> _objects = new System.Collections.Generic.List<GameObject>();

    static GameObject Create(string name)
    {
        var go = new GameObject(name);
        // Unity runs Awake only when the object becomes active, so components added while inactive
        // wait until Build has set their fields.
        go.SetActive(false);
        _objects.Add(go);
        return go;
    }

    /// <summary>シリアライズフィールドをシーンと同じく設定する。</summary>
    public static void Set(object target, string field, object value)
    {
        // Finds public or private instance fields declared on the runtime type; private fields of
        // a base class are not found this way.
        var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(target.GetType().Name, field);
        info.SetValue(target, value);
    }
}
