/*
 * Describes one air tasking: a code, a load value, a name, a description and a list of capability
 * strings. HasCapability searches that list for one entry.
 */
using System;
using System.Collections.Generic;
using Classic;
namespace VELRINIX
{
  public class AirTasking
  {
    //
    // Ctor/Dtor...
    //
    public AirTasking(string code = "", UInt32 load = 0, string name = "", string desc = "")
    {
      _code = code;
      _load = load;
      _name = name;
      _desc = desc;
    }

    public string Code
    {
      get { return _code; }
      set { _code = value; }
    }

    public UInt32 Load
    {
      get { return _load; }
      set { _load = value; }
    }

    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public string Desc
    {
      get { return _desc; }
      set { _desc = value; }
    }

    public List<string> Capability
    {
      get { return _capability; }
      set { _capability = value; }
    }

    /// <summary>
    /// Compares each entry with an exact, case-sensitive string match. An empty list gives false,
    /// and duplicate entries change nothing.
    /// </summary>
    public bool HasCapability(string type)
    {
      foreach( var c in _capability )
      {
        if( c == type )
          return true;
      }
      return false;
    }

    //
    // Internal...
    //
    private string _code;
    private string _name;
    private string _desc;
    private UInt32 _load;
    /// <summary>
    /// Starts as an empty list, so HasCapability can iterate without a null check.
    /// </summary>
    private List<string> _capability = new List<string>();
  }
}
