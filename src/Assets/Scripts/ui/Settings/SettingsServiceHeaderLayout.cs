/*
 * Forces each settings section header row into one non-wrapping row, with the heading stretching
 * on the left and a status label pinned to the right, and makes the settings scroll content full
 * width. It registers itself once on the scroll view's GeometryChangedEvent, marked by a class
 * name, so the styles are applied again on each layout change.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>設定サービスの各セクションヘッダを左右に割り、見出しを左・ステータスを右に揃える</summary>
public static class SettingsServiceHeaderLayout
{
    /// <summary>
    /// Marks a scroll view that already has the callback, so repeated Apply calls do not register
    /// it twice.
    /// </summary>
    private const string WiredClass = "settings-header-layout-wired";

    public static void Apply(VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        ScrollView settingsScroll = root.Q<ScrollView>("settings-scroll");
        if (settingsScroll != null)
        {
            settingsScroll.contentContainer.style.width = Length.Percent(100);
            settingsScroll.contentContainer.style.alignItems = Align.Stretch;

            if (!settingsScroll.ClassListContains(WiredClass))
            {
                settingsScroll.AddToClassList(WiredClass);
                // Reapplies to the whole root, so header rows added later also get the layout.
                settingsScroll.RegisterCallback<GeometryChangedEvent>(_ => Apply(root));
            }
        }

        root.Query<VisualElement>(className: "settings-service-header-row").ForEach(row =>
        {
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.NoWrap;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignSelf = Align.Stretch;
            row.style.width = Length.Percent(100);

            Label h2 = row.Q<Label>(className: "settings-section-label");
            if (h2 != null)
            {
                h2.style.marginBottom = 0;
                h2.style.flexGrow = 1;
                h2.style.flexShrink = 1;
                // A zero minimum width lets the heading shrink below its text width, so the status
                // label keeps its full size.
                h2.style.minWidth = 0;
            }

            Label status = row.Q<Label>(className: "connection-status-label")
                ?? row.Q<Label>(className: "status-value-label");
            if (status == null)
            {
                return;
            }

            status.style.flexGrow = 0;
            status.style.flexShrink = 0;
            // An auto left margin pushes the label against the row's right edge.
            status.style.marginLeft = new StyleLength(StyleKeyword.Auto);
            status.style.unityTextAlign = TextAnchor.MiddleRight;
        });
    }
}
