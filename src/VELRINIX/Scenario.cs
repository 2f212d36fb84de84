/*
 * Holds the game state on top of the base chart: a counter list and six mine counts for each hex,
 * plus markers, shots, per-side target lists, air operations and objectives, and it reads and
 * writes them as one versioned text save. A save has a version line, a title, a header (turn,
 * time, victory thresholds, losses and the chart, order-of-battle and rule files it names), then
 * records that each start with an integer code, ending with 0. Reading the header loads the named
 * files, and loading a chart reallocates the hex grids, so counter records must follow it. After
 * all records are read, SetIndexes turns stored indexes into object references, and WriteCounters
 * turns them back into indexes through GetBase before saving.
 */
using Classic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VELRINIX {
	public partial class Scenario : Chart {
		/// <summary>
		/// Highest save version Read accepts; Read stamps _version to it after loading and Write
		/// always emits it, so an older save is rewritten in this layout.
		/// </summary>
		private const int XNewVersion = 18;
		/// <summary>
		/// Record codes that open each body record; Read's switch dispatches on them and a 0 ends
		/// the body.
		/// </summary>
		private const int XSeaCounterCode = 1;
		private const int XAirCounterCode = 2;
		private const int XMineCode = 3;
		private const int XMarkerCode = 4;
		private const int XShotCode = 5;
		private const int XTargetCode = 6;
		private const int XAirOperationCode = 7;
		private const int XObjectiveCode = 8;
		private const int XIntRange = 10;
		private const int PercentRow = 0;
		private const int SinkRow = 1;
		private const int KillRow = 2;
		private const int RestoreRow = 3;
		

		/// <summary>
		/// Version of the save being read; record readers check it to skip fields older saves lack,
		/// for example the mine count before 2, the time before 3 and the victory thresholds before
		/// 17.
		/// </summary>
		private int _version;
		private string _title = "";
		private string _chart_file = "";
		private string _oob_file = "";
		private string _rule_file = "";
		private Time _current_time = new Time(1, 0, 0, 0);
		private int _current_turn;
		private int _maximum_turn;

		private List<Load> _loads = new List<Load>();
		private List<Craft> _crafts = new List<Craft>();
		private List<Shot> _shots = new List<Shot>();

		private string[] _side_name = new string[2];

		private HexCoor _thex = new HexCoor(-1, -1);
		private Rules _logic = new Rules();
		private List<Marker> _markers = new List<Marker>(); 
		/// <summary>
		/// One list per hex, indexed [x, y] and sized Width by Height; list order matters because
		/// SetSeaBase, Carrier, FlagshipOf and the stored Sidx indexes all depend on positions
		/// within a hex.
		/// </summary>
		private List<Counter>[,] _counters;
		private StringBuilder _builder = new StringBuilder();
		private StringBuilder _hbuilder = new StringBuilder();
		private Random _random = new Random();
		private OB _oob;

		/// <summary>
		/// One marker list per side, 0 and 1; the save stores entries as indexes into _markers.
		/// </summary>
		private List<Marker>[] _target_list = new List<Marker>[2];
		private List<Macro> _macros = new List<Macro>();
		private List<AirOperation> _air_operations = new List<AirOperation>();
		private double[] _losses = new double[2];
		/// <summary>
		/// Six counts per hex, one for each direction 0 to 5; a zero means no mines there and is
		/// never written by WriteMines.
		/// </summary>
		private int[,][] _mines;
		private TextWriter _log_file;
		private int _major_defeat, _minor_defeat, _minor_victory, _major_victory;
		private Action<List<Encounter>> _encounter_report;
		private Action<List<Engagement>> _engagement_report;
		private Counter _counter;
		private List<Objective> _objectives = new List<Objective>();

		/// <summary>
		/// _target_list must be allocated before Clear, which empties both lists, and loads are
		/// read before crafts because crafts are built against _loads; the grids take the Width and
		/// Height the base chart has at this point.
		/// </summary>
		public Scenario(FileOpener file_open) : base(file_open) {
			_oob = new OB(file_open);
			_target_list[0] = new List<Marker>();
			_target_list[1] = new List<Marker>();
			Clear();
			_side_name[0] = "Blue";
			_side_name[1] = "Red";

			Load.ReadLoads(_loads, _file_open);
			Craft.ReadCrafts(_crafts, _loads, _file_open);

			InitCounters();
			InitMines();
		}

		/// <summary>
		/// Replaces every hex list, dropping all counters; it also runs from Init after a chart is
		/// read, so the grid matches the new chart size.
		/// </summary>
		private void InitCounters() {
			_counters = new List<Counter>[Width, Height];
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_counters[x, y] = new List<Counter>();
				}
			}
		}

		private void InitMines() {
			_mines = new int[Width, Height][];
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_mines[x, y] = new int[6];
					for (int d = 0; d < 6; d++) {
						_mines[x, y][d] = 0;
					}
				}
			}
		}

		/// <summary>
		/// Toggles logging: when a log is open this closes it and ignores filename, otherwise it
		/// opens a new writer on filename.
		/// </summary>
		public void SetLogFile(string filename) {
			if (_log_file != null) {
				_log_file.Close();
				_log_file = null;
			}
			else {
				_log_file = new System.IO.StreamWriter(filename);
			}
		}

		public int Version { get { return _version; } }

		/// <summary>
		/// Resets the title, file names, time (to the current rules' StartOfDay), turns and the
		/// marker, shot, target, operation and objective lists; counters and mines are left alone
		/// and are reset only when a chart is read.
		/// </summary>
		public void Clear() {
			_title = "";
			_chart_file = _oob_file = _rule_file = "";
			_current_time.Clear();
			_current_time.Hour = _logic.StartOfDay;
			_current_turn = _maximum_turn = 1;
			_markers.Clear();
			_shots.Clear();
			_target_list[0].Clear();
			_target_list[1].Clear();
			_air_operations.Clear();
			_objectives.Clear();
		}

		public int CurrentTurn { get { return _current_turn; } set { _current_turn = value; } }
		public int MaximumTurn { get { return _maximum_turn; } set { _maximum_turn = value; } }
		public Time CurrentTime { get { return _current_time; } set { _current_time = value; } }
		/// <summary>
		/// Returns the stored list itself, so callers that add or remove entries change the
		/// scenario directly; a hex outside the grid throws IndexOutOfRangeException.
		/// </summary>
		public List<Counter> Counters(HexCoor hex) { return _counters[hex.X, hex.Y]; }
		public void SetCounters(HexCoor hex, List<Counter> list) { _counters[hex.X, hex.Y] = list; }
		public int[] Mines(HexCoor hex) { return _mines[hex.X, hex.Y]; }
		public List<Marker> Markers { get { return _markers; } set { _markers = value; } }
		public List<Load> Loads { get { return _loads; } set { _loads = value; } }
		public List<Craft> Crafts { get { return _crafts; } set { _crafts = value; } }
		public List<Shot> Shots { get { return _shots; } set { _shots = value; } }

		/// <summary>
		/// Reads the type code, builds the marker through the factory and fails on an unknown type
		/// (null); markers are appended in file order, which fixes the indexes that target records
		/// and Midx refer to.
		/// </summary>
		private bool ReadMarker(TextReader istr) {
			Int32 type;
			if (!StreamIO.Read(istr, out type)) return false;
			Marker marker = Marker.MakeMarker((MarkerType)type);
			if (marker == null) return false;
			if (!marker.Read(istr, _loads, _version)) return false;
			_markers.Add(marker);
			return true;
		}

		/// <summary>
		/// Snaps the time and runs the per-hex starting setup even when Read fails, then returns
		/// Read's result.
		/// </summary>
		public bool New(TextReader istr) {
			bool ret = Read(istr);
			SyncTime();
			SetStarting();
			return ret;
		}
		/// <summary>
		/// Rounds the hour down to a multiple of StartOfDay: with StartOfDay 6 and hour 14, 14 % 6
		/// = 2, so the hour becomes 12; StartOfDay must be nonzero or the modulo throws
		/// DivideByZeroException.
		/// </summary>
		public void SyncTime() {
			_current_time.Hour -= _current_time.Hour % _logic.StartOfDay;
		}

		public void SetStarting() {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					SetStarting(_thex);
				}
			}
		}
		public virtual bool IsFOW(SideValue side) { return false; }
		public virtual bool IsAI(SideValue side) { return false; }
		/// <summary>
		/// Each marker is written as code, type and then its own data; no WriteLine follows here,
		/// unlike shots and operations, so any line break comes from marker.Write.
		/// </summary>
		private void WriteMarkers(TextWriter ostr) {
			foreach (Marker marker in Markers) {
				ostr.Write(XMarkerCode);
				ostr.Write(' ');
				ostr.Write((int)marker.Type);
				ostr.Write(' ');
				marker.Write(ostr);
			}
		}

		public string ChartFile { get { return _chart_file; } }
		/// <summary>
		/// Loading a chart reallocates the counter and mine grids through Init, so counters already
		/// placed are discarded.
		/// </summary>
		public bool SetChartFile(string chart_file) {
			_chart_file = chart_file;
			return ReadChart();
		}
		public string OobFile { get { return _oob_file; } }
		public bool SetOobFile(string oob_file) {
			_oob_file = oob_file;
			return ReadOob();
		}
		public string RuleFile { get { return _rule_file; } }
		public bool SetRuleFile(string rule_file) {
			_rule_file = rule_file;
			return ReadRules();
		}

		private bool ReadShot(TextReader istr) {
			Shot shot = new Shot();
			if (!ReadShot(istr, shot)) return false;
			_shots.Add(shot);
			return true;
		}
		/// <summary>
		/// The side selects list 0 or 1 and mix indexes _markers, so marker records must come
		/// before target records, as Write emits them; a side outside 0 to 1 or a mix outside the
		/// marker list throws.
		/// </summary>
		private bool ReadTarget(TextReader istr) {
			Int32 side, mix;
			if (!StreamIO.Read(istr, out side)) return false;
			if (!StreamIO.Read(istr, out mix)) return false;
			_target_list[side].Add(_markers[mix]);
			return true;
		}

		private bool ReadAirOperation(TextReader istr) {
			AirOperation operation = new AirOperation();
			if (!operation.Read(istr, _oob, _version)) return false;
			_air_operations.Add(operation);
			return true;
		}

		private bool ReadObjective(TextReader istr) {
			Objective objective = new Objective();
			if (!objective.Read(istr, _version)) {
				return false;
			}
			_objectives.Add(objective);
			return true;
		}

		private void WriteShots(TextWriter ostr) {
			foreach (Shot shot in Shots) {
				ostr.Write(XShotCode);
				ostr.Write(' ');
				WriteShot(ostr, shot);
				ostr.WriteLine();
			}
		}

		/// <summary>
		/// Writes the marker's current index; a targeted marker no longer in _markers gives -1 and
		/// is skipped, so no record points at a missing marker.
		/// </summary>
		private void WriteTargetList(TextWriter ostr, int side) {
			foreach (Marker marker in _target_list[side]) {
				int mix = _markers.IndexOf(marker);
				if (mix != -1) {
					ostr.Write(XTargetCode);
					ostr.Write(' ');
					ostr.Write(side);
					ostr.Write(' ');
					ostr.Write(mix);
					ostr.WriteLine();
				}
			}
		}

		private void WriteAirOperations(TextWriter ostr) {
			foreach (AirOperation operation in _air_operations) {
				ostr.Write(XAirOperationCode);
				ostr.Write(' ');
				operation.Write(ostr);
				ostr.WriteLine();
			}
		}

		private void WriteObjectives(TextWriter ostr) {
			foreach (Objective objective in _objectives) {
				ostr.Write(XObjectiveCode);
				ostr.Write(' ');
				objective.Write(ostr);
				ostr.WriteLine();
			}
		}

		/// <summary>
		/// Clears the state, checks the version, reads the title and header (which loads the named
		/// files and reallocates the grids), then dispatches records until a 0; any failing record
		/// or unknown code returns false and leaves the partly read state in place.
		/// </summary>
		public bool Read(TextReader istr) {
			Clear();
			if (!StreamIO.Read(istr, out _version) || 
				_version > XNewVersion) return false;
			// Discards the rest of the version line so the title ReadLine starts on its own line.
			istr.ReadLine();
			_title = istr.ReadLine();
			if (!ReadHeader(istr)) return false;
			Int32 task;
			// The loop stops on a 0 code or when no integer can be read, and both cases count as
			// success.
			while (StreamIO.Read(istr, out task) && task != 0) {
				switch (task) {
					case XSeaCounterCode:
						if (!ReadCounter(istr, CraftValue.XSeacraft)) {
							return false;
						}
						break;
					case XAirCounterCode:
						if (!ReadCounter(istr, CraftValue.XAircraft)) {
							return false;
						}
						break;
					case XMineCode:
						if (!ReadMine(istr)) {
							return false;
						}
						break;
					case XMarkerCode:
						if (!ReadMarker(istr)) {
							return false;
						}
						break;
					case XShotCode:
						if (!ReadShot(istr)) {
							return false;
						}
						break;
					case XTargetCode:
						if (!ReadTarget(istr)) {
							return false;
						}
						break;
					case XAirOperationCode:
						if (!ReadAirOperation(istr)) {
							return false;
						}
						break;
					case XObjectiveCode:
						if (!ReadObjective(istr)) {
							return false;
						}
						break;
					default:
						return false;
				}
			}
			// Save in XNewVersion
			_version = XNewVersion;
			// Runs only after every record is in, so marker and counter indexes resolve whatever
			// order the records came in.
			SetIndexes();
			MakePaths();
			return true;
		}

		/// <summary>
		/// Emits the current layout; markers precede target records because ReadTarget looks
		/// markers up by index, and WriteCounters refreshes each air counter's base indexes before
		/// writing it.
		/// </summary>
		public bool Write(TextWriter ostr) {
			ostr.WriteLine(XNewVersion);
			ostr.WriteLine(_title);
			if (!WriteHeader(ostr)) return false;
			WriteCounters(ostr);
			WriteMines(ostr);
			WriteMarkers(ostr);
			WriteShots(ostr);
			WriteTargetList(ostr, 0);
			WriteTargetList(ostr, 1);
			WriteAirOperations(ostr);
			WriteObjectives(ostr);
			ostr.WriteLine("0");
			return true;
		}

		/// <summary>
		/// Reads hex, direction and count; saves before version 2 carry no count, so such a record
		/// sets the mine count to 1.
		/// </summary>
		private bool ReadMine(TextReader istr) {
			HexCoor hex = new HexCoor(-1, -1);
			if (!hex.Read(istr)) return false;

			Int32 dn;
			if (!StreamIO.Read(istr, out dn)) return false;
			Int32 m = 1;
			if (_version >= 2) {
				if (!StreamIO.Read(istr, out m)) return false;
			}
			_mines[hex.X, hex.Y][dn] = m;
			return true;
		}

		/// <summary>
		/// Writes one line per nonzero entry as code, x, y, direction and count.
		/// </summary>
		private void WriteMines(TextWriter ostr) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					for (int d = 0; d < 6; d++) {
						int m = _mines[x, y][d];
						if (m != 0) {
							ostr.WriteLine("{0} {1} {2} {3} {4}", 
										   XMineCode, x, y, d,
										   m);
						}
					}
				}
			}
		}

		/// <summary>
		/// Averages the coordinates of every hex where ForcesInHex is true, unweighted by the
		/// number of counters and truncated by integer division: hexes (2,3) and (5,4) give (7/2,
		/// 7/2) = (3,3); with no such hex it returns (0,0).
		/// </summary>
		public HexCoor CenterOfGravity() {
			int x = 0, y = 0, n = 0;
			HexCoor u = new HexCoor(-1, -1);
			for (int i = 0; i < Width; i++) {
				for (int j = 0; j < Height; j++) {
					u.Set(i, j);
					if (ForcesInHex(u)) {
						x += i;
						y += j;
						n++;
					}
				}
			}
			if (n == 0) return new HexCoor(0, 0);
			return new HexCoor(x / n, y / n);
		}

		/// <summary>
		/// The base version counts any counter in the hex; derived classes can override it.
		/// </summary>
		public virtual bool ForcesInHex(HexCoor hex) { return Counters(hex).Count != 0; }
		public string SideName(SideValue side) {
			return _side_name[(int)side];
		}

		public Rules Logic { get { return _logic; } }
		public OB OrderOfBattle { get { return _oob; } }
		public string Title { get { return _title; } set { _title = value; } }

		/// <summary>
		/// True as soon as a second sea counter whose side is not under fog of war turns up in the
		/// hex; air counters and fogged ships are ignored.
		/// </summary>
		public bool HasGroups(HexCoor hex) {
			bool found = false;
			foreach (Counter counter in Counters(hex)) {
				BaseItem base_item = counter.Base;
				SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];
				if (counter is SeaCounter && !IsFOW(side)) {
					if (found) return true;
					found = true;
				}
			}
			return false;
		}

		/// <summary>
		/// The counter at idx must be a flagship, and the next sea counter after it, skipping air
		/// counters, must not be one, so the flagship has at least one follower; a last sea counter
		/// gives false.
		/// </summary>
		public bool IsGroup(HexCoor hex, int idx) {
			Counter counter = Counters(hex)[idx];
			if (!counter.HasFlag(Counter.XFlagship)) return false;
			while (++idx < Counters(hex).Count) {
				Counter next = Counters(hex)[idx];
				if (next is SeaCounter) {
					return !next.HasFlag(Counter.XFlagship);
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first match in _markers order, or null.
		/// </summary>
		public Marker MarkerAt(HexCoor hex) {
			foreach (Marker marker in _markers) {
				if (marker.Coor == hex) return marker;
			}
			return null;
		}

		public Marker MarkerAt(HexCoor hex, MarkerType type) {
			foreach (Marker marker in _markers) {
				if (marker.Type == type && marker.Coor == hex) return marker;
			}
			return null;
		}
		
		/// <summary>
		/// Appends the counter to its hex in file order, and that order is what later Sidx indexes
		/// and backward scans rely on.
		/// </summary>
		private bool ReadCounter(TextReader istr, CraftValue type) {
			HexCoor hex = new HexCoor(-1, -1);
			if (!hex.Read(istr)) return false;
			Counter counter = Counter.MakeCounter(type);
			if (!counter.Read(istr, _oob, _version)) return false;
			_counters[hex.X, hex.Y].Add(counter);
			return true;
		}

		private void SetIndexes() {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					SetIndexes(_thex);
				}
			}
		}

		/// <summary>
		/// Picks a base in priority order: the marker index Midx, then the sea counter at Sidx in
		/// Bhex, then, for counters flagged AirAlert, a base inferred from the terrain of their own
		/// hex.
		/// </summary>
		private void SetBase(Counter counter, HexCoor hex) {
			if (counter is AirCounter) {
				AirCounter air_counter = (AirCounter)counter;
				if (air_counter.Midx != -1) {
					air_counter.AirBase = Markers[air_counter.Midx];
				}
				else if (air_counter.Sidx != -1 && air_counter.Bhex.IsValid()) {
					air_counter.SeaBase = (SeaCounter)Counters(air_counter.Bhex)[air_counter.Sidx];
				}
				else if (air_counter.HasFlag(Counter.AirAlert)) {
					if (Area(hex).IsLand) {
						SetAirBase(air_counter, hex);
					}
					else if (Area(hex).IsWater) {
						SetSeaBase(air_counter, hex);
					}
				}
				// The indexes are cleared after use, so they hold meaning only between reading and
				// resolving, or between GetBase and writing.
				air_counter.Midx = air_counter.Sidx = -1;
			}
		}

		/// <summary>
		/// Gives null when the hex has no air base marker.
		/// </summary>
		private void SetAirBase(AirCounter air_counter, HexCoor hex) {
			air_counter.AirBase = MarkerAt(hex, MarkerType.XAirBaseMarker);
		}

		/// <summary>
		/// Scans back from the air counter's own position to the start of the list, and the nearest
		/// sea counter before it becomes the base; if none precedes it, or the counter is not in
		/// the list (IndexOf gives -1), the base stays null.
		/// </summary>
		private void SetSeaBase(AirCounter air_counter, HexCoor hex) {
			air_counter.SeaBase = null;
			int idx = Counters(hex).IndexOf(air_counter);
			for (int i = idx; i >= 0; i--) {
				Counter counter = Counters(hex)[i];
				if (counter is SeaCounter) {
					air_counter.SeaBase = (SeaCounter)counter;
					return;
				}
			}
		}



		/// <summary>
		/// Air counters get GetBase first so their Midx, Sidx and Bhex match current list positions
		/// when counter.Write stores them.
		/// </summary>
		private void WriteCounters(TextWriter ostr) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					foreach (Counter counter in Counters(_thex)) {
						if (counter is SeaCounter) {
							ostr.Write(XSeaCounterCode);
						}
						else if (counter is AirCounter) {
							ostr.Write(XAirCounterCode);
							GetBase((AirCounter)counter);
						}
						ostr.Write(" {0} {1} ", x, y);
						counter.Write(ostr);
					}
				}
			}
		}
		/// <summary>
		/// An empty line means the save names no chart; it returns true without reloading, so the
		/// grids keep their current size.
		/// </summary>
		private bool ReadChartFile(TextReader istr) {
			_chart_file = istr.ReadLine();
			if (_chart_file == "") return true;
			return ReadChart();
		}


		/// <summary>
		/// Fails when the opener gives null or the chart does not parse, and Init runs only after a
		/// successful read.
		/// </summary>
		private bool ReadChart() {
			using (TextReader istr = _file_open(_chart_file)) {
				if (istr == null) return false;
				if (!base.Read(istr)) return false;
			}
			Init();
			return true;
		}

		private bool ReadOobFile(TextReader istr) {
			_oob_file = istr.ReadLine();
			if (_oob_file == "") return true;
			return ReadOob();
		}

		/// <summary>
		/// The order of battle is read against the crafts loaded in the constructor.
		/// </summary>
		private bool ReadOob() {
			using (TextReader istr = _file_open(_oob_file)) {
				if (istr == null) return false;
				if (!_oob.Read(istr, _crafts)) return false;
			}
			return true;
		}

		private bool ReadRuleFile(TextReader istr) {
			_rule_file = istr.ReadLine();
			if (_rule_file == "") return true;
			return ReadRules();
		}

		/// <summary>
		/// Macros load only after the rules themselves read successfully.
		/// </summary>
		private bool ReadRules() {
			using (TextReader istr = _file_open(_rule_file)) {
				if (istr == null) return false;
				if (!_logic.Read(istr)) return false;
			}
			return ReadMacros();
		}

		/// <summary>
		/// The macro file name replaces the last three characters of the rule file name with "mac",
		/// so "pacific.rul" becomes "pacific.mac"; the name needs at least three characters. A
		/// missing file is not an error, the leading integer is passed to every Macro.Read, and the
		/// first failing read ends the list with success.
		/// </summary>
		private bool ReadMacros() {
			_macros.Clear();
			string s = _rule_file.Substring(0, _rule_file.Length - 3) + "mac";
			using (TextReader istr = _file_open(s)) {
				if (istr == null) return true;
				int n;
				if (!StreamIO.Read(istr, out n)) return false;
				istr.ReadLine();
				for (; ; ) {
					Macro m = new Macro();
					if (!m.Read(istr, n)) return true;
					_macros.Add(m);
				}
			}
		}

		/// <summary>
		/// Fields absent from older versions keep defaults: the time starts at StartOfDay, and the
		/// thresholds are 0 before version 17.
		/// </summary>
		private bool ReadHeader(TextReader istr) {
			if (!StreamIO.Read(istr, out _current_turn) ||
				!StreamIO.Read(istr, out _maximum_turn)) {
				return false;
			}
			_current_time.Clear();
			_current_time.Hour = _logic.StartOfDay;
			if (_version >= 3) {
				if (!_current_time.Read(istr)) return false;
			}
			_major_defeat = _minor_defeat = _minor_victory = _major_victory = 0;
			if (_version >= 17) {
				if (!StreamIO.Read(istr, out _major_defeat) || 
					!StreamIO.Read(istr, out _minor_defeat) || 
					!StreamIO.Read(istr, out _minor_victory) ||
					!StreamIO.Read(istr, out _major_victory)) {
					return false;
				}
				if (!StreamIO.Read(istr, out _losses[0]) || !StreamIO.Read(istr, out _losses[1])) return false;
			}
			// Drops the rest of the numeric line so the three file-name ReadLine calls each start
			// on a new line.
			istr.ReadLine();

			// Chart, order of battle and rules are read in that fixed order, and the first failure
			// stops the header.
			if (!ReadChartFile(istr) || !ReadOobFile(istr) || !ReadRuleFile(istr)) return false;
			InitPath();
			return true;
		}

		/// <summary>
		/// Always writes the full version-17 header: turns with time, the four thresholds, both
		/// losses and the three file names.
		/// </summary>
		private bool WriteHeader(TextWriter ostr) {
			ostr.Write("{0} {1} ", _current_turn, _maximum_turn);
			_current_time.Write(ostr);
			ostr.WriteLine();
			ostr.WriteLine("{0} {1} {2} {3}", _major_defeat, _minor_defeat, _minor_victory, _major_victory);
			ostr.WriteLine("{0} {1}", _losses[0], _losses[1]);
			ostr.WriteLine(_chart_file);
			ostr.WriteLine(_oob_file);
			ostr.WriteLine(_rule_file);
			return true;
		}

		private void Init() {
			InitCounters();
			InitMines();
		}

		/// <summary>
		/// Scans back from the ship itself, so a flagship is its own; it returns null if there is
		/// no earlier flagship or the ship is not in the hex, because IndexOf then gives -1.
		/// </summary>
		private SeaCounter FlagshipOf(SeaCounter sea_counter, HexCoor hex) {
			for (int n = Counters(hex).IndexOf(sea_counter); n >= 0; n--) {
				Counter counter = Counters(hex)[n];
				if (counter.HasFlag(Counter.XFlagship)) {
					return (SeaCounter)counter;
				}
			}
			return null;
		}

		/// <summary>
		/// Dynamic orders name only the intercept and avoid codes; others go through the rules
		/// lookup, and an unknown code gives "".
		/// </summary>
		private string FlightName(AirMission order) {
			if (IsDynamicOrder(order)) {
				if (order.Flight == _logic.InterceptCode) return "Intercept";
				if (order.Flight == _logic.AvoidCode) return "Avoid";
			}
			else {
				AirFlight flight = _logic.ToAirFlight(order.Flight);
				if (flight != null) return flight.Name;
			}
			return "";
		}

		private string TaskingName(AirMission order) {
			AirTasking tasking = _logic.ToAirTasking(order.Tasking);
			if (tasking != null) return tasking.Name;
			return "";
		}
		/// <summary>
		/// Reverses SetBase by storing the marker index and the sea base's hex and position, so the
		/// save can rebuild the links.
		/// </summary>
		private void GetBase(AirCounter counter) {
			if (counter.AirBase != null) {
				counter.Midx = Markers.IndexOf(counter.AirBase);
			}
			if (counter.SeaBase != null) {
				HexCoor hex = FindCounter(counter.SeaBase);
				counter.Sidx = Counters(hex).IndexOf(counter.SeaBase);
				counter.Bhex = hex;
			}
		}

		public void SetIndexes(HexCoor hex) {
			foreach (Counter counter in Counters(hex)) {
				SetIndexes(counter, hex);
			}
		}

		private void SetIndexes(Counter counter, HexCoor hex) {
			SetBase(counter, hex);
			SetTarget(counter);
		}

		/// <summary>
		/// Checks only the first mission of the first order list; Tidx must fall within the target
		/// hex's list, and a failed cast is swallowed, leaving Target unchanged.
		/// </summary>
		public void SetTarget(Counter counter) {
			if (counter is AirCounter) {
				AirCounter air_counter = (AirCounter)counter;
				if (air_counter.Orders.Count != 0 && air_counter.Orders[0].Count != 0) {
					AirMission order = air_counter.Orders[0][0];
					if (IsDynamicOrder(order) && order.Tidx != -1 && order.Tidx < Counters(order.To).Count) {
						try {
							order.Target = (AirCounter)Counters(order.To)[order.Tidx];
						}
						catch {
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears AirAlert along with the link, so SetBase will not infer a new base from terrain
		/// for these counters later.
		/// </summary>
		public void RemoveSeaBase(SeaCounter sea_counter) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					foreach (Counter counter in Counters(_thex)) {
						if (counter is AirCounter && ((AirCounter)counter).SeaBase == sea_counter) {
							((AirCounter)counter).SeaBase = null;
							counter.DelFlag(Counter.AirAlert);
						}
					}
				}
			}
		}

		public void RemoveAirBase(Marker air_base) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					foreach (Counter counter in Counters(_thex)) {
						if (counter is AirCounter && ((AirCounter)counter).AirBase == air_base) {
							((AirCounter)counter).AirBase = null;
							counter.DelFlag(Counter.AirAlert);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the last sea counter listed before air_counter; if air_counter is not in the
		/// hex, it returns the last sea counter in the hex, or null if there is none.
		/// </summary>
		public SeaCounter Carrier(Counter air_counter, HexCoor hex) {
			SeaCounter carrier = null;
			foreach (Counter counter in Counters(hex)) {
				if (counter == air_counter) return carrier;
				if (counter is SeaCounter) {
					carrier = (SeaCounter)counter;
				}
			}
			return carrier;
		}

		private void DeleteMissions(SideValue side, HexCoor hex) {
			foreach (Counter counter in Counters(hex)) {
				if (SideOf(counter) != side) continue;
				if (counter is SeaCounter) {
					(counter as SeaCounter).Orders.Clear();
				}
				else if (counter is AirCounter) {
					(counter as AirCounter).Orders.Clear();
				}
			}
		}

		private void DeleteMissions(SideValue side) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					_thex.Set(x, y);
					DeleteMissions(side, _thex);
				}
			}
		}

		/// <summary>
		/// The index advances only when nothing is removed, so consecutive operations of the same
		/// side are all deleted.
		/// </summary>
		private void DeleteOperations(SideValue side) {
			int i = 0;
			while (i < _air_operations.Count) {
				AirOperation operation = _air_operations[i];
				if (operation.Side == side) {
					_air_operations.RemoveAt(i);
				}
				else {
					i++;
				}
			}
		}

		/// <summary>
		/// Prefixes each line with the day and a two-digit hh:mm:ss, and flushes after each
		/// message; with no log open it does nothing.
		/// </summary>
		private void Log(string message, params Object[] args) {
			if (_log_file != null) {
				_log_file.Write("Day {0} Time {1:d2}:{2:d2}:{3:d2} ",
					_current_time.Day,
					_current_time.Hour,
					_current_time.Minute,
					_current_time.Second);
				_log_file.WriteLine(message, args);
				_log_file.Flush();
			}
		}

		/// <summary>
		/// Hides the force name when ShowSide is false and, under fog of war, the unit name and
		/// staying power, so a ship shows "damaged 2" instead of "damaged 2/5".
		/// </summary>
		private string FormatHit(CounterHit hit) {
			_hbuilder.Clear();
			Counter counter = hit.Target;
			BaseItem base_item = counter.Base;
			Craft craft = base_item.Base;
			SideValue side = SideOf(counter);
			if (!ShowSide(counter)) {
				_hbuilder.Append("Unknown");
			}
			else {
				_hbuilder.Append(OrderOfBattle.Setting.NameOf[base_item.Force]);
			}
			_hbuilder.AppendFormat(" {0}", craft.Notation);
			if (!IsFOW(side)) {
				_hbuilder.AppendFormat(" {0}", base_item.Name);
			}
			if (counter is AirCounter) {
				_hbuilder.AppendFormat(" lost {0} aircraft", hit.Loss);
			}
			else if (counter is SeaCounter) {
				if (IsFOW(side)) {
					_hbuilder.AppendFormat(" damaged {0}", hit.Loss);
				}
				else {
					_hbuilder.AppendFormat(" damaged {0}/{1}", hit.Loss, ((Seacraft)craft).StayingPower);
				}
			}
			_hbuilder.AppendFormat(" ({0} VP)", VPoints(counter, hit.Loss));
			return _hbuilder.ToString();
		}

		private string FormatHit(MarkerHit hit) {
			_hbuilder.Clear();
			Marker marker = hit.Target;
			string forcename = OrderOfBattle.Setting.NameOf[marker.Force];
			_hbuilder.AppendFormat("{0} {1} damaged {2}", forcename, Marker.Description(marker), hit.Loss);
			return _hbuilder.ToString();
		}

		/// <summary>
		/// Skips orders whose path has a single hex and finds the first order whose path starts at
		/// path[0], then removes that order and all later ones: with orders A, B and C where B
		/// matches, only A remains.
		/// </summary>
		private void TrimOldOrders(SeaCounter counter, List<HexCoor> path) {
			if (path.Count == 0) return;
			HexCoor hex = path[0];
			for (int i = 0; i < counter.Orders.Count; i++) {
				SeaMission order = counter.Orders[i];
				List<HexCoor> new_path = order.Path;
				if (new_path.Count == 1) continue;
				HexCoor new_hex = new_path[0];
				if (hex.Equals(new_hex)) {
					while (i < counter.Orders.Count) {
						counter.Orders.RemoveAt(i);
					}
					break;
				}
			}
		}

		private bool CanLand(AirCounter counter, HexCoor hex) {
			SideValue side = SideOf(counter);
			return HasAirBase(hex, side) || HasLandingShip(hex, side);
		}

		private bool HasAirBase(HexCoor hex, SideValue side) {
			Marker marker = MarkerAt(hex, MarkerType.XAirBaseMarker);
			if (marker == null) return false;
			return SideOf(marker) == side;
		}

		/// <summary>
		/// Counts an own-side sea counter with nonzero AirCapacity that is not flagged Guarding.
		/// </summary>
		private bool HasLandingShip(HexCoor hex, SideValue side) {
			foreach (Counter counter in Counters(hex)) {
				BaseItem base_item = counter.Base;
				Craft craft = base_item.Base;
				if (counter is SeaCounter && SideOf(counter) == side &&
					!counter.HasFlag(Counter.Guarding) &&
					((Seacraft)craft).AirCapacity != 0) return true;
			}
			return false;
		}

		private bool CanAttack(AirCounter counter, HexCoor hex) {
			SideValue side = SideOf(counter);
			BaseItem base_item = counter.Base;
			Aircraft craft = (Aircraft)base_item.Base;
			return craft.HasLoad(Load.LandAttack) && HasTarget(hex, side);
		}

		/// <summary>
		/// Uses the first marker in the hex and reports a target only if it belongs to the other
		/// side.
		/// </summary>
		private bool HasTarget(HexCoor hex, SideValue side) {
			Marker marker = MarkerAt(hex);
			if (marker == null) return false;
			return SideOf(marker) != side;
		}

		/// <summary>
		/// False only when this side is not under fog of war but the other side is.
		/// </summary>
		private bool GoodTarget(SideValue side) {
			if (IsFOW(side)) return true;
			return !IsFOW(SideContext.OtherSide(side));
		}

		private double ObjectivePoints(Objective objective, HexCoor hex) {
			double points = 0;
			foreach (Counter counter in Counters(hex)) {
				BaseItem base_item = counter.Base;
				if (base_item.IsSeaUnit() && SideOf(counter) == objective.Side) {
					points += ObjectivePoints(objective, (SeaCounter)counter);
				}
			}
			return points;
		}

		/// <summary>
		/// Gives 0 when HasFlag reports the sunk, mobility-kill and firepower-kill mask, otherwise
		/// scale × points × remaining staying power: scale 0.5, points 2, staying power 6 and
		/// damage 2 give 0.5 × 2 × 4 = 4.
		/// </summary>
		private double ObjectivePoints(Objective objective, SeaCounter counter) {
			BaseItem base_item = counter.Base;
			Seacraft craft = (Seacraft)base_item.Base;
			if (counter.HasFlag(Counter.XIsSunk | Counter.XMobilityKill | Counter.XFirepowerKill)) return 0;
			double p = _logic.VPoints(craft.Id, craft.Capability);
			return objective.Scale * p * (craft.StayingPower - counter.Damage);
		}

		// Candidate
		private List<Candidate> _candidates = new List<Candidate>();
		private List<Encounter> _encounters = new List<Encounter>();
		private List<Engagement> _engagements = new List<Engagement>();
		private StringBuilder _dbuilder = new StringBuilder();
		private HexCoor _ahex = new HexCoor(-1, -1);
		private HexCoor _mhex = new HexCoor(-1, -1);
		private HexCoor _fhex = new HexCoor(-1, -1);
		/// <summary>
		/// Holds two slots whose lists are null until assigned.
		/// </summary>
		private List<HexCoor>[] _air_targets = new List<HexCoor>[2];

		// Dynamic Missions
		HexCoor _dhex0 = new HexCoor(-1, -1), _dhex1 = new HexCoor(-1, -1);

		// Intercept
		private List<HexCoor> _has_counter = new List<HexCoor>();
		private HexCoor _phex = new HexCoor(-1, -1);
		private List<Intercept> _intercepts = new List<Intercept>();
		private HexCoor _ihex0 = new HexCoor(-1, -1), _ihex1 = new HexCoor(-1, -1);
		private StringBuilder _ibuilder = new StringBuilder();

		// Selection
		Selection _select = new Selection();

		// Error
		HexCoor _ehex = new HexCoor(-1, -1);
		StringBuilder _ebuilder = new StringBuilder();


		// Resupply
		HexCoor _rhex = new HexCoor(-1, -1);
		StringBuilder _rbuilder = new StringBuilder();

		// Mine

		HexCoor _xhex = new HexCoor(-1, -1), _dhex = new HexCoor(-1, -1);
		StringBuilder _mbuilder = new StringBuilder();

		// Path
		SearchState[,] _searched = new SearchState[0, 0];
		HexCoor _from = new HexCoor(-1, -1), _to = new HexCoor(-1, -1);
		List<PathHex> _tree = new List<PathHex>();
		Selection _pick = new Selection();

	}
}
