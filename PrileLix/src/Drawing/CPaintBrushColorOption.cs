/*
 * Pairs a SkiaSharp colour with a display name for one paint-brush choice.
 */
using SkiaSharp;


namespace PrileLix.Drawing
{
  public class CPaintBrushColorOption
  {
    public SKColor Color { get; set; }
    public string Name { get; set; }
  }
}
