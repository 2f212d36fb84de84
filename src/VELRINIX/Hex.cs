/*
 * Models map hexes as either land, with terrain and elevation, or sea, with depth and clutter.
 * Each kind reads and writes its two integers as a space-separated pair. Copy returns a new hex of
 * the same kind with the same two values, and IsWater and IsLand are fixed by the subclass.
 */
using System.IO;

namespace VELRINIX
{
	public abstract class Hex
	{
		public abstract bool IsWater { get; } 
		public abstract bool IsLand { get; } 
		public abstract Hex Copy();
		public abstract bool Read(TextReader istr);
		public abstract bool Write(TextWriter ostr);
	}

	public class LandHex : Hex
	{
		public LandHex(int terrain = 0, int elevation = 0)
		{ _terrain = terrain; _elevation = elevation; }
		public override bool IsWater 
		{ get { return false; } } 
		public override bool IsLand
		{ get { return true; } } 
		public int Terrain
		{ get { return _terrain; } set { _terrain = value; } }
		public int Elevation
		{ get { return _elevation; } set { _elevation = value; } }
		public override Hex Copy()
		{ 
			return new LandHex(_terrain,_elevation);
		}
		public override bool Read(TextReader istr)
		{
			// Stops at the first failed read and returns false; a value read before the failure
			// stays in its field.
			if (!Classic.StreamIO.Read(istr,out _terrain) ||
			    !Classic.StreamIO.Read(istr,out _elevation))
				return false;
			return true;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("{0} {1}",_terrain,_elevation);
			return true;
		}
		// member data
		private int _terrain;
		private int _elevation;
	}

	public class SeaHex : Hex
	{
		public SeaHex(int depth = 0, int clutter = 0)
		{ _depth = depth; _clutter = clutter; }
		public override bool IsWater 
		{ get { return true; } } 
		public override bool IsLand 
		{ get { return false; } } 
		public int Depth
		{ get { return _depth; } set { _depth = value; } }
		public int Clutter
		{ get { return _clutter; } set { _clutter = value; } }
		public override Hex Copy()
		{ 
			return new SeaHex(_depth,_clutter);
		}
		public override bool Read(TextReader istr)
		{
			if (!Classic.StreamIO.Read(istr,out _depth) ||
			    !Classic.StreamIO.Read(istr,out _clutter))
				return false;
			return true;
		}
		public override bool Write(TextWriter ostr)
		{
			// Writes no trailing separator or newline, so the caller places any delimiter after
			// the pair.
			ostr.Write("{0} {1}",_depth,_clutter);
			return true;
		}
		// member data
		private int _depth;
		private int _clutter;
	}
}
