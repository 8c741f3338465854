/*
 * Declares the state and operations that the menu manager exposes to its appearance, personality,
 * character-set and Hub handlers. These cover the current model and where it was loaded from, the
 * busy and startup flags, and access to coroutines, object destruction, UI refresh and lip-sync
 * setup. Most of the state has setters, so each implementer works on one shared copy of these
 * values.
 */
using System.Collections;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;

/// <summary>
/// VrmMenuManager が外観切り替え・人格・キャラセット・Hub 操作の各担当へ公開する状態と操作。
/// </summary>
public interface IVrmMenuManagerHost
{
    /// <summary>表示中の VRM モデルのルート。</summary>
    GameObject CurrentModel { get; set; }

    /// <summary>固定キャラ用の Prefab 一覧（未設定なら null）。</summary>
    FixedCharacterPrefabEntry[] FixedCharacterPrefabs { get; }

    VrmMenuView MenuView { get; }

    VroidHubManager HubManager { get; }

    bool IsLoading { get; set; }

    bool CharacterSetBusy { get; set; }

    bool PersonalityBusy { get; set; }

    bool PersonalityGenerating { get; set; }

    bool LastPersonalitySaveSucceeded { get; set; }

    bool StartupAppearanceLoading { get; }

    bool StartupHubRestoreAttempted { get; }

    bool StartupHubRestoreSettled { get; }

    bool SuppressHubModelLoadErrorDialog { get; set; }

    string AppliedHubModelId { get; set; }

    string AppliedBundledRelativePath { get; set; }

    CharacterModel ActiveHubModel { get; set; }

    Coroutine ModelSwitchAnimationCoroutine { get; set; }

    Coroutine StartRoutine(IEnumerator routine);

    void StopRoutine(Coroutine coroutine);

    void DestroyUnityObject(Object obj);

    void RefreshMenuUi();

    Transform GetDefaultModelParent();

    void SetupLipSyncDynamically(GameObject newModel);
}
