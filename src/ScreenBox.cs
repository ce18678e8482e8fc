/*
 * Holds a rectangle by its four edges; Width is right minus left, Height is bottom minus top, and
 * Same compares all four edges.
 */
namespace ZalvaTix;

internal struct ScreenBox
{
  public int left, top, right, bottom;

  public ScreenBox(int left, int top, int right, int bottom)
  {
    this.left = left;
    this.top = top;
    this.right = right;
    this.bottom = bottom;
  }

  public int Width { get { return right - left; } }
  public int Height { get { return bottom - top; } }

  public bool Same(ScreenBox o)
  {
    return left == o.left && top == o.top && right == o.right && bottom == o.bottom;
  }
}
