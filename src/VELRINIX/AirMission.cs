/*
 * Holds the orders for one air mission and converts them to and from a space-separated text
 * stream. The copy constructor rebuilds the coordinates and the start time, gives the path a new
 * list, and shares the Target reference. Read takes a format version and fills only the fields
 * that version carries, leaving the rest at their defaults or earlier values. Write always emits
 * the full newest layout, in the order Read expects for version 14 or later.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Classic;

namespace VELRINIX
{
  /// <summary>
  /// AirMission represents a missions.
  /// </summary>
  public class AirMission : Mission
  {
    public AirMission(){}

    /// <summary>
    /// Copies every persisted field plus Path and Target. HexCoor and Time values are rebuilt
    /// through their own constructors. The path gets a new list, while Target stays the same
    /// Counter object as in the source.
    /// </summary>
    public AirMission(AirMission order)
    {
      _flight = order._flight;
      _tasking = order._tasking;
      _number = order._number;
      _takeoff = order._takeoff;
      _altitude = order._altitude;
      _loiter = order._loiter;
      _speed = order._speed;
      _interception = order._interception;
      _from = new HexCoor(order._from);
      _to = new HexCoor(order._to);
      _path = new List<HexCoor>(order._path);
      _target = order._target;
      _thex = new HexCoor(order._thex);
      _tidx = order._tidx;
      _starting = new Time(order._starting);
      // _x_loc, _y_loc and _flags are not declared in this class, so they come from Mission.
      _x_loc = order._x_loc;
      _y_loc = order._y_loc;
      _flags = order._flags;
    }

    public string Flight
    {
      get { return _flight; }
      set { _flight = value; }
    }

    public string Tasking
    {
      get { return _tasking; }
      set { _tasking = value; }
    }

    public Int32 Number
    {
      get { return _number; }
      set { _number = value; }
    }

    public Int32 Takeoff
    {
      get { return _takeoff; }
      set { _takeoff = value; }
    }

    public string Altitude
    {
      get { return _altitude; }
      set { _altitude = value; }
    }

    public Int32 Loiter
    {
      get { return _loiter; }
      set { _loiter = value; }
    }

    public Int32 Speed
    {
      get { return _speed; }
      set { _speed = value; }
    }

    public string Interception
    {
      get { return _interception; }
      set { _interception = value; }
    }

    public HexCoor From
    {
      get { return _from; }
      set { _from = value; }
    }

    public HexCoor To
    {
      get { return _to; }
      set { _to = value; }
    }

    public Counter Target
    {
      get { return _target; }
      set { _target = value; }
    }

    public HexCoor Thex
    {
      get { return _thex; }
      set { _thex = value; }
    }

    public Int32 Tidx
    {
      get { return _tidx; }
      set { _tidx = value; }
    }

    public Time Starting
    {
      get { return _starting; }
      set { _starting = value; }
    }

    public List<HexCoor> Path
    {
      get { return _path; }
      set { _path = value; }
    }

    /// <summary>
    /// Fields are read in a fixed order. Any failed read returns false at once, and the fields read
    /// before it stay overwritten.
    /// </summary>
    public override bool Read(TextReader istr, int version)
    {
      if
      (
        !StreamIO.Read(istr, out _flight) ||
        !StreamIO.Read(istr, out _tasking) ||
        !StreamIO.Read(istr, out _number) ||
        !StreamIO.Read(istr, out _takeoff) ||
        !StreamIO.Read(istr, out _altitude) ||
        !StreamIO.Read(istr, out _loiter) ||
        !StreamIO.Read(istr, out _speed) ||
        !StreamIO.Read(istr, out _interception)
      )
      {
        return false;
      }
      // Data older than version 14 has no flags, so they reset to 0 rather than keep an earlier
      // value.
      _flags = 0;
      if( version >= 14 && !StreamIO.Read(istr, out _flags) )
      {
        return false;
      }
      // Before version 8 no location is stored, and both coordinates are set to -1.
      _x_loc = _y_loc = -1;
      if( version >= 8 &&
          (
            !StreamIO.Read(istr, out _x_loc) ||
            !StreamIO.Read(istr, out _y_loc)
          )
      )
      {
        return false;
      }
      if( !_from.Read(istr) || !_to.Read(istr) )
      {
        return false;
      }
      // Before version 7 _thex is not read and keeps its current value, which is (-1,-1) on a new
      // mission.
      if( version >= 7 && !_thex.Read(istr) )
      {
        return false;
      }
      // Version 5 and later add the target index and start time. Older data leaves _tidx at -1 and
      // _starting at day 1 00:00:00 on a new mission.
      if( version >= 5 )
      {
        if( !StreamIO.Read(istr, out _tidx) )
        {
          return false;
        }
        if( !_starting.Read(istr) )
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Flags, location, _thex, _tidx and _starting are written unconditionally, so the output stays
    /// aligned only when read back with version 14 or later. Path and Target are not written.
    /// </summary>
    public override bool Write(TextWriter ostr)
    {
      // The trailing space separates _y_loc from the coordinate text that _from.Write appends
      // next.
      ostr.Write
      (
        "{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10} ",
        _flight,
        _tasking,
        _number,
        _takeoff,
        _altitude,
        _loiter,
        _speed,
        _interception,
        _flags,
        _x_loc,
        _y_loc
      );
      _from.Write(ostr);
      ostr.Write(' ');
      _to.Write(ostr);      
      ostr.Write(' ');
      _thex.Write(ostr);
      ostr.Write(" {0} ", _tidx);
      _starting.Write(ostr);
      return true;
    }

    //
    // Internal...
    //
    private string _flight = "X";
    /// <summary>
    /// Like _flight, the string fields start as X, so a new mission writes X for each unset one.
    /// </summary>
    private string _tasking = "X";
    private Int32 _number;
    private Int32 _takeoff;
    private string _altitude = "X";
    private Int32 _loiter;
    private Int32 _speed;
    private string _interception = "X";
    /// <summary>
    /// The coordinates start at (-1,-1) until Read or a setter replaces them.
    /// </summary>
    private HexCoor _from = new HexCoor(-1, -1);
    private HexCoor _to = new HexCoor(-1, -1);
    private List<HexCoor> _path = new List<HexCoor>();
    private Counter _target;
    private HexCoor _thex = new HexCoor(-1, -1);
    /// <summary>
    /// Stays -1 unless a Read at version 5 or later supplies a value.
    /// </summary>
    private Int32 _tidx = -1;
    private Time _starting = new Time(1, 0, 0, 0);
  }
}
