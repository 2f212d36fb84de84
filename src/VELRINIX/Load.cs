/*
 * Defines a weapon or store type with its performance figures and a bitmask of target roles, plus
 * static helpers for descriptions and for the whole load table kept in Loads.dat. ReadLoads checks
 * the file version and then reads entries until one fails. WriteLoads stamps the current version,
 * so both must change together when the entry layout grows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VELRINIX
{
public class Load
{
  // Special flags
  public const uint AntiAir       = 1;
  public const uint AntiShip      = 2;
  public const uint AntiSub       = 4;
  public const uint LandAttack    = 8;
  public const uint AntiRadiation = 16;
  /// <summary>
  /// The union of the five role bits (1|2|4|8|16 = 31), used to test for any attack role at once.
  /// </summary>
  public const uint AttackFlags   = 31;

  public const int NumFlags = 5;
  /// <summary>
  /// The file format version written by WriteLoads; ReadLoads rejects any newer file.
  /// </summary>
  const int Version = 2;

  string     _id;     // Identifier
  LoadValue  _type;   // Gun, Missile, etc.
  int        _capability; // non-zero implies bomb load
  double     _range;  // In hexes
  double     _speed;  // In hexes per turn
  double     _damage; // Damage factor
  double     _accuracy; // Benchmark (0-1) against displacement of target
  uint       _flags;  // Special flags to match attack desires
  string     _name;   // Full name

  public Load(string id = "X", LoadValue type = LoadValue.XGun,
	      int capability = 0, double range = 0, double speed = 0, double damage = 0,
	      double accuracy = 0, uint flags = 0, string name = "")
  {
    _id = id;
    _type = type;
    _capability = capability;
    _range = range;
    _speed = speed;
    _damage = damage;
    _accuracy = accuracy;
    _flags = flags;
    _name = name;
  }

  public LoadValue Type                { get { return _type; } set { _type = value; } }
  public string  Id                    { get { return _id; } set { _id = value; } }
  public int     Capability            { get { return _capability; } set { _capability = value; } }
  public double Range                 { get { return _range; } set { _range = value; } }
  public double Speed                 { get { return _speed; } set { _speed = value; } }
  public double Damage                { get { return _damage; } set { _damage = value; } }
  public double Accuracy              { get { return _accuracy; } set { _accuracy = value; } }
  public uint    Flags                 { get { return _flags; } set { _flags = value; } }
  /// <summary>
  /// True if any of the given bits is set, not all of them.
  /// </summary>
  public bool    HasFlag(uint flag)    { return (flag & _flags) != 0; }
  public string  Name                  { get { return _name; } set { _name = value; } }

  static StringBuilder _builder = new StringBuilder();
  /// <summary>
  /// The type is chosen first, then the first matching role in a fixed order. A torpedo with both
  /// ship and sub bits gets the combined name, and a bomb with the anti-sub bit is called a depth
  /// charge.
  /// </summary>
  public string Desc() {
    switch (_type) {
    case LoadValue.XGun:
      if (HasFlag(AntiShip | LandAttack | AntiRadiation))
	return "Gun";
      else if (HasFlag(AntiAir))
	return "Anti-Air Gun";
      else
	return "Gun";
    case LoadValue.XMissile:
      if (HasFlag(AntiAir))
	return "Anti-Air Missile";
      else if (HasFlag(AntiShip))
	return "Anti-Ship Missile";
      else if (HasFlag(AntiSub))
	return "Anti-Sub Missile";
      else if (HasFlag(LandAttack))
	return "Land Attack Missile";
      else if (HasFlag(AntiRadiation))
	return "Anti-Radiation Missile";
      return "Missile";
    case LoadValue.XTorpedo:
      if (HasFlag(AntiShip)) {
	if (HasFlag(AntiSub))
	  return "Anti-Ship/Sub Torpedo";
	return "Anti-Ship Torpedo";
      } else if (HasFlag(AntiSub)) {
	return "Anti-Sub Torpedo";
      }
      return "Torpedo";
    case LoadValue.XBomb:
      if (HasFlag(AntiSub))
	return "Depth Charge";
      return "Bomb";
    }
    return "Unknown";
  }


  /// <summary>
  /// Range, speed, damage and accuracy exist only from version 2; for older files they keep their
  /// prior values, which are zero for a new Load.
  /// </summary>
  public bool Read(TextReader istr, int version)
  {
    if (!Classic.StreamIO.Read(istr, out _id))
      return false;
    int type;
    if (!Classic.StreamIO.Read(istr, out type))
      return false;
    _type = (LoadValue) type;
    if (!Classic.StreamIO.Read(istr, out _capability))
      return false;
    if (version >= 2) {
      if (!Classic.StreamIO.Read(istr, out _range) || !Classic.StreamIO.Read(istr, out _speed) ||
          !Classic.StreamIO.Read(istr, out _damage) || !Classic.StreamIO.Read(istr, out _accuracy))
	return false;
    }
    if (!Classic.StreamIO.Read(istr, out _flags))
      return false;
    // Skips one separator so the name is the rest of the line.
    istr.Read();
    _name = istr.ReadLine();
    return true;
  }

  public bool Write(TextWriter ostr)
  {
    ostr.WriteLine("{0} {1} {2} {3} {4} {5} {6} {7} {8}",
		   _id, (int)_type, _capability, _range, _speed, _damage, _accuracy,
		   _flags, _name);
    return true;
  }

  public static string TypeName(LoadValue type) {
    switch (type) {
    case LoadValue.XGun:    return "Gun";
    case LoadValue.XMissile: return "Missile";
    case LoadValue.XTorpedo: return "Torpedo";
    case LoadValue.XBomb: return "Bomb";
    }
    return "Unknown";
  }

  /// <summary>
  /// Reuses one shared builder that is cleared on each call. Flags 6 give "Anti-Ship/Sub"; flags 13
  /// give "Anti-Air, Anti-Sub, Land Attack".
  /// </summary>
  public static string FlagString(uint flags) {
    _builder.Clear();
    if ((flags & AntiAir) != 0)
      _builder.Append("Anti-Air");
    if ((flags & AntiShip) != 0) {
      if (_builder.Length != 0)
	_builder.Append(", ");
      if ((flags & AntiSub) != 0)
	_builder.Append("Anti-Ship/Sub");
      else
	_builder.Append("Anti-Ship");
    }
    if ((flags & AntiSub) != 0 && (flags & AntiShip) == 0) {
      if (_builder.Length != 0)
	_builder.Append(", ");
      _builder.Append("Anti-Sub");
    }
    if ((flags & LandAttack) != 0) {
      if (_builder.Length != 0)
	_builder.Append(", ");
      _builder.Append("Land Attack");
    }
    if ((flags & AntiRadiation) != 0) {
      if (_builder.Length != 0)
	_builder.Append(", ");
      _builder.Append("Anti-Radiation");
    }
    return _builder.ToString();
    
  }

  // === Static methods ===

  // Return copy of a passed in load
  public static Load CopyLoad(Load load) {
    return new Load(load.Id, load.Type, load.Capability, load.Range, load.Speed, load.Damage, load.Accuracy, load.Flags, load.Name);
  }

  /// <summary>
  /// Linear search returning the first load with the same id, or null.
  /// </summary>
  public static Load FindLoad(string id, List<Load> loads) {
    foreach (var l in loads) {
      if (l.Id == id)
	return l;
    }
    return null;
  }

  // Read and write the whole list
  public static void ReadLoads(List<Load> loads, Classic.FileOpener file_open) {
    using (var istr = file_open("Loads.dat"))
      ReadLoads(istr, loads);
  }
  public static void WriteLoads(List<Load> loads) {
    using (var ostr = new StreamWriter("Loads.dat"))
      WriteLoads(ostr, loads);
  }

  /// <summary>
  /// Stops at the first entry that fails to read, whether at end of input or on a malformed entry,
  /// and still returns true. The failed entry is not added.
  /// </summary>
  public static bool ReadLoads(TextReader istr, List<Load> loads)
  {
    int version;
    if (!Classic.StreamIO.Read(istr, out version) || version > Version)
      return false;
    for (;;) {
      var l = new Load();
      if (!l.Read(istr, version))
	break;
      loads.Add(l);
    }
    return true;
  }

  public static void WriteLoads(TextWriter ostr, List<Load> loads)
  {
    ostr.WriteLine(Version);
    foreach (var l in loads)
      l.Write(ostr);
  }
}
}
