using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// VRM モデルを Destroy したあと、未参照になっている Asset（主にテクスチャ）を
/// <see cref="Resources.UnloadUnusedAssets"/> で解放する。
/// </summary>
public static class VrmModelMemoryReleaser
{
  /// <summary>
  /// Call this only after the model has been destroyed. Assets that are still referenced are not
  /// freed.
  /// </summary>
  public static async Task ReleaseAfterModelDestroyAsync()
  {
    AsyncOperation op = Resources.UnloadUnusedAssets();
    if (op != null)
    {
      await UnityWebRequestAwaiter.AwaitAsyncOperationAsync(op);
    }
  }
}
