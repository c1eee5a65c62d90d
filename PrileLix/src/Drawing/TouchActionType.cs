/*
 * Declares the touch phases and the delegate through which touch events are reported.
 */
namespace PrileLix.Drawing
{
  public enum TouchActionType
  {
    Entered,
    Pressed,
    Moved,
    Released,
    Exited,
    Cancelled
  }

  public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
