/*
 * Describes a ship or submarine type: its shared craft fields, staying power, fuel, speed, air
 * capacity, size class and the loads it carries. Read and Write share one text layout. The header
 * line ends with the load count and the name, and the carried loads follow on one line. SizeDesc
 * turns a size value into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
public class Seacraft : Craft
{
  /// <summary>
  /// Matches the six sizes named in SizeDesc.
  /// </summary>
  public const int NumShipSizeValue = 6;
  public const int NumRealShipSizeValue = 5;

  int     _staying_power;
  int     _max_fuel;
  int     _max_speed;
  int     _air_capacity;
  ShipSizeValue _size = ShipSizeValue.Medium;
  List<Carried> _loads = new List<Carried>();

  public Seacraft() { _type = CraftValue.XSeacraft; }
  /// <summary>
  /// The loads list is new, but it holds the same Carried objects as the source.
  /// </summary>
  public Seacraft(Seacraft seacraft)
  {
    _type = CraftValue.XSeacraft;
    _id = seacraft.Id;
    _notation = seacraft.Notation;
    _capability = seacraft.Capability;
    _signature = seacraft.Signature;
    _staying_power = seacraft.StayingPower;
    _max_fuel = seacraft.MaxFuel;
    _max_speed = seacraft.MaxSpeed;
    _air_capacity = seacraft.AirCapacity;
    _name = seacraft.Name;
    _size = seacraft.Size;
    _loads = new List<Carried>(seacraft.Loads);
  }

  public int StayingPower { get { return _staying_power; } set { _staying_power = value; } }
  public int MaxFuel      { get { return _max_fuel; } set { _max_fuel = value; } }
  public int MaxSpeed     { get { return _max_speed; } set { _max_speed = value; } }
  public int AirCapacity  { get { return _air_capacity; } set { _air_capacity = value; } }
  public ShipSizeValue Size { get { return _size; } set { _size = value; } }
  public List<Carried> Loads { get { return _loads; } set { _loads = value; } }

  /// <summary>
  /// Size is stored only from version 3 and defaults to Medium before that. The load count precedes
  /// the name because the name runs to the end of the line.
  /// </summary>
  public override bool Read(TextReader istr, List<Load> loads, int version)
  {
    _loads.Clear();
    int n = 0;
    if (!Classic.StreamIO.Read(istr, out _id) || !Classic.StreamIO.Read(istr, out _notation) ||
	!Classic.StreamIO.Read(istr, out _capability) || !Classic.StreamIO.Read(istr, out _signature) ||
  	!Classic.StreamIO.Read(istr, out _staying_power) || !Classic.StreamIO.Read(istr, out _max_fuel) ||
	!Classic.StreamIO.Read(istr, out _max_speed) ||
	!Classic.StreamIO.Read(istr, out _air_capacity))
      return false;
    _size = ShipSizeValue.Medium;
    if (version >= 3) {
      int size;
      if (!Classic.StreamIO.Read(istr, out size))
	return false;
      _size = (ShipSizeValue) size;
    }
    if (!Classic.StreamIO.Read(istr, out n))
      return false;
    istr.Read();
    _name = istr.ReadLine();
    while (n-- > 0) {
      var l = new Carried(0, null);
      if (!l.Read(istr, loads))
	return false;
      _loads.Add(l);
    }
    return true;
  }

  /// <summary>
  /// The loads are written back to back after the header, and a line break is added only if there
  /// are any.
  /// </summary>
  public override bool Write(TextWriter ostr)
  {
    ostr.WriteLine("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}",
		   _id, _notation, _capability, _signature,
		   _staying_power, _max_fuel, _max_speed, _air_capacity,
		   (int)_size,
		   _loads.Count, _name);
    foreach (var l in _loads) {
      l.Write(ostr);
    }
    if (_loads.Count > 0)
      ostr.WriteLine();
    return true;
  }

  public static string SizeDesc(ShipSizeValue size) {
    switch (size) {
    case ShipSizeValue.VeryLarge: return "Very Large";
    case ShipSizeValue.Large: return "Large";
    case ShipSizeValue.Medium: return "Medium";
    case ShipSizeValue.Small: return "Small";
    case ShipSizeValue.VerySmall: return "Very Small";
    case ShipSizeValue.Periscope: return "Periscope";
    }
    return "Unknown";
  }
}
}
