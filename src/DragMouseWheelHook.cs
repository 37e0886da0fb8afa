namespace CalteFen;

/// <summary>
/// While a page drag runs, passes each mouse wheel turn of this program (delta, screen point) to
/// the handler; a turn the handler takes is not passed on to the control under the pointer.
/// </summary>
internal sealed class DragMouseWheelHook : IMessageFilter, IDisposable
{
    private const int WmMouseWheel = 0x020A;
    private readonly Func<int, Point, bool> _handler;
    private bool _disposed;

    public DragMouseWheelHook(Func<int, Point, bool> handler)
    {
        _handler = handler;
        Application.AddMessageFilter(this);
    }

    public bool PreFilterMessage(ref Message message)
    {
        if (message.Msg != WmMouseWheel)
            return false;
        // The high word of WParam is the signed wheel delta; LParam holds the screen point as two
        // signed 16-bit halves.
        var delta = unchecked((short)((message.WParam.ToInt64() >> 16) & 0xFFFF));
        var position = message.LParam.ToInt64();
        var point = new Point(unchecked((short)(position & 0xFFFF)), unchecked((short)((position >> 16) & 0xFFFF)));
        return _handler(delta, point);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Application.RemoveMessageFilter(this);
    }
}
