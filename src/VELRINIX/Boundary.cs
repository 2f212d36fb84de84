/*
 * Holds a named colour as three integers plus a name. Read parses the three numbers with StreamIO
 * and takes the rest of the line as the name. Write produces the same single-line layout, so Read
 * can parse what Write emits.
 */
using Classic;
using System.IO;

namespace VELRINIX
{
	public class Boundary
	{
		private int _red;

		private int _green;

		private int _blue;

		private string _name;

		public int Red
		{
			get
			{
				return this._red;
			}
			set
			{
				this._red = value;
			}
		}

		public int Green
		{
			get
			{
				return this._green;
			}
			set
			{
				this._green = value;
			}
		}

		public int Blue
		{
			get
			{
				return this._blue;
			}
			set
			{
				this._blue = value;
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

		public Boundary(int red = 0, int green = 0, int blue = 0, string name = "")
		{
			this._red = red;
			this._green = green;
			this._blue = blue;
			this._name = name;
		}

		public bool Read(TextReader istr)
		{
			if (!StreamIO.Read(istr, out this._red) || !StreamIO.Read(istr, out this._green) || !StreamIO.Read(istr, out this._blue))
			{
				return false;
			}
			// Skips the one separator after the blue value, so the name keeps its own spacing but
			// not that separator.
			istr.Read();
			this._name = istr.ReadLine();
			return true;
		}

		public bool Write(TextWriter ostr)
		{
            ostr.WriteLine("{0} {1} {2} {3}", this._red, this._green, this._blue, this._name);
			return true;
		}
	}
}
