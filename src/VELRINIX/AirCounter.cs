/*
 * Holds the game state of one air unit: its aircraft count, losses, altitude, base, chosen
 * load-out, the weapon counts of that load-out, per-hex mission orders and a takeoff allocation.
 * The aircraft type is reached through _base, and its load-outs drive _count through InitCounts,
 * so _active and _number must be set before the counts are rebuilt. Read accepts older versions by
 * skipping or defaulting fields. Write always emits the full newest layout in the same field
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
public class AirCounter : Counter
{
  int _number;         // Number of air units
  int _losses;         // Number of counter losses (by attrition)
  int _new_losses;     // New losses (will adjust count)
  double _range_used;         // Range used by combat so far
  AltitudeValue _altitude; // Current altitude
  Marker _air_base;    // Where it took off from
  SeaCounter _sea_base; // Which sea unit it took off from (or null)
  int _midx = -1;      // Index into the main base list for the move
  int _sidx = -1;      // Same for special moves, sea based
  int _active;         // Activate load-out

  HexCoor _bhex = new HexCoor(-1, -1); // Sea base hex if _sea_base != null
  List<List<AirMission>> _orders = new List<List<AirMission> >(); // A list per hex along path
  Allocation _alloc = new Allocation(); // Allocation from previous phase each turn

  /// <summary>
  /// With no item the counter starts empty and InitCounts is skipped, because it needs _base to
  /// reach the aircraft type; Read fills both in later.
  /// </summary>
  public AirCounter(BaseItem item = null) : base(item)
  {
    var air_item = (AirUnitItem) item;
    _number = air_item == null ? 0 : air_item.Number;
    _losses = _new_losses = 0;
    _altitude = AltitudeValue.High;
    _active = 0;
    if (item != null)
      InitCounts();
  }

  public int   Active         { get { return _active; } }
  public void  SetActive(int active) { _active = active; InitCounts(); }
  /// <summary>
  /// Scans the load-outs in order and activates the first one holding any carried item that matches
  /// the requested load bits, then rebuilds the counts. A zero request or no match falls back to
  /// load-out 0 and returns false, so callers can tell a real match from the default.
  /// </summary>
  public bool SelectActive(uint load)
  {
    var air = (Aircraft) _base.Base;
    if (load != 0) {
      for (var i = 0; i < air.LoadOuts.Count; ++i) {
        var loadout = air.LoadOuts[i];
        foreach (var c in loadout) {
          var l = c.Loaded;
          if (l.HasFlag(load)) {
            _active = i;
            InitCounts();
            return true;
          }
        }
      }
    }
    _active = 0;
    InitCounts();
    return false;
  }

  public int     Number        { get { return _number; } set { _number = value; } }
  public int     Losses        { get { return _losses; } set { _losses = value; } }
  public int     NewLosses     { get { return _new_losses; } set { _new_losses = value; } }
  public double RangeUsed    { get { return _range_used; } set { _range_used = value; } }
  public AltitudeValue   Altitude      { get { return _altitude; } set { _altitude = value; } }
  public Marker  AirBase       { get { return _air_base; } set { _air_base = value; } }
  public SeaCounter SeaBase    { get { return _sea_base; } set { _sea_base = value; } }
  /// <summary>
  /// The surface flag takes precedence over the stored altitude. Any value outside the six known
  /// altitudes gives "??", which can happen because Read casts a raw integer.
  /// </summary>
  public string  AltitudeName() {
    if (HasFlag(XOnSurface))
      return "SRF";
    switch (_altitude) {
    case AltitudeValue.VLow:  return "VLow";
    case AltitudeValue.Low:   return "Low";
    case AltitudeValue.LMed:  return "LMed";
    case AltitudeValue.HMed:  return "HMed";
    case AltitudeValue.High:  return "High";
    case AltitudeValue.VHigh: return "VHigh";
    }
    return "??";
  }
  public List<List<AirMission> > Orders { get { return _orders; } set { _orders = value; } }
  public int  Midx             { get { return _midx; } set { _midx = value; } }
  public int  Sidx             { get { return _sidx; } set { _sidx = value; } }
  public HexCoor Bhex           { get { return _bhex; } set { _bhex = value; } }
  public Allocation Alloc       { get { return _alloc; } set { _alloc = value; } }
  /// <summary>
  /// A takeoff index at or beyond the allocation's dimension counts as nothing allocated rather
  /// than failing.
  /// </summary>
  public int Allocated(int takeoff) {
    return takeoff < _alloc.Dim ? _alloc.Alloc[takeoff] : 0;
  }

  public override bool HasRadar() { return !HasFlag(XOnSurface); }

  /// <summary>
  /// Checks only the active load-out. It is true if any item there carries any attack bit, even
  /// when none of that item remains, unlike HasLoad.
  /// </summary>
  public bool HasAttackLoad() {
    var craft = (Aircraft) _base.Base;
    if (craft.LoadOuts.Count > 0) {
      var loadout = craft.LoadOuts[_active];
      foreach (var c in loadout) {
        var load = c.Loaded;
        if (load.HasFlag(Load.AttackFlags))
          return true;
      }
    }
    return false;
  }
  /// <summary>
  /// Unlike HasAttackLoad, this ignores items whose remaining count is zero. It walks _count, so it
  /// relies on _count having been built from the active load-out.
  /// </summary>
  public bool HasLoad(uint load) {
    var craft = (Aircraft) _base.Base;
    for (var i = 0; i < _count.Length; ++i) {
      var l = craft.LoadOuts[_active][i].Loaded;
      if (_count[i] > 0 && l.HasFlag(load))
        return true;
    }
    return false;
  }
  public override void ToSunk() { base.ToSunk(); _orders.Clear(); }
  /// <summary>
  /// Each count is the per-aircraft number times the unit size; for example, 3 aircraft with a
  /// load-out item of Number 2 give 6. An aircraft type with no load-outs gets an empty array.
  /// </summary>
  public void InitCounts() {
    var craft = (Aircraft) _base.Base;
    if (craft.LoadOuts.Count > 0) {
      var loadout = craft.LoadOuts[_active];
      _count = new int[loadout.Count];
      for (var i = 0; i < loadout.Count; ++i)
        _count[i] = loadout[i].Number * _number;
    } else {
      _count = new int[0];
    }
  }

  /// <summary>
  /// Before version 4 only the default load-out applies. From version 4 on, the stored active index
  /// and dimension are read, the counts are reset to that load-out's defaults, and then they are
  /// overwritten by the stored values.
  /// </summary>
  bool ReadCounts(TextReader istr, int version)
  {
    _active = 0;
    if (version >= 4) {
      int dim;
      if (!Classic.StreamIO.Read(istr, out _active) || !Classic.StreamIO.Read(istr, out dim))
        return false;
      InitCounts();
      // Only the overlap of the stored dimension and the load-out size is kept. With 2 load-out
      // items and dim 3, two values are stored and the third is read and dropped; with dim 1, the
      // second item keeps its default.
      for (var i = 0; i < dim && i < _count.Length; ++i)
        if (!Classic.StreamIO.Read(istr, out _count[i]))
          return false;
      for (var i = _count.Length; i < dim; ++i) {
        int t; // Save to dummy if more than we've got
        if (!Classic.StreamIO.Read(istr, out t))
          return false;
      }
    } else {
      InitCounts();
    }
    return true;
  }

  bool ReadMissions(TextReader istr, int version)
  {
    // Before version 3 a single mission was stored; it is read only to advance the stream and is
    // then discarded, leaving no orders.
    if (version < 3) {
      var m = new SeaMission(); // Dummy
      if (!m.Read(istr, version))
        return false;
    } else {
      if (!_starting.Read(istr))
        return false;
      _orders.Clear();
      int n;
      if (!Classic.StreamIO.Read(istr, out n))
        return false;
      while (n-- > 0) {
        int ndim;
        if (!Classic.StreamIO.Read(istr, out ndim))
          return false;
        // A negative per-hex count adds no list, so _orders can end up shorter than n.
        if (ndim >= 0) {
          var loadouts = new List<AirMission>();
          while (ndim-- > 0) {
            var m = new AirMission();
            if (!m.Read(istr, version))
              return false;
            loadouts.Add(m);
          }
          _orders.Add(loadouts);
        }
      }
    }
    return true;
  }

  bool ReadAllocation(TextReader istr, int version)
  {
    // Flights store no allocation, so this must skip exactly when WriteAllocation does, or the
    // data that follows is misaligned.
    if (HasFlag(XIsFlight)) {
      return true;
    }
    if (!_alloc.Read(istr)) {
      return false;
    }
    return true;
  }

  bool WriteCounts(TextWriter ostr)
  {
    ostr.Write(" {0} {1}", _active, _count.Length);
    for (var i = 0; i < _count.Length; ++i)
      ostr.Write(" {0}", _count[i]);
    return true;
  }

  bool WriteMissions(TextWriter ostr)
  {
    ostr.Write(' ');
    _starting.Write(ostr);
    ostr.WriteLine(" {0}", _orders.Count);
    foreach (var l in _orders) {
      ostr.Write("    {0}", l.Count);
      foreach (var m in l) {
        ostr.Write(' ');
        m.Write(ostr);
      }
      ostr.WriteLine();
    }
    return true;
  }

  bool WriteAllocation(TextWriter ostr) {
    if (HasFlag(XIsFlight)) {
      return true;
    }
    ostr.Write("    ");
    if (!_alloc.Write(ostr)) {
      return false;
    }
    ostr.WriteLine();
    return true;
  }

  // Return the number of unit assigned to the mission takeoff which defaults to 0
  public static int Assigned(AirCounter counter, int takeoff = 0)
  {
    var assigned = 0;
    foreach (var l in counter.Orders) {
      // Only the first mission of each per-hex list is considered.
      if (l.Count > 0) {
        var m = l[0];
        // For takeoff 2, a perpetual mission from takeoff 1 with Number 4 adds 4, but a
        // non-perpetual one from takeoff 1 adds nothing.
        if (m.Takeoff == takeoff || (m.HasFlag(Mission.XPerpetual) && m.Takeoff <= takeoff))
          assigned += m.Number;
      }
    }
    return assigned;
  }

  /// <summary>
  /// Fields are read in the order Write emits them, with version gates: losses from version 5, move
  /// indexes and base hex from 6, range used from 11, counts from 4, orders from 3 and allocation
  /// from 12. Skipped fields keep their current values. A failed read returns false and leaves the
  /// counter partly filled.
  /// </summary>
  public override bool Read(TextReader istr, OB oob, int version)
  {
    _orders.Clear();
    int idx;
    if (!Classic.StreamIO.Read(istr, out idx))
      return false;
    if ((_base = oob.FromIndex(idx)) == null || !_base.IsAirUnit())
      return false;
    if (!Classic.StreamIO.Read(istr, out _flags) || !Classic.StreamIO.Read(istr, out _friction) ||
        !Classic.StreamIO.Read(istr, out _detection) || !Classic.StreamIO.Read(istr, out _number))
      return false;
    _ts_detection = _detection; // Reasonable default
    if (version >= 5 && !Classic.StreamIO.Read(istr, out _losses))
      return false;
    int alt;
    if (!Classic.StreamIO.Read(istr, out alt))
      return false;
    _altitude = (AltitudeValue) alt;
    if (version >= 11 && !Classic.StreamIO.Read(istr, out _range_used))
      return false;
    if (version >= 6) {
      if (!Classic.StreamIO.Read(istr, out _midx) || !Classic.StreamIO.Read(istr, out _sidx))
        return false;
      if (!_bhex.Read(istr))
        return false;
    }
    if (!ReadCounts(istr, version))
      return false;
    if (!ReadMissions(istr, version))
      return false;
    if (version >= 12 && !ReadAllocation(istr, version))
      return false;
    return true;
  }

  /// <summary>
  /// Always writes every field, so the output lines up only when it is read back with version 12 or
  /// later.
  /// </summary>
  public override bool Write(TextWriter ostr)
  {
    ostr.Write("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9} ",
	       _base.Index, _flags, _friction, _detection, _number,
	       _losses, (int)_altitude, _range_used, _midx, _sidx);
    _bhex.Write(ostr);
    WriteCounts(ostr);
    WriteMissions(ostr);
    WriteAllocation(ostr);
    return true;
  }
}
}
