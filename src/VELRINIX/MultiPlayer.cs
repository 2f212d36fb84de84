using System.Collections.Generic;

namespace VELRINIX
{
	// a player of a network session: its name, its id on the server and the orgs it commands
	public class MultiPlayer
	{
		public MultiPlayer(string name, int id)
		{ _name = name; _id = id; }
		public string Name
		{ get { return _name; } }
		public int Id
		{ get { return _id; } }
		public List<BaseItem> Orgs
		{ get { return _orgs; } set { _orgs = value; } }
		// member data
		private string _name;
		private int _id;
		/// <summary>
		/// Starts empty; the setter replaces the whole list.
		/// </summary>
		private List<BaseItem> _orgs = new List<BaseItem>();
	}
}
