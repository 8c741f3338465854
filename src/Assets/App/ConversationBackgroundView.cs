using System;
using UnityEngine;
using VrmAiFriend;

/// <summary>
/// 選択中セットの対話背景（画像またはカメラ映像）を読み込み、表示用のテクスチャとして保持します。
/// </summary>
public class ConversationBackgroundView : MonoBehaviour
{
    private readonly ConversationBackgroundCameraFeed _cameraFeed = new ConversationBackgroundCameraFeed();
    private Texture2D _imageTexture;
    private Texture _texture;

    public static ConversationBackgroundView Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        Reload();
    }

    private void OnDestroy()
    {
        _cameraFeed.Stop();
        ReleaseImage();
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
            _cameraFeed.Start(this, ok =>
            {
                _texture = ok ? _cameraFeed.Texture : null;
                onLoaded?.Invoke(_texture != null);
            });
            return;
        }

        if (imagePath != null && StandaloneImageLoader.TryLoadTextureFromFile(imagePath, out Texture2D texture))
        {
            _imageTexture = texture;
        }

        _texture = _imageTexture;
        onLoaded?.Invoke(_texture != null);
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
