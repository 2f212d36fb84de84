/*
 * Stores a set of directions as the bitwise OR of their DirectionValue bits, so adding a present
 * direction or deleting an absent one changes nothing.
 */
using System.IO;

namespace VELRINIX
{
	public class DirectionSet
	{
		// methods
		public DirectionSet(int value = 0)
		{ _value = value; }
		public DirectionSet(DirectionValue dir_value)
		{ _value = (int)dir_value; }
		public void Clear()
		{ _value = 0; }
		public int Value
		{ get { return _value; } set { _value = value; } }
		public bool IsEmpty()
		{ return (_value == 0); }
		public void Add(DirectionValue dir)
		{ _value |= (int)dir; }
		public void Delete(DirectionValue dir)
		{ _value &= ~(int)dir; }
		public bool Has(DirectionValue dir)
		{ return ((_value & (int)dir) != 0); }
		/// <summary>
		/// Returns the idx-th member, counting from UpDir in Next order, or NoDir if the set has
		/// fewer members.
		/// </summary>
		public DirectionValue Element(int idx)
		{
			int cur = 0;
			for (DirectionValue dir = DirectionValue.UpDir;
			     dir != DirectionValue.NoDir;
			     dir = Direction.Next(dir))
				if (Has(dir))
				{
					if (cur == idx)
						return dir;
					cur++;
				}
			return DirectionValue.NoDir;
		}
		public bool Read(System.IO.TextReader istr)
		{
			// The value is one character: -1 means end of stream, otherwise the character minus 48
			// ('0') becomes the value, the inverse of Write.
			int inbyte = istr.Read();
			if (inbyte == -1)
				return false;
			_value = inbyte - 48;
			return true;
		}
		public bool Write(TextWriter ostr)
		{ 
			ostr.Write((char)(_value + 48));
			return true;
		}
		// member data
		private int _value;
	}
}
