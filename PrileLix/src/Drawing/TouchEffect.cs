/*
 * A Xamarin.Forms routing effect resolved by the "XamarinDocs.TouchEffect" id; OnTouchAction
 * forwards an element and its touch data to TouchAction subscribers and does nothing when there
 * are none.
 */
using Xamarin.Forms;

using System.Runtime.CompilerServices;

using PrileLix;
using PrileLix.Model;
using PrileLix.Utility;

namespace PrileLix.Drawing
{
  public class TouchEffect : RoutingEffect
  {
    public TouchEffect() : base("XamarinDocs.TouchEffect")
    {
    }

    public event TouchActionEventHandler TouchAction;

    public bool Capture { set; get; }

    public void OnTouchAction(Element element, TouchActionEventArgs args)
    {
      TouchAction?.Invoke(element, args);
    }
  }
}
