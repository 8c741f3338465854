/*
 * Turns the cursor's screen position into body yaw, neck and head pitch, and eye direction for the
 * VRM model found under this object. Each LateUpdate rebinds when the child Vrm10Instance changes.
 * It then converts the cursor into an offset from screen centre, clamped to [-1, 1] on each axis,
 * or reuses the offset captured at freeze time, and passes it to ApplyBodyYaw, ApplyHeadPitch and
 * ApplyEyeLookAt. The cursor is read desktop-wide through the window controller when possible,
 * otherwise from the Input System mouse. The enabled flag is loaded from and saved to
 * MouseTrackSettingsStore per set.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UniVRM10;

/// <summary>
/// 画面上のカーソル位置を参照して VRM の体・頭・目を制御するクラス
/// </summary>
[DefaultExecutionOrder(10900)]
public class VrmTrackMouse : MonoBehaviour
{
  [Header("追従設定")]
  // マウス視線追従が有効かどうか。
  [SerializeField] private bool trackMouse = true;
  /// <summary>
  /// Used as the per-frame lerp factor Time.deltaTime × speed: at 60 fps and 1, each frame closes
  /// about 1.7% of the remaining gap, and a value of zero or below snaps straight to the target.
  /// </summary>
  [Tooltip("体・頭がマウス位置へ追いつく速さ。大きいほど素早く回転し、小さいほどゆっくり滑らかに追従する。回転の最大角度は変えない。")]
  [SerializeField] private float rotationSmoothSpeed = 1f;

  [Header("参照")]
  [SerializeField] private Camera targetCamera;

  [Header("体の左右回転")]
  [Tooltip("体の左右回転の最大角度（マウスが画面端のとき）")]
  [SerializeField] private float maxBodyYaw = 45f;

  [Header("頭の上下回転")]
  [Tooltip("未使用（見上げ追従は無効）。互換のためフィールドのみ残す。")]
  [FormerlySerializedAs("maxHeadPitch")]
  [SerializeField] private float maxHeadPitchUp = 0f;

  // マウスが画面下方向にあるとき見下ろす最大角度。
  [Tooltip("マウスが画面下方向にあるとき見下ろす最大角度。")]
  [SerializeField] private float maxHeadPitchDown = 30f;
  // 首（Neck）へ配分する下向きピッチ角度の割合（残りは頭へ）。
  [SerializeField] [Range(0f, 1f)] private float neckPitchShare = 0.35f;

  [Header("目の追従")]
  [Tooltip("目の追従強度。大きいほど目がマウス位置に素早く向く。")]
  [SerializeField] [Range(0f, 1f)] private float eyeFollowStrength = 0.25f;

  private UniVRM10.Vrm10Instance _vrm;
  private Transform _bodyTransform;
  private Transform _headBone;
  private Transform _neckBone;
  /// <summary>
  /// Facing captured after the camera alignment; body yaw is always applied relative to this, so it
  /// never builds up on the live rotation.
  /// </summary>
  private Quaternion _bodyBaseLocalRotation;
  private float _currentBodyYaw;
  private float _currentNeckPitch;
  private float _currentHeadPitch;
  /// <summary>
  /// Starts at screen centre, an offset of zero, and keeps the last known position when no cursor
  /// source is available.
  /// </summary>
  private Vector2 _lastMouseScreenPosition;
  private bool _isFrozen;
  /// <summary>
  /// Used instead of the live cursor while frozen.
  /// </summary>
  private Vector2 _frozenNormalizedOffset;

  /// <summary>
  /// Native query for the window's client rectangle, used to map desktop cursor coordinates into
  /// the render area.
  /// </summary>
  private static class LibUniWinC
  {
    /// <summary> ウインドウのクライアント領域の位置と大きさをピクセルで返す </summary>
    [DllImport("LibUniWinC", EntryPoint = "GetClientRectangle")]
    public static extern bool GetClientRectangle(out float x, out float y, out float width, out float height);
  }

  private void Awake()
  {
    // このコンポーネントの参照カメラ
    if (targetCamera == null)
    {
      targetCamera = Camera.main;
    }
    _lastMouseScreenPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);

    // フォーカスが外れても入力を受け取り続ける
    if (InputSystem.settings != null)
    {
      InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
    }

    bool persisted;
    // A stored value for the active set wins; with none stored, tracking is turned on regardless
    // of the serialized value.
    if (MouseTrackSettingsStore.LoadForActiveSet(out persisted))
    {
      trackMouse = persisted;
    }
    else
    {
      trackMouse = true;
    }
  }

  private void Update()
  {
    if (!trackMouse || Keyboard.current == null)
    {
      return;
    }

    if (Keyboard.current.fKey.wasPressedThisFrame)
    {
      // Pressing F while typing in the menu's text field must not freeze the model, so the key is
      // ignored while the menu reports input focus.
      var menu = FindAnyObjectByType<VrmMenuView>();
      if (menu != null && menu.IsTextInputFocused())
      {
        return;
      }

      ToggleFreeze();
    }
  }

  private void LateUpdate()
  {
    // このコンポーネントを含んだゲームオブジェクトの中にあるVrmInstanceを探す
    var vrm = GetComponentInChildren<Vrm10Instance>();

    // The model is looked up every frame, so a model swapped in at runtime is picked up; rebinding
    // happens only when the instance actually changes.
    if (vrm != _vrm)
    {
      _vrm = vrm;
      if (_vrm != null)
      {
        BindLookAt(_vrm);
      }
      else
      {
        ClearBoneRefs();
      }
    }

    // Binding above runs even with tracking off, so a new model is still turned toward the camera.
    if (!trackMouse || _vrm == null || targetCamera == null || _vrm.Runtime == null)
    {
      return;
    }

    Vector2 normalizedOffset = _isFrozen ? _frozenNormalizedOffset : GetNormalizedMouseOffset();
    ApplyBodyYaw(normalizedOffset.x);
    ApplyHeadPitch(normalizedOffset.y);
    ApplyEyeLookAt(normalizedOffset);
  }

  public bool IsFrozen => _isFrozen;

  /// <summary>マウス追従のオン/オフ（メニューのスイッチから）。</summary>
  public bool TrackMouseEnabled
  {
    get => trackMouse;
    // The setter saves the value, while ApplyForSet only applies it.
    set => SetTrackMouseEnabled(value, persist: true);
  }

  public void SetTrackMouseEnabled(bool value, bool persist)
  {
    // An unchanged value is neither saved nor clears the freeze.
    if (trackMouse == value)
    {
      return;
    }

    trackMouse = value;
    if (persist)
    {
      MouseTrackSettingsStore.SaveForActiveSet(trackMouse);
    }

    // Disabling drops the freeze, so re-enabling resumes live following.
    if (!trackMouse)
    {
      _isFrozen = false;
    }
  }

  public void ApplyForSet(string setId)
  {
    // A set with no stored value defaults to enabled; persist is false so the value just read is
    // not written back.
    bool enabled = MouseTrackSettingsStore.LoadForSet(setId, out bool stored)
        ? stored
        : true;

    SetTrackMouseEnabled(enabled, persist: false);
  }

  public void ToggleFreeze()
  {
    _isFrozen = !_isFrozen;
    if (_isFrozen)
    {
      // Stored as a normalized offset, so it is mapped back against the current screen size on
      // each frame.
      _frozenNormalizedOffset = GetNormalizedMouseOffset();
    }

    Debug.Log(_isFrozen
        ? "VrmTrackMouse: マウス追従をフリーズしました（F キーで解除）"
        : "VrmTrackMouse: マウス追従のフリーズを解除しました");
  }

  private Vector2 GetMouseScreenPosition()
  {
    // Priority is the desktop-wide position, then the Input System mouse, then the previous value.
    if (TryGetGlobalMouseScreenPosition(out Vector2 globalMousePos))
    {
      _lastMouseScreenPosition = globalMousePos;
    }
    else if (Mouse.current != null)
    {
      _lastMouseScreenPosition = Mouse.current.position.ReadValue();
    }

    return _lastMouseScreenPosition;
  }

  private Vector3 GetMouseWorldPosition(Vector2 normalizedOffset)
  {
    Vector2 mouseScreenPosition = NormalizedOffsetToScreenPosition(normalizedOffset);
    Vector3 referencePoint = GetLookAtReferencePoint();
    // The cursor is placed at the same camera depth as the look-at reference point, giving a world
    // target level with the eyes' distance.
    float depth = targetCamera.WorldToScreenPoint(referencePoint).z;
    return targetCamera.ScreenToWorldPoint(new Vector3(mouseScreenPosition.x, mouseScreenPosition.y, depth));
  }

  private bool TryGetGlobalMouseScreenPosition(out Vector2 unityPos)
  {
    unityPos = default;

    if (Kirurobo.UniWindowController.current == null)
    {
      return false;
    }

    var globalPos = Kirurobo.UniWindowController.GetCursorPosition();
    var windowPos = Kirurobo.UniWindowController.current.windowPosition;

    if (!LibUniWinC.GetClientRectangle(out float clientX, out float clientY, out float clientW, out float clientH))
    {
      return false;
    }

    // A zero-size client rectangle would divide by zero below.
    if (clientW <= 0f || clientH <= 0f)
    {
      return false;
    }

    // Desktop position minus window and client offsets gives pixels inside the client area, scaled
    // to Screen size: cursor x 500, window x 100, client x 0, client width 800 and Screen.width
    // 1600 give 800.
    unityPos = new Vector2(
        (globalPos.x - windowPos.x - clientX) * Screen.width / clientW,
        (globalPos.y - windowPos.y - clientY) * Screen.height / clientH);

    return true;
  }

  private Vector2 GetNormalizedMouseOffset()
  {
    return ScreenPositionToNormalizedOffset(GetMouseScreenPosition());
  }

  private static Vector2 ScreenPositionToNormalizedOffset(Vector2 mouse)
  {
    Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    // With Screen.width 1920 the centre is 960, so cursor x 1440 gives 0.5; a cursor outside the
    // window clamps to ±1, and Max(1, …) guards a zero-size screen.
    return new Vector2(
        Mathf.Clamp((mouse.x - center.x) / Mathf.Max(1f, center.x), -1f, 1f),
        Mathf.Clamp((mouse.y - center.y) / Mathf.Max(1f, center.y), -1f, 1f));
  }

  private static Vector2 NormalizedOffsetToScreenPosition(Vector2 normalizedOffset)
  {
    Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    return new Vector2(
        center.x + normalizedOffset.x * Mathf.Max(1f, center.x),
        center.y + normalizedOffset.y * Mathf.Max(1f, center.y));
  }

  private void ApplyBodyYaw(float normX)
  {
    if (_bodyTransform == null)
    {
      return;
    }

    float halfYaw = maxBodyYaw * 0.5f;
    // Only half of maxBodyYaw is reached: with 45 and normX 1 the target is −22.5 degrees.
    float targetYaw = -normX * halfYaw;
    float lerpFactor = rotationSmoothSpeed <= 0f ? 1f : Time.deltaTime * rotationSmoothSpeed;
    _currentBodyYaw = Mathf.Lerp(_currentBodyYaw, targetYaw, lerpFactor);

    // Yaw replaces rather than adds each frame, because it is composed onto the captured base and
    // not onto the current rotation.
    _bodyTransform.localRotation = _bodyBaseLocalRotation * Quaternion.Euler(0f, _currentBodyYaw, 0f);
  }

  private void ApplyHeadPitch(float normY)
  {
    if (_headBone == null)
    {
      return;
    }

    // 下方向のみ追従（カーソルが画面中央より上にあるときは頭を動かさない）。
    float targetPitch = 0f;
    // Example: normY −0.5 with maxHeadPitchDown 30 gives 15 degrees, split by neckPitchShare 0.35
    // into 5.25 for the neck and 9.75 for the head.
    if (normY < 0f)
    {
      targetPitch = -normY * maxHeadPitchDown;
    }

    float targetNeck = targetPitch * neckPitchShare;
    float targetHead = targetPitch * (1f - neckPitchShare);

    float lerpFactor = rotationSmoothSpeed <= 0f ? 1f : Time.deltaTime * rotationSmoothSpeed;
    _currentNeckPitch = Mathf.Lerp(_currentNeckPitch, targetNeck, lerpFactor);
    _currentHeadPitch = Mathf.Lerp(_currentHeadPitch, targetHead, lerpFactor);

    if (_neckBone != null)
    {
      Quaternion neckRot = _neckBone.localRotation;
      // Pitch is composed onto whatever local rotation the bone already has this frame, which in
      // LateUpdate includes the pose written by animation.
      _neckBone.localRotation = neckRot * Quaternion.Euler(_currentNeckPitch, 0f, 0f);
    }

    Quaternion headRot = _headBone.localRotation;
    _headBone.localRotation = headRot * Quaternion.Euler(_currentHeadPitch, 0f, 0f);
  }

  private void ApplyEyeLookAt(Vector2 normalizedOffset)
  {
    Vector3 worldPos = GetMouseWorldPosition(normalizedOffset);
    (float yaw, float pitch) = _vrm.Runtime.LookAt.CalculateYawPitchFromLookAtPosition(worldPos);
    // The real eye direction is scaled, not smoothed, by eyeFollowStrength: at 0.25 the eyes turn
    // a quarter of the angle toward the cursor.
    _vrm.Runtime.LookAt.LookAtInput = new LookAtInput
    {
      YawPitch = new LookAtEyeDirection(yaw * eyeFollowStrength, pitch * eyeFollowStrength),
    };
  }

  private void BindLookAt(Vrm10Instance vrm)
  {
    // Selects the yaw/pitch input mode that ApplyEyeLookAt writes to through LookAtInput.
    vrm.LookAtTargetType = VRM10ObjectLookAt.LookAtTargetTypes.YawPitchValue;

    _bodyTransform = vrm.transform;
    VrmFacingUtility.AlignTransformTowardCamera(_bodyTransform, targetCamera);
    // Must follow the alignment, or the base would record the facing from before the model was
    // turned toward the camera.
    RecaptureBodyFacingBase();

    Animator animator = vrm.GetComponentInChildren<Animator>();
    _headBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
    _neckBone = animator != null ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;

    _isFrozen = false;
  }

  /// <summary>
  /// <see cref="VrmFacingUtility.AlignTransformTowardCamera"/> のあとに呼び、マウス追従の基準向きを更新する。
  /// </summary>
  public void RecaptureBodyFacingBase()
  {
    if (_bodyTransform == null)
    {
      return;
    }

    // The smoothed angles are zeroed together with the new base, so the model does not swing from
    // values built up against the old facing.
    _bodyBaseLocalRotation = _bodyTransform.localRotation;
    _currentBodyYaw = 0f;
    _currentNeckPitch = 0f;
    _currentHeadPitch = 0f;
  }

  private void ClearBoneRefs()
  {
    _bodyTransform = null;
    _headBone = null;
    _neckBone = null;
  }

  private Vector3 GetLookAtReferencePoint()
  {
    // Fallbacks in order are the LookAt origin, the cached head bone, a fresh Animator head
    // lookup, and finally 1.5 units above the model root.
    if (_vrm.Runtime?.LookAt?.LookAtOriginTransform != null)
    {
      return _vrm.Runtime.LookAt.LookAtOriginTransform.position;
    }

    if (_headBone != null)
    {
      return _headBone.position;
    }

    Animator animator = _vrm.GetComponentInChildren<Animator>();
    if (animator != null)
    {
      Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
      if (head != null)
      {
        return head.position;
      }
    }

    return _vrm.transform.position + Vector3.up * 1.5f;
  }
}
