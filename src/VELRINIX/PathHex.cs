/*
 * A hex coordinate carrying a distance and a link to the previous PathHex. Following Previous back
 * until null retraces a chain of hexes. The default instance sits at (-1, -1) with distance 0.
 */
namespace VELRINIX
{
    public class PathHex : HexCoor
    {
        // Data members
        private int _distance;
        private PathHex _previous;
        // Construction and destruction
        public PathHex() : base(-1, -1) {
            _distance = 0;
            _previous = null;
        }
        public PathHex(HexCoor hex, int distance, PathHex previous) : base(-1, -1)
        {
            Set(hex.X, hex.Y);
            _distance = distance;
            _previous = previous;
        }
        // Accessors
        public int Distance { get { return _distance; } }
        public PathHex Previous { get { return _previous; } }
    }
}
