/*
 * Stops an unfocused date picker from changing its value on the mouse wheel: wheel input reaches
 * the base handler only while the control has focus.
 */
namespace PowerLogViewer.UI.Controls;

/// <summary>
/// DateTimePicker that only responds to the wheel while focused. WinForms has no
/// built-in switch for this, and an unfocused wheel scroll would silently change
/// a stray filter — so the normal scroll-on-hover gesture is suppressed here.
/// </summary>
internal sealed class NoWheelDateTimePicker : DateTimePicker
{
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (!Focused) return;
        base.OnMouseWheel(e);
    }
}
