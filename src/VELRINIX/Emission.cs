/*
 * Plain data record for an emission setting: a code, a display name and two switches, active and
 * radar. Built with no arguments it has code "N" and name "None" with both switches off, and every
 * field can be changed through its property.
 */
namespace VELRINIX {
    public class Emission {
        // Data members
        private string _code;
        private string _name;
        private bool _active;
        private bool _radar;
        // Construction and destruction
        public Emission(string code = "N", string name = "None", bool active = false, bool radar = false) {
            _code = code;
            _name = name;
            _active = active;
            _radar = radar;
        }
        // Properties
        public string Code {
            get { return _code; }
            set { _code = value; }
        }
        public string Name {
            get { return _name; }
            set { _name = value; }
        }
        public bool Active {
            get { return _active; }
            set { _active = value; }
        }
        public bool Radar {
            get { return _radar; }
            set { _radar = value; }
        }
    }
}
