/*
 * Describes an aircraft type: its shared craft fields, cruise and range, and a list of load-outs,
 * each a list of carried weapons resolved against the global load table. Read and Write share one
 * text layout. The header line ends with the name, followed by one indented line per load-out.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
public class Aircraft : Craft
{
  int _cruise;
  int _range;
  List<List<Carried> > _load_outs = new List<List<Carried> >();
  public Aircraft() { _type = CraftValue.XAircraft; }
  public Aircraft(Aircraft aircraft)
  {
    _type = CraftValue.XAircraft;
    _id = aircraft.Id;
    _notation = aircraft.Notation;
    _capability = aircraft.Capability;
    _signature = aircraft.Signature;
    _cruise = aircraft.Cruise;
    _range = aircraft.Range;
    _name = aircraft.Name;
  }

  public int Cruise       { get { return _cruise; } set { _cruise = value; } }
  public int Range        { get { return _range; } set { _range = value; } }
  public List<List<Carried> > LoadOuts { get { return _load_outs; } set { _load_outs = value; } }

  /// <summary>
  /// A zero request always matches. Otherwise every item of every load-out is searched, not just
  /// one load-out.
  /// </summary>
  public bool HasLoad(uint load) {
    if (load == 0)
      return true;
    foreach (var loadout in _load_outs) {
      foreach (var c in loadout) {
        var l = c.Loaded;
        if (l.HasFlag(load))
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Cruise and range default to 0 before version 2, and there are no load-outs before version 4.
  /// </summary>
  public override bool Read(TextReader istr, List<Load> loads, int version)
  {
    if (!Classic.StreamIO.Read(istr, out _id) || !Classic.StreamIO.Read(istr, out _notation) ||
        !Classic.StreamIO.Read(istr, out _capability) || !Classic.StreamIO.Read(istr, out _signature))
      return false;
    _cruise = 0;
    _range = 0;
    if (version >= 2) {
      if (!Classic.StreamIO.Read(istr, out _cruise) || !Classic.StreamIO.Read(istr, out _range))
	return false;
    }
    _load_outs.Clear();
    int n = 0;
    if (version >= 4 && !Classic.StreamIO.Read(istr, out n))
      return false;
    // Consumes the single separator before the name, which then takes the rest of the line and may
    // contain spaces; this is why the name is written last.
    istr.Read();
    _name = istr.ReadLine(); // Name
    while (n-- > 0) {
      var loadout = new List<Carried>();
      int c;
      if (!Classic.StreamIO.Read(istr, out c))
	return false;
      while (c-- > 0) {
	var l = new Carried(0, null);
	if (!l.Read(istr, loads))
	  return false;
	loadout.Add(l);
      }
      _load_outs.Add(loadout);
    }
    return true;
  }

  /// <summary>
  /// Each load-out goes on its own indented line: its item count, then each carried item as
  /// Carried.Write formats it.
  /// </summary>
  public override bool Write(TextWriter ostr)
  {
    ostr.WriteLine("{0} {1} {2} {3} {4} {5} {6} {7}",
		   _id, _notation, _capability, _signature, _cruise, _range,
		   _load_outs.Count, _name);
    foreach (var loadout in _load_outs) {
      ostr.Write("    ");
      ostr.Write(loadout.Count);
      foreach (var l in loadout)
	l.Write(ostr);
      ostr.WriteLine();
    }
    return true;
  }
}
}
