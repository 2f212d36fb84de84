using System;
using System.IO;

namespace VELRINIX
{
	// A hex of the chart by column and row; flat-topped hexes, odd columns shifted down half a hex.
	public class HexCoor
	{
		/// <summary>
		/// Negative coordinates mark "no hex"; IsValid relies on that, and Info starts from (-1,
		/// -1).
		/// </summary>
		public HexCoor(int x, int y)
		{ _x = x; _y = y; }
		public HexCoor(HexCoor other)
		{ _x = other._x; _y = other._y; }
		public int X
		{ get { return _x; } set { _x = value; } }
		public int Y
		{ get { return _y; } set { _y = value; } }
		public void Set(int x, int y)
		{ _x = x; _y = y; }
		public void Set(HexCoor other)
		{ _x = other._x; _y = other._y; }
		public bool IsValid()
		{
			return _x >= 0 && _y >= 0;
		}
		public bool Read(TextReader istr)
		{
			// If the second read fails, _x may already hold the newly read value.
			if (!Classic.StreamIO.Read(istr,out _x) ||
			    !Classic.StreamIO.Read(istr,out _y))
				return false;
			return true;
		}
		public bool Write(TextWriter ostr)
		{
			ostr.Write("{0} {1}",_x,_y);
			return true;
		}
		public override bool Equals(object obj)
		{
			HexCoor other = obj as HexCoor;
			return other != null && other._x == _x && other._y == _y;
		}
		public override int GetHashCode()
		{
			// Equal hexes hash alike; hexes can still collide when a row reaches 1024. Example:
			// (3, 5) gives 3077.
			return _x * 1024 + _y;
		}
		public static bool operator ==(HexCoor a, HexCoor b)
		{
			// ReferenceEquals is used because calling == here would recurse into this operator.
			if (ReferenceEquals(a, b)) return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
			return a.Equals(b);
		}
		public static bool operator !=(HexCoor a, HexCoor b)
		{
			return !(a == b);
		}
		// number of hexes between a and b
		public static int Range(HexCoor a, HexCoor b)
		{
			// Converts offset columns and rows to axial form and takes the cube distance. Example:
			// (0,0) to (2,0) gives dq 2, dr -1, range (2+1+1)/2 = 2.
			int dq = b._x - a._x;
			int dr = (b._y - (b._x - (b._x & 1)) / 2) - (a._y - (a._x - (a._x & 1)) / 2);
			return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
		}
		// centre of the hex, hexes one unit high
		public static double Xcoor(HexCoor hex)
		{
			return hex._x * Direction.SIN_60;
		}
		public static double Ycoor(HexCoor hex)
		{
			return hex._y + ((hex._x % 2 == 1) ? 0.5 : 0.0);
		}
		public static double AngleFromTo(HexCoor from, HexCoor to)
		{
			return Math.Atan2(Ycoor(to) - Ycoor(from), Xcoor(to) - Xcoor(from));
		}
		// y = m x + b through the centres of both hexes
		public static void LineEquation(HexCoor from, HexCoor to, out double m, out double b)
		{
			// Hexes in the same column give a zero divisor, so m is infinite, or NaN for the same
			// hex.
			m = (Ycoor(to) - Ycoor(from)) / (Xcoor(to) - Xcoor(from));
			b = Ycoor(from) - m * Xcoor(from);
		}
		// member data
		private int _x;
		private int _y;
	}
}
