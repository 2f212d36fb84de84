/*
 * Fixed replenishment figures: group "RG", speed 16, fuel 6 and 2 ships. They can be read but not
 * changed.
 */
namespace VELRINIX
{
    // Replenishment data
    public class Replenishment
    {
        // Data members
        private string _group = "RG";
        private int _speed = 16;
        private int _fuel = 6;
        private int _ships = 2;
        // Accessors
        public string Group { get { return _group; } }
        public int Speed { get { return _speed; } }
        public int Fuel { get { return _fuel; } }
        public int Ships { get { return _ships; } }
    }
}
