/*
 * Shows the active set's conversation background on a quad parented to the main camera and sized
 * to fill its view. Awake creates the hidden quad; Start places it and does the first Reload.
 * Reload stops any camera feed, frees the previous image and then shows either a camera texture, a
 * loaded image, or nothing. The quad is hidden whenever there is no texture.
 */
using System;
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// 選択中セットの対話背景（画像またはカメラ映像）を読み込み、キャラクターの奥に置いた板に表示します。
/// </summary>
public class ConversationBackgroundView : MonoBehaviour
{
    /// <summary>背景の板を置くメインカメラからの距離（キャラクターより奥）。</summary>
    private const float QuadDistance = 50f;

    /// <summary>
    /// Supplies the live camera texture; it is stopped before every reload and on destroy.
    /// </summary>
    private readonly ConversationBackgroundCameraFeed _cameraFeed = new ConversationBackgroundCameraFeed();
    /// <summary>
    /// Loaded from a file and owned here, so ReleaseImage destroys it.
    /// </summary>
    private Texture2D _imageTexture;
    /// <summary>
    /// The texture currently shown, either the image or the camera texture; onLoaded reports
    /// whether it is non-null.
    /// </summary>
    private Texture _texture;
    private GameObject _quad;

    public static ConversationBackgroundView Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _quad.name = "ConversationBackgroundQuad";
        _quad.SetActive(false);
    }

    private void Start()
    {
        // メインカメラの子としてカメラに向けて奥に置き、視野いっぱいの大きさにする。
        Camera camera = Camera.main;
        // The view height at distance d is 2·d·tan(fov/2). For a 60° view this gives 2·50·tan30° ≈
        // 57.7, and the width is that times the aspect ratio.
        float height = 2f * QuadDistance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _quad.transform.SetParent(camera.transform, false);
        _quad.transform.localPosition = new Vector3(0f, 0f, QuadDistance);
        _quad.transform.localScale = new Vector3(height * camera.aspect, height, 1f);
        Reload();
    }

    private void OnDestroy()
    {
        _cameraFeed.Stop();
        ReleaseImage();
        Destroy(_quad);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// 背景を解決し直してテクスチャを読み込み直します。<paramref name="onLoaded"/> には背景を表示できたかを渡します。
    /// </summary>
    public void Reload(Action<bool> onLoaded = null)
    {
        _cameraFeed.Stop();
        ReleaseImage();
        ConversationBackgroundStore.TryResolveActiveBackground(out ConversationBackgroundStore.BackgroundSource source, out string imagePath);
        if (source == ConversationBackgroundStore.BackgroundSource.CameraFeed)
        {
            // Hides the quad while the camera starts; the callback then shows the feed, or nothing
            // if it failed.
            Show(null);
            _cameraFeed.Start(this, ok =>
            {
                Show(ok ? _cameraFeed.Texture : null);
                onLoaded?.Invoke(_texture != null);
            });
            return;
        }

        // If there is no path or loading fails, _imageTexture stays null, so the quad is hidden
        // and onLoaded gets false.
        if (imagePath != null && StandaloneImageLoader.TryLoadTextureFromFile(imagePath, out Texture2D texture))
        {
            _imageTexture = texture;
        }

        Show(_imageTexture);
        onLoaded?.Invoke(_texture != null);
    }

    /// <summary>テクスチャを背景の板に貼り、無ければ板を隠します。</summary>
    private void Show(Texture texture)
    {
        _texture = texture;
        // Renderer.material gives this renderer its own material instance before the texture is
        // set.
        _quad.GetComponent<MeshRenderer>().material.mainTexture = texture;
        _quad.SetActive(texture != null);
    }

    private void ReleaseImage()
    {
        if (_imageTexture != null)
        {
            Destroy(_imageTexture);
        }

        _imageTexture = null;
        _texture = null;
    }
}
