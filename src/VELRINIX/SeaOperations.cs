using System;

namespace VELRINIX
{
  /// <summary>
  /// Every property reads and writes its field with no check; Load is unsigned, so it never goes
  /// below zero.
  /// </summary>
  public class SeaOperations
  {
    public SeaOperations(string code = "", UInt32 load = 0, string name = "")
    {
      _code = code;
      _load = load;
      _name = name;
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

    private string _code;
    private UInt32 _load;
    private string _name;
  }
}
