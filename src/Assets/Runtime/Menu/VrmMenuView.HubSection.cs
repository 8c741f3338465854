/*
 * Drives the hub part of the menu view by reading and writing that view's fields directly.
 * RefreshHubSection turns the hub state it is given into a status label and badge, button
 * visibility and a copy of the hearted models in the view's list. The list view set up by
 * SetupHeartsListView reads that same list to bind rows and to map a selection to
 * RaiseHubModelSelected. Thumbnails come from a shared loader, which
 * SaveCharacterHomeHubPortraitAsync creates when it is missing. Every method except
 * SetupHeartsListView calls EnsureUiBuilt first, so elements that are still missing are skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// VRoid ハブまわり。API は <see cref="VroidHubManager"/> に集約。
/// </summary>
internal sealed class VrmMenuHubSection
{
    private readonly VrmMenuView _view;

    public VrmMenuHubSection(VrmMenuView view)
    {
        _view = view;
    }

    public void SetCreditButtonEnabled(bool enabled)
    {
        _view.EnsureUiBuilt();
        // A missing button is skipped.
        if (_view._hubShowCreditButton != null)
        {
            _view._hubShowCreditButton.SetEnabled(enabled);
        }
    }

    public void SetHubResetModelEnabled(bool enabled)
    {
        _view.EnsureUiBuilt();
        if (_view._hubResetModelButton != null)
        {
            _view._hubResetModelButton.SetEnabled(enabled);
        }
    }

    /// <summary>
    /// ハブ導線・ハートリストを更新する（通知の購読は行わない）。
    /// </summary>
    public void RefreshHubSection(
        bool hubAvailable,
        bool hubInitialized,
        string statusMessage,
        bool isBusy,
        IReadOnlyList<CharacterModel> heartedModels)
    {
        _view.EnsureUiBuilt();
        // Without the status label nothing in the section is updated.
        if (_view._hubStatusValueLabel == null)
        {
            return;
        }

        // Unavailable hub: error badge, and the select button, credit button and hearts list are
        // all hidden.
        if (!hubAvailable)
        {
            VrmMenuView.SetConnectionStatusValue(
                _view._hubStatusValueLabel,
                "利用不可",
                ConnectionStatusBadge.Error,
                "hub-status");
            VrmMenuView.SetDisplay(_view._hubSelectHeartedButton, false);
            VrmMenuView.SetDisplay(_view._hubShowCreditButton, false);
            VrmMenuView.SetDisplay(_view._hubHeartsList, false);
            return;
        }

        if (!hubInitialized)
        {
            // A failed initialization shows the hub's own message, or a fixed fallback when that
            // is empty.
            string text = string.IsNullOrEmpty(statusMessage) ? "初期化失敗" : statusMessage;
            VrmMenuView.SetConnectionStatusValue(
                _view._hubStatusValueLabel,
                text,
                ConnectionStatusBadge.Error,
                "hub-status");
            VrmMenuView.SetDisplay(_view._hubSelectHeartedButton, false);
            VrmMenuView.SetDisplay(_view._hubShowCreditButton, false);
            VrmMenuView.SetDisplay(_view._hubHeartsList, false);
            return;
        }

        // When ready, the text and badge both come from the busy flag and message, and selecting
        // hearts is disabled while busy.
        string displayValue = VrmMenuView.FormatHubStatusDisplayValue(isBusy, statusMessage);
        VrmMenuView.SetConnectionStatusValue(
            _view._hubStatusValueLabel,
            displayValue,
            VrmMenuView.ResolveHubStatusBadge(isBusy, statusMessage),
            "hub-status");
        VrmMenuView.SetDisplay(_view._hubSelectHeartedButton, true);
        VrmMenuView.SetDisplay(_view._hubShowCreditButton, true);
        _view._hubSelectHeartedButton.SetEnabled(!isBusy);

        // The list is refilled rather than replaced because it is the list view's items source and
        // is also read by the bind and selection handlers; null counts as empty.
        _view._heartedModels.Clear();
        if (heartedModels != null)
        {
            _view._heartedModels.AddRange(heartedModels);
        }

        // The list is hidden when empty; items are always refreshed, but a full rebuild happens
        // only when at least one heart exists.
        bool hasHearts = _view._heartedModels.Count > 0;
        VrmMenuView.SetDisplay(_view._hubHeartsList, hasHearts);
        if (_view._hubHeartsList != null)
        {
            _view._hubHeartsList.itemsSource = _view._heartedModels;
            _view._hubHeartsList.RefreshItems();
            if (hasHearts)
            {
                _view._hubHeartsList.Rebuild();
            }
        }
    }

    /// <summary>
    /// キャラの家カード用に、ハブのハートサムネイルを保存する。
    /// </summary>
    public Task SaveCharacterHomeHubPortraitAsync(string setId, CharacterModel model)
    {
        // The completion source turns the loader's callback into a Task. A missing set id, model
        // or URL completes it at once with false.
        var tcs = new TaskCompletionSource<bool>();
        if (string.IsNullOrEmpty(setId) || model == null)
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        _view.EnsureUiBuilt();
        if (_view._thumbnailLoader == null)
        {
            // Creating the loader here also gives the list's bind handler a loader for its row
            // thumbnails.
            _view._thumbnailLoader = VroidHubThumbnailLoader.GetOrCreate(_view);
        }

        string url = VroidHubModelDisplay.GetThumbnailUrl(model);
        if (string.IsNullOrEmpty(url))
        {
            tcs.SetResult(false);
            return tcs.Task;
        }

        _view._thumbnailLoader.Load(url, delegate (Texture2D texture)
        {
            if (texture != null)
            {
                CharacterHomeThumbCatalog.SaveHubPortrait(setId, texture);
            }

            // The task completes only when the loader calls back: true if a texture arrived and
            // was saved as the portrait, false otherwise.
            tcs.SetResult(texture != null);
        });
        return tcs.Task;
    }

    internal void SetupHeartsListView()
    {
        if (_view._hubHeartsList == null)
        {
            return;
        }

        // Each row holds a thumbnail element and a name label, with the class names that bindItem
        // looks up.
        _view._hubHeartsList.makeItem = delegate
        {
            VisualElement root = new VisualElement();
            root.AddToClassList("hub-hearts-item");

            VisualElement thumb = new VisualElement();
            thumb.AddToClassList("hub-hearts-thumb");
            root.Add(thumb);

            Label nameLabel = new Label();
            nameLabel.AddToClassList("hub-hearts-name");
            _view.ApplyFontToElement(nameLabel);
            root.Add(nameLabel);
            return root;
        };

        _view._hubHeartsList.bindItem = delegate (VisualElement element, int index)
        {
            // Indices outside the copied list leave the row as it is.
            if (index < 0 || index >= _view._heartedModels.Count)
            {
                return;
            }

            CharacterModel model = _view._heartedModels[index];
            VisualElement thumb = element.Q(null, "hub-hearts-thumb");
            Label nameLabel = element.Q<Label>(null, "hub-hearts-name");
            if (nameLabel != null)
            {
                nameLabel.text = VroidHubModelDisplay.Format(model);
            }

            // Clears the old texture first, since the virtualized list reuses row elements for
            // other models.
            VrmMenuView.ClearHubThumbnail(thumb);

            string thumbnailUrl = VroidHubModelDisplay.GetThumbnailUrl(model);
            // The row remembers its URL. If a row showing model A is rebound to B before A's
            // texture arrives, userData holds B's URL and A's callback is dropped.
            element.userData = thumbnailUrl;

            // Without a URL or a loader the row keeps an empty thumbnail.
            if (string.IsNullOrEmpty(thumbnailUrl) || _view._thumbnailLoader == null)
            {
                return;
            }

            _view._thumbnailLoader.Load(thumbnailUrl, delegate (Texture2D texture)
            {
                if (element.userData as string != thumbnailUrl)
                {
                    return;
                }

                VrmMenuView.ApplyHubThumbnail(thumb, texture);
            });
        };

        _view._hubHeartsList.fixedItemHeight = VrmMenuView.HubHeartsItemHeight;
        // Fixed-height virtualization depends on every row being HubHeartsItemHeight tall.
        _view._hubHeartsList.virtualizationMethod = CollectionVirtualizationMethod.FixedHeight;
        _view._hubHeartsList.itemsSource = _view._heartedModels;
        _view._hubHeartsList.selectionType = SelectionType.Single;
        _view._hubHeartsList.selectedIndicesChanged += delegate (IEnumerable<int> selectedIndices)
        {
            // Takes the first index in the change set and falls back to selectedIndex. The view is
            // notified only for an index inside the hearted list, so clearing the selection raises
            // nothing.
            int selectedIndex = -1;
            if (selectedIndices != null)
            {
                foreach (int value in selectedIndices)
                {
                    selectedIndex = value;
                    break;
                }
            }

            if (selectedIndex < 0)
            {
                selectedIndex = _view._hubHeartsList.selectedIndex;
            }

            if (selectedIndex >= 0 && selectedIndex < _view._heartedModels.Count)
            {
                _view.RaiseHubModelSelected(selectedIndex);
            }
        };
    }
}
