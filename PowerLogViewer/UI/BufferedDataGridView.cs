/*
 * A DataGridView that paints through an off-screen buffer and skips separate background erasing,
 * which reduces flicker.
 */
namespace PowerLogViewer.UI;

/// <summary>
/// 开启双缓冲的 DataGridView，减少滚动和重绘时的闪烁。
/// </summary>
internal sealed class BufferedDataGridView : DataGridView
{
    public BufferedDataGridView()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }
}
