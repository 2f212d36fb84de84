/*
 * Holds the orders for one naval mission and converts them to and from a space-separated text
 * stream. Read handles two layouts split at version 3. Newer data carries operations, speed,
 * duration and a counted path, while older data holds two tokens that are read and thrown away.
 * Write always emits the newer layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Classic;

namespace VELRINIX
{
  /// <summary>
  /// Sea naval mission, also known as an operation.
  /// </summary>
  public class SeaMission : Mission
  {
    public SeaMission(){}

    /// <summary>
    /// Strings and numbers are copied, and the path gets a new list, so adding or removing entries
    /// on the copy leaves the original list alone. The inherited location and flags are copied, but
    /// they are not part of this text format.
    /// </summary>
    public SeaMission(SeaMission order)
    {
      _maneuver = order._maneuver;
      _operations = order._operations;
      _risk = order._risk;
      _speed = order._speed;
      _duration = order._duration;
      _emission = order._emission;
      _path = new List<HexCoor>(order._path);
      _x_loc = order._x_loc;
      _y_loc = order._y_loc;
      _flags = order._flags;
    }

    public string Maneuver
    {
      get{ return _maneuver; }
      set{ _maneuver = value; }
    }

    public string Operations
    {
      get{ return _operations; }
      set{ _operations = value; }
    }

    public Int32 Risk
    {
      get{ return _risk; }
      set{ _risk = value; }
    }

    public string Emission
    {
      get{ return _emission; }
      set{ _emission = value; }
    }

    public int Speed
    {
      get{ return _speed; }
      set{ _speed = value; }
    }

    public Int32 Duration
    {
      get{ return _duration; }
      set{ _duration = value; }
    }

    public List<HexCoor> Path
    {
      get{ return _path; }
      set{ _path = value; }
    }

    public override bool Read(TextReader istr, int version)
    {
      // Cleared first, so reading into an existing mission replaces the path instead of appending
      // to it.
      _path.Clear();
      if
      (
        !StreamIO.Read(istr, out _maneuver) ||
        !StreamIO.Read(istr, out _risk) ||
        !StreamIO.Read(istr, out _emission)
      )
      {
        return false;
      }
      if( version >= 3 )
      {
        if
        (
          !StreamIO.Read(istr, out _operations) ||
          !StreamIO.Read(istr, out _speed) ||
          !StreamIO.Read(istr, out _duration) 
        )
        {
          return false;
        }
        // The count comes before the coordinates, and a count of zero or less leaves the path
        // empty.
        Int32 n;
        if( !StreamIO.Read(istr, out n) )
        {
          return false;
        }
        while( n-- > 0 )
        {
          var coor = new HexCoor(-1,-1);
          if( !coor.Read(istr) )
          {
            return false;
          }
          _path.Add(coor);
        }
      }
      else
      {
        // Before version 3 two other tokens sit here. They are consumed so the stream stays
        // aligned and then discarded, and _operations, _speed and _duration keep their current
        // values.
        string old_destination;
        string old_movement;
        if
        (
          !StreamIO.Read(istr, out old_destination) ||
          !StreamIO.Read(istr, out old_movement)
        )
        {
          return false;
        }
      }
      return true;
    }

    public override bool Write(TextWriter ostr)
    {
      ostr.Write
      (
        "{0} {1} {2} {3} {4} {5} {6}",
        _maneuver,
        _risk,
        _emission,
        _operations,
        _speed,
        _duration,
        _path.Count
      );
      // Each coordinate is written as its X and Y with a leading space, after the count written
      // above.
      foreach( var path in _path )
      {
        ostr.Write(" {0} {1}", path.X, path.Y);
      }
      return true;
    }

    //
    // Internal...
    //
    private string _maneuver = "X";
    private string _operations = "X";
    private int _speed;
    private int _duration;
    private Int32 _risk = 1;
    private string _emission = "X";
    private List<HexCoor> _path = new List<HexCoor>();
  }
}
