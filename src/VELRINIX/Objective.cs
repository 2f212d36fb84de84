/*
 * Holds an objective defined by a center hex and a radius, for a side, with a scale factor and a
 * flag word. Reading and writing use a space-separated text form; Read takes the flags only from
 * version 18, while Write always emits them.
 */
using System;
using System.IO;
using Classic;

namespace VELRINIX
{
	public class Objective
	{
    /// <summary>
    /// Bit in _flags, tested through HasFlag.
    /// </summary>
    public const uint EarlyTermination = 1;
    HexCoor _center;
    int _radius;
    SideValue _side;
    double _scale;
    uint _flags;
    public Objective(HexCoor center, int radius,
                      SideValue side, double scale, uint flags) {
       _center = center;
       _radius = radius;
       _side = side;
       _scale = scale;
       _flags = flags;
    }
    public Objective() { _center = new HexCoor(-1, -1);
                         _radius = 1; _side = SideValue.XSideA;
                         _scale = 1.0;
                         _flags = 0; }
    public HexCoor Center { get { return _center; }
                             set { _center = value; } }
    public int Radius { get { return _radius; }
                         set { _radius = value; } }
    public SideValue Side { get { return _side; }
                             set { _side = value; } }
    public double Scale { get { return _scale; }
                         set { _scale = value; } }
    public uint Flags { get { return _flags; }
                         set { _flags = value; } }
    public bool HasFlag(uint flag) { return (flag & _flags) != 0; }
    public void AddFlag(uint flag) { _flags |= flag; }
    public void DelFlag(uint flag) { _flags &= ~flag; }
	  /// <summary>
	  /// Order is center, radius, side as an int, scale, then flags from version 18; older data
	  /// leaves flags 0. On false, fields read so far stay set.
	  /// </summary>
	  public bool Read(TextReader istr, int version) {
      if (!_center.Read(istr)) return false;
      int side;
      if (!StreamIO.Read(istr, out _radius) ||
          !StreamIO.Read(istr, out side) ||
          !StreamIO.Read(istr, out _scale))
        return false;
      _side = (SideValue) side;
      _flags = 0;
      if (version >= 18 && !StreamIO.Read(istr, out _flags)) return false;
      return true;
    }
    public bool Write(TextWriter ostr) {
      _center.Write(ostr);
      // The leading space separates these values from the center written just before.
      ostr.Write(" {0} {1} {2} {3}", _radius, (int) _side, _scale, _flags);
      return true;
    }
  }
}
