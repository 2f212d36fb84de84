/*
 * Holds the game state of one sea unit: damage, fuel used, remaining counts of each carried load,
 * and an ordered list of missions. Counts start from the seacraft type's load numbers. Read and
 * Write keep the counts on the same text line as the mission count, with each mission on its own
 * indented line after it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
public class SeaCounter : Counter
{
  int     _fuel_used;
  double _damage;
  List<SeaMission> _orders = new List<SeaMission>(); // In order
  public SeaCounter(BaseItem item = null) : base(item)
  {
    _fuel_used = 0;
    _damage = 0;
    if (item != null) {
      var sea = (Seacraft) item.Base;
      _count = new int[sea.Loads.Count];
      for (var i = 0; i < _count.Length; ++i)
	_count[i] = sea.Loads[i].Number;
    }
  }

  public int     FuelUsed      { get { return _fuel_used; } set { _fuel_used = value; } }
  public double  Damage        { get { return _damage; } set { _damage = value; } }
  public List<SeaMission> Orders { get { return _orders; } set { _orders = value; } }

  /// <summary>
  /// Surface craft, and undersea craft while surfaced, have radar, but not while in port.
  /// </summary>
  public override bool HasRadar() {
    var craft = _base.Base;
    return (craft.IsUndersea() == false || HasFlag(XOnSurface)) &&
      !HasFlag(XInPort);
  }
  public bool          HasFuel() {
    var sea = (Seacraft) _base.Base;
    // A maximum fuel of zero means fuel is never exhausted.
    if (sea.MaxFuel == 0)
      return true;
    return _fuel_used < sea.MaxFuel;
  }
  public override void  ToSunk() { base.ToSunk(); _orders.Clear(); }
  public override void  ToSinking() { base.ToSinking(); _orders.Clear(); }

  /// <summary>
  /// Reads the rest of the current line and takes values starting from the second element of the
  /// split. Missing values default to the type's load numbers and extra ones are ignored; with 3
  /// loads and one stored value, loads 2 and 3 get their defaults.
  /// </summary>
  bool ReadCounts(TextReader istr)
  {
    _count = new int[((Seacraft) _base.Base).Loads.Count];
    var line = istr.ReadLine();
    int i = 0;
    if (line.Length > 0) {
      var counts = line.Split();
      while (i < _count.Length && (i+1) < counts.Length) {
	_count[i] = Int32.Parse(counts[i+1]);
	++i;
      }
    }
    while (i < _count.Length) {
      _count[i] = ((Seacraft) _base.Base).Loads[i].Number;
      ++i;
    }
    return true;
  }

  public override bool Read(TextReader istr, OB oob, int version)
  {
    _orders.Clear();
    int idx;
    if (!Classic.StreamIO.Read(istr, out idx))
      return false;
    if ((_base = oob.FromIndex(idx)) == null || !_base.IsSeaUnit())
      return false;
    if (!Classic.StreamIO.Read(istr, out _flags) || !Classic.StreamIO.Read(istr, out _damage) ||
	!Classic.StreamIO.Read(istr, out _friction) || !Classic.StreamIO.Read(istr, out _detection) ||
	!Classic.StreamIO.Read(istr, out _fuel_used))
      return false;
    _ts_detection = _detection; // Reasonable default. Reset later.
    int n = 0;
    // Older files hold one count and one mission that are read only to advance the stream. n stays
    // 0, so no orders are loaded.
    if (version < 3) { // Read a single +Sea+Mission
      int dummy;
      if (!Classic.StreamIO.Read(istr, out dummy))
	return false;
      var m = new SeaMission();
      if (!m.Read(istr, version))
	return false;
    } else {
      if (!_starting.Read(istr))
	return false;
      if (!Classic.StreamIO.Read(istr, out n))
	return false;
    }
    if (!ReadCounts(istr))
      return false;
    while (n-- > 0) {
      var m = new SeaMission();
      if (!m.Read(istr, version))
	return false;
      _orders.Add(m);
    }
    return true;
  }

  public override bool Write(TextWriter ostr)
  {
    ostr.Write("{0} {1} {2} {3} {4} {5} ",
	       _base.Index, _flags, _damage, _friction, _detection, _fuel_used);
    _starting.Write(ostr);
    ostr.Write(" {0}", _orders.Count);
    for (var i = 0; i < _count.Length; ++i)
      ostr.Write(" {0}", _count[i]);
    ostr.WriteLine();
    foreach (var m in _orders) {
      ostr.Write("    ");
      m.Write(ostr);
      ostr.WriteLine();
    }
    return true;
  }
}
}
