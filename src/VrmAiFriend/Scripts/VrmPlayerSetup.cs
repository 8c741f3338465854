using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Only one instance per GameObject, so ModelName has a single source.
/// </summary>
[DisallowMultipleComponent]
public class VrmPlayerSetup : MonoBehaviour
{
  /// <summary>
  /// StreamingAssets からの VRM の相対パス。
  /// </summary>
  public const string DefaultStreamingVrmRelativePath = "VRM/Sample.vrm";

  /// <summary>
  /// エディタでの読み込み先（StreamingAssets ではなくアセット相対）。
  /// </summary>
  public const string DefaultEditorVrmAssetPath = "Assets/VRM/Sample.vrm";

  /// <summary>
  /// 既定のモデル名。
  /// </summary>
  public const string DefaultModelName = "Sample";

  /// <summary>
  /// Serialized so it can be set in the Inspector. New components start with DefaultModelName.
  /// </summary>
  [SerializeField] private string modelName = DefaultModelName;

  /// <summary>モデル名。</summary>
  public string ModelName => modelName;
}
