using System.Windows.Forms;

namespace Agent.Client;

/// <summary>
/// A ListView in which a double-click (used to edit a row) does not toggle the row's check box.
/// </summary>
public class DoubleClickListView : ListView
{
    private bool _checkFromDoubleClick;
    private bool _reverting;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _checkFromDoubleClick = e.Button == MouseButtons.Left && e.Clicks > 1;
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _checkFromDoubleClick = false;
        base.OnMouseUp(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        _checkFromDoubleClick = false;
        base.OnKeyDown(e);
    }

    protected override void OnItemCheck(ItemCheckEventArgs ice)
    {
        if (_checkFromDoubleClick || _reverting)
        {
            ice.NewValue = ice.CurrentValue;
            return;
        }
        base.OnItemCheck(ice);
    }

    /// <summary>
    /// Mono's ListView toggles the box even when ItemCheck keeps the old value; the toggle is undone
    /// here, unseen by ItemChecked handlers.
    /// </summary>
    protected override void OnItemChecked(ItemCheckedEventArgs e)
    {
        if (_reverting)
            return;
        if (_checkFromDoubleClick)
        {
            _reverting = true;
            try { e.Item.Checked = !e.Item.Checked; }
            finally { _reverting = false; }
            return;
        }
        base.OnItemChecked(e);
    }
}
