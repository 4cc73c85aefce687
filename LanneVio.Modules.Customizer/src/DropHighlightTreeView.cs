namespace LanneVio.Modules.Customizer;

/// <summary>
/// TreeView that draws a green border round itself while ShowDropBorder is true.
/// </summary>
public class DropHighlightTreeView : TreeView
{
    private const int _wmPaint = 0x000F;
    private bool _showDropBorder;

    public bool ShowDropBorder
    {
        get => _showDropBorder;
        set
        {
            if (_showDropBorder == value)
                return;
            _showDropBorder = value;
            Invalidate();
        }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == _wmPaint && _showDropBorder)
        {
            using var g = CreateGraphics();
            ControlPaint.DrawBorder(g, ClientRectangle, Color.FromArgb(76, 175, 80), ButtonBorderStyle.Solid);
        }
    }
}
