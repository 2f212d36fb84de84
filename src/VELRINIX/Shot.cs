/*
 * Records one missile shot: a sequence number, the Load fired, start and end hexes, a start value
 * and a target, with a target index Tidx that defaults to -1. It is saved as the text "number
 * loadIndex from to started tidx", with the missile stored as its position in the loads list, so
 * Read must be given the same list in the same order. The target object itself is never written:
 * Read sets it to null and keeps only Tidx, so callers resolve the target from that index.
 */
using System;
using System.IO;                        
using System.Collections.Generic;

namespace VELRINIX
{
    public class Shot
    {
        // Data members
        private int _number;
        private Load _missile;
        private HexCoor _from;
        private HexCoor _to;
        private int _started;
        private Counter _target;
        private int _tidx = -1;
        // Construction and destruction
        public Shot()
        {
            _number = 0;
            // The default shot uses a gun Load coded "X" with all values zero.
            _missile = new Load("X", LoadValue.XGun, 0, 0, 0, 0, 0, 0, "");
            _from = new HexCoor(-1, -1);
            _to = new HexCoor(-1, -1);
            _started = 0;
            _target = null;
        }
        public Shot(int number, Load missile, HexCoor from, HexCoor to, int started)
        {
            _number = number;
            _missile = missile;
            _from = from;
            _to = to;
            _started = started;
            _target = null;
        }
        public Shot(int number, Load missile, HexCoor from, HexCoor to, int started, Counter target)
        {
            _number = number;
            _missile = missile;
            _from = from;
            _to = to;
            _started = started;
            _target = target;
        }
        // Accessors
        public int Number
        {
            get { return _number; } 
            set { _number = value; }
        }
        public Load Missile
        {
            get { return _missile; }
            set { _missile = value; }
        }
        public HexCoor From
        {
            get { return _from; }
            set { _from = value; }
        }
        public HexCoor To
        {
            get { return _to; }
            set { _to = value; }
        }
        public int Started
        {
            get { return _started; }
        }
        public Counter Target
        {
            get { return _target; }
            set { _target = value; }
        }
        /// <summary>
        /// Tidx is saved and restored, while Target is not.
        /// </summary>
        public int Tidx
        {
            get { return _tidx; }
            set { _tidx = value; }
        }
        // Operations
        public bool Read(TextReader istr, List<Load> loads)
        {
            int lidx;
            if (!Classic.StreamIO.Read(istr, out _number) || !Classic.StreamIO.Read(istr, out lidx))
                return false;
            // lidx must be a valid position in loads.
            _missile = loads[lidx];
            if (!_from.Read(istr) || !_to.Read(istr))
                return false;
            if (!Classic.StreamIO.Read(istr, out _started) || !Classic.StreamIO.Read(istr, out _tidx))
                return false;
            _target = null;
            return true;
        }
        /// <summary>
        /// The missile must be one of the loads, because only its index is written. No line end is
        /// written, so the caller adds any separator.
        /// </summary>
        public bool Write(TextWriter ostr, List<Load> loads)
        {
            ostr.Write("{0} {1} ", _number, loads.IndexOf(_missile));
            _from.Write(ostr);
            ostr.Write(' ');
            _to.Write(ostr);
            ostr.Write(" {0} {1}", _started, _tidx);
            return true;
        }
    }
}
