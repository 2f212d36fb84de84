/*
 * Holds two side names plus parallel lists pairing numeric side codes with names, in a line-based
 * text format. Read clears all state, takes the two name lines, then reads code-space-name lines
 * until StreamIO.Read fails. Write emits the same layout so its output reads back in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Classic;

namespace VELRINIX {
  public class SideContext {

    #region Fields

    private const String MsgUnknown = "Unknown";
    private String[] _side_name = new String[2];
    /// <summary>
    /// Parallel to _name_of: entry i here belongs with entry i there, so both lists must change
    /// together.
    /// </summary>
    private List<SideValue> _side_of = new List<SideValue>();
    private List<String> _name_of = new List<String>();

    #endregion

    #region Public and Private Methods

    public SideContext() {
      _side_name[0] = _side_name[1] = "";
    }
    public void Clear() {
      _side_name[0] = _side_name[1] = "";
      _side_of.Clear();
      _name_of.Clear();
    }
    public String SideName(SideValue side) {
      if (side == SideValue.XNoSide) {
        return MsgUnknown;
      }
      // Indexes the two-element array by the enum's numeric value, so only values 0 and 1 fit.
      return _side_name[(int)side];
    }

    #endregion

    #region Properties

    public List<SideValue> SideOf { get { return _side_of; } set { _side_of = value; } }
    public List<String> NameOf { get { return _name_of; } set { _name_of = value; } }

    #endregion

    #region Read and Write

    public Boolean Read(TextReader istr) {
      Clear();
      _side_name[0] = istr.ReadLine();
      if (null == _side_name[0]) return false;
      _side_name[1] = istr.ReadLine();
      if (null == _side_name[1]) return false;
      int code;
      while (StreamIO.Read(istr, out code)) {
        // Consumes the one separator after the code so the name carries no leading space.
        istr.Read(); // Skip Space
        String name = istr.ReadLine();
        if (null == name) return false;
        _side_of.Add((SideValue)code);
        _name_of.Add(name);
      }
      return true;
    }

    public Boolean Write(TextWriter ostr) {
      ostr.WriteLine(_side_name[0]);
      ostr.WriteLine(_side_name[1]);
      for (int i = 0; i < _side_of.Count; ++i) {
        ostr.WriteLine("{0} {1}", ((int)(_side_of[i])), _name_of[i]);
      }
      return true;
    }

    #endregion

    #region Other

    public static SideValue OtherSide(SideValue side) {
      switch (side) {
        case SideValue.XSideA:
          return SideValue.XSideB;
        case SideValue.XSideB:
          return SideValue.XSideA;
        default:
          return SideValue.XNoSide;
      }
    }

    #endregion
  }
}
