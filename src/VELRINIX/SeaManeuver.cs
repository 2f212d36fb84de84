using System;

namespace VELRINIX
{
  /// <summary>
  /// Plain data for one maneuver choice. The mission dialog matches Code against
  /// SeaMission.Maneuver and scales speed steps by Cost.
  /// </summary>
  public class SeaManeuver
  {
    public SeaManeuver(string code = "", string name = "", double cost = 0)
    {
      _code = code;
      _name = name;
      _cost = cost;
    }

    public string Code
    {
      get { return _code; }
      set { _code = value; }
    }

    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    public double Cost
    {
      get { return _cost; }
      set { _cost = value; }
    }

    private string _code;
    private string _name;
    private double _cost;
  }
}
