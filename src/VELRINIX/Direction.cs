/*
 * Handles the six directions of a column-based hex grid, where each DirectionValue is treated as a
 * single bit and rotating means shifting that bit, wrapping between UpLeftDir and UpDir. A
 * Direction instance wraps one value and forwards to static helpers. The statics find the
 * direction to an adjacent hex, the pair of directions bracketing a distant hex, and whether a hex
 * lies in a facing arc. They also test whether a line crosses one edge of a hex. Column parity
 * decides neighbour offsets: from an odd column the same-row right neighbour is up-right, and from
 * an even column it is down-right.
 */
using System;
using System.IO;

namespace VELRINIX
{
	public class Direction
	{
		// methods
		public Direction(DirectionValue value = DirectionValue.UpDir)
		{ _value = value; }
		/// <summary>
		/// Only the six adjacent hexes give a real direction; any other pair, including the same
		/// hex, gives NoDir.
		/// </summary>
		public Direction(HexCoor from, HexCoor to)
		{ _value = FromTo(from, to); }
		public DirectionValue Value
		{ get { return _value; } set { _value = value; } }
		public bool Valid()
		{ return _value != DirectionValue.NoDir; }
		public void Next()
		{ _value = Next(_value); }
		/// <summary>
		/// Returns the short label; FullDescription gives the spelled-out one.
		/// </summary>
		public string Description()
		{
			switch (_value)
			{
			case(DirectionValue.UpDir):        return MsgUp;   break;
			case(DirectionValue.UpRightDir):   return MsgUpR;  break;
			case(DirectionValue.DownRightDir): return MsgDnR;  break;
			case(DirectionValue.DownDir):      return MsgDn;   break;
			case(DirectionValue.DownLeftDir):  return MsgDnL;  break;
			case(DirectionValue.UpLeftDir):    return MsgUpL;  break;
			default:
				return MsgNo;  break;
			}
		}
		public DirectionValue Other()
		{ return Other(_value); }
		public DirectionValue Shift(int shift)
		{ return Shift(_value,shift); }
		public DirectionValue Clockwise()
		{ return Clockwise(_value); }
		public DirectionValue Counterclock()
		{ return Counterclock(_value); }
		public bool Read(System.IO.TextReader istr)
		{
			int val;
			if (!Classic.StreamIO.Read(istr,out val))
				return false;
			// A stored 0 reads back as NoDir; any other integer is cast straight to a direction
			// value, so Write followed by Read keeps the value.
			_value = ((val == 0) ? DirectionValue.NoDir : (DirectionValue)val);
			return true;
		}
		public void Write(TextWriter ostr)
		{ ostr.Write((int) _value); }
		// static functions
		public static DirectionValue Next(DirectionValue dir)
		{ return (DirectionValue)((int)dir << 1); }
		/// <summary>
		/// Returns the bit position of a single-bit direction by doubling d until it reaches the
		/// value. For example, 8 steps d through 1, 2, 4, 8 and gives 3; IntToDirection is the
		/// inverse.
		/// </summary>
		public static int DirectionToInt(DirectionValue dir)
		{
			int result = 0;
			int d = 1;
			while (d < (int)dir)
			{
				d <<= 1;
				result++;
			}
			return result;
		}
		public static DirectionValue IntToDirection(int idx)
		{
			return (DirectionValue)(1 << idx);
		}
		/// <summary>
		/// Tests whether the segment from (x0,y0) to (x1,y1) meets the line y = m*x + b. Example:
		/// segment (0,0)-(2,2) has m_hat 1 and b_hat 0; against y = -x + 2 the crossing is x =
		/// (2-0)/(1+1) = 1, which lies between 0 and 2, so the result is true.
		/// </summary>
		public static bool LineIntersects(
			double x0, double y0, double x1, double y1,
			double m, double b)
		{
			// A vertical segment has no slope, so the line's y at that x is checked against the
			// segment's y range instead.
			if (x0 == x1) // vertical
			{
				double y_hat = m * x0 + b;
				return Between(y0,y_hat,y1);
			}
			else
			{
				double m_hat = (y1 - y0) / (x1 - x0);
				double b_hat = y0 - m_hat * x0;
				// Equal slopes count as no intersection, even when the line lies along the
				// segment.
				if (m_hat == m) // parallel
					return false;
				else
				{
					double x_intersect = (b - b_hat) / (m_hat - m);
					return Between(x0,x_intersect,x1);
				}
			}
		}
		/// <summary>
		/// Segment-against-segment test built from LineIntersects: each segment must cross the
		/// other's line. Two vertical segments always give false, even if they overlap.
		/// </summary>
		public static bool SegmentIntersects(
			double x0, double y0, double x1, double y1,
			double x2, double y2, double x3, double y3)
		{
			if (x0 == x1 && x2 == x3)
				return false;
			else if (x0 == x1) // vertical
			{ 
				// With the first segment vertical, the extra Between check confirms its x lies
				// within the second segment's x range, since LineIntersects only tested against
				// the second segment's unbounded line.
				double m = (y3 - y2) / (x3 - x2);
				double b = y2 - m * x2;
				return LineIntersects(x0,y0,x1,y1,m,b) && Between(x2,x0,x3);
			}
			else if (x2 == x3) // vertical
			{ 
				double m = (y1 - y0) / (x1 - x0);
				double b = y0 - m * x0;
				return LineIntersects(x2,y2,x3,y3,m,b) && Between(x0,x2,x1);
			}
			else
			{
				double m0 = (y3 - y2) / (x3 - x2);
				double b0 = y2 - m0 * x2;
				double m1 = (y1 - y0) / (x1 - x0);
				double b1 = y0 - m1 * x0;
				return (LineIntersects(x0,y0,x1,y1,m0,b0) &&
					LineIntersects(x2,y2,x3,y3,m1,b1));
			}
		}
		/// <summary>
		/// Compares at float precision, so doubles that differ only in their low bits, such as a
		/// computed crossing at an endpoint, compare as equal. The order of a and c does not
		/// matter.
		/// </summary>
		public static bool Between(double a, double b, double c)
		{
			float fa = (float)a;
			float fb = (float)b;
			float fc = (float)c;
			return ((fa <= fb && fb <= fc) || (fc <= fb && fb <= fa));
		}
		/// <summary>
		/// Builds the edge of the hex that faces dir, using Cx, Cy and S as offsets from the hex
		/// centre, and tests that edge against the line y = m*x + b. NoDir or any other value gives
		/// false.
		/// </summary>
		public static bool Intersects(
			DirectionValue dir, HexCoor hex, double m, double b)
		{
			double ox = HexCoor.Xcoor(hex);
			double oy = HexCoor.Ycoor(hex);
			double x0;
			double y0;
			double x1;
			double y1;
			switch (dir) 
			{
			case (DirectionValue.UpDir):
				x0 = ox - Cx;
				y0 = oy - Cy;
				x1 = ox + Cx;
				y1 = oy - Cy;
				break;
			case (DirectionValue.UpRightDir):
				x0 = ox + Cx;
				y0 = oy - Cy;
				x1 = ox + S;
				y1 = oy;
				break;
			case (DirectionValue.DownRightDir):
				x0 = ox + S;
				y0 = oy;
				x1 = ox + Cx;
				y1 = oy + Cy;
				break;
			case (DirectionValue.DownDir):
				x0 = ox + Cx;
				y0 = oy + Cy;
				x1 = ox - Cx;
				y1 = oy + Cy;
				break;
			case (DirectionValue.DownLeftDir):
				x0 = ox - Cx;
				y0 = oy + Cy;
				x1 = ox - S;
				y1 = oy;
				break;
			case (DirectionValue.UpLeftDir):
				x0 = ox - S;
				y0 = oy;
				x1 = ox - Cx;
				y1 = oy - Cy;
				break;
			default: return false;
			}
			return LineIntersects(x0,y0,x1,y1,m,b);
		}
		/// <summary>
		/// Rotates one copy of dir clockwise and one counterclockwise, a step at a time, and
		/// returns whichever of ldir or rdir is reached first. On a tie ldir wins, and if dir
		/// already equals ldir it is returned at once. If any argument is NoDir, dir is returned
		/// unchanged.
		/// </summary>
		public static DirectionValue ClosestDir(
			DirectionValue ldir, DirectionValue rdir, DirectionValue dir)
		{
			if (dir != DirectionValue.NoDir)
			{
				if (ldir != DirectionValue.NoDir && rdir != DirectionValue.NoDir)
				{
					DirectionValue l = dir;
					DirectionValue r = dir;
					while (l != ldir && r != rdir)
					{
						l = Clockwise(l);
						r = Counterclock(r);
					}
					if (l == ldir)
						return ldir;
					else if (r == rdir)
						return rdir;
				}
			}
			return dir;
		}
		/// <summary>
		/// Wraps UpLeftDir to UpDir to close the six-step cycle; otherwise the bit moves one place
		/// left, and NoDir stays NoDir.
		/// </summary>
		public static DirectionValue Clockwise(DirectionValue dir)
		{
			if (dir == DirectionValue.NoDir)
				return DirectionValue.NoDir;
			if (dir == DirectionValue.UpLeftDir)
				return DirectionValue.UpDir;
			return (DirectionValue) ((int)dir << 1);
		}
		public static DirectionValue Counterclock(DirectionValue dir)
		{
			if (dir == DirectionValue.NoDir)
				return DirectionValue.NoDir;
			if (dir == DirectionValue.UpDir)
				return DirectionValue.UpLeftDir;
			return (DirectionValue) ((int)dir >> 1);
		}
		public static string FullDescription(DirectionValue dir)
		{
			switch (dir)
			{
			case (DirectionValue.UpDir):        return MsgUp;   break;
			case (DirectionValue.UpRightDir):   return MsgUpRight;  break;
			case (DirectionValue.DownRightDir): return MsgDownRight;  break;
			case (DirectionValue.DownDir):      return MsgDown;   break;
			case (DirectionValue.DownLeftDir):  return MsgDownLeft;  break;
			case (DirectionValue.UpLeftDir):    return MsgUpLeft;  break;
			default:
				return MsgNo;  break;
			}
		}
		/// <summary>
		/// Tests whether to lies in the region in front of from when facing dir, using integer row
		/// bounds that widen by about half a row per column of distance. Here shift is 1 for odd
		/// source columns to account for their row offset. Example for UpDir from (1,5) to (3,3):
		/// the bound is 5 - (2+1)/2 = 4, and 3 &lt;= 4, so true.
		/// </summary>
		public static bool IsFacing(HexCoor from, DirectionValue dir, HexCoor to)
		{
			int x0 = from.X;
			int y0 = from.Y;
			int x1 = to.X;
			int y1 = to.Y;
			int shift = x0 % 2;
			switch (dir)
			{
			case (DirectionValue.UpDir):
				return y1 <= y0 - (Math.Abs(x1 - x0) + shift) / 2;
			case (DirectionValue.UpRightDir):
				return x1 >= x0 && y1 <= y0 + (Math.Abs(x0 - x1) + 1 - shift) / 2;
			case (DirectionValue.UpLeftDir):
				return x1 <= x0 && y1 <= y0 + (Math.Abs(x0 - x1) + 1 - shift) / 2;
			case (DirectionValue.DownDir):
				return y1 >= y0 + (Math.Abs(x0 - x1) + 1 - shift) / 2;
			case (DirectionValue.DownRightDir):
				return x1 >= x0 && y1 >= y0 - (Math.Abs(x1 - x0) + shift) / 2;
			case (DirectionValue.DownLeftDir):
				return x1 <= x0 && y1 >= y0 - (Math.Abs(x1 - x0) + shift) / 2;
			default: return false;
			}
		}
		public static DirectionValue Other(DirectionValue dir)
		{
			switch (dir)
			{
			case (DirectionValue.UpDir):        return DirectionValue.DownDir;   break;
			case (DirectionValue.UpRightDir):   return DirectionValue.DownLeftDir;  break;
			case (DirectionValue.DownRightDir): return DirectionValue.UpLeftDir;  break;
			case (DirectionValue.DownDir):      return DirectionValue.UpDir;   break;
			case (DirectionValue.DownLeftDir):  return DirectionValue.UpRightDir;  break;
			case (DirectionValue.UpLeftDir):    return DirectionValue.DownRightDir;  break;
			default:
				return DirectionValue.NoDir;
				break;
			}
		}
		/// <summary>
		/// A positive shift steps clockwise and a negative one counterclockwise, one step per unit,
		/// with the same wrap as Clockwise and Counterclock; only one of the two loops runs.
		/// Example: Shift(UpLeftDir, 1) is UpDir and Shift(UpDir, -1) is UpLeftDir.
		/// </summary>
		public static DirectionValue Shift(DirectionValue dir, int shift)
		{
			if (dir == DirectionValue.NoDir)
			{
				return dir;
			}
			else
			{
				int ii;
				for (ii = 0; ii < shift; ii++)
				{
					if (dir == DirectionValue.UpLeftDir)
						dir = DirectionValue.UpDir;
					else
						dir = (DirectionValue) ((int)dir << 1);
				}
				for (ii = 0; ii > shift; ii--)
				{
					if (dir == DirectionValue.UpDir)
						dir = DirectionValue.UpLeftDir;
					else
						dir = (DirectionValue) ((int)dir >> 1);
				}
				return dir;
			}
		}
		/// <summary>
		/// Returns a direction only for the six neighbours of from. Example: from even column
		/// (2,4), (3,4) is DownRightDir and (3,3) is UpRightDir; from odd column (3,4), (4,4) is
		/// UpRightDir and (4,5) is DownRightDir.
		/// </summary>
		public static DirectionValue FromTo(HexCoor from, HexCoor to)
		{
			int xfrom = from.X;
			int yfrom = from.Y;
			int xto = to.X;
			int yto = to.Y;
			if (xfrom == xto)
			{
				if (yfrom+1 == yto)
					return DirectionValue.DownDir;
				else if (yfrom-1 == yto)
					return DirectionValue.UpDir;
			}
			else if (xfrom+1 == xto && xfrom % 2 == 1)
			{
				if (yfrom == yto)
					return DirectionValue.UpRightDir;
				else if (yfrom+1 == yto)
					return DirectionValue.DownRightDir;
			}
			else if (xfrom+1 == xto && xfrom % 2 == 0)
			{
				if (yfrom == yto)
					return DirectionValue.DownRightDir;
				else if (yfrom-1 == yto)
					return DirectionValue.UpRightDir;
			}
			else if (xfrom-1 == xto && xfrom % 2 == 1)
			{
				if (yfrom == yto)
					return DirectionValue.UpLeftDir;
				else if (yfrom+1 == yto)
					return DirectionValue.DownLeftDir;
			}
			else if (xfrom-1 == xto && xfrom % 2 == 0)
			{
				if (yfrom == yto)
					return DirectionValue.DownLeftDir;
				else if (yfrom-1 == yto)
					return DirectionValue.UpLeftDir;
			}
			return DirectionValue.NoDir;
		}
		/// <summary>
		/// For any target hex, returns the directions whose sector holds it. ldir and rdir are
		/// equal when the target lies inside one sector and differ when it sits on the boundary
		/// between two. The same hex gives NoDir for both.
		/// </summary>
		public static void FromTo(HexCoor from, HexCoor to, out DirectionValue ldir, out DirectionValue rdir)
		{
			int x0 = from.X;
			int y0 = from.Y;
			int x1 = to.X;
			int y1 = to.Y;
			if (x0 == x1) 
			{
				if (y0 < y1) // directly below
				{
					ldir = rdir = DirectionValue.DownDir;
					return;
				}
				else if (y1 < y0) // directly above
				{
					ldir = rdir = DirectionValue.UpDir;
					return;
				}
				else // origin and destination are the same,
				{
					ldir = rdir = DirectionValue.NoDir;
					return;
				}
			}
			else if (x0 < x1) // to right
			{
				if (y0 == y1) // directly to right
				{
					// Same parity on the same row puts the target on the boundary between the two
					// right-hand directions, so both are returned.
					if (x0 % 2 == x1 % 2) // above grid
					{
						ldir = DirectionValue.UpRightDir;
						rdir = DirectionValue.DownRightDir;
					}
					else if (x0 % 2 == 1)  // odd to even
					{
						ldir = rdir = DirectionValue.UpRightDir;
					}
					else // DirectionValue.DownRightDir
					{
						ldir = rdir = DirectionValue.DownRightDir;
					}
				}
				else if (y1 < y0 - UpDelta(x0,x1))
				{
					// Targets more than UpDelta rows above lie in the UpDir sector, and exactly
					// UpDelta rows above is the UpDir/UpRightDir boundary. Example: from x0=2 to
					// x1=4, UpDelta is 2 + 3/2 = 3, so y1 = y0-4 gives UpDir and y1 = y0-3 gives
					// both.
					ldir = rdir = DirectionValue.UpDir;
				}
				else if (y1 == y0 - UpDelta(x0,x1))
				{
					ldir = DirectionValue.UpDir;
					rdir = DirectionValue.UpRightDir;
				}
				else if (y1 < y0) // x1 > x0
				{
					ldir = rdir = DirectionValue.UpRightDir;
				}
				else if (y1 > y0 + DownDelta(x0,x1))
				{
					// Below the row, DownDelta plays the same role for the DownDir sector and its
					// boundary with DownRightDir.
					ldir = rdir = DirectionValue.DownDir;
				}
				else if (y1 == y0 + DownDelta(x0,x1))
				{
					ldir = DirectionValue.DownRightDir;
					rdir = DirectionValue.DownDir;
				}
				else
				{
					ldir = rdir = DirectionValue.DownRightDir;
				}
			}
			else // x0 > x1, looking to left
			{
				// Mirrors the rightward branch using the left-hand directions.
				if (y0 == y1) // directly to left
				{
					if (x0 % 2 == x1 % 2) // above grid
					{
						ldir = DirectionValue.DownLeftDir;
						rdir = DirectionValue.UpLeftDir;
					}
					else if (x0 % 2 == 1)  // odd to even
					{
						ldir = rdir = DirectionValue.UpLeftDir;
					}
					else // DirectionValue.DownLeftDir
					{
						ldir = rdir = DirectionValue.DownLeftDir;
					}
				}
				else if (y1 < y0 - UpDelta(x0,x1))
				{
					ldir = rdir = DirectionValue.UpDir;
				}
				else if (y1 == y0 - UpDelta(x0,x1))
				{
					ldir = DirectionValue.UpLeftDir;
					rdir = DirectionValue.UpDir;
				}
				else if (y1 < y0)
				{
					ldir = rdir = DirectionValue.UpLeftDir;
				}
				else if (y1 > y0 + DownDelta(x0,x1))
				{
					ldir = rdir = DirectionValue.DownDir;
				}
				else if (y1 == y0 + DownDelta(x0,x1))
				{
					ldir = DirectionValue.DownDir;
					rdir = DirectionValue.DownLeftDir;
				}
				else
				{
					ldir = rdir = DirectionValue.DownLeftDir;
				}
			}
		}
		/// <summary>
		/// Returns the row distance at which a target d columns away sits on the upward boundary.
		/// The extra half-step per column rounds up from even columns and down from odd ones.
		/// Example: UpDelta(1,3) is 2 + 2/2 = 3, and UpDelta(2,3) is 1 + 2/2 = 2.
		/// </summary>
		public static int UpDelta(int xfrom, int xto)
		{
			int d = (xfrom > xto) ? xfrom - xto : xto - xfrom;
			return  d + ((xfrom % 2 == 1) ? d / 2 : (d + 1) / 2);
		}
		/// <summary>
		/// Downward counterpart with the rounding reversed: DownDelta(1,2) is 1 + 2/2 = 2, and
		/// DownDelta(2,3) is 1 + 1/2 = 1.
		/// </summary>
		public static int DownDelta(int xfrom, int xto)
		{
			int d = (xfrom > xto) ? xfrom - xto : xto - xfrom;
			return  d + ((xfrom % 2 == 1) ? (d + 1) / 2 : d / 2);
		}
		// member data
		private DirectionValue _value;
		// constants
		private const string MsgUp = "Up";
		private const string MsgUpR = "UpR";
		private const string MsgDnR = "DnR";
		private const string MsgDn = "Dn";
		private const string MsgDnL = "DnL";
		private const string MsgUpL = "UpL";
		private const string MsgUpRight = "Up Right";
		private const string MsgDownRight = "Down Right";
		private const string MsgDown = "Down";
		private const string MsgDownLeft = "Down Left";
		private const string MsgUpLeft = "Up Left";
		private const string MsgNo = "No";
		private const DirectionValue FirstDir = DirectionValue.UpDir;
		private const DirectionValue LastDir = DirectionValue.UpLeftDir;
		/// <summary>
		/// Offsets from a hex centre to the endpoints of its edges, used only by Intersects.
		/// </summary>
		private const double Cx = 0.28867513459481287;
		private const double Cy = 0.5;
		private const double S = 0.5773502691896257;
		public const double SIN_60 = 0.8660254037844386;
	}
}
