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

		private int _max_index;

		private string _context_file = "";

		private SideContext _setting = new SideContext();

		protected List<BaseItem> _org_list = new List<BaseItem>();

		protected FileOpener _file_open;

		public void Clear()
		{
			this._org_list.Clear();
		}

		public BaseItem Copy(BaseItem item, bool increment)
		{
			BaseItem up = item.Up;
			if (item.IsSeaUnit())
			{
				SeaUnitItem seaUnitItem = (SeaUnitItem)item;
				SeaUnitItem seaUnitItem1 = new SeaUnitItem(up);
				seaUnitItem1.Set(seaUnitItem);
				if (!increment || this.FromIndex(seaUnitItem.Index) == null)
				{
					seaUnitItem1.Index = seaUnitItem.Index;
					if (this._max_index <= seaUnitItem.Index)
					{
						this._max_index = seaUnitItem.Index + 1;
					}
				}
				else
				{
					seaUnitItem1.Index = this._max_index++;
				}
				return seaUnitItem1;
			}
			if (item.IsAirUnit())
			{
				AirUnitItem airUnitItem = (AirUnitItem)item;
				AirUnitItem airUnitItem1 = new AirUnitItem(up);
				airUnitItem1.Set(airUnitItem);
				if (!increment || this.FromIndex(airUnitItem.Index) == null)
				{
					airUnitItem1.Index = airUnitItem.Index;
					if (this._max_index <= airUnitItem.Index)
					{
						this._max_index = airUnitItem.Index + 1;
					}
				}
				else
				{
					airUnitItem1.Index = this._max_index++;
				}
				return airUnitItem1;
			}
			CompoundItem compoundItem = (CompoundItem)item;
			CompoundItem compoundItem1 = new CompoundItem(up);
			compoundItem1.Set(compoundItem);
			if (!increment || this.FromIndex(item.Index) == null)
			{
				compoundItem1.Index = item.Index;
				if (this._max_index <= item.Index)
				{
					this._max_index = item.Index + 1;
				}
			}
			else
			{
				compoundItem1.Index = this._max_index++;
			}
			foreach (BaseItem orgList in compoundItem.OrgList)
			{
				BaseItem baseItem = this.Copy(orgList, increment);
				baseItem.Up = compoundItem1;
				compoundItem1.OrgList.Add(baseItem);
			}
			return compoundItem1;
		}

		public BaseItem FromIndex(int index)
		{
			foreach (BaseItem _orgList in this._org_list)
			{
				BaseItem baseItem = _orgList.FromIndex(index);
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
				List<BaseItem> baseItems1 = this.ParentOf(item, (listIter as CompoundItem).OrgList);
				if (baseItems1 == null)
				{
					continue;
				}
				return baseItems1;
			}
			return null;
		}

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
			this.Clear();
            if (!StreamIO.Read(istr, out this._version) || !StreamIO.Read(istr, out this._max_index))
            {
                return false;
            }
			istr.ReadLine();
			this._context_file = istr.ReadLine();
			if (!this.ReadContext())
			{
				return false;
			}
			string str = "";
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
				if (baseItem.MaxIndex() >= this._max_index)
				{
					this._max_index = baseItem.MaxIndex() + 1;
				}
			}
			return true;
		}

		public OB(FileOpener file_open)
		{
			this._version = 1;
			this._max_index = 0;
			this._file_open = file_open;
		}

		public List<BaseItem> ParentOf(BaseItem item)
		{
			return this.ParentOf(item, this._org_list);
		}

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
			ostr.WriteLine(1);
			ostr.WriteLine(this._max_index);
			ostr.WriteLine(this._context_file);
			foreach (BaseItem _orgList in this._org_list)
			{
				_orgList.Write(ostr, 0);
			}
			return true;
		}
	}
}
