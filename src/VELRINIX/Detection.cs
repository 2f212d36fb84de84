/*
 * Holds one detection level: a code, a display name and three flags that say whether the unit, the
 * side and the group are shown. The constructor defaults to code DL0, name Unknown and all three
 * flags false, so an instance built with no arguments shows none of the three.
 */
using Classic;

namespace VELRINIX
{
    public class Detection
    {
      public Detection(
        string code = "DL0",
        string name = "Unknown",
        bool show_unit = false,
        bool show_side = false,
        bool show_group = false)
      {
        _code = code;
        _name = name;
        _show_unit = show_unit;
        _show_side = show_side;
        _show_group = show_group;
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

      public bool ShowUnit
      {
        get { return _show_unit; }
        set { _show_unit = value; }
      }

      public bool ShowSide
      {
        get { return _show_side; }
        set { _show_side = value; }
      }

      public bool ShowGroup
      {
        get { return _show_group; }
        set { _show_group = value; }
      }

      // Internal...
      private string _code;
      private string _name;
      private bool _show_unit;
      private bool _show_side;
      private bool _show_group;
    }
}
