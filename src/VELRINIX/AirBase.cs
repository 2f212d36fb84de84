/*
 * Represents an air base marker whose size defaults to 20. Read takes a whitespace-separated line
 * whose fields depend on the file version and ends with the free-text name. Write always emits the
 * newest layout in the same field order, so a written line reads back with version 13 or later.
 */
using System.Collections.Generic;
using System.IO;
using Classic;

namespace VELRINIX
{
	public class AirBase : Marker
	{
		private const int DefaultSize = 20;

		public AirBase() : base(MarkerType.XAirBaseMarker)
		{
			this._size = DefaultSize;
		}

		public override bool Read(TextReader istr, List<Load> loads, int version)
		{
			if (!StreamIO.Read(istr, out this._force) || !this._coor.Read(istr))
			{
				return false;
			}
			this._size = DefaultSize;
			this._damage = 0;
			// Files before version 13 carry no size or damage, so the defaults set above stay;
			// flags appear only from version 10 on.
			if (version >= 13)
			{
				if (!StreamIO.Read(istr, out this._size) || !StreamIO.Read(istr, out this._damage))
				{
					return false;
				}
			}
			this._flags = 0;
			if (version >= 10 && !StreamIO.Read(istr, out this._flags))
			{
				return false;
			}
			// Consumes the single separator left after the last token so the name does not start
			// with a space; ReadLine then keeps any spaces inside the name.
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
			ostr.Write(this._flags);
			ostr.Write(' ');
			ostr.WriteLine(this._name);
			return true;
		}
	}
}
