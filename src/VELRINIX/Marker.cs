/*
 * Serves as the common base for map markers, holding the owning force, hex coordinate, name, bit
 * flags, size and accumulated damage. Subclasses supply Read and Write for their own line formats.
 * MakeMarker builds the subclass that matches a marker type, and Description gives a display name.
 */
using Classic;
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
    public abstract class Marker
	{
		protected MarkerType _type;

		protected int _force;

		/// <summary>
		/// Starts at (-1, -1) until a position is read or set; the Coor setter copies values into
		/// this instance with Set.
		/// </summary>
		protected HexCoor _coor = new HexCoor(-1, -1);

		protected string _name = "";

		/// <summary>
		/// The flag values are distinct bits, so both can be held in _flags at once: 1 | 2 gives 3.
		/// </summary>
		public const uint NoRadar = 1;

		public const uint Retired = 2;

		protected uint _flags;

		protected int _size;

		protected double _damage;

		public MarkerType Type
		{
			get
			{
				return this._type;
			}
		}

		public int Force
		{
			get
			{
				return this._force;
			}
			set
			{
				this._force = value;
			}
		}

		public HexCoor Coor
		{
			get
			{
				return this._coor;
			}
			set
			{
				this._coor.Set(value);
			}
		}

		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}

		public double Damage
		{
			get
			{
				return this._damage;
			}
			set
			{
				this._damage = value;
			}
		}

		public Marker(MarkerType type)
		{
			this._type = type;
		}

		/// <summary>
		/// Sets bits with OR, so adding a flag twice has no further effect.
		/// </summary>
		public void AddFlag(uint flag)
		{
			this._flags = this._flags | flag;
		}

		public virtual void ApplyHit(double loss)
		{
			this._damage += loss;
		}

		public bool HasFlag(uint flag)
		{
			return (this._flags & flag) != 0;
		}

		/// <summary>
		/// Valid while accumulated damage stays below size; for example, size 20 is valid at damage
		/// 19.5 but not at 20.
		/// </summary>
		public virtual bool IsValid()
		{
			return this._damage < this._size;
		}

		/// <summary>
		/// Returns null for any type other than the four handled, so callers must check the result
		/// before calling Read.
		/// </summary>
		public static Marker MakeMarker(MarkerType type)
		{
			if (type == MarkerType.XPortMarker)
			{
				return new Port();
			}
			if (type == MarkerType.XAirBaseMarker)
			{
				return new AirBase();
			}

            if (type == MarkerType.XMissileSiteMarker)
            {
                return new MissileSite();
            }
			if (type != MarkerType.XLocationMarker)
			{
				return null;
			}
			return new Location();
		}

		/// <summary>
		/// A non-empty name takes priority; otherwise a label for the type is returned, or an empty
		/// string for an unknown type.
		/// </summary>
		public static string Description(Marker marker)
		{
			if (marker.Name != "")
			{
				return marker.Name;
			}
			MarkerType type = marker.Type;
			if (type == MarkerType.XPortMarker)
			{
				return "Port";
			}
			if (type == MarkerType.XAirBaseMarker)
			{
				return "Air Base";
			}

            if (type == MarkerType.XMissileSiteMarker)
            {
                return "Missile Site";
            }
			if (type != MarkerType.XLocationMarker)
			{
				return "";
			}
			return "Location";
		}

		public abstract bool Read(TextReader istr, List<Load> loads, int version);

		public void DelFlag(uint flag)
		{
			// Clears only the given bits: flags 3 with DelFlag(NoRadar) leaves 2.
			this._flags = this._flags & ~flag;
		}

		public int Size
		{
			get
			{
				return this._size;
			}
			set
			{
				this._size = value;
			}
		}

		public abstract bool Write(TextWriter ostr);

	}
}
