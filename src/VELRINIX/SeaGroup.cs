/*
 * Holds a named group with hull strings and lists of the maneuvers and operations it has, and
 * looks those up by code.
 */
using System.Collections.Generic;
using Classic;

namespace VELRINIX
{
  public class SeaGroup
  {
    public SeaGroup(string name = "")
    {
      _name = name;
    }

    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public List<string> Hull
    {
      get { return _hull; }
      set { _hull = value; }
    }

    public List<SeaManeuver> Maneuver
    {
      get { return _maneuver; }
      set { _maneuver = value; }
    }

    public List<SeaOperations> Operations
    {
      get { return _operations; }
      set { _operations = value; }
    }

    /// <summary>
    /// Linear search that returns the first maneuver whose Code equals code exactly, or null when
    /// none matches. Duplicates after the first are never returned.
    /// </summary>
    public SeaManeuver ToManeuver(string code)
    {
      foreach( var maneuver in _maneuver )
      {
        if( maneuver.Code == code )
          return maneuver;
      }
      return null;
    }

    /// <summary>
    /// Same lookup over the operations list, and it also returns null when no code matches.
    /// </summary>
    public SeaOperations ToOperations(string code)
    {
      foreach( var operation in _operations )
      {
        if( operation.Code == code )
          return operation;
      }
      return null;
    }

    //
    // Internal...
    //
    private string _name;
    private List<string> _hull = new List<string>();
    private List<SeaManeuver> _maneuver = new List<SeaManeuver>();
    private List<SeaOperations> _operations = new List<SeaOperations>();
  }
}
