/*
 * Holds an order of battle: a list of top-level items plus a running index counter. Each item is a
 * sea unit, an air unit or a compound item holding further items. Read loads a header with
 * version, index counter and the name of a side context file, reads that context through the
 * FileOpener delegate, then reads items until the input ends. Copy, NewIndex and Read keep
 * _max_index above every index used, so new items get unused numbers. Write emits the header, then
 * each top-level item at depth 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Classic;

namespace VELRINIX
{
	public class OB
	{
		private const int NewVersion = 1;

		private int _version;

		/// <summary>
		/// Next index to hand out; NewIndex returns it and then advances it by one.
		/// </summary>
		private int _max_index;

		private string _context_file = "";

		private SideContext _setting = new SideContext();

		protected List<BaseItem> _org_list = new List<BaseItem>();

		protected FileOpener _file_open;

		public void Clear()
		{
			this._org_list.Clear();
		}

		/// <summary>
		/// Deep-copies an item and, for compounds, all descendants with the same increment setting.
		/// When increment is false or the index is not yet in the tree, the copy keeps the original
		/// index and _max_index is raised past it. Otherwise it takes the next free index: copying
		/// index 4 while 4 exists and _max_index is 10 gives 10 and leaves 11.
		/// </summary>
		public BaseItem Copy(BaseItem item, bool increment)
		{
			BaseItem up = item.Up;
			if (item.IsSeaUnit())
			{
				SeaUnitItem seaUnitItem = (SeaUnitItem)item;
				SeaUnitItem seaUnitCopy = new SeaUnitItem(up);
				seaUnitCopy.Set(seaUnitItem);
				if (!increment || this.FromIndex(seaUnitItem.Index) == null)
				{
					seaUnitCopy.Index = seaUnitItem.Index;
					if (this._max_index <= seaUnitItem.Index)
					{
						this._max_index = seaUnitItem.Index + 1;
					}
				}
				else
				{
					seaUnitCopy.Index = this._max_index++;
				}
				return seaUnitCopy;
			}
			if (item.IsAirUnit())
			{
				AirUnitItem airUnitItem = (AirUnitItem)item;
				AirUnitItem airUnitCopy = new AirUnitItem(up);
				airUnitCopy.Set(airUnitItem);
				if (!increment || this.FromIndex(airUnitItem.Index) == null)
				{
					airUnitCopy.Index = airUnitItem.Index;
					if (this._max_index <= airUnitItem.Index)
					{
						this._max_index = airUnitItem.Index + 1;
					}
				}
				else
				{
					airUnitCopy.Index = this._max_index++;
				}
				return airUnitCopy;
			}
			// Any item that is neither a sea unit nor an air unit is treated as a CompoundItem.
			CompoundItem compoundItem = (CompoundItem)item;
			CompoundItem compoundCopy = new CompoundItem(up);
			compoundCopy.Set(compoundItem);
			if (!increment || this.FromIndex(item.Index) == null)
			{
				compoundCopy.Index = item.Index;
				if (this._max_index <= item.Index)
				{
					this._max_index = item.Index + 1;
				}
			}
			else
			{
				compoundCopy.Index = this._max_index++;
			}
			foreach (BaseItem child in compoundItem.OrgList)
			{
				BaseItem baseItem = this.Copy(child, increment);
				// Each copied child is reparented to the new compound, not to the source.
				baseItem.Up = compoundCopy;
				compoundCopy.OrgList.Add(baseItem);
			}
			return compoundCopy;
		}

		/// <summary>
		/// Asks each top-level item to search its own subtree and returns the first match in list
		/// order, or null.
		/// </summary>
		public BaseItem FromIndex(int index)
		{
			foreach (BaseItem orgItem in this._org_list)
			{
				BaseItem baseItem = orgItem.FromIndex(index);
				if (baseItem != null)
				{
					return baseItem;
				}
			}
			return null;
		}

		public string ContextFile
		{
			get
			{
				return this._context_file;
			}
		}

		public int MaxIndex
		{
			get
			{
				return this._max_index;
			}

            set
            {
                this._max_index = value;
            }
		}

		public int NewIndex()
		{
			return this._max_index++;
		}

		public System.Collections.Generic.List<BaseItem> OrgList
		{
			get
			{
				return this._org_list;
			}

            set
            {
                this._org_list = value;
            }
		}

		/// <summary>
		/// Returns the list that directly contains the item, compared by reference, searching
		/// compound items depth-first; units are not descended into. Null means the item is not in
		/// the tree.
		/// </summary>
		private List<BaseItem> ParentOf(BaseItem item, List<BaseItem> list)
		{
			foreach (BaseItem listIter in list)
			{
				if (listIter == item)
				{
					return list;
				}
				if (listIter.IsUnit())
				{
					continue;
				}
				List<BaseItem> parent = this.ParentOf(item, (listIter as CompoundItem).OrgList);
				if (parent == null)
				{
					continue;
				}
				return parent;
			}
			return null;
		}

		/// <summary>
		/// A null file name fails without calling the opener, and the reader is closed whether or
		/// not the context parses.
		/// </summary>
		private bool ReadContext()
		{
            if (this._context_file == null)
            {
                return false;
            }

            TextReader tr = this._file_open(_context_file);

            if (tr == null)
            {
                return false;
            }
            if (!this._setting.Read(tr))
            {
                tr.Close();
                return false;
            }
            tr.Close();
            return true;
		}

		public bool Read(TextReader istr, List<Craft> crafts)
		{
			// Clears the existing items first, so a failed read leaves only what was parsed before
			// the failure.
			this.Clear();
            if (!StreamIO.Read(istr, out this._version) || !StreamIO.Read(istr, out this._max_index))
            {
                return false;
            }
			// Discards the rest of the line after the index token, so the context file name comes
			// from the next line.
			istr.ReadLine();
			this._context_file = istr.ReadLine();
			if (!this.ReadContext())
			{
				return false;
			}
			string str = "";
			// Each item starts with a type token. An unknown type stops the read with false, and
			// an item that fails its own Read is still added before false is returned. Reaching
			// the end of input ends the loop with true.
			while (StreamIO.Read(istr, out str))
			{
				BaseItem baseItem = BaseItem.NewItem(str, null);
				if (baseItem == null)
				{
					return false;
				}
				if (!baseItem.Read(istr, crafts, this._version))
				{
					this._org_list.Add(baseItem);
					return false;
				}
				this._org_list.Add(baseItem);
				// Keeps the counter past the highest index inside each item even when the header
				// value was lower; for example, header 5 and item maximum 8 give 9.
				if (baseItem.MaxIndex() >= this._max_index)
				{
					this._max_index = baseItem.MaxIndex() + 1;
				}
			}
			return true;
		}

		public OB(FileOpener file_open)
		{
			this._version = NewVersion;
			this._max_index = 0;
			this._file_open = file_open;
		}

		public List<BaseItem> ParentOf(BaseItem item)
		{
			return this.ParentOf(item, this._org_list);
		}

		/// <summary>
		/// The new name is kept even if reading the context fails.
		/// </summary>
		public bool SetContextFile(string context_file)
		{
			this._context_file = context_file;
			return this.ReadContext();
		}

		public SideContext Setting
		{
			get
			{
				return this._setting;
			}
			set
			{
				this._setting = value;
			}
		}

		public int Version
		{
			get
			{
				return this._version;
			}
		}

		public bool Write(TextWriter ostr)
		{
			// The header records the current format version, not the version the data was read
			// with.
			ostr.WriteLine(NewVersion);
			ostr.WriteLine(this._max_index);
			ostr.WriteLine(this._context_file);
			foreach (BaseItem orgItem in this._org_list)
			{
				orgItem.Write(ostr, 0);
			}
			return true;
		}
	}
}
