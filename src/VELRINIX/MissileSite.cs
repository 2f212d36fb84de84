/*
 * Represents a missile site marker with a default size of 10, a missile count and the load it
 * fires. Any nonzero hit also sets the NoRadar flag, which makes IsValid report false whatever the
 * remaining size. Read resolves the saved load id against the list passed in, and Write stores
 * that id.
 */
using System.Collections.Generic;
using System.IO;
using Classic;

namespace VELRINIX
{
	public class MissileSite : Marker
	{
		private const int DefaultSize = 10;

		private int _number;

		private Load _missile;

		public int Number
		{
			get
			{
				return this._number;
			}
			set
			{
				this._number = value;
			}
		}

		public Load Missile
		{
			get
			{
				return this._missile;
			}
			set
			{
				this._missile = value;
			}
		}

		public MissileSite() : base(MarkerType.XMissileSiteMarker)
		{
			this._size = DefaultSize;
		}

		/// <summary>
		/// Even a small hit disables the site. With size 10, a loss of 0.5 leaves damage below
		/// size, yet NoRadar now makes IsValid false; a zero loss changes nothing.
		/// </summary>
		public override void ApplyHit(double loss)
		{
			base.ApplyHit(loss);
			if (loss != 0)
			{
				this.AddFlag(NoRadar);
			}
		}

		public override bool IsValid()
		{
			return base.IsValid() && !this.HasFlag(NoRadar);
		}

		public override bool Read(TextReader istr, List<Load> loads, int version)
		{
			if (!StreamIO.Read(istr, out this._force) || !this._coor.Read(istr))
			{
				return false;
			}
			this._size = DefaultSize;
			this._damage = 0;
			if (version >= 13)
			{
				if (!StreamIO.Read(istr, out this._size) || !StreamIO.Read(istr, out this._damage))
				{
					return false;
				}
			}
			// The number and missile id exist only from version 9 on.
			if (version >= 9)
			{
				if (!StreamIO.Read(istr, out this._number))
				{
					return false;
				}
				string id;
				if (!StreamIO.Read(istr, out id))
				{
					return false;
				}
				// An id not found in the list falls back to its first entry, so the list must hold
				// at least one load.
				this._missile = Load.FindLoad(id, loads);
				if (this._missile == null)
				{
					this._missile = loads[0];
				}
			}
			else
			{
				// Older files get a placeholder load built here, and the number keeps whatever
				// value the object already had.
				this._missile = new Load("X", LoadValue.XGun, 0, 0, 0, 0, 0, 0, "");
			}
			this._flags = 0;
			if (version >= 10 && !StreamIO.Read(istr, out this._flags))
			{
				return false;
			}
			istr.Read();
			this._name = istr.ReadLine();
			return true;
		}

		public override bool Write(TextWriter ostr)
		{
			ostr.Write(this._force);
			ostr.Write(' ');
			if (!this._coor.Write(ostr))
			{
				return false;
			}
			ostr.Write(' ');
			ostr.Write(this._size);
			ostr.Write(' ');
			ostr.Write(this._damage);
			ostr.Write(' ');
			ostr.Write(this._number);
			ostr.Write(' ');
			// Writes the load id that Read looks up with Load.FindLoad.
			ostr.Write(this._missile.Id);
			ostr.Write(' ');
			ostr.Write(this._flags);
			ostr.Write(' ');
			ostr.WriteLine(this._name);
			return true;
		}
	}
}
