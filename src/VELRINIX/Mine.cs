/*
 * Abstract base that holds a force and a strength value and reads and writes them as text.
 */
using System;
using System.IO;
using Classic;

namespace VELRINIX
{
  /// <summary>
  /// Mine for features on the map.
  /// </summary>
  public abstract class Mine
  {
    public Mine(int force = 0, int strength = 0)
    {
      _force = force;
      _strength = strength;
    }
    
    public Int32 Force
    {
      get { return _force; }
      set { _force = value; }
    }

    public Int32 Strength
    {
      get { return _strength; }
      set { _strength = value; }
    }

    /// <summary>
    /// Reads force and then strength, the order Write emits. On failure it returns false and keeps
    /// whatever was read so far.
    /// </summary>
    public bool Read(TextReader istr)
    {
      if
      (
        !StreamIO.Read(istr, out _force) ||
        !StreamIO.Read(istr, out _strength)
      )
      {
        return false;
      }
      return true;
    }

    public bool Write(TextWriter ostr)
    {
      // No leading or trailing separator is written, so callers must add the spaces around it.
      ostr.Write("{0} {1}", _force, _strength);
      return true;
    }

    //
    // Internal...
    //
    private Int32 _force;
    private Int32 _strength;
  }
}
