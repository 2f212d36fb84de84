/*
 * Records how many of one load a flight carries, reads and writes that pair as text, and formats
 * lists of them for display. Read resolves the stored load ID against a load list that the caller
 * supplies.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Classic;

namespace VELRINIX
{
  /// <summary>
  /// Carried represents an item carried by a flight.
  /// </summary>
  public class Carried
  {
    public Carried(int number = 0, Load loaded = null)
    {
      _number = number;
      _loaded = loaded;
    }

    public Int32 Number
    {
      get { return _number; }
      set { _number = value; }
    }

    public Load Loaded
    {
      get { return _loaded; }
      set { _loaded = value; }
    }

    /// <summary>
    /// Returns false if either token fails to read. It also returns false when no load in loads
    /// matches the ID, and in that case _number is already set and _loaded becomes null.
    /// </summary>
    public bool Read(TextReader istr, List<Load> loads)
    {
      string l;
      if
      (
        !StreamIO.Read(istr, out _number) ||
        !StreamIO.Read(istr, out l)
      )
      {
        return false;
      }
      // Find load for ID...
      _loaded = Load.FindLoad(l, loads);
      if( _loaded == null )
      {
        return false;
      }
      return true;
    }

    public bool Write(TextWriter ostr)
    {
      // The leading space lets several Carried entries be written back to back after other output.
      ostr.Write
      (
        " {0} {1}",
        _number,
        _loaded.Id
      );
      return true;
    }

    // Build common string.
    static StringBuilder _builder = new StringBuilder();
    /// <summary>
    /// The one shared builder is cleared at the start of each call. For example, counts 2 and 1 of
    /// loads named A and B give "2 x A, 1 x B", and an empty list gives an empty string.
    /// </summary>
    public static string CarriedString(List<Carried> carried)
    {
      _builder.Clear();
      for(int ce = 0; ce < carried.Count; ++ce)
      {
        var c = carried[ce];
        if( ce != 0 )
        {
          _builder.Append(", ");
        }
        _builder.AppendFormat("{0} x {1}", c.Number, c.Loaded.Name);
      }
      return _builder.ToString();
    }

    /// <summary>
    /// Wraps each load-out in brackets followed by a space, so the example above split into two
    /// load-outs gives "[2 x A] [1 x B] ". An empty outer list gives "".
    /// </summary>
    public static string CarriedString(List<List<Carried>> load_outs)
    {
      string s = "";
      foreach( var carried in load_outs )
      {
        s += "[" + CarriedString(carried) + "] ";
      }
      return s;
    }

    //
    // Internal...
    //
    private Int32 _number;
    private Load _loaded;
  }
}
