/*
 * Abstract base for missions that keeps a map location, which stays -1,-1 until CurrentLoc sets
 * it, and a bit mask of flags. Subclasses supply the text Read and Write, and Read is given a
 * format version.
 */
using System;
using System.IO;
using System.Text;
using Classic;

namespace VELRINIX {

  public abstract class Mission {

    #region Fields

    public const uint XPerpetual = 0x00000001;

    protected uint _flags;

    #endregion

    #region Public and Private Methods

    public abstract Boolean Read(TextReader istr, int version);
    public abstract Boolean Write(TextWriter ostr);

    protected double _x_loc = -1;
    protected double _y_loc = -1;
    protected StringBuilder _builder = new StringBuilder();

    #endregion

    #region Properties

    public double XLoc { get { return _x_loc; } }
    public double YLoc { get { return _y_loc; } }

    #endregion

    #region Current Location

    public void CurrentLoc(double x_loc, double y_loc) {
      _x_loc = x_loc;
      _y_loc = y_loc;
    }

    #endregion

    #region Flags

    public uint Flags { get { return _flags; } set { _flags = value; } }
    /// <summary>
    /// True if any bit of flag is set, so a multi-bit mask passes even when only some of its bits
    /// match.
    /// </summary>
    public Boolean HasFlag(uint flag) { return (0 != (flag & _flags)); }
    public void AddFlag(uint flag) { _flags |= flag; }
    public void DelFlag(uint flag) { _flags &= ~flag; }

    /// <summary>
    /// Only XPerpetual has a code, so nonzero flags without that bit, such as 0x2, still yield "".
    /// </summary>
    public String FlagDesc() {
      if (_flags == 0) return "";
      _builder.Clear();
      // Perpetual?:
      if (HasFlag(XPerpetual))	{
        _builder.Append("+P");
      }
      return _builder.ToString();
    }

		#endregion
	}
}
