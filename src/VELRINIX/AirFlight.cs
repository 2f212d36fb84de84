using System;

namespace VELRINIX
{
  /// <summary>
  /// A flight type. Code is matched against orders and the patrol code, and Name labels its button
  /// in the mission dialog.
  /// </summary>
  public class AirFlight
  {
    public AirFlight(string code = "", string name = "")
    {
      _code = code;
      _name = name;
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

    private string _code;
    private string _name;
  }
}
