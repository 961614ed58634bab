/*
 * Declares one delegate type per toolkit event, each taking an object sender and its own typed
 * event-arguments class, in the standard .NET event-handler shape, so events can be declared with
 * them and handlers attached with +=.
 */
using Skybound.Responsive;


namespace Skybound.XApp {
    /// <summary>
    /// Because the argument type differs per delegate, a method written for one event cannot be
    /// attached to another unless its signature matches.
    /// </summary>
    public delegate void XBoundsChangedEventHandler(
        object sender, XBoundsChangedEventArgs e);
    public delegate void XDragOverEventHandler(
        object sender, XDragOverEventArgs e);
    public delegate void XDragSourceCompleteEventHandler(
        object sender, XDragSourceCompleteEventArgs e);
    public delegate void XDragSourceEventHandler(
        object sender, XDragSourceEventArgs e);
    public delegate void XDrawEventHandler(
        object sender, XDrawEventArgs e);
    public delegate void XExceptionEventHandler(
        object sender, XExceptionEventArgs e);
    public delegate void XFilterKeyEventHandler(
        object sender, XFilterKeyEventArgs e);
    public delegate void XFilterMouseEventHandler(
        object sender, XFilterMouseEventArgs e);
    public delegate void XKeyEventHandler(
        object sender, XKeyEventArgs e);
    public delegate void XMouseEventHandler(
        object sender, XMouseEventArgs e);
    public delegate void XMouseQueryEventHandler(
        object sender, XMouseQueryEventArgs e);
    public delegate void XTextInputEventHandler(
        object sender, XTextInputEventArgs e);
    public delegate void XVisualEventHandler(
        object sender, XVisualEventArgs e);
    public delegate void XWindowChangedEventHandler(
        object sender, XWindowChangedEventArgs e);
}
