/*
 * Places the camera on an orbit around a VRM root found in the scene, driven by five values:
 * height, orbit distance, pitch, yaw and lateral offset. The mouse wheel, or Alt with the arrow
 * keys (plus Shift for the second set), changes them per frame. Each change is clamped by
 * CameraSettingsStore, applied to the transform, saved for the selected character set and
 * announced through OnSettingsChanged. Awake loads the active set's saved values, and the public
 * methods reload them or reset them to the set's factory framing when the character changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UniVRM10;
using System;

[RequireComponent(typeof(Camera))]
public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Scroll input is divided by this, so a reading of 120 moves the zoom by exactly
    /// wheelZoomStep.
    /// </summary>
    private const float ScrollTicksPerStep = 120f;
    /// <summary>
    /// Multipliers that turn the per-step sizes into per-second rates; with the defaults yaw turns
    /// 3×20 = 60°/s and pitch 0.5×20 = 10°/s.
    /// </summary>
    private const float KeyboardOrbitRate = 20f;
    private const float KeyboardShiftRate = 20f;

    /// <summary>
    /// Set by the first instance to wake; later duplicates disable themselves in Awake.
    /// </summary>
    public static CameraController Instance { get; private set; }

    /// <summary>視点または向きが変わったとき（ホイール・⌥矢印・リセット）</summary>
    public event Action OnSettingsChanged;

    [Header("調整量")]
    [SerializeField] private float heightStep = 0.01f;
    [SerializeField] private float wheelZoomStep = 1f;
    [SerializeField] private float pitchStep = 0.5f;
    [SerializeField] private float yawStep = 3f;
    [SerializeField] private float shiftStep = 0.1f;

    // 実行時の「現在値」（設定読込後に更新）
    private float _lateralOffset = CameraSettingsStore.DefaultLateralOffset;
    /// <summary>ルート中心から少しオフセットした焦点の高さ</summary>
    private float _positionY;
    /// <summary>焦点から回転軸を挟んで反対側へ離れる距離</summary>
    private float _positionZ;
    private float _pitchX;
    private float _yawY;

    public float PositionY => _positionY;
    public float PositionZ => _positionZ;
    public float PitchX => _pitchX;
    public float YawY => _yawY;
    public float LateralOffset => _lateralOffset;

    // 工場出荷直後の初期値
    private float _defaultPositionY;
    private float _defaultPositionZ;
    private float _defaultPitchX;
    private float _defaultYawY;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning(
                $"CameraController: 重複インスタンスを無効化します ({gameObject.name})。" +
                "シーン上の camera1 だけを使用してください。");
            enabled = false;
            return;
        }

        Instance = this;
        CaptureFactoryDefaultsFromScene();

        // TryLoadForActiveSet fills every out value with the set's factory framing before reading
        // the file, so the fields are valid even when it returns false, which is why the result
        // can be ignored here.
        CameraSettingsStore.TryLoadForActiveSet(
            out _positionY,
            out _positionZ,
            out _pitchX,
            out _yawY,
            out _lateralOffset);

        ApplyTransform();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        // The condition short-circuits, so on a frame with wheel input the keyboard is not read;
        // nothing is applied, saved or raised unless a handler reports a change.
        if (!TryHandleWheelZoom() && !TryHandleOptionKeyboardAdjust())
            return;

        ApplyTransform();
        // Saving runs on every frame that had input, so holding a key rewrites the settings file
        // each frame.
        PersistSettings();
        OnSettingsChanged?.Invoke();
    }

    /// <summary>工場出荷の基準となる Position / EulerAngles を設定する。</summary>
    private void CaptureFactoryDefaultsFromScene()
    {
        // シーン配置に依存せず、常に既定の視点を工場出荷値とする
        _defaultPositionY = CameraSettingsStore.DefaultPositionY;
        _defaultPositionZ = CameraSettingsStore.DefaultPositionZ;
        _defaultPitchX = CameraSettingsStore.DefaultPitchX;
        _defaultYawY = CameraSettingsStore.DefaultYawY;
    }

    private bool TryHandleWheelZoom()
    {
        if (Mouse.current == null)
            return false;

        var scroll = Mouse.current.scroll.ReadValue().y;
        if (Mathf.Abs(scroll) <= float.Epsilon)
            return false;

        // Scrolling up (positive y) shortens the orbit distance. Example: a reading of 120 with
        // wheelZoomStep 1 gives a delta of −1, taking distance 10 to 9; the result is clamped to
        // 4..20.
        AdjustZoom(-scroll / ScrollTicksPerStep * wheelZoomStep);
        return true;
    }

    private bool TryHandleOptionKeyboardAdjust()
    {
        if (Keyboard.current == null || !IsOptionHeld())
            return false;

        var dt = Time.deltaTime;
        var handled = false;

        if (IsShiftHeld())
        {
            // With Shift the arrows move sideways at 0.1×20×0.25 = 0.5 units/s and change height
            // at 0.01×20 = 0.2 units/s; opposite arrows held together cancel out.
            var lateralDelta = shiftStep * KeyboardShiftRate * dt * 0.25f;
            var heightDelta = heightStep * KeyboardShiftRate * dt;

            if (Keyboard.current.leftArrowKey.isPressed)
            {
                AdjustLateral(-lateralDelta);
                handled = true;
            }

            if (Keyboard.current.rightArrowKey.isPressed)
            {
                AdjustLateral(lateralDelta);
                handled = true;
            }

            if (Keyboard.current.upArrowKey.isPressed)
            {
                AdjustHeight(heightDelta);
                handled = true;
            }

            if (Keyboard.current.downArrowKey.isPressed)
            {
                AdjustHeight(-heightDelta);
                handled = true;
            }
        }
        else
        {
            var yawDelta = yawStep * KeyboardOrbitRate * dt;
            var pitchDelta = pitchStep * KeyboardOrbitRate * dt;

            if (Keyboard.current.leftArrowKey.isPressed)
            {
                AdjustYaw(yawDelta);
                handled = true;
            }

            if (Keyboard.current.rightArrowKey.isPressed)
            {
                AdjustYaw(-yawDelta);
                handled = true;
            }

            if (Keyboard.current.upArrowKey.isPressed)
            {
                // Up lowers pitch so the view tilts upward, and down raises it; both go through
                // AdjustPitchOrbit, so the camera height follows the tilt.
                AdjustPitchOrbit(-pitchDelta);
                handled = true;
            }

            if (Keyboard.current.downArrowKey.isPressed)
            {
                AdjustPitchOrbit(pitchDelta);
                handled = true;
            }
        }

        return handled;
    }

    private void AdjustHeight(float delta)
    {
        _positionY = CameraSettingsStore.ClampPositionY(_positionY + delta);
    }

    private void AdjustZoom(float delta)
    {
        _positionZ = CameraSettingsStore.ClampPositionZ(_positionZ + delta);
    }

    /// <summary>
    /// 基準正面から見たときに遠近パースが変わらないよう、
    /// 上下左右の向きは同じ方向を向いたまま、焦点の周囲を公転移動する。
    /// （位置と回転を同時に補正する）
    /// </summary>
    private void AdjustPitchOrbit(float deltaDegrees)
    {
        var oldPitch = _pitchX;
        _pitchX = CameraSettingsStore.ClampPitchX(_pitchX + deltaDegrees);
        // Only the change the clamp actually allowed is used, so at a pitch limit the height stays
        // where it is.
        var appliedDelta = _pitchX - oldPitch;
        if (Mathf.Abs(appliedDelta) <= float.Epsilon)
            return;

        var focalPoint = ResolveOrbitPivot();
        var orbitRotation = Quaternion.Euler(0f, _yawY, 0f);
        var orbitAxis = orbitRotation * Vector3.right;
        var orbitDistance = _positionZ;
        var forwardFlat = orbitRotation * new Vector3(0f, 0f, -orbitDistance);

        // Rebuilds the camera position from the pivot the way ApplyTransform does, but without the
        // lateral offset; the pivot's Y is 0, so the offset's Y equals the camera height.
        var offset = new Vector3(focalPoint.x + forwardFlat.x, _positionY, focalPoint.z + forwardFlat.z) - focalPoint;
        if (offset.sqrMagnitude <= 1e-8f)
            return;

        // ピッチ量と同じ角度だけ、焦点を通る横軸まわりにオフセットを回す
        var rotatedOffset = Quaternion.AngleAxis(appliedDelta, orbitAxis) * offset;
        var newCameraPos = focalPoint + rotatedOffset;

        // 念のため水平距離が解釈（オルビット距離）から外れないよう再合わせ
        var flatRot = new Vector3(newCameraPos.x - focalPoint.x, 0f, newCameraPos.z - focalPoint.z);
        var flatMag = flatRot.magnitude;
        if (flatMag > 0.0001f)
        {
            flatRot *= orbitDistance / flatMag;
            newCameraPos = new Vector3(focalPoint.x + flatRot.x, newCameraPos.y, focalPoint.z + flatRot.z);
        }

        // Only the new height is kept. Example: pivot at origin, yaw 180, distance 10, height 1;
        // pressing down raises pitch by 1°, the offset (0, 1, 10) turns about the right axis (−1,
        // 0, 0), and the height becomes 1·cos1° + 10·sin1° ≈ 1.17, clamped to 0.3..3.
        _positionY = CameraSettingsStore.ClampPositionY(newCameraPos.y);
    }

    private void AdjustYaw(float delta)
    {
        _yawY = CameraSettingsStore.ClampYawY(_yawY + delta);
    }

    private void AdjustLateral(float delta)
    {
        _lateralOffset = CameraSettingsStore.ClampLateralOffset(_lateralOffset + delta);
    }

    private void ApplyTransform()
    {
        // VRM ルートをシーン原点に張り付かせない。常にルートの XZ を回す中心にする。
        var orbitPivot = ResolveOrbitPivot();
        var orbitDistance = _positionZ;
        var orbitRot = Quaternion.Euler(0f, _yawY, 0f);
        // Yaw turns the (0, 0, −distance) offset around the pivot. With yaw 180, distance 10 and
        // height 1 on a pivot at the origin, the camera sits at (0, 1, 10), and its rotation faces
        // −Z, back toward the pivot.
        var cameraOffset = orbitRot * new Vector3(0f, 0f, -orbitDistance);
        var focalPoint = new Vector3(orbitPivot.x + cameraOffset.x, _positionY, orbitPivot.z + cameraOffset.z);
        var rightAxis = orbitRot * Vector3.right;
        // The lateral offset slides the camera along its own right axis, so the view shifts
        // sideways without turning.
        focalPoint += rightAxis * _lateralOffset;

        transform.SetPositionAndRotation(
            focalPoint,
            Quaternion.Euler(_pitchX, _yawY, 0f));
    }

    private static Vector3 ResolveOrbitPivot()
    {
        // Uses whichever Vrm10Instance the search returns, with Y zeroed so height comes only from
        // the stored value; with no VRM the orbit centres on the world origin.
        var vrm = UnityEngine.Object.FindAnyObjectByType<Vrm10Instance>();
        if (vrm != null)
        {
            var p = vrm.transform.position;
            return new Vector3(p.x, 0f, p.z);
        }

        return Vector3.zero;
    }

    private void PersistSettings()
    {
        CameraSettingsStore.SaveForActiveSet(
            _positionY,
            _positionZ,
            _pitchX,
            _yawY,
            _lateralOffset);
    }

    /// <summary>現在のアングルを選択セットのカメラ設定ファイルへ即時保存（調整モードの戻るボタン等）。</summary>
    public void PersistNow()
    {
        PersistSettings();
    }

    /// <summary>
    /// キャラ切替の起動時: 新セットの保存視点（なければ工場出荷）を読んで反映する。
    /// </summary>
    public void ApplyStartupFramingForCharacterSwitch()
    {
        ReloadForActiveSet();
    }

    /// <summary>現在の選択セットのカメラ設定からメモリと Transform を再読込。</summary>
    public void ReloadForActiveSet()
    {
        if (CameraSettingsStore.TryLoadForActiveSet(
                out var positionY,
                out var positionZ,
                out var pitchX,
                out var yawY,
                out var lateralOffset))
        {
            _positionY = positionY;
            _positionZ = positionZ;
            _pitchX = pitchX;
            _yawY = yawY;
            _lateralOffset = lateralOffset;
        }
        else
        {
            // No readable saved file: use the set's factory framing with the default yaw of 180
            // and no lateral offset.
            CameraSettingsStore.GetFactoryFramingForSet(
                CharacterSetStore.GetSelectedSetId(),
                out _positionY,
                out _positionZ,
                out _pitchX);
            _yawY = CameraSettingsStore.DefaultYawY;
            _lateralOffset = CameraSettingsStore.DefaultLateralOffset;
        }

        ApplyTransform();
        OnSettingsChanged?.Invoke();
    }

    /// <summary>選択セットの工場出荷アングルへ戻して保存。</summary>
    public void ResetToFactoryForActiveSet()
    {
        CameraSettingsStore.GetFactoryFramingForSet(
            CharacterSetStore.GetSelectedSetId(),
            out _positionY,
            out _positionZ,
            out _pitchX);
        _yawY = CameraSettingsStore.DefaultYawY;
        _lateralOffset = CameraSettingsStore.DefaultLateralOffset;

        ApplyTransform();

        // UI など VRM が非表示だったケースでも、正面は残るはず。
        var cam = GetComponent<Camera>();
        // After the camera moves, the model is turned to face it and the mouse tracker re-reads
        // its body facing base; the store then rewrites the file with the same factory values.
        var vrm = UnityEngine.Object.FindAnyObjectByType<Vrm10Instance>();
        if (vrm != null)
            VrmFacingUtility.AlignTransformTowardCamera(vrm.transform, cam);

        var tracker = UnityEngine.Object.FindAnyObjectByType<VrmTrackMouse>();
        if (tracker != null)
            tracker.RecaptureBodyFacingBase();

        CameraSettingsStore.SaveFactoryForActiveSet();
        OnSettingsChanged?.Invoke();
    }

    public void ResetToDefaults()
    {
        ResetToFactoryForActiveSet();
    }

    private static bool IsOptionHeld()
    {
        if (Keyboard.current == null)
            return false;

        // Either Alt key counts as the Option modifier.
        return Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed;
    }

    private static bool IsShiftHeld()
    {
        if (Keyboard.current == null)
            return false;

        return Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed;
    }
}
