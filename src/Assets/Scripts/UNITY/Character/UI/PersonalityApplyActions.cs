/*
 * Keeps the personality screen's six action buttons enabled or disabled from two flags: whether
 * actions are allowed, which starts true, and whether there are unapplied edits. The apply buttons
 * need both flags, the reset and clear-memory buttons need only permission, and the view-memory
 * button is always enabled. Every setter calls Refresh at once, and missing buttons are skipped.
 */
using UnityEngine.UIElements;

public sealed class PersonalityApplyActions
{
    private Button _basicsApply;
    private Button _traitsApply;
    private Button _basicsReset;
    private Button _traitsReset;
    private Button _clearMemory;
    private Button _viewMemory;
    private bool _actionsAllowed = true;
    private bool _dirty;

    public bool IsDirty
    {
        get { return _dirty; }
    }

    public bool ActionsAllowed
    {
        get { return _actionsAllowed; }
    }

    /// <summary>
    /// Takes viewMemory before clearMemory, unlike the field order. The initial Refresh leaves both
    /// apply buttons disabled because nothing is dirty yet.
    /// </summary>
    public void Bind(
        Button basicsApply,
        Button traitsApply,
        Button basicsReset,
        Button traitsReset,
        Button viewMemory,
        Button clearMemory)
    {
        _basicsApply = basicsApply;
        _traitsApply = traitsApply;
        _basicsReset = basicsReset;
        _traitsReset = traitsReset;
        _viewMemory = viewMemory;
        _clearMemory = clearMemory;
        Refresh();
    }

    public void SetActionsAllowed(bool allowed)
    {
        _actionsAllowed = allowed;
        Refresh();
    }

    public void MarkDirty()
    {
        _dirty = true;
        Refresh();
    }

    public void ClearDirty()
    {
        _dirty = false;
        Refresh();
    }

    /// <summary>
    /// Has the same effect as MarkDirty: it sets the flag and refreshes.
    /// </summary>
    public void RestoreDirty()
    {
        _dirty = true;
        Refresh();
    }

    public void Refresh()
    {
        bool applyEnabled = _actionsAllowed && _dirty;
        if (_basicsApply != null)
        {
            _basicsApply.SetEnabled(applyEnabled);
        }

        if (_traitsApply != null)
        {
            _traitsApply.SetEnabled(applyEnabled);
        }

        if (_basicsReset != null)
        {
            _basicsReset.SetEnabled(_actionsAllowed);
        }

        if (_traitsReset != null)
        {
            _traitsReset.SetEnabled(_actionsAllowed);
        }

        if (_viewMemory != null)
        {
            _viewMemory.SetEnabled(true);
        }

        if (_clearMemory != null)
        {
            _clearMemory.SetEnabled(_actionsAllowed);
        }
    }
}
