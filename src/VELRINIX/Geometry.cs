/*
 * Maps hex-grid coordinates to pixel positions on a scroll view and back, using fixed hex sizes
 * and margins. Odd columns sit half a hex lower than even ones. Xoffset and Yoffset give a hex
 * centre, the outline methods build point arrays around it, and Coordinates reverses the mapping
 * using the chart's size.
 */
namespace VELRINIX {
  using Android.Content;
  using Android.Views;
  using Android.Graphics;
  using LorbeVel;

public class Geometry : TScrollView {
  Chart _chart;
  public Geometry(Chart chart, Context context) : base(context,30) 
  {
    _chart = chart;
  }

  /** return top marin, when using chart to convert hexes' coordinate to Point. */
  public float TopMargin {
    get {
      return 15f + HexHeight / 2f;
    }
  }

  /** return left marin, when using chart to convert hexes' coordinate to Point. */
  public float LeftMargin {
    get {
      return 23f + HexWidth / 2f;
    }
  }

  /** return the height of a hex. */ 
  public float HexHeight {
    get {
      return 72f;
    }
  }

  /** return the width of a hex. */ 
  public float HexWidth {
    get {
      return 62.5f;
    }
  }

  public float HexOff {
    get {
      return 21f;
    }
  }

  public float Xoffset (HexCoor hex) {
    return hex.X * HexWidth + LeftMargin;
  }

  public float Yoffset (HexCoor hex) {
    // Odd columns shift down by half a hex. For example, hex (1,0) gives X = 62.5 + 54.25 = 116.75
    // and Y = 36 + 51 = 87.
    return hex.Y * HexHeight + (hex.X % 2 == 0 ? 0 : HexHeight / 2) + TopMargin;
  }

  /// <summary>
  /// Writes a closed square of side HexWidth around the centre into 10 floats. The first corner is
  /// repeated at the end, and the return value is that point count.
  /// </summary>
  public int HotHex (float [] points, HexCoor hex) {
    float xoff = Xoffset (hex);
    float yoff = Yoffset (hex);
    points[0] = xoff + HexWidth / 2f - HexWidth; 
    points[1] = yoff - HexWidth / 2f;
    points[2] = xoff + HexWidth / 2f;
    points[3] = points[1];
    points[4] = points[2];
    points[5] = yoff + HexWidth / 2f;
    points[6] = points[0];
    points[7] = points[5];
    points[8] = points[0];
    points[9] = points [1];
    return 5;
  }

  /// <summary>
  /// Writes seven points into 14 floats: a six-sided outline closed by repeating its first vertex.
  /// The array must hold at least 14 values.
  /// </summary>
  public void ChartHex (float [] points, HexCoor hex) {
    float xoff = Xoffset (hex);
    float yoff = Yoffset (hex);
    points[0] = xoff - HexOff;
    points[1] = yoff - HexHeight / 2f;
    points[2] = xoff + HexOff;
    points[3] = yoff - HexHeight / 2f;
    points[4] = xoff + HexWidth - HexOff;
    points[5] = yoff;
    points[6] = xoff + HexOff;
    points[7] = yoff + HexHeight - HexHeight / 2f;
    points[8] = xoff - HexOff;
    points[9] = yoff + HexHeight - HexHeight / 2f;
    points[10] = xoff - HexWidth + HexOff;
    points[11] = yoff;
    points[12] = xoff - HexOff;
    points[13] = yoff - HexHeight / 2f;
  }

	/**
	 * convert graphic offset/Point to hex coordinate.
	 */
  public void Coordinates (float xoff, float yoff, ref HexCoor hex) {
    // Adding 0.5 before the int cast rounds to the nearest column. For example, 116.75 gives
    // (116.75 − 54.25) / 62.5 + 0.5 = 1.5, which truncates to 1.
    int column = (int) ((xoff - LeftMargin) / HexWidth + 0.5f);
    int row;
    if (column % 2 == 1)
      row = (int) ((yoff - TopMargin - HexHeight/2) / HexHeight + 0.5f);
    else
      row = (int) ((yoff - TopMargin) / HexHeight + 0.5f);
    // Clamping keeps any tap, even one outside the grid, on a valid hex of the chart.
    int width = _chart.Width;
    if (column >= width)
      column = width - 1;
    int height = _chart.Height;
    if (row >= height)
      row = height - 1;
    if (column < 0)
      column = 0;
    if (row < 0)
      row = 0;
    hex.Set (column, row);
  }

  /** return if Point (xoff, yoff) inside the Hex (hex). */
  public bool Inside (double xoff, double yoff, HexCoor hex) {
    double x = Xoffset (hex);
    double y = Yoffset (hex);
    // Uses a box of 3/8 width and height each side of the centre, so points near the hex edges
    // return false.
    double hw = 3 * HexWidth / 8f;
    double hh = 3 * HexHeight / 8f;
    return x - hw <= xoff && xoff <= x + hw && y - hh <= yoff && yoff <= y + hh;
  }
}
}
