/*
 * Holds the changing battle state of one unit: bit flags for its condition, detection values,
 * per-slot counts, a start time and a map location, tied to a BaseItem. SeaCounter and AirCounter
 * are the concrete forms; MakeCounter picks one from a CraftValue or from a BaseItem, and each
 * implements HasRadar, Read and Write. Damage moves a counter through ToSinking, then either
 * FromSinking or ToSunk, by rewriting flags. IsSubmerged and CanIntercept reach through the
 * counter's BaseItem to its Craft, so they need Base to be set.
 */
using System;
using System.IO;

namespace VELRINIX
{
	public abstract class Counter
	{
		/// <summary>
		/// Each constant is a separate bit, so several can be held in _flags at once and ORed
		/// together for one test.
		/// </summary>
		public const uint XFlagship       = 0x0001;
		public const uint XOnSurface      = 0x0002;
		public const uint XInPort         = 0x0004;
		public const uint XOtherControl   = 0x0008;
		public const uint XIsFlight       = 0x0010;
		public const uint XIntercepted    = 0x0020;
		public const uint XIsSunk         = 0x0040;
		public const uint XTurnAround     = 0x0080;
		public const uint XMobilityKill   = 0x0100;
		public const uint XFirepowerKill  = 0x0200;
		public const uint XSinking        = 0x0400;
		public const uint AirAlert        = 0x0800;
		public const uint Guarding        = 0x1000;
		public const uint Embarked        = 0x2000;
		public const uint AwaitsReplacement = 0x4000;
		public const uint Stacked         = 0x8000;
		public const uint Detected        = 0x10000;
		public const uint Moved           = 0x20000;
		public const uint Aborted         = 0x40000;

		protected BaseItem _base;

		protected uint _flags;

		protected int _friction;
		protected int _detection;
		protected int _ts_detection;
		protected int _old_detection;
		protected int[] _count;
		protected Time _starting = new Time(1, 0, 0, 0);

		/// <summary>
		/// Both coordinates stay at -1 until CurrentLoc is called.
		/// </summary>
		protected double _x_loc = -1;
		protected double _y_loc = -1;

		public Counter(BaseItem item = null)
		{
			_base = item;
		}

		public BaseItem Base
		{
			get { return _base; }
			set { _base = value;  }
		}

		public uint Flags
		{
			get { return _flags; }
			set { _flags = value; }
		}

		public bool HasFlag(uint flag)
		{
			// Returns true if any bit of flag is set, so a combined mask asks "any of these", not
			// "all of these".
			return (_flags & flag) != 0;
		}

		public void AddFlag(uint flag)
		{
			_flags |= flag;
		}

		public void DelFlag(uint flag)
		{
			// Clears only the bits in flag and leaves every other bit as it was.
			_flags &= ~flag;
		}

		public int Friction
		{
			get { return _friction; }
			set { _friction = value; }
		}

		public int Detection
		{
			get { return _detection; }
			set { _detection = value; }
		}

		public int TSDetection
		{
			get { return _ts_detection; }
			set { _ts_detection = value; }
		}

		public int OldDetection
		{
			get { return _old_detection; }
			set { _old_detection = value; }
		}

		/// <summary>
		/// Gives out the array itself, so callers can change its entries; ToSunk expects it to be
		/// allocated.
		/// </summary>
		public int[] Count
		{
			get { return _count; }
		}

		public Time Starting
		{
			get { return _starting; }
			set { _starting = value; }
		}

		public double XLoc
		{
			get { return _x_loc; }
		}

		public double YLoc
		{
			get { return _y_loc; }
		}

		public void CurrentLoc(double x_loc, double y_loc)
		{
			_x_loc = x_loc;
			_y_loc = y_loc;
		}

		public bool CanFire()
		{
			// Because HasFlag matches any bit, one of sunk, firepower kill or sinking is enough to
			// stop firing.
			return !HasFlag(XIsSunk | XFirepowerKill | XSinking);
		}

		public bool CanMove()
		{
			return !HasFlag(XIsSunk | XMobilityKill | XSinking);
		}

		public abstract bool HasRadar();

		public virtual void ToSunk()
		{
			// A sunk unit keeps no strength in any slot and can no longer be the flagship.
			for (int i = 0; i < _count.Length; i++)
			{
				_count[i] = 0;
			}
			AddFlag(XIsSunk);
			DelFlag(XFlagship);
		}

		public virtual void ToSinking()
		{
			AddFlag(XSinking);
			// While sinking, the separate mobility and firepower kills are cleared; FromSinking
			// sets them again.
			DelFlag(XMobilityKill | XFirepowerKill);
		}

		public virtual void FromSinking()
		{
			DelFlag(XSinking);
			// A recovered unit always loses firepower, but loses mobility only if not submerged; a
			// surfaced SS gets both kills.
			if (!IsSubmerged(this))
				AddFlag(XMobilityKill);
			AddFlag(XFirepowerKill);
		}

		/// <summary>
		/// Counters made here have no BaseItem; any other CraftValue gives null.
		/// </summary>
		public static Counter MakeCounter(CraftValue type)
		{
			switch (type)
			{
				case CraftValue.XSeacraft: return new SeaCounter();
				case CraftValue.XAircraft: return new AirCounter();
				default: return null;
			}
		}

		public static Counter MakeCounter(BaseItem item)
		{
			// The sea test runs first; an item that is neither sea nor air gives null.
			if (item.IsSeaUnit())
			{
				return new SeaCounter(item);
			}
			if (item.IsAirUnit())
			{
				return new AirCounter(item);
			}
			return null;
		}

		public abstract bool Read(TextReader istr, OB oob, int version);

		public abstract bool Write(TextWriter ostr);

		public static bool IsSubmerged(Counter counter)
		{
			BaseItem item = counter.Base;
			Craft craft = item.Base;
			// Only undersea craft without XOnSurface count as submerged, so a surfaced submarine
			// returns false.
			if (craft.IsUndersea() && !counter.HasFlag(XOnSurface)) return true;
			return false;
		}

		public static bool CanIntercept(Counter counter)
		{
			BaseItem item = counter.Base;
			if (counter.HasFlag(XIsSunk)) return false;
			// Sunk units and air units flagged on the surface cannot intercept; every other unit
			// can.
			if (item.IsAirUnit() && counter.HasFlag(XOnSurface)) return false;
			return true;
		}
	}
}
