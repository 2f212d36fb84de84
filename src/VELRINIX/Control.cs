/*
 * Extends a scenario with per-side fog-of-war and AI flags, kept in two-element arrays indexed by
 * the side value cast to int. New and Read fill the flags along with the base scenario. Write
 * appends the flags as two 1/0 lines after the base data. ForcesInHex uses the fog flags to decide
 * whether a hex shows forces.
 */
using System.IO;
using Classic;

namespace VELRINIX
{
	public class Control : Scenario
	{
		bool[] _is_fow = new bool[2]{false, false};

        bool[] _is_ai = new bool[2] { false, false };

		public Control(FileOpener file_open) : base(file_open)
		{
		}

		public bool New(TextReader istr, bool[] is_fow, bool[] is_ai)
		{
			// The flags are copied even if the base load failed, and the base result is returned
			// afterwards; both arrays passed in need at least two elements.
			bool result = base.New(istr);
			_is_fow[0] = is_fow[0];
			_is_fow[1] = is_fow[1];
			_is_ai[0] = is_ai[0];
			_is_ai[1] = is_ai[1];
			return result;
		}

		public override bool IsFOW(SideValue side)
		{
			return _is_fow[(int)side];
		}

		public void SetFOW(SideValue side, bool is_fow)
		{
			_is_fow[(int)side] = is_fow;
		}

        public override bool IsAI(SideValue side)
        {
            return _is_ai[(int)side];
        }

        public void SetAI(SideValue side, bool is_ai)
        {
            _is_ai[(int)side] = is_ai;
        }

		/// <summary>
		/// True as soon as one counter in the hex belongs to a side without fog of war, so a hex
		/// holding only fogged sides reports no forces.
		/// </summary>
		public override bool ForcesInHex(HexCoor hex)
		{
			foreach (Counter counter in Counters(hex))
			{
				if (!IsFOW(SideOf(counter)))
				{
					return true;
				}
			}
			return false;
		}

		public bool Read(TextReader istr)
		{
			bool result = base.Read(istr);
			int[] fow = new int[2];
			int[] ai = new int[2];
			// The flags are read after the base data even when the base read failed. A bad flag
			// token returns false and leaves the existing flags unchanged; on success the base
			// result is returned.
			if (!StreamIO.Read(istr, out fow[0]) || !StreamIO.Read(istr, out fow[1]) || !StreamIO.Read(istr, out ai[0]) || !StreamIO.Read(istr, out ai[1]))
			{
				return false;
			}
			_is_fow[0] = fow[0] != 0;
			_is_fow[1] = fow[1] != 0;
			_is_ai[0] = ai[0] != 0;
			_is_ai[1] = ai[1] != 0;
			return result;
		}

		public bool Write(TextWriter ostr)
		{
			bool result = base.Write(ostr);
            // Writes 1 or 0 so Read can parse each flag back as an integer.
            ostr.WriteLine("{0} {1}", _is_fow[0] ? 1 : 0, _is_fow[1] ? 1 : 0);
            ostr.WriteLine("{0} {1}", _is_ai[0] ? 1 : 0, _is_ai[1] ? 1 : 0);
			return result;
		}
	}
}
