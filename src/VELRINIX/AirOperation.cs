/*
 * Holds one planned air operation: its side, start and target hexes, mission number, radius, risk
 * level, takeoff offset, a list of Package entries and a flag word. The static tables are parallel
 * arrays indexed by the mission number in _operation. They give each mission's display name, its
 * allowed aircraft type codes, its load value and the mission numbers it may take as packages.
 * Read and Write use a space-separated text form; Read accepts older layouts by version, and each
 * Package reads and writes its own part in list order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Classic;
namespace VELRINIX
{
  public class AirOperation
  {
    /// <summary>
    /// The dialog gives its radio buttons these indices as ids, so the order here defines the
    /// mission numbers 0 to 7.
    /// </summary>
    public static string[] Name = {
      "Ground Strike",
      "Defensive Counter Air (DCA)",
      "Offensive Counter Air (OCA)",
      "Anti-Submarine (ASW)",
      "Anti-Surface (ASuW)",
      "Electronic Attack (EA)",
      "Airborne Early Warning (AEW)",
      "Suppression Enemy Air Defense (SEAD)"
    };
    /// <summary>
    /// For example, index 3 allows only "ASW" and "SH".
    /// </summary>
    public static string[][] AircraftType =  {
       new string[] { "F", "FA", "A", "AV", "AH", "B", "MQ" },
       new string[] { "F", "FA", "A", "AV", "MQ" },
       new string[] { "F", "FA", "A", "AV", "MQ" },
       new string[] { "ASW", "SH" },
       new string[] { "F", "FA", "A", "AV", "AH", "B", "SH", "MQ" },
       new string[] { "EA" },
       new string[] { "AEW" },
       new string[] { "F", "FA", "A", "AV", "AH", "B", "MQ"  }
    };
    /// <summary>
    /// Indices 5 and 6 (EA and AEW in Name) carry 0.
    /// </summary>
    public static uint[] Load = {
      VELRINIX.Load.LandAttack, VELRINIX.Load.AntiAir, VELRINIX.Load.AntiAir, VELRINIX.Load.AntiSub,
      VELRINIX.Load.AntiShip, 0, 0, VELRINIX.Load.AntiRadiation
    };
    /// <summary>
    /// A ground strike (0) may take missions 2, 5 and 7, which are OCA, EA and SEAD by Name. DCA
    /// and OCA take none, and every other mission takes 1.
    /// </summary>
    public static int[][] Package = {
      new int[] { 2, 5, 7 },
      new int[] {},
      new int[] {},
      new int[] { 1 },
      new int[] { 1 },
      new int[] { 1 },
      new int[] { 1 },
      new int[] { 1 }
    };
    /// <summary>
    /// Matches the length of each of the four tables above.
    /// </summary>
    public const int NumOperations = 8;
    /// <summary>
    /// Distinct bits, so several can be set at once in _flags.
    /// </summary>
    public const uint ReturnToBase = 1;
    public const uint HasBeenAttacked = 2;
    public const uint XWasIntercepted = 4;
    public const int XNoRisk = 0, XSomeRisk = 1, XMostRisk = 2;
    SideValue _side;
    HexCoor _from;
    HexCoor _to;
    int _operation;
    int _radius;
    int _risk;
    int _takeoff;
    List<Package> _packages;
    uint _flags;
    public AirOperation()      { _side = SideValue.XNoSide;
                                  _from = new HexCoor(-1,-1);
                                  _to = new HexCoor(-1,-1);
                                  _operation = 0;
                                  _radius = 3;
                                  _risk = 1;
                                  _takeoff = 0;
                                  _packages = new List<Package>(); }
    /// <summary>
    /// from and to are copied into new HexCoor objects, but the packages list is stored as given,
    /// so the caller's later changes to it show here; flags start at 0.
    /// </summary>
    public AirOperation(SideValue side, HexCoor from,
                        HexCoor to, int operation, int radius,
                        int risk, int takeoff, List<Package> packages)
      {_side = side;
       _from = new HexCoor(from);
       _to = new HexCoor(to);
       _operation = operation;
       _radius = radius;
       _risk = risk;
       _takeoff = takeoff;
       _packages = packages; }
    public SideValue Side {
      get { return _side; }
      set { _side = value; }
    }
    public HexCoor From {
      get { return _from; }
      set { _from = value; }
    }
    public HexCoor To {
      get { return _to; }
      set { _to = value; }
    }
    public int Operation {
      get { return _operation; }
      set { _operation = value; }
    }
    public int Radius {
      get { return _radius; }
      set { _radius = value; }
    }
    public int Risk {
      get { return _risk; }
      set { _risk = value; }
    }
    public int Takeoff {
      get { return _takeoff; }
      set { _takeoff = value; }
    }
    public List<Package> Packages {
      get { return _packages; }
      set { _packages = value; }
    }
    public uint Flags {
      get { return _flags; }
      set { _flags = value; }
    }
    public bool HasFlag(uint flag) { return (flag & _flags) != 0; }
    public void AddFlag(uint flag) { _flags |= flag; }
    public void DelFlag(uint flag) { _flags &= ~flag; }
    /// <summary>
    /// Compares every field except Flags. Packages must match in count and in order by
    /// Package.SameAs, which ignores the flight; operation must not be null.
    /// </summary>
    public bool SameAs(AirOperation operation) {
      if (_side != operation.Side)           return false;
      if (!_from.Equals(operation.From))     return false;
      if (!_to.Equals(operation.To))         return false;
      if (_operation != operation.Operation) return false;
      if (_radius != operation.Radius)       return false;
      if (_risk != operation.Risk)           return false;
      if (_takeoff != operation.Takeoff)     return false;

      if (_packages.Count != operation.Packages.Count) return false;
      for (int z = 0; z < _packages.Count; z++) {
        Package package = _packages[z];
        if (!package.SameAs(operation.Packages[z])) return false;
      }

      return true;
    }
    /// <summary>
    /// Returns the first DCA or OCA package with a nonzero Number, or null; the next two methods do
    /// the same for EA and SEAD.
    /// </summary>
    public Package HasAirSuperiority() {
      foreach (Package package in _packages) {
        if (package.IsAirSuperiority())
          return package;
      }
      return null;
    }
    public Package HasElectronicAttack() {
      foreach (Package package in _packages) {
        if (package.IsElectronicAttack())
          return package;
      }
      return null;
    }
    public Package HasSEAD() {
      foreach (Package package in _packages) {
        if (package.IsSEAD())
          return package;
      }
      return null;
    }
    /// <summary>
    /// Field order is side, from, to, operation, then radius and risk from version 15, takeoff,
    /// flags from version 16, a package count, and that many packages. On false, whatever was read
    /// so far stays set.
    /// </summary>
    public bool Read(TextReader istr, OB oob, int version) {
      _packages.Clear();
      int side;
      int numPackages;
      if (!StreamIO.Read(istr, out side) ||
          !_from.Read(istr) ||
          !_to.Read(istr) ||
          !StreamIO.Read(istr, out _operation))
        return false;
      // Before version 15 these keep their prior values, such as 3 and 1 from the default
      // constructor.
      if (version >= 15) {
        if (!StreamIO.Read(istr, out _radius) ||
            !StreamIO.Read(istr, out _risk))
          return false;
      }
      if (!StreamIO.Read(istr, out _takeoff))
        return false;
      // Reset so data older than version 16 yields no flags.
      _flags = 0;
      if (version >= 16 && !StreamIO.Read(istr, out _flags))
        return false;
      _side = (SideValue) side;

      if (!StreamIO.Read(istr, out numPackages)) return false;
      while (numPackages-- > 0) {
        Package package = new Package(0, 0, 0, null);
        if (!package.Read(istr, oob, version)) return false;
        _packages.Add(package);
      }

      return true;
    }
    /// <summary>
    /// Always emits radius, risk and flags, so the output follows the layout Read expects for
    /// version 16 and later.
    /// </summary>
    public bool Write(TextWriter ostr) {
      ostr.Write((int) _side); ostr.Write(' ');
      _from.Write(ostr); ostr.Write(' ');
      _to.Write(ostr); ostr.Write(' ');
      ostr.Write(_operation); ostr.Write(' ');
      ostr.Write(_radius); ostr.Write(' ');
      ostr.Write(_risk); ostr.Write(' ');
      ostr.Write(_takeoff); ostr.Write(' ');
      ostr.Write(_flags); ostr.Write(' ');

      ostr.Write(_packages.Count);
      foreach (Package package in _packages) {
        ostr.Write(' ');
        package.Write(ostr);
      }

      return true;
    }
  }
}
