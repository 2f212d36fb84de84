/*
 * Holds one altitude option: a code, a name, a fuel factor and a list of default strings.
 */
using System.Collections.Generic;
using Classic;

namespace VELRINIX
{
  public class Altitude
  {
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

    public double Fuel
    {
      get { return _fuel; }
      set { _fuel = value; }
    }

    public List<string> Default
    {
      get { return _default; }
      set { _default = value; }
    }

    // Internal...
    private string _code = "";
    private string _name = "";
    /// <summary>
    /// Fuel starts at 1.0, while the code and name start empty.
    /// </summary>
    private double _fuel = 1.0;
    private List<string> _default = new List<string>();
  }
}
