namespace LanneVio;

/// <summary>Shows the wait cursor on a control until disposed, then puts the old cursor back.</summary>
internal sealed class BusyCursorScope : IDisposable
{
    private readonly Control _control;
    private readonly Cursor _previous;

    public BusyCursorScope(Control control)
    {
        _control = control ?? throw new ArgumentNullException(nameof(control));
        _previous = control.Cursor;
        _control.Cursor = Cursors.WaitCursor;
    }

    public void Dispose()
    {
        if (!_control.IsDisposed)
        {
            _control.Cursor = _previous;
        }
    }
}
