/*
 * Describes one hit as a loss amount with a detail text, in two forms: CounterHit for a counter
 * and MarkerHit for a marker. Callers test IsCounterHit or IsMarkerHit before casting to reach
 * Target. The base Where is null. CounterHit returns the hex given at construction, while
 * MarkerHit reads the marker's Coor on each access, so it follows the marker if the marker moves.
 */
using Android.Content;
using Android.Content.Res;

namespace VELRINIX
{
    public abstract class Hit
    {
        // Data members
        protected double _loss;
        protected string _detail;
        // Accessors
        public double Loss { get { return _loss; } }
        public string Detail { get { return _detail; } }
        public virtual HexCoor Where { get { return null; } }
        // Tests
        public virtual bool IsCounterHit { get { return false; } }
        public virtual bool IsMarkerHit { get { return false; } }
    }
    public class CounterHit : Hit
    {
        // Data members
        private Counter _target;
        private HexCoor _where;
        // Construction and destruction
        public CounterHit(Counter target, HexCoor where, double loss, string detail)
        {
            _target = target;
            _where = where;
            _loss = loss;
            _detail = detail;
        }
        // Accessors
        public Counter Target { get { return _target; } }
        public override HexCoor Where { get { return _where; } }
        // Tests
        public override bool IsCounterHit { get { return true; } }
    }
    public class MarkerHit : Hit
    {
        // Data members
        private Marker _target;
        // Construction and destruction
        public MarkerHit(Marker target, double loss, string detail)
        {
            _target = target;
            _loss = loss;
            _detail = detail;
        }
        // Accessors
        public Marker Target { get { return _target; } }
        public override HexCoor Where { get { return _target.Coor; } }
        // Tests
        public override bool IsMarkerHit { get { return true; } }
    }
}
