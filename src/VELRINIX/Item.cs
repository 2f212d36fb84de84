/*
 * Represents an order of battle as a tree: CompoundItem nodes hold child items, and SeaUnitItem
 * and AirUnitItem leaves each point at a Craft from a shared list. Each item keeps its parent in
 * Up, plus an index used for lookup, a force and a proficiency. Read and Write use a line-based
 * text form in which a tag letter (O, P or A) starts each item, followed by its integers. NewItem
 * turns that tag into an empty item that then reads the rest, and a compound's children sit
 * between Begin and End lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
	public abstract class BaseItem
	{
		/// <summary>
		/// Index and force start at -1 until set or read, and proficiency starts at
		/// DefaultProficiency.
		/// </summary>
		public BaseItem(BaseItem up)
		{
			_force = -1;
			_up = up;
			_index = -1;
			_proficiency = DefaultProficiency;
			_name = "";
		}
		public int Index
		{ get { return _index; } set { _index = value; } }
		/// <summary>
		/// Skips one character, the space NameWrite puts before the name, then takes the rest of
		/// the line, so the name must be the last field on its line and may contain spaces.
		/// </summary>
		public bool NameRead(System.IO.TextReader istr)
		{
			istr.Read();
			_name = istr.ReadLine();
			return true;
		}
		public bool NameWrite(TextWriter ostr)
		{
			ostr.Write(' ');
			ostr.WriteLine(_name);
			return true;
		}
		/// <summary>
		/// Copies force, name and proficiency only; index and parent stay as they were.
		/// </summary>
		public void Set(BaseItem item)
		{
			_force = item.Force;
			_name = item.Name;
			_proficiency = item.Proficiency;
		}
		public int Force
		{ get { return _force; } set { _force = value; } }
		public virtual void SetForce(int force) { _force = force; }
		public int Proficiency
		{ get { return _proficiency; } set { _proficiency = value; } }
		public virtual void SetProficiency(int proficiency)
		{ _proficiency = proficiency; }
		public string Name
		{ get { return _name; } set { _name = value; } }
		public BaseItem Up
		{ get { return _up; } set { _up = value; } }
		/// <summary>
		/// Walks up from item through its Up chain, so an item counts as above itself; returns
		/// false once the chain ends.
		/// </summary>
		public bool IsAbove(BaseItem item)
		{
			for (; item != null; item = item.Up)
				if (item == this)
					return true;
			return false;
		}
		// type functions
		public virtual bool IsUnit()
		{ return IsSeaUnit() || IsAirUnit(); }
		public virtual bool IsSeaUnit()
		{ return false; }
		public virtual bool IsAirUnit()
		{ return false; }
		/// <summary>
		/// Returns a leaf's own index; CompoundItem overrides this to take the maximum over its
		/// subtree.
		/// </summary>
		public virtual int MaxIndex()
		{ return _index; }
		public virtual BaseItem FromIndex(int index)
		{ return null; }
		public virtual int Number
		{ get { return 0; } set { } }
		public virtual Craft Base  
		{ get { return null; } set { } }
		/// <summary>
		/// Maps a tag to an empty item with up as its parent; any other tag gives null, which
		/// CompoundItem.Read treats as a failure.
		/// </summary>
		public static BaseItem NewItem(string buffer, BaseItem up)
		{
			if (buffer == "O")
				return new CompoundItem(up);
			else if (buffer == "P")
				return new SeaUnitItem(up);
			else if (buffer == "A")
				return new AirUnitItem(up);
			else
				return null;
		}
		public abstract bool Read(TextReader istr, List<Craft> crafts, int version);
		public abstract bool Write(TextWriter ostr, int margin);
		public static string CategoryString(CategoryValue category)
		{
			switch (category)
			{
			case(CategoryValue.XOrganizationValue): return MsgOrganization; break;
			case(CategoryValue.XSeacraftValue): return MsgSeacraft; break;
			case(CategoryValue.XAircraftValue): return MsgAircraft; break;
			default: return MsgUnknown; break;
			} 
		}
		/// <summary>
		/// Writes four spaces per level of margin; a zero or negative margin writes nothing.
		/// </summary>
		public static void Indent(System.IO.TextWriter ostr, int margin)
		{
			while (margin-- > 0)
				ostr.Write("    ");
		}
		// member data
		protected int _index;
		protected int _force;
		protected string _name;
		protected BaseItem _up;
		protected int _proficiency;

		// constants
		public const int NumberCategories = 3;
		public const int MaxForces = 6;
		public const int DefaultProficiency = 4;
		private const string MsgOrganization = "Organization";
		private const string MsgSeacraft = "Seacraft";
		private const string MsgAircraft = "Aircraft";
		private const string MsgUnknown = "Unknown";
	}

	public class CompoundItem : BaseItem
	{
		public CompoundItem(BaseItem up) : base(up)
		{ }
		/// <summary>
		/// Pushes the new force down the whole subtree, since each compound child repeats this for
		/// its own children.
		/// </summary>
		public override void SetForce(int force)
		{
			base.SetForce(force);
			foreach (BaseItem item in _org_list)
				item.SetForce(force);
		}
		public override void SetProficiency(int proficiency)
		{
			base.SetProficiency(proficiency);
			foreach (BaseItem item in _org_list)
				item.SetProficiency(proficiency);
		}
		/// <summary>
		/// Reads index, proficiency, force and name, then expects Begin and reads tagged children
		/// until End. A child that fails to read is still added to the list before returning false,
		/// so the tree holds everything read so far.
		/// </summary>
		public override bool Read(TextReader istr, List<Craft> crafts, int version)
		{
			if (!Classic.StreamIO.Read(istr,out _index) ||
			    !Classic.StreamIO.Read(istr,out _proficiency) ||
			    !Classic.StreamIO.Read(istr,out _force))
				return false;
			NameRead(istr);
			string buffer;
			if (!Classic.StreamIO.Read(istr,out buffer))
				return false;
			if (buffer != "Begin")
				return false;
			while (Classic.StreamIO.Read(istr,out buffer) && buffer != "End")
			{
				BaseItem item = NewItem(buffer,this);
				if (item == null)
					return false;
				else if (!item.Read(istr,crafts,version))
				{
					_org_list.Add(item);
					return false;
				}
				_org_list.Add(item);
			}
			return buffer == "End";
		}
		/// <summary>
		/// Children are written one level deeper than the O line, at the same margin as the Begin
		/// and End lines.
		/// </summary>
		public override bool Write(TextWriter ostr, int margin)
		{
			Indent(ostr,margin);
			ostr.Write("O");
			ostr.Write(' ');
			ostr.Write(_index);
			ostr.Write(' ');
			ostr.Write(_proficiency);
			ostr.Write(' ');
			ostr.Write(_force);
			NameWrite(ostr);
			Indent(ostr,margin+1);
			ostr.WriteLine("Begin");
			foreach (BaseItem item in _org_list)
				item.Write(ostr,margin+1);
			Indent(ostr,margin+1);
			ostr.WriteLine("End");
			return true;
		}
		public List<BaseItem> OrgList
		{ get { return _org_list; } set { _org_list = value; } }
		public override int MaxIndex()
		{
			int result = _index;
			foreach (BaseItem item in _org_list)
			{
				int test = item.MaxIndex();
				if (test > result)
					result = test;
			}
			return result;
		}
		/// <summary>
		/// Searches depth first, checking this node before its children in list order, and returns
		/// the first item with a matching index.
		/// </summary>
		public override BaseItem FromIndex(int index)
		{
			if (index == _index)
				return this;
			foreach (BaseItem item in _org_list)
			{
				BaseItem res = item.FromIndex(index);
				if (res != null)
					return res;
			}
			return null;
		}
		/// <summary>
		/// Looks only at direct children. Returns true if item0 appears before item1, and false if
		/// item1 comes first or neither is present; when both are the same item the answer is true.
		/// </summary>
		public bool Preceeds(BaseItem item0, BaseItem item1)
		{
			foreach (BaseItem item in _org_list)
				if (item == item0)
					return true;
				else if (item == item1)
					return false;
			return false;
		}
		private List<BaseItem> _org_list = new List<BaseItem>();
	}
	
	public class SeaUnitItem : BaseItem
	{
		public SeaUnitItem(BaseItem up) : base(up)
		{ _base = null; }
		public void Set(SeaUnitItem item)
		{
			base.Set(item);
			_base = (Seacraft)item.Base;
		}
		public override Craft Base
		{ get { return _base; } set { _base = (Seacraft)value; } }
		/// <summary>
		/// The craft id is read before the name because NameRead consumes the rest of the line. The
		/// id must resolve through Craft.ToCraft to a seacraft; otherwise false is returned, with
		/// the fields read so far left in place.
		/// </summary>
		public override bool Read(TextReader istr, List<Craft> crafts, int version)
		{
			if (!Classic.StreamIO.Read(istr,out _index) ||
			    !Classic.StreamIO.Read(istr,out _proficiency) ||
			    !Classic.StreamIO.Read(istr,out _force))
				return false;
			string buffer;
			if (!Classic.StreamIO.Read(istr,out buffer))
				return false;
			Craft craft = Craft.ToCraft(buffer,crafts);
			if (craft == null || craft.Type != CraftValue.XSeacraft)
				return false;
			_base = (Seacraft)craft;
			NameRead(istr);
			return true;
		}
		public override bool Write(TextWriter ostr, int margin)
		{
			Indent(ostr,margin);
			ostr.Write('P');
			ostr.Write(' ');
			ostr.Write(_index);
			ostr.Write(' ');
			ostr.Write(_proficiency);
			ostr.Write(' ');
			ostr.Write(_force);
			ostr.Write(' ');
			// Requires a base craft to be set; the id written here is what ToCraft resolves on the
			// next Read.
			ostr.Write(_base.Id);
			NameWrite(ostr);
			return true;
		}
		public override bool IsSeaUnit()
		{ return true; }
		public override BaseItem FromIndex(int index)
		{ 
			if (_index != index)
				return null;
			return this;
		}
		private Seacraft _base;
	}

	public class AirUnitItem : BaseItem
	{
		public AirUnitItem(BaseItem up) : base(up)
		{ _base = null; _number = 0; }
		public void Set(AirUnitItem item)
		{
			base.Set(item);
			_base = (Aircraft)item.Base;
			_number = item.Number;
		}
		public override Craft Base
		{ get { return _base; } set { _base = (Aircraft)value; } }
		public override int Number
		{ get { return _number; } set { _number = value; } }
		/// <summary>
		/// Same layout as a sea unit, with the count in _number following force, and the craft must
		/// be an aircraft.
		/// </summary>
		public override bool Read(TextReader istr, List<Craft> crafts, int version)
		{
			if (!Classic.StreamIO.Read(istr,out _index) ||
			    !Classic.StreamIO.Read(istr,out _proficiency) ||
			    !Classic.StreamIO.Read(istr,out _force) ||
			    !Classic.StreamIO.Read(istr,out _number))
				return false;
			string buffer;
			if (!Classic.StreamIO.Read(istr,out buffer))
				return false;
			Craft craft = Craft.ToCraft(buffer,crafts);
			if (craft == null || craft.Type != CraftValue.XAircraft)
				return false;
			_base = (Aircraft)craft;
			NameRead(istr);
			return true;
		}
		public override bool Write(TextWriter ostr, int margin)
		{
			Indent(ostr,margin);
			ostr.Write('A');
			ostr.Write(' ');
			ostr.Write(_index);
			ostr.Write(' ');
			ostr.Write(_proficiency);
			ostr.Write(' ');
			ostr.Write(_force);
			ostr.Write(' ');
			ostr.Write(_number);
			ostr.Write(' ');
			ostr.Write(_base.Id);
			NameWrite(ostr);
			return true;
		}
		public override bool IsAirUnit()
		{ return true; }
		public override BaseItem FromIndex(int index)
		{ 
			if (_index != index)
				return null;
			return this;
		}
		private Aircraft _base;
		private int _number;
	}
}
