/*
 * Pairs an attacking air counter and its hex with a target counter and its hex, plus an order
 * string that starts empty.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;

namespace VELRINIX {
    public class Intercept
    {
        public AirCounter Source;
        public HexCoor From;
        public Counter Target;
        public HexCoor To;
        public string Order;
        // Default construction
        public Intercept() {
            Order = "";
        }
    }
}
