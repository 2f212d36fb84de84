/*
 * Describes a craft type by id, name, notation, capability, signature and CraftValue, with
 * Seacraft and Aircraft as concrete forms. Each type lives in its own data file that begins with a
 * version number followed by records. ReadCrafts keeps reading records until one fails, and
 * WriteCrafts writes the current version and then every craft of the chosen type. Static helpers
 * create, copy and find crafts by id.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace VELRINIX
{
	public abstract class Craft
	{
		/// <summary>
		/// Written at the start of each data file; ReadCrafts refuses any file with a higher
		/// version.
		/// </summary>
		public const int Version = 4;

		protected CraftValue _type;
		/// <summary>
		/// Strings start empty, not null, so notation tests and id lookups work before a Read.
		/// </summary>
		protected string _id = "";
		protected string _name = "";
		protected string _notation = "";
		protected int _capability;
		protected int _signature;

		protected Craft()
		{
		}

		public CraftValue Type
		{
			get { return _type; }
		}

		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string Notation
		{
			get { return _notation; }
			set { _notation = value; }
		}

		public int Capability
		{
			get { return _capability; }
			set { _capability = value; }
		}

		public int Signature
		{
			get { return _signature; }
			set { _signature = value; }
		}

		public bool IsUndersea()
		{
			if (_type != CraftValue.XSeacraft) return false;
			// Only seacraft noted SS, SSN or SSGN are undersea; Counter.IsSubmerged depends on
			// this.
			return _notation == "SS" || _notation == "SSN" || _notation == "SSGN";
		}

		public bool IsHelicopter()
		{
			if (_type != CraftValue.XAircraft) return false;
			return _notation == "AH" || _notation == "CH" || _notation == "SH" || _notation == "UH";
		}

		public abstract bool Read(TextReader istr, List<Load> loads, int version);

		public abstract bool Write(TextWriter ostr);

		public static Craft MakeCraft(CraftValue type)
		{
			switch (type)
			{
				case CraftValue.XSeacraft: return new Seacraft();
				case CraftValue.XAircraft: return new Aircraft();
				default: return null;
			}
		}

		/// <summary>
		/// Uses the subclass copy constructor; the cast relies on Type agreeing with the object's
		/// class.
		/// </summary>
		public static Craft CopyCraft(Craft craft)
		{
			switch (craft.Type)
			{
				case CraftValue.XSeacraft: return new Seacraft((Seacraft)craft);
				case CraftValue.XAircraft: return new Aircraft((Aircraft)craft);
				default : return null;
			}
		}

		public static Craft FindCraft(string id, List<Craft> crafts)
		{
			foreach (Craft craft in crafts)
			{
				// The first craft with a matching id wins; null when none matches.
				if (craft.Id == id) return craft;
			}
			return null;
		}

		public static bool ReadCrafts(TextReader istr, CraftValue type, List<Craft> crafts, List<Load> loads)
		{
			int version;
			// Fails before reading any record if the version is missing or newer than Version; an
			// older version is passed on to each record's Read.
			if (!Classic.StreamIO.Read(istr, out version) || version > Craft.Version)
			{
				return false;
			}
			for (; ; )
			{
				Craft craft = MakeCraft(type);
				if (craft == null) return false;
				// A failed record ends the list and still counts as success, so end of data stops
				// the loop; the failed record is not added.
				if (!craft.Read(istr, loads, version)) return true;
				crafts.Add(craft);
			}
		}

		public static void WriteCrafts(TextWriter ostr, CraftValue type, List<Craft> crafts)
		{
			// The version goes first so ReadCrafts can check it; crafts of the other type in the
			// shared list are skipped.
			ostr.WriteLine(Craft.Version);
			foreach (Craft craft in crafts)
			{
				if (craft.Type == type) craft.Write(ostr);
			}
		}

		public static Craft ToCraft(string buffer, List<Craft> crafts)
		{
			foreach (Craft craft in crafts)
			{
				if (buffer == craft.Id) return craft;
			}
			return null;
		}

		public static void ReadCrafts(List<Craft> crafts, List<Load> loads, Classic.FileOpener file_open)
		{
			// Seacraft are read first, so they come before aircraft in the list.
			ReadSeacrafts(crafts, loads, file_open);
			ReadAircrafts(crafts, loads, file_open);
		}

		public static void ReadSeacrafts(List<Craft> crafts, List<Load> loads, Classic.FileOpener file_open)
		{
			using (TextReader istr = file_open("Seacraft.dat"))
			{
				ReadCrafts(istr, CraftValue.XSeacraft, crafts, loads);
			}
		}

		public static void ReadAircrafts(List<Craft> crafts, List<Load> loads, Classic.FileOpener file_open)
		{
			using (TextReader istr = file_open("Aircraft.dat"))
			{
				ReadCrafts(istr, CraftValue.XAircraft, crafts, loads);
			}
		}

		public static void WriteSeacrafts(List<Craft> crafts)
		{
			// Overwrites the file at this relative path.
			using (TextWriter ostr = new StreamWriter("Seacraft.dat"))
			{
				WriteCrafts(ostr, CraftValue.XSeacraft, crafts);
			}
		}

		public static void WriteAircrafts(List<Craft> crafts)
		{
			using (TextWriter ostr = new StreamWriter("Aircraft.dat"))
			{
				WriteCrafts(ostr, CraftValue.XAircraft, crafts);
			}
		}
    }
}
