/*
 * Event data for a single touch report: pointer id, action type, Xamarin.Forms location and
 * contact state, set once by the constructor and read-only to callers.
 */
using System;
using Xamarin.Forms;

namespace PrileLix.Drawing
{
  public class TouchActionEventArgs : EventArgs
  {
    public TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact)
    {
      Id = id;
      Type = type;
      Location = location;
      IsInContact = isInContact;
    }

    public long Id { private set; get; }

    public TouchActionType Type { private set; get; }

    public Point Location { private set; get; }

    public bool IsInContact { private set; get; }
  }
}
