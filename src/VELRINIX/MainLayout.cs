/*
 * Acts as the root view of the Android game screen. It builds a chart view, an info panel and a
 * status bar, lays them out in portrait or landscape, and routes their touch events into dialogs
 * that create or edit sea and air orders. A java.util Timer posts EngineCallback to the UI thread
 * every 50 ms, which advances the running turn through Control. In network play one device hosts
 * and the others join. Each change is sent as a text message that starts with a one-character
 * prefix, and ProcessData dispatches incoming ones to matching Read methods that rebuild the same
 * state on the receiving side. Scenario state and preferences are saved on Pause and restored on
 * Resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Util;
using Classic;
using Play;

namespace VELRINIX
{
    public class MainLayout : LinearLayout
    {
        /// <summary>
        /// StreamWriter whose int, uint and double overloads always format with the en-US culture,
        /// so numbers written to the saved battle file look the same on every device locale. For
        /// example, a double 2.5 is written as "2.5" and not as "2,5". Only these three overloads
        /// are redirected; other Write overloads keep the writer's default formatting.
        /// </summary>
        public class USStreamWriter : StreamWriter
        {
            public USStreamWriter(Stream stream)
                : base(stream)
            {
            }
            public override void Write(uint value)
            {
                base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
            }
            public override void Write(int value)
            {
                base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
            }
            public override void Write(double value)
            {
                base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
            }
        }

        /// <summary>
        /// Timer task that runs on the java.util Timer thread and hands each tick to the UI thread,
        /// so EngineCallback and everything it touches run on the UI thread.
        /// </summary>
        private class EngineTimerTask : TimerTask
        {
            private MainLayout _main;

            public EngineTimerTask(MainLayout main)
            {
                _main = main;
            }

            public override void Run()
            {
                ((Activity)_main._context).RunOnUiThread(() => _main.EngineCallback());
            }
        }


        static bool _first_choice = true;

        /// <summary>
        /// Counters rebuilt by ReadHex since the last sync message. ReadSync gives their air units
        /// targets and then empties the list, so targeting waits until all hex updates of one
        /// engine tick have arrived.
        /// </summary>
        private List<Counter> _sync = new List<Counter>();
        /// <summary>
        /// Hex the chart starts on. It is loaded from preferences (default -1,-1) and replaced by
        /// the scenario's centre of gravity whenever a scenario is built from assets.
        /// </summary>
        private HexCoor _center = new HexCoor(0, 0);
        private string _author = ""; // used for loaded scenarios
        private string _description = "";

        /// <summary>
        /// Players per side, indexed by (int)SideValue. The first player in a side's list is
        /// treated as that side's commander: ResetAllOrgs and AddPlayer give that player every
        /// top-level org of the side.
        /// </summary>
        private List<MultiPlayer>[] _player = new List<MultiPlayer>[2] { new List<MultiPlayer>(), new List<MultiPlayer>() };


		/// <summary>
		/// First character of every data message body; ProcessData switches on it. Sender and
		/// receiver must use the same letter for each message kind, and the letters must differ
		/// from one another.
		/// </summary>
		private const char XScnPrefix = 'a';
        private const char XSidPrefix = 'b';
        private const char XPlaPrefix = 'c';
        private const char XOrgPrefix = 'd';
        private const char XHexPrefix = 'e';
        private const char XOrdPrefix = 'f';
        private const char XTimPrefix = 'g';
        private const char XRunPrefix = 'h';
        private const char XSynPrefix = 'i';
        private const char XCHitPrefix = 'j';
        private const char XMHitPrefix = 'k';
        private const char XShotPrefix = 'l';
        private const char XOperPrefix = 'm';
        private const char XDelPrefix = 'n';

        private const string MsgHost = "You are the Host for this session";
        private const string MsgYouCommander = "You are the Commander for your side";
        private const string MsgOrgsChanged = "Your org assignments have changed";
        private const string MsgErrReading = "Error reading file";
        private const string MsgHostFile = "Host is responsible for starting, opening, and saving scenarios";
        private const string MsgHostAdvance = "Host is responsible for advancing turn";

        /// <summary>
        /// Dialog ids handed to Activity.ShowDialog and RemoveDialog. The hosting Activity resolves
        /// them when it creates each dialog.
        /// </summary>
        public const int XServerDialog = 0;
        public const int XModeDialog = 1;
        public const int XPlayerDialog = 2;
        public const int XSideDialog = 3;
        public const int XFileLoadDialog = 4;
        public const int XAboutDialog = 5;
        public const int XSeaMissionDialog = 6;
        public const int XAirMissionDialog = 7;
        public const int XBriefingDialog = 8;
        public const int XVictoryDialog = 9;
        public const int XAirOperationDialog = 10;
        public const int XPackageDialog = 11;
        public const int XHelpDialog = 12;
        public const int XStartedDialog = 13;
        public const int XQuickDialog = 14;

        private const int XVelrinixPort = 9253;
        /// <summary>
        /// Default value of _step. Startup and TogglePause restore it, and OnRun divides it by the
        /// chosen speed.
        /// </summary>
        private const int XDefaultStep = 10;
        /// <summary>
        /// Delay and period, in milliseconds, of the engine timer started in ResumeTimers.
        /// </summary>
        private const long XEngineInterval = 50L;

        private Control _control;
        private ForcesView _chart;
        private Info _info;
        private Timer _engine_timer;
        private ChartStatus _status;
        private Context _context;
        private int _width;
        private int _height;
        private string _server_name;
        private string _player_name;
        private int _player_side;
        private int _file_idx;
        private bool _is_executing;
        private bool _is_running;
        private SeaGroup _group;
        private AirCounter _air_counter;
        private bool _is_hover;
        private HexCoor _to;
        private HexCoor _location;
        private int _operation;
        private int _takeoff;
        /// <summary>
        /// Static, so the network objects are shared by every MainLayout instance. A null client
        /// means local play; IsNetwork, IsServer, IsHost and IsCaller are all derived from these
        /// two fields.
        /// </summary>
        private static PlayClient _play_client;
        private static PlayServer _play_server;

        public Action<string> SetTitle;



		/// <summary>
		/// Reused coordinate for the whole-map scan in SetCounterOwner, which avoids creating a new
		/// HexCoor for every hex.
		/// </summary>
		private HexCoor _thex = new HexCoor(-1, -1);

		/// <summary>
		/// buffer[idx] is the prefix character and the message text starts at idx + 1. An unknown
		/// prefix matches no case and the message is silently dropped.
		/// </summary>
		private void ProcessData(byte[] buffer, int idx)
		{
			switch ((char)buffer[idx]) {
				case XScnPrefix:
					ReadAll(buffer, idx + 1);
					break;
				case XSidPrefix:
					ReadSide(buffer, idx + 1);
					break;
				case XPlaPrefix:
					ReadPlayer(buffer, idx + 1);
					break;
				case XOrgPrefix:
					ReadOrgs(buffer, idx + 1);
					break;
				case XHexPrefix:
					ReadHex(buffer, idx + 1);
					break;
				case XOrdPrefix:
					ReadOrders(buffer, idx + 1);
					break;
				case XTimPrefix:
					ReadTime(buffer, idx + 1);
					break;
				case XRunPrefix:
					ReadRunning(buffer, idx + 1);
					break;
				case XSynPrefix:
					ReadSync(buffer, idx + 1);
					break;
				case XCHitPrefix:
					ReadCounterHit(buffer, idx + 1);
					break;
				case XMHitPrefix:
					ReadMarkerHit(buffer, idx + 1);
					break;
				case XShotPrefix:
					ReadShot(buffer, idx + 1);
					break;
				case XOperPrefix:
					ReadAirOperation(buffer, idx + 1);
					break;
				case XDelPrefix:
					ReadDelOperation(buffer, idx + 1);
					break;
			}
		}

		/// <summary>
		/// Only the host pushes the full scenario. A local game has no client, so IsHost is false
		/// and nothing is sent.
		/// </summary>
		private void ModemAll()
		{
			if (IsHost()) {
				SendAll();
			}
		}

        /// <summary>
        /// Message layout: the scenario prefix, then Control's full serialization, then the author
        /// line and the wrapped description. ReadAll reads it back in the same order. The id is
        /// passed straight to SendData; NewPlayer passes the newcomer's id here.
        /// </summary>
        private void SendAll(int id = -1)
        {
            StringWriter ostr = new StringWriter();
            ostr.Write(XScnPrefix);

            _control.Write(ostr);
            WriteDescription(ostr);
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
        }

		/// <summary>
		/// Replaces the whole scenario with the host's copy. The fog of war is then set for the
		/// local side: with _player_side 1, side B is shown and side A (1 - 1 = 0) is fogged. After
		/// that the description is read, Startup runs and the briefing is shown. A read failure
		/// only shows a toast, and the remaining steps still run.
		/// </summary>
		private void ReadAll(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			if ( ! _control.Read(istr)) {
				ErrorMessage(MsgErrReading);
			}
			_control.SetFOW((SideValue)_player_side, false);
			_control.SetFOW((SideValue)(1 - _player_side), true);
			ReadDescription(istr);
			Startup();
			ShowDescription();
		}

        /// <summary>
        /// Body is "side id name" on one line. The name comes last so that ReadSide can take the
        /// rest of the line and names may contain spaces.
        /// </summary>
        private void SendSide(string player_name, int player_id,
                              SideValue side, int id = -1)
        {
            StringWriter ostr = new StringWriter();
            ostr.Write(XSidPrefix);

            ostr.Write("{0} {1} {2}", (int)side, player_id, player_name);
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
        }

		/// <summary>
		/// Handled on the receiving side when a player asks to join a side. A side value other than
		/// A or B falls back to side A. NewPlayer ignores the request unless this device is the
		/// host.
		/// </summary>
		private void ReadSide(byte[] buffer, int idx)
		{
            StringReader istr = new StringReader(Util.Message(buffer, idx));
            int side;
            int player_id;
			if ( ! StreamIO.Read(istr, out side)) {
				return;
			}
			if ( ! StreamIO.Read(istr, out player_id)) {
				return;
			}
			// Skips the single separator character between the id and the name, so the name keeps
			// any inner spaces.
			istr.Read();
			string player_name = istr.ReadLine();
            if (side != (int)SideValue.XSideA && side != (int)SideValue.XSideB) {
                side = (int)SideValue.XSideA;
            }
			NewPlayer(player_name, (SideValue)side, player_id);
		}

        /// <summary>
        /// Same layout as SendSide, but with the player prefix. The host uses it to announce a
        /// player that has been accepted onto a side.
        /// </summary>
        private void SendPlayer(string player_name, int player_id,
                                SideValue side, int id = -1)
        {
            StringWriter ostr = new StringWriter();
            ostr.Write(XPlaPrefix);

            ostr.Write("{0} {1} {2}", (int)side, player_id, player_name);
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
        }

		/// <summary>
		/// Registers the announced player. It then clears that side's orders, because the side's
		/// command has changed. Unlike ReadSide, the side value is cast here without any range
		/// check.
		/// </summary>
		private void ReadPlayer(byte[] buffer, int idx)
		{
            StringReader istr = new StringReader(Util.Message(buffer, idx));
            int side;
            int player_id;
			if ( ! StreamIO.Read(istr, out side)) {
				return;
			}
			if ( ! StreamIO.Read(istr, out player_id)) {
				return;
			}
			istr.Read();
			string player_name = istr.ReadLine();
			AddPlayer(player_name, (SideValue)side, player_id);
			_control.DeleteOrders((SideValue)side);
		}

        /// <summary>
        /// Body is "side id count" followed by one org index per line. ReadOrgs maps each index
        /// back through OrderOfBattle.FromIndex, so both peers must hold the same order of battle.
        /// </summary>
        private void SendOrgs(MultiPlayer player, SideValue side, int id = -1)
        {
            StringWriter ostr = new StringWriter();
            ostr.Write(XOrgPrefix);

            ostr.Write("{0} {1} {2}", (int)side, player.Id, player.Orgs.Count);
            foreach (BaseItem org in player.Orgs) {
                ostr.WriteLine();
                ostr.Write("{0}", org.Index);
            }
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
        }

		/// <summary>
		/// Reading stops at the first field that fails to parse, and no assignment is made, so a
		/// truncated message leaves the player's orgs unchanged.
		/// </summary>
		private void ReadOrgs(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
            int side;
            int id;
			if ( ! StreamIO.Read(istr, out side)) {
				return;
			}
			if ( ! StreamIO.Read(istr, out id)) {
				return;
			}
            int count;
			if ( ! StreamIO.Read(istr, out count)) {
				return;
			}
			List<BaseItem> list = new List<BaseItem>();
			while (count-- > 0) {
                int index;
				if ( ! StreamIO.Read(istr, out index)) {
					return;
				}
				BaseItem org = _control.OrderOfBattle.FromIndex(index);
				list.Add(org);
			}
			AssignOrg(id, (SideValue)side, list);
        }

		/// <summary>
		/// Sends one message per changed hex, and only in network play. Every message carries the
		/// hex's complete counter list rather than a difference.
		/// </summary>
		private void ModemHex(List<HexCoor> changed_hex, int id = -1)
		{
			if (IsNetwork()) {
            	foreach (HexCoor hex in changed_hex) {
					SendHex(hex, id);
            	}
			}
		}

		/// <summary>
		/// Layout: the hex, the counter count, then for each counter its craft type and the
		/// counter's own serialization. The type comes first so that ReadHex can create the right
		/// Counter subclass before reading it.
		/// </summary>
		private void SendHex(HexCoor hex, int id)
		{
            StringWriter ostr = new StringWriter();
            ostr.Write(XHexPrefix);

			hex.Write(ostr);
			ostr.Write(' ');
			ostr.Write(_control.Counters(hex).Count);
            foreach (Counter counter in _control.Counters(hex)) {
                BaseItem org = counter.Base;
                Craft craft = org.Base;
				ostr.Write(' ');
				ostr.Write((int)craft.Type);
                ostr.Write(' ');
				counter.Write(ostr);
            }
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
		}

        /// <summary>
        /// Rebuilds the full contents of one hex. If any counter fails to parse, the method returns
        /// before SetCounters, so the hex keeps its old contents. Counters parsed before the
        /// failure stay in _sync. Each new counter gets its ownership flag from the local player
        /// assignments.
        /// </summary>
        private void ReadHex(byte[] buffer, int idx)
        {
            StringReader istr = new StringReader(Util.Message(buffer, idx));
            HexCoor hex = new HexCoor(-1, -1);
            if ( ! hex.Read(istr)) {
                return;
            }
            int count;
            if ( ! StreamIO.Read(istr, out count)) {
                return;
            }

            List<Counter> list = new List<Counter>();
            while (count-- > 0) {
                int type;
                if ( ! StreamIO.Read(istr, out type)) {
                    return;
                }
                Counter counter = Counter.MakeCounter((CraftValue)type);
                if (counter == null) {
                    return;
                }
                if ( ! counter.Read(istr, _control.OrderOfBattle, _control.Version)) {
                    return;
                }
                SetCounterOwner(counter, hex);
                _sync.Add(counter);
                list.Add(counter);
            }
            _control.SetCounters(hex, list);
        }

		/// <summary>
		/// idx is the counter's position in the hex's counter list. The receiver looks the counter
		/// up by the same position, so both sides must keep their lists in the same order.
		/// </summary>
		private void ModemOrders(HexCoor hex, int idx, int id = -1)
		{
			if (IsNetwork()) {
				SendOrder(hex, idx, id);
			}
		}

        /// <summary>
        /// Layout: hex, counter index, then the orders in the sea or air form. A counter that is
        /// neither sea nor air sends only the hex and index.
        /// </summary>
        private void SendOrder(HexCoor hex, int idx, int id)
        {
            StringWriter ostr = new StringWriter();
            ostr.Write(XOrdPrefix);

			hex.Write(ostr);
			ostr.Write(' ');
			ostr.Write(idx);
            ostr.Write(' ');
            Counter counter = _control.Counters(hex)[idx];
            BaseItem org = counter.Base;
            if (org.IsSeaUnit()) {
                SendSeaOrders((SeaCounter)counter, ostr);
            }
            else if (org.IsAirUnit()) {
                SendAirOrders((AirCounter)counter, ostr);
            }
            ostr.Close();

            _play_client.SendData(id, ostr.ToString());
        }

        /// <summary>
        /// Sea orders are a count followed by each SeaMission.
        /// </summary>
        private void SendSeaOrders(SeaCounter counter, StringWriter ostr)
        {
            ostr.Write(counter.Orders.Count);
            foreach (SeaMission mission in counter.Orders) {
                ostr.Write(' ');
                mission.Write(ostr);
            }
        }

        /// <summary>
        /// Air orders are a list of mission chains: the chain count, then for each chain its
        /// mission count and missions. For example, "2 1 &lt;m&gt; 0" means one chain with a single
        /// mission and one empty chain.
        /// </summary>
        private void SendAirOrders(AirCounter counter, StringWriter ostr)
        {
            ostr.Write(counter.Orders.Count);
            foreach (List<AirMission> list in counter.Orders) {
                ostr.Write(' ');
                ostr.Write(list.Count);
                foreach (AirMission mission in list) {
                    ostr.Write(' ');
                    mission.Write(ostr);
                }
            }
        }

        /// <summary>
        /// Incoming orders are ignored while a turn is running, so orders cannot change partway
        /// through execution.
        /// </summary>
        private void ReadOrders(byte[] buffer, int idx)
        {
            if (_is_running) {
                return;
            }
            StringReader istr = new StringReader(Util.Message(buffer, idx));
            HexCoor hex = new HexCoor(-1, -1);
            if ( ! hex.Read(istr)) {
                return;
            }
            int id;
            if ( ! StreamIO.Read(istr, out id)) {
                return;
            }
            Counter counter = _control.Counters(hex)[id];
            BaseItem org = counter.Base;
            if (org.IsSeaUnit()) {
                ReadSeaOrders((SeaCounter)counter, istr);
            }
            else if (org.IsAirUnit()) {
                ReadAirOrders((AirCounter)counter, istr);
            }
        }

        /// <summary>
        /// Builds a new list and assigns it only after every mission has parsed, so bad input
        /// leaves the counter's previous orders in place.
        /// </summary>
        private void ReadSeaOrders(SeaCounter counter, StringReader istr)
        {
            List<SeaMission> orders = new List<SeaMission>();
            int count;
            if ( ! StreamIO.Read(istr, out count)) {
                return ;
            }
            while (count-- > 0) {
                SeaMission mission = new SeaMission();
                if ( ! mission.Read(istr, _control.Version)) {
                    return;
                }
                orders.Add(mission);
            }
            counter.Orders = orders;
        }

        /// <summary>
        /// Each mission's path is rebuilt locally from its From and To hexes with MakePath. As with
        /// sea orders, the counter's orders are replaced only when the whole message parses.
        /// </summary>
        private void ReadAirOrders(AirCounter counter, StringReader istr)
        {
            List<List<AirMission>> orders = new List<List<AirMission>>();
            int count;
            if ( ! StreamIO.Read(istr, out count)) {
                return;
            }
            while (count-- > 0) {
                List<AirMission> list = new List<AirMission>();
                int num;
                if ( ! StreamIO.Read(istr, out num)) {
                    return;
                }
                while (num-- > 0) {
                    AirMission mission = new AirMission();
                    if ( ! mission.Read(istr, _control.Version)) {
                        return;
                    }
                    _control.MakePath(mission.From, mission.To, mission.Path);
                    list.Add(mission);
                }
                orders.Add(list);
            }
            counter.Orders = orders;
        }

		private void ModemTime(int id = -1)
		{
			if (IsNetwork()) {
				SendTime(id);
			}
		}

		/// <summary>
		/// The current time is sent as a single total from Time.Total(). ReadTime rebuilds it by
		/// advancing a zero time by that amount.
		/// </summary>
		private void SendTime(int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XTimPrefix);
			ostr.Write(_control.CurrentTime.Total());
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// Besides setting the clock, this trims the shot list and clears every air operation,
		/// matching the host's state at this point of the tick. The status bar is refreshed for the
		/// hot hex.
		/// </summary>
		private void ReadTime(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			int total;
			if ( ! StreamIO.Read(istr, out total)) {
				return;
			}
			Time time = new Time(0, 0, 0, 0);
			time.Advance(total);
			_control.CurrentTime = time;
			_control.TrimShots();
			_control.AirOperations.Clear();
			_status.Location(_chart.Hot);
		}

		private void ModemRunning(int id = -1)
		{
			if (IsNetwork()) {
				SendRunning(id);
			}
		}

		/// <summary>
		/// Running state is sent as 1 or 0.
		/// </summary>
		private void SendRunning(int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XRunPrefix);
			ostr.Write(_is_running ? 1 : 0);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// A change to running clears old hits. A change to stopped ends the turn on this side: it
		/// advances the turn, redraws, and at the end of the scenario lifts the fog on both sides
		/// and shows the victory dialog.
		/// </summary>
		private void ReadRunning(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			int running;
			if ( ! StreamIO.Read(istr, out running)) {
				return;
			}
			_is_running = (running != 0);
			_chart.IsRunning = _is_running;
			if (_is_running) {
				_chart.ClearHits();
			}
			else {
				_control.AdvanceTurn();
				_chart.Update();
				if (_control.EndOfScenario()) {
					_control.SetFOW(SideValue.XSideA, false);
					_control.SetFOW(SideValue.XSideB, false);
					OnVictory();
				}
				_status.Location(_chart.Hot);
			}
		}

		private void ModemSync(int id = -1)
		{
			if (IsNetwork()) {
				SendSync(id);
			}
		}

		/// <summary>
		/// The message has only the prefix. It marks the end of one tick's hex updates so that
		/// ReadSync can act on them together.
		/// </summary>
		private void SendSync(int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XSynPrefix);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// Only air units get a target; sea counters in _sync are dropped. The buffer parameters
		/// are unused.
		/// </summary>
		private void ReadSync(byte[] buffer, int idx)
		{
			foreach (Counter counter in _sync) {
                BaseItem org = counter.Base;
				if (org.IsAirUnit()) {
					_control.SetTarget(counter);
				}
			}
			_sync.Clear();
		}

		/// <summary>
		/// Counter hits and marker hits travel with different prefixes. A hit that is neither kind
		/// is not sent.
		/// </summary>
		private void ModemHits(List<Hit> hits, int id = -1)
		{
			if (IsNetwork()) {
				foreach (Hit hit in hits) {
					if (hit.IsCounterHit) {
						SendCounterHit((CounterHit)hit, id);
					}
					else if (hit.IsMarkerHit) {
						SendMarkerHit((MarkerHit)hit, id);
					}
				}
			}
		}

		private void SendCounterHit(CounterHit hit, int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XCHitPrefix);
			_control.WriteCounterHit(ostr, hit);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// The hit is drawn, and its point loss is applied to the target here, because the receiver
		/// does not run the engine itself.
		/// </summary>
		private void ReadCounterHit(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			CounterHit hit = _control.ReadCounterHit(istr);
			if (hit != null) {
				_chart.ShowHit(hit);
				_control.ApplyPointLoss(hit.Target, hit.Loss);
			}
		}

		private void SendMarkerHit(MarkerHit hit, int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XMHitPrefix);
			_control.WriteMarkerHit(ostr, hit);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// Marker hits are only displayed; no loss is applied.
		/// </summary>
		private void ReadMarkerHit(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			MarkerHit hit = _control.ReadMarkerHit(istr);
			if (hit != null) {
				_chart.ShowHit(hit);
			}
		}

		private void ModemShots(List<Shot> shots, int id = -1)
		{
			if (IsNetwork()) {
				foreach (Shot shot in shots) {
					SendShot(shot, id);
				}
			}
		}

		private void SendShot(Shot shot, int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XShotPrefix);
			_control.WriteShot(ostr, shot);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// Shots that fail to parse are dropped; a valid one is appended to Control's shot list.
		/// </summary>
		private void ReadShot(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			Shot shot = new Shot();
			if ( ! _control.ReadShot(istr, shot)) {
				return;
			}
			_control.Shots.Add(shot);
		}

		/// <summary>
		/// Sends every air operation Control holds, one message each.
		/// </summary>
		private void ModemAirOperations(int id = -1)
		{
			if (IsNetwork()) {
				foreach (AirOperation air_operation in _control.AirOperations) {
                    SendAirOperation(air_operation, id);
				}
			}
		}

		private void ModemAirOperation(AirOperation operation, int id = -1)
		{
			if (IsNetwork()) {
				SendAirOperation(operation, id);
			}
		}

		/// <summary>
		/// The operation serializes itself. ReadAirOperation needs the order of battle and the
		/// version to read it back.
		/// </summary>
		private void SendAirOperation(AirOperation operation, int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XOperPrefix);

			operation.Write(ostr);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		private void ReadAirOperation(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			AirOperation operation = new AirOperation();
			if ( ! operation.Read(istr, _control.OrderOfBattle, _control.Version)) {
				return;
			}
			_control.AirOperations.Add(operation);
		}

		private void ModemDelOperation(AirOperation operation, int id = -1)
		{
			if (IsNetwork()) {
				SendDelOperation(operation, id);
			}
		}

		/// <summary>
		/// Uses the same serialization as SendAirOperation, but the delete prefix tells the
		/// receiver to remove the matching operation instead of adding one.
		/// </summary>
		private void SendDelOperation(AirOperation operation, int id)
		{
			StringWriter ostr = new StringWriter();
			ostr.Write(XDelPrefix);

			operation.Write(ostr);
			ostr.Close();

			_play_client.SendData(id, ostr.ToString());
		}

		/// <summary>
		/// Parses the operation and passes it to Control.Delete. How the match is found is up to
		/// Control.
		/// </summary>
		private void ReadDelOperation(byte[] buffer, int idx)
		{
			StringReader istr = new StringReader(Util.Message(buffer, idx));
			AirOperation operation = new AirOperation();
			if ( ! operation.Read(istr, _control.OrderOfBattle, _control.Version)) {
				return;
			}
			_control.Delete(operation);
		}

		// Preferences

		private void SavePreferences()
		{
            // Private preferences file holding the server name, player name and the chart's hot
            // hex. GetPreferences reads the same keys back.
            ISharedPreferences settings = _context.GetSharedPreferences(XPrefsName, FileCreationMode.Private);
			ISharedPreferencesEditor editor = settings.Edit();
			editor.PutString("server_name", _server_name);
			editor.PutString("player_name", _player_name);
			SaveInterface(editor);
			// Commit writes the changes synchronously before Pause returns.
			editor.Commit();
		}

        private const string XPrefsName = "VelrinixPrefsFile";

		/// <summary>
		/// The hot hex is stored as the centre, so the next start can reopen the chart where the
		/// user was looking.
		/// </summary>
		private void SaveInterface(ISharedPreferencesEditor editor)
		{
			editor.PutInt("center_x", _chart.Hot.X);
			editor.PutInt("center_y", _chart.Hot.Y); 
		}

		/// <summary>
		/// Each string read is wrapped in its own try so that a stored value of the wrong type
		/// falls back to an empty string instead of failing.
		/// </summary>
		private void GetPreferences()
		{
			ISharedPreferences settings = _context.GetSharedPreferences(XPrefsName, FileCreationMode.Private);
			try {
				_server_name = settings.GetString("server_name", "");
			}
			catch {
				_server_name = "";
			}
			try {
				_player_name = settings.GetString("player_name", "");
			}
			catch {
				_player_name = "";
			}
			GetInterface(settings);
		}

		/// <summary>
		/// -1 is the default when nothing is stored. StartNewScenario replaces _center only when it
		/// builds a new scenario from assets.
		/// </summary>
		private void GetInterface(ISharedPreferences settings)
		{
			_center.X = settings.GetInt("center_x", -1);
			_center.Y = settings.GetInt("center_y", -1);
		}

		/// <summary>
		/// Maps each unit notation to an index in the info panel's picture set, one block for sea
		/// units and one for air units. Each block starts its indices at 0. Several notations may
		/// share one index, and entries are matched by exact string.
		/// </summary>
		private void SetPictures()
		{
			// Sea units

			_info.SetPicture("NM", 0);
			_info.SetPicture("/CVN", 0);
			_info.SetPicture("ABI", 1);
			_info.SetPicture("/DD", 1);
			_info.SetPicture("ABII", 1);
			_info.SetPicture("ABIIA", 1);
			_info.SetPicture("ABIII", 1);
			_info.SetPicture("LA", 2);
			_info.SetPicture("ST", 3);
			_info.SetPicture("EN", 4);
			_info.SetPicture("LH", 5);
			_info.SetPicture("OHP", 6);
			_info.SetPicture("/FF", 6);
			_info.SetPicture("LYI", 7);
			_info.SetPicture("LYII", 7);
			_info.SetPicture("LYIII", 7);
			_info.SetPicture("WA", 8);
			_info.SetPicture("BR", 9);
			_info.SetPicture("JK", 10);
			_info.SetPicture("SH", 11);
			_info.SetPicture("SO", 12);
			_info.SetPicture("WI", 13);
			_info.SetPicture("AC", 14);
			_info.SetPicture("TW", 15);
			_info.SetPicture("HP", 16);
			_info.SetPicture("SA", 17);
			_info.SetPicture("/LPD", 17);
			_info.SetPicture("ED", 18);
			_info.SetPicture("AU", 19);
			_info.SetPicture("HN", 20);
			_info.SetPicture("/COR", 20);
			_info.SetPicture("HB", 21);
			_info.SetPicture("NP", 22);
			_info.SetPicture("TC", 23);
			_info.SetPicture("/CG", 23);
			_info.SetPicture("BE", 24);
			_info.SetPicture("SP", 25);
			_info.SetPicture("KD", 26);
			_info.SetPicture("AD", 27);
			_info.SetPicture("KN", 28);
			_info.SetPicture("FM", 29);
			_info.SetPicture("LU", 30);
			_info.SetPicture("KT", 31);
			_info.SetPicture("GP", 32);
			_info.SetPicture("PY", 33);
			_info.SetPicture("LAX", 34);
			_info.SetPicture("AV", 35);
			_info.SetPicture("OS", 36);
			_info.SetPicture("AG", 37);
			_info.SetPicture("BD", 38);
			_info.SetPicture("FD", 39);
			_info.SetPicture("ID", 40);
			_info.SetPicture("BY", 41);
			_info.SetPicture("VT", 42);
			_info.SetPicture("TT", 43);
			_info.SetPicture("LK", 44);
			_info.SetPicture("CY", 45);
			_info.SetPicture("FL", 46);
			_info.SetPicture("USV", 47);
			_info.SetPicture("MT", 48);
			_info.SetPicture("OHG", 49);
			_info.SetPicture("VA", 50);
			_info.SetPicture("/SSN", 50);
			_info.SetPicture("TN", 51);
			_info.SetPicture("CH", 52);
			_info.SetPicture("AR", 53);
			_info.SetPicture("KI", 54);
			_info.SetPicture("/SS", 54);
			_info.SetPicture("KII", 54);
			_info.SetPicture("KIIVN", 54);
			_info.SetPicture("VG", 55);
			_info.SetPicture("/CV", 55);
			_info.SetPicture("SV", 56);
			_info.SetPicture("LZ", 57);
			_info.SetPicture("LD", 58);
			_info.SetPicture("JW", 59);
			_info.SetPicture("JH", 60);
			_info.SetPicture("HX", 61);
			_info.SetPicture("HD", 62);
			_info.SetPicture("/FAC", 62);
			_info.SetPicture("CC", 63);
			_info.SetPicture("HC", 64);
			_info.SetPicture("SHX", 65);
			_info.SetPicture("YZ", 66);
			_info.SetPicture("YK", 67);
			_info.SetPicture("YN", 68);
			_info.SetPicture("SR", 69);
			_info.SetPicture("ZB", 70);
			_info.SetPicture("TY", 71);
			_info.SetPicture("JN", 72);
			_info.SetPicture("HA", 73);
			_info.SetPicture("YU", 74);
			_info.SetPicture("HJK", 75);
			_info.SetPicture("/AO", 75);
			_info.SetPicture("SM", 76);
			_info.SetPicture("/AOE", 76);

			// Air units

			_info.SetPicture("Y8", 0);
			_info.SetPicture("Y8X", 0);
			_info.SetPicture("HH60", 1);
			_info.SetPicture("SH60", 1);
			_info.SetPicture("/SH", 1);
			_info.SetPicture("S70", 1);
			_info.SetPicture("MQ8", 2);
			_info.SetPicture("F15E", 3);
			_info.SetPicture("F16C", 4);
			_info.SetPicture("KJ2000", 5);
			_info.SetPicture("KA28", 6);
			_info.SetPicture("KA28VN", 6);
			_info.SetPicture("J10", 7);
			_info.SetPicture("F22", 8);
			_info.SetPicture("F5", 9);
			_info.SetPicture("H6B", 10);
			_info.SetPicture("H6D", 10);
			_info.SetPicture("/B", 10);
			_info.SetPicture("FA18", 11);
			_info.SetPicture("/F", 11);
			_info.SetPicture("EA18", 11);
			_info.SetPicture("F35C", 12);
			_info.SetPicture("S2", 13);
			_info.SetPicture("A6", 14);
			_info.SetPicture("EA6", 15);
			_info.SetPicture("/EA", 15);
			_info.SetPicture("E2", 16);
			_info.SetPicture("/AEW", 16);
			_info.SetPicture("J20", 17);
			_info.SetPicture("AV8", 18);
			_info.SetPicture("A7", 19);
			_info.SetPicture("E3", 20);
			_info.SetPicture("AH1", 21);
			_info.SetPicture("AH64", 22);
			_info.SetPicture("/AH", 22);
			_info.SetPicture("UH1", 23);
			_info.SetPicture("SH2", 24);
			_info.SetPicture("SL300", 25);
			_info.SetPicture("SH3", 26);
			_info.SetPicture("CH53", 27);
			_info.SetPicture("RH53", 27);
			_info.SetPicture("CH46", 28);
			_info.SetPicture("C2", 29);
			_info.SetPicture("P3", 30);
			_info.SetPicture("/ASW", 30);
			_info.SetPicture("SU22", 31);
			_info.SetPicture("SU30", 32);
			_info.SetPicture("SU30VN", 32);
			_info.SetPicture("SU30MA", 32);
			_info.SetPicture("MIG29", 33);
			_info.SetPicture("J8", 34);
			_info.SetPicture("JZ8", 34);
			_info.SetPicture("J15", 35);
			_info.SetPicture("Z8", 36);
			_info.SetPicture("Z9", 37);
			_info.SetPicture("KA31", 38);
			_info.SetPicture("MQ47B", 39);
			_info.SetPicture("/MQ", 39);
			_info.SetPicture("MV22", 40);
		}

        /// <summary>
        /// Control must exist first, because the chart, the info panel and the status bar all
        /// receive it. The chart's and info panel's events are wired to this class's handlers
        /// before the views are added in their layout order. Pictures and charts are registered
        /// last, because they need _info and _chart.
        /// </summary>
        private void Initialize()
        {
			_control = new Control(AssetsFileRead);
			_chart = new ForcesView(_control, _context);
			_chart.OnPeek += new Action(OnPeek);
			_chart.OnSelect += new Action(OnSelect);
			_chart.OnDrag += new Action(OnDrag);
			_chart.OnPoke += new Action(OnPoke);
			_chart.IsValid += new Func<bool, bool>(IsValid);
			_chart.IsFly += new Func<bool>(IsFly);
			_chart.OnInvoke += new Action<Counter, Macro>(MacroCmd);
			_info = new Info(_control, _chart, _context);
			_info.OnScaling += new Info.InfoAction(OnScaling);
			_status = new ChartStatus(_context, _control);

			// One toast is created for centred error messages and one for hex messages, which
			// HexMessage positions over a hex. Both are reused, so a new message replaces the text
			// of the one on screen.
			_error_message = Toast.MakeText(_context, "", ToastLength.Short);
			_error_message.SetGravity(GravityFlags.Center, 0, 0);
			_hex_message = Toast.MakeText(_context, "", ToastLength.Short);

			AddView(_chart, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
			AddView(_info, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
			AddView(_status, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));

			SetPictures();
            SetCharts();
        }

        /// <summary>
        /// Links each chart file name to its drawable resource, so a scenario that names one of
        /// these charts can draw it.
        /// </summary>
        private void SetCharts()
        {
            _chart.SetChartBitmap("Beacarium.cht", Resource.Drawable.Beacarium);
            _chart.SetChartBitmap("Beacarium_Tutorial_01_ASuW.cht", Resource.Drawable.Beacarium_Tutorial_01_ASuW);
            _chart.SetChartBitmap("Beacarium_Tutorial_02_ASW.cht", Resource.Drawable.Beacarium_Tutorial_02_ASW);
            _chart.SetChartBitmap("Beacarium_Tutorial_03_Air.cht", Resource.Drawable.Beacarium_Tutorial_03_Air);
            _chart.SetChartBitmap("Beacarium_Tutorial_04_Capstone.cht", Resource.Drawable.Beacarium_Tutorial_04_Capstone);
        }

        /// <summary>
        /// A cancelled java.util Timer cannot schedule again, so ResumeTimers always creates a new
        /// one.
        /// </summary>
        private void PauseTimers()
        {
            _info.Pause();
            _chart.Pause();
            _engine_timer.Cancel();
        }

        /// <summary>
        /// Ticks every XEngineInterval ms, starting after one interval. Each Resume must follow a
        /// Pause, or a second timer would run next to the first.
        /// </summary>
        private void ResumeTimers()
        {
            _info.Resume();
            _chart.Resume();
            _engine_timer = new Timer();
            EngineTimerTask task = new EngineTimerTask(this);
            _engine_timer.Schedule(task, XEngineInterval, XEngineInterval);
        }

        /// <summary>
        /// Saves the running game to private storage in the same layout as SendAll's body.
        /// StartNewScenario reads it back on the next Resume. If the file cannot be opened, nothing
        /// is saved.
        /// </summary>
        private void SaveOldScenario()
        {
            using (TextWriter ostr = InternalFileWrite("battle.btl")) {
                if (ostr != null) {
                    _control.Write(ostr);
                    WriteDescription(ostr);
                    ostr.Flush();
                    ostr.Close();
                }
            }
        }

        /// <summary>
        /// Asset scenarios offered by the load dialog. LoadFile stores an index into this array,
        /// and the first entry is the default game when no saved battle exists.
        /// </summary>
        private string[] _scenario_list = new string[]
        {
            "TUTORIAL_01_ASUW.scn",
            "TUTORIAL_02_ASW.scn",
            "TUTORIAL_03_AIR.scn",
            "TUTORIAL_04_CAPSTONE.scn"
        };

        /// <summary>
        /// Resumes the saved battle if one exists. Otherwise it builds the first scenario with side
        /// A human and side B computer, fogs side B, centres on the forces' centre of gravity and
        /// shows the briefing and the getting-started dialog. Both paths end in Startup and then
        /// update the title.
        /// </summary>
        private void StartNewScenario()
        {
            _description = "";
            TextReader istr = InternalFileRead("battle.btl");
            if (istr == null) {
                istr = AssetsFileRead(_scenario_list[0]);
                bool[] computer = new bool[2] { false, true };
                _player_side = 0;
                bool[] fow = new bool[2] { false, true };
                if (istr != null) {
                    if ( ! _control.New(istr, computer, fow)) {
                        ErrorMessage(MsgErrReading);
                    }
                    else {
                        ReadDescription(istr);
                    }
                }
                _center = _control.CenterOfGravity();
                if (_description != "") {
                    ShowDescription();
                }
                OnGettingStarted();
            }
            else {
                if ( ! _control.Read(istr)) {
                    ErrorMessage(MsgErrReading);
                }
                else {
                    ReadDescription(istr);
                }
            }
            istr?.Close();
            Startup();
            if (SetTitle != null) {
                SetTitle(Title());
            }
        }

		/// <summary>
		/// Resets per-game UI state, rebuilds player org assignments and counter ownership, and
		/// positions all three views on _center. A host then broadcasts the whole scenario, so
		/// clients always restart from the host's copy.
		/// </summary>
		private void Startup()
		{
			_step = XDefaultStep;
			_is_executing = _is_running = _pause = false;
			_chart.ClearHits();
			ResetAllOrgs();
			SetOwner();
			_chart.Startup(_center);
			_status.Location(_center);
			_info.Startup();
			_info.SelectAll();
			ModemAll();
		}

		private void ResetAllOrgs()
		{
			ResetAllOrgs(SideValue.XSideA);
			ResetAllOrgs(SideValue.XSideB);
		}

		/// <summary>
		/// Deletes the side's orders only when the side has players. The first player receives
		/// every top-level org of the side, and all other players lose their assignments.
		/// </summary>
		private void ResetAllOrgs(SideValue side)
		{
			if (_player[(int)side].Count != 0) {
				_control.DeleteOrders(side);
			}
			for (int ix = 0; ix < _player[(int)side].Count; ix++) {
				MultiPlayer player = _player[(int)side][ix];
				if (ix == 0) {
					AddTopOrgs(player, side);
				}
				else {
					player.Orgs.Clear();
				}
			}
		}

		/// <summary>
		/// Each org whose force maps to this side through Setting.SideOf is added to the list.
		/// </summary>
		private void AddTopOrgs(MultiPlayer player, SideValue side)
		{
			player.Orgs.Clear();
			SideValue org_side;
			foreach (BaseItem org in _control.OrderOfBattle.OrgList) {
				org_side = _control.OrderOfBattle.Setting.SideOf[org.Force];
				if (org_side == side) {
					player.Orgs.Add(org);
				}
			}
		}

		/// <summary>
		/// The first ReadLine discards one line, so the author must be on the line after it. Every
		/// remaining line is joined with single spaces into one description, and an empty rest
		/// gives an empty description.
		/// </summary>
		private void ReadDescription(TextReader istr)
		{
			istr.ReadLine();
			_author = istr.ReadLine();
			_builder.Clear();
			for (string line = istr.ReadLine();
				 line != null; line = istr.ReadLine()) {
				if (_builder.Length != 0) {
					_builder.Append(' ');
				}
				_builder.Append(line);
			}
			_description = _builder.ToString();
		}

		private StringBuilder _builder = new StringBuilder();

		/// <summary>
		/// Writes the author, then wraps the description at word boundaries. A line is broken
		/// before a word when adding a space and the word would reach 120 characters. For example,
		/// at length 115 a 5-letter word gives 121, so it starts a new line. At length 116 a
		/// 3-letter word gives 120, which also breaks. A single longer word can still exceed the
		/// limit.
		/// </summary>
		private void WriteDescription(TextWriter ostr)
		{
			ostr.WriteLine(_author);
			int length = 0;
			string[] words = _description.Split(' ');
			foreach (string word in words) {
				if (length != 0 && length + 1 + word.Length >= 120) {
					ostr.WriteLine();
					length = 0;
				}
				if (length != 0) {
					ostr.Write(' ');
					++length;
				}
				ostr.Write(word);
				length += word.Length;
			}
			ostr.WriteLine();
		}

		private void ErrorMessage(string message)
		{
			_error_message.SetText(message);
			_error_message.Show();
		}

		private Toast _error_message;

		private Toast _hex_message;

		/// <summary>
		/// An invalid hex falls back to a centred error toast. Otherwise the hex's screen position
		/// is turned into an offset from the screen centre, which Gravity.Center uses. The offset
		/// is shifted by half the info panel's height in portrait, or by half its width in
		/// landscape, because the chart does not fill the whole layout.
		/// </summary>
		private void HexMessage(string message, HexCoor hex)
		{
			if ( ! hex.IsValid()) {
				ErrorMessage(message);
				return;
			}
			int x_offset = (int)(_chart.Scale * _chart.Xoffset(hex) - _chart.LeftEdge) - _chart.Width / 2;
			int y_offset = (int)(_chart.Scale * _chart.Yoffset(hex) - _chart.TopEdge) - _chart.Height / 2;
			if (_info.Portrait) {
				y_offset -= _info.Height / 2;
			}
			else {
				x_offset += _info.Width / 2;
			}
			_hex_message.SetGravity(GravityFlags.Center, x_offset, y_offset);
			_hex_message.SetText(message);
			_hex_message.Show();
		}

		/// <summary>
		/// Stacks the chart, the info panel and the status bar from top to bottom. Laying out the
		/// info panel can change its height, so the dividers are measured again, and if they moved,
		/// the chart and info panel are laid out once more.
		/// </summary>
		private void LayoutPortrait()
		{
			_info.SetPortrait(true);
			int divider1 = _height - (int)_info.InfoHeight() - (int)_status.InfoHeight();
			int divider2 = _height - (int)_status.InfoHeight();
			_chart.Layout(0, 0, _width, divider1);
			_info.Layout(0, divider1, _width, divider2);
			_status.Layout(0, divider2, _width, _height);
			int new_divider1 = _height - (int)_info.InfoHeight() - (int)_status.InfoHeight();
			if (divider1 != new_divider1) {
				_chart.Layout(0, 0, _width, new_divider1);
				_info.Layout(0, new_divider1, _width, divider2);
			}
		}

		/// <summary>
		/// The info panel forms a left column above the status bar, and the chart fills the rest.
		/// As in portrait, the info panel's width is measured again after its first layout, and the
		/// layout is redone if it changed.
		/// </summary>
		private void LayoutLandscape()
		{
			_info.SetPortrait(false);
			int divider1 = (int)_info.InfoWidth();
			int divider2 = _height - (int)_status.InfoHeight();
			_chart.Layout(divider1, 0, _width, divider2);
			_info.Layout(0, 0, divider1, divider2);
			_status.Layout(0, divider2, _width, _height);
			int new_divider1 = (int)_info.InfoWidth();
			if (divider1 != new_divider1) {
				_chart.Layout(new_divider1, 0, _width, divider2);
				_info.Layout(0, 0, new_divider1, divider2);
			}
		}

		private void PlaySoundId(int id)
		{
		}

		private void PlayMovementId(int id)
		{
		}

		/// <summary>
		/// Can be called from any thread; the message is written on the UI thread.
		/// </summary>
		private void Report(string message)
		{
			Activity act = (Activity)_context;
			act.RunOnUiThread(() => UIReport(message));
		}

		private void UIReport(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// The bytes up to the first zero byte are copied into a new zero-terminated array before
		/// being posted. The UI-thread handler runs later, and the copy keeps it independent of the
		/// buffer it was given. The input must contain a zero byte at or after idx.
		/// </summary>
		private void Process(byte[] buffer, int idx)
		{
            int size = 0;
            for (int ix = 0; buffer[idx + ix] != 0; ix++) {
                ++size;
            }
            byte[] copy_buffer = new byte[size + 1];
            for (int ix = 0; buffer[idx + ix] != 0; ix++) {
                copy_buffer[ix] = buffer[idx + ix];
            }
            copy_buffer[size] = 0;

			Activity act = (Activity)_context;
			act.RunOnUiThread(() => UIProcess(copy_buffer, 0));
		}

        /// <summary>
        /// The first byte is the PlayMessage type and the rest is its payload. Game data goes to
        /// ProcessData for a second dispatch on the prefix character.
        /// </summary>
        private void UIProcess(byte[] buffer, int idx)
        {
			switch ((PlayMessage)buffer[idx]) {
                case PlayMessage.DATA:
                    ProcessData(buffer, idx + 1);
				    break;
			    case PlayMessage.SESSIONS:
				    ProcessSessions(buffer, idx + 1);
				    break;
			    case PlayMessage.NEWPLAYER:
				    ProcessNewPlayer(buffer, idx + 1);
				    break;
			    case PlayMessage.NEWHOST:
				    ProcessNewHost(buffer, idx + 1);
				    break;
			    case PlayMessage.LOSTPLAYER:
				    ProcessLostPlayer(buffer, idx + 1);
				    break;
			    default:
				    Console.WriteLine("Unknown message: {0}", Util.Message(buffer, idx));
				    break;
			}
		}

		/// <summary>
		/// With no session found, this device hosts a new one; otherwise it joins the first session
		/// listed. A device that did not become host is then asked to pick a side.
		/// </summary>
		private void ProcessSessions(byte[] buffer, int idx)
		{
			List<Session> list = _play_client.EnumSessions(buffer, ref idx);
			if (list.Count == 0) {
				_play_client.HostSession("Fleet Battle School");
				ErrorMessage(MsgHost);
			}
			else {
				int id = list[0].Id;
				_play_client.JoinSession(id);
			}
			if ( ! IsHost()) {
            	Activity act = (Activity)_context;
				act.ShowDialog(XSideDialog);
			}
		}

		private void ProcessNewPlayer(byte[] buffer, int idx)
		{
			Console.WriteLine("Process: New Player");
		}

		private void ProcessNewHost(byte[] buffer, int idx)
		{
			Console.WriteLine("Process: New Host");
			_play_client.NewHost(buffer, ref idx);
		}

		/// <summary>
		/// The id of the lost player is read, removed from every side, and ownership is recomputed.
		/// The warning text is read but not used.
		/// </summary>
		private void ProcessLostPlayer(byte[] buffer, int idx)
		{
			int id = Util.ToInt(buffer, ref idx);
			string warning = Util.ToString(buffer, ref idx);
			DelPlayer(id);
		}

		/// <summary>
		/// Runs only on the host. The side's old orders are cleared, because a change in command
		/// restarts them. The newcomer then gets the full scenario and every existing player with
		/// their orgs, before the newcomer is added and announced to everyone.
		/// </summary>
		private void NewPlayer(string name, SideValue side, int id)
		{
			if (IsHost()) {
				_control.DeleteOrders(side); // Change will restart, clear previous orders
				SendAll(id);
				SendPlayers(id);
				AddPlayer(name, side, id);
				SendPlayer(name, id, side);
			}
		}

		/// <summary>
		/// Any earlier entry with the same id is removed first, so a player who rejoins appears
		/// only once. The first player on a side receives all the side's top orgs. A client who
		/// becomes first on its own side recomputes ownership and is told it is the commander.
		/// </summary>
		private void AddPlayer(string name, SideValue side, int id)
		{
			DelPlayer(id); // Do not allow reentered ID
			MultiPlayer player = new MultiPlayer(name, id);
			int index = (int)side;
			if (_player[index].Count == 0) {
				AddTopOrgs(player, side);
			}
			_player[index].Add(player);
			if (! IsHost() && id == _play_client.PlayerId && _player[index].Count == 1) {
				SetOwner();
				ErrorMessage(MsgYouCommander);
			}
		}

		private void SendPlayers(int id)
		{
			SendPlayers(id, SideValue.XSideA);
			SendPlayers(id, SideValue.XSideB);
		}

		/// <summary>
		/// Each player's record is sent before that player's org list, because ReadOrgs matches the
		/// list to a player by id.
		/// </summary>
		private void SendPlayers(int id, SideValue side)
		{
			foreach (MultiPlayer player in _player[(int)side]) {
				SendPlayer(player.Name, player.Id, side, id);
				SendOrgs(player, side, id);
			}
		}

		/// <summary>
		/// Replaces the orgs of the matching player, if there is one; an unknown id changes
		/// nothing. Ownership is always recomputed, and the local player is notified when the
		/// change is theirs.
		/// </summary>
		private void AssignOrg(int id, SideValue side, List<BaseItem> list)
		{
			for (int ix = 0; ix < _player[(int)side].Count; ix++) {
				MultiPlayer player = _player[(int)side][ix];
				if (player.Id == id) {
					player.Orgs = list;
					break;
				}
			}
			SetOwner();
			if (id == _play_client.PlayerId) {
				ErrorMessage(MsgOrgsChanged);
			}
		}

		private void SetOwner()
		{
			SetCounterOwner();
		}

        /// <summary>
        /// Visits every hex of the map and flags every counter according to the current player
        /// assignments.
        /// </summary>
        private void SetCounterOwner()
        {
            for (int tx = 0; tx < _control.Width; tx++) {
                for (int ty = 0; ty < _control.Height; ty++) {
					_thex.Set(tx, ty);
                    SetCounterOwner(_thex);
                }
            }
        }

        private void SetCounterOwner(HexCoor hex)
        {
            foreach (Counter counter in _control.Counters(hex)) {
                SetCounterOwner(counter, hex);
            }
        }

        /// <summary>
        /// Counters the local player does not command get XOtherControl. InCommand(Counter) then
        /// rejects them for orders.
        /// </summary>
        private void SetCounterOwner(Counter counter, HexCoor hex)
        {
            BaseItem org = counter.Base;
            if (InCommand(org)) {
                counter.DelFlag(Counter.XOtherControl);
            }
            else {
                counter.AddFlag(Counter.XOtherControl);
            }
        }

        /// <summary>
        /// With no network client, every org is under local command. Otherwise the org's
        /// controlling player, found by IdFromOrg, must be the local player.
        /// </summary>
        private bool InCommand(BaseItem org)
        {
            return _play_client == null || _play_client.PlayerId == IdFromOrg(org);
        }

        /// <summary>
        /// A counter can receive orders only when it is not controlled by another player and
        /// HasFlag reports false for the sunk and turn-around mask.
        /// </summary>
        private bool InCommand(Counter counter)
        {
            return ! counter.HasFlag(Counter.XOtherControl) && ! counter.HasFlag(Counter.XIsSunk | Counter.XTurnAround);
        }

		/// <summary>
		/// Starts with the first player on the org's side as the default owner. It then prefers the
		/// player whose assigned org above this one is the deeper one: a candidate replaces the
		/// current pick when the current pick IsAbove it. For example, if player 1 holds a fleet
		/// and player 2 a group inside it, a ship in that group goes to player 2. With no players
		/// on the side it returns -1.
		/// </summary>
		private int IdFromOrg(BaseItem org)
		{
			SideValue side = _control.OrderOfBattle.Setting.SideOf[org.Force];
			int id = -1;
			BaseItem found = null;
			foreach (MultiPlayer player in _player[(int)side]) {
				BaseItem above = OrgAbove(player.Orgs, org);
				if (id == -1) {
					id = player.Id;
				}
				if (above != null) {
					if (found == null || found.IsAbove(above)) {
						id = player.Id;
						found = above;
					}
				}
			}
			return id;
		}

		/// <summary>
		/// Returns the deepest entry in the list that is above org, replacing the current result
		/// whenever that result IsAbove the candidate. It returns null when no entry is above org.
		/// </summary>
		private BaseItem OrgAbove(List<BaseItem> list, BaseItem org)
		{
			BaseItem result = null;
			foreach (BaseItem above in list) {
				if (above.IsAbove(org)) {
					if (result == null || result.IsAbove(above)) {
						result = above;
					}
				}
			}
			return result;
		}

		private void DelPlayer(int id)
		{
			DelPlayer(id, SideValue.XSideA);
			DelPlayer(id, SideValue.XSideB);
			SetOwner();
		}

		/// <summary>
		/// Only the first match on the side is removed, which is enough because AddPlayer keeps ids
		/// unique.
		/// </summary>
		private void DelPlayer(int id, SideValue side)
		{
			for (int ix = 0; ix < _player[(int)side].Count; ix++) {
				MultiPlayer player = _player[(int)side][ix];
				if (player.Id == id) {
					_player[(int)side].RemoveAt(ix);
					return;
				}
			}
		}

		/// <summary>
		/// Clears both sides' player lists before joining a network game.
		/// </summary>
		private void StartPlayer()
		{
			_player[0].Clear();
			_player[1].Clear();
		}

		private List<SeaCounter> _selected = new List<SeaCounter>();

		/// <summary>
		/// Checks the info panel's selection flags for the counters in the hot hex. Selected is
		/// indexed in parallel with the hot hex's counter list.
		/// </summary>
		private bool HasSelected()
		{
			for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
				Counter counter = _control.Counters(_chart.Hot)[ix];
				BaseItem unit = counter.Base;
				if (_info.Selected[ix]) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when no selected counter is out of command, which includes the case where nothing
		/// is selected.
		/// </summary>
		private bool HasCommand()
		{
			for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
				Counter counter = _control.Counters(_chart.Hot)[ix];
				BaseItem unit = counter.Base;
				if (_info.Selected[ix] && ! InCommand(counter)) {
					return false;
				}
			}
			return true;
		}

		private bool HasAirAndSea()
		{
			bool has_air = false;
			bool has_sea = false;
			for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
				Counter counter = _control.Counters(_chart.Hot)[ix];
				BaseItem unit = counter.Base;
				if (_info.Selected[ix]) {
					if (unit.IsAirUnit()) {
						has_air = true;
					}
					if (unit.IsSeaUnit()) {
						has_sea = true;
					}
				}
			}
			return (has_air && has_sea);
		}

		/// <summary>
		/// A selected air counter, or a selected sea flagship, must start its new order either at
		/// the hot hex or at the end of one of its existing orders. Sea units that are not
		/// flagships are not checked, because they move with their flagship.
		/// </summary>
		private bool GoodStartingOrder()
		{
			HexCoor hot = _chart.Hot;
			HexCoor warm = _chart.Warm;
			for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
				Counter counter = _control.Counters(_chart.Hot)[ix];
				BaseItem unit = counter.Base;
				if (_info.Selected[ix]) {
					if (unit.IsAirUnit() && ! GoodStartingOrder((AirCounter)counter, hot, warm)) {
						return false;
					}
					if (unit.IsSeaUnit() && counter.HasFlag(Counter.XFlagship) && ! GoodStartingOrder((SeaCounter)counter, hot, warm)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Accepts the hex when it is the hot hex, or when it is the To hex of the last mission in
		/// any non-empty chain.
		/// </summary>
		private bool GoodStartingOrder(AirCounter counter, HexCoor hot, HexCoor from)
		{
			if (hot.X == from.X && hot.Y == from.Y) {
				return true;
			}
			List<List<AirMission>> lists = counter.Orders;
			for (int ix = 0; ix < lists.Count; ix++) {
				List<AirMission> list = lists[ix];
				if (list.Count != 0) {
					HexCoor to = list[list.Count - 1].To;
					if (to.X == from.X && to.Y == from.Y) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Accepts the hex when it is the hot hex, or when it is the last hex of any existing sea
		/// mission's path.
		/// </summary>
		private bool GoodStartingOrder(SeaCounter counter, HexCoor hot, HexCoor from)
		{
			if (hot.X == from.X && hot.Y == from.Y) {
				return true;
			}
			List<HexCoor> path;
			HexCoor last;
			foreach (SeaMission mission in counter.Orders) {
				path = mission.Path;
				last = path[path.Count - 1];
				if (last.X == from.X && last.Y == from.Y) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Counts a hex as friendly when any counter in it belongs to a side that is not fogged,
		/// meaning a side the local player can see.
		/// </summary>
		private bool HasFriendlyUnits(HexCoor hex)
		{
			foreach (Counter counter in _control.Counters(hex)) {
				SideValue side = _control.SideOf(counter);
				if (! _control.IsFOW(side)) {
					return true;
				}
			}
			return false;
		}

		private void NewHot(HexCoor hex)
		{
			_chart.NewHot(hex);
			_info.NewHot();
		}

        private List<HexCoor> _path = new List<HexCoor>();

        /// <summary>
        /// Starting at idx, collects the run of selected counters that forms one group. The run
        /// ends at the first unselected counter, or at a flagship after the group has already
        /// started. Non-sea counters in the run are skipped. The first collected counter's craft
        /// decides the sea group. The path is the dragged walk with the warm hex put in front. An
        /// invalid path clears the walk and shows Control's reason; a valid one opens the mission
        /// dialog.
        /// </summary>
        private void MakeSeaOrder(ref int idx)
        {
            _selected.Clear();
            while (idx < _control.Counters(_chart.Hot).Count && _info.Selected[idx]) {
                Counter counter = _control.Counters(_chart.Hot)[idx];
                BaseItem org = counter.Base;
                if (counter.HasFlag(Counter.XFlagship)
                    && _selected.Count != 0)
                {
                    break;
                }
                if (org.IsSeaUnit()) {
                    _selected.Add((SeaCounter)counter);
                }
                ++idx;
            }
            SeaCounter sea = _selected[0];
            BaseItem org0 = sea.Base;
            Craft craft = org0.Base;
            _group = _control.Logic.ToSeaGroup(craft.Notation);

            _path = new List<HexCoor>(_chart.Walk);
            _path.Insert(0, new HexCoor(_chart.Warm));
            _old_sea_order = null;

            string result = _control.IsValidPath(_selected, _path);
            if (result != "") {
                _chart.Walk.Clear();
                ErrorMessage(result);
                return;
            }
            if (_group != null) {
                Activity act = (Activity)_context;
                // Must remove dialog to allow recreation with new sea orders data.
                act.RemoveDialog(XSeaMissionDialog);
                act.ShowDialog(XSeaMissionDialog);
            }
        }

        /// <summary>
        /// Collects selected air counters from idx until a selected counter that is not an air unit
        /// is found. Unselected ones are skipped. The loop breaks after the first counter, so only
        /// the first collected counter gets a mission dialog.
        /// </summary>
        private void MakeAirOrder(ref int idx)
        {
            List<AirCounter> counters = new List<AirCounter>();
			while (idx < _control.Counters(_chart.Hot).Count) {
				if (_info.Selected[idx]) {
					Counter counter = _control.Counters(_chart.Hot)[idx];
					BaseItem org = counter.Base;
					if ( ! org.IsAirUnit()) {
						break;
					}
					counters.Add((AirCounter)counter);
				}
				++idx;
			}

			int speed = _control.MaxSpeed(counters);
			foreach (AirCounter counter in counters) {
				MakeAirOrder(counter, speed);
				break;
			}
        }

        /// <summary>
        /// Without a walk the target is the start hex, which makes the order a hover. The chain to
        /// extend comes from IndicatedAirMission, and if no chain matches, no dialog opens. The
        /// dialog is removed first so it is rebuilt with the new counter and target.
        /// </summary>
        private void MakeAirOrder(AirCounter counter, int speed)
        {
            HexCoor from = _chart.Warm;
            HexCoor to = _chart.Walk.Count == 0 ? _chart.Warm : _chart.Walk[0];
            _is_hover = from.Equals(to);
            _to = to;
            _list = IndicatedAirMission(counter, _chart.Hot, from);
            if (_list == null) {
                return;
            }
            _air_counter = counter;

            _old_air_order = null;
            
            Activity act = (Activity)_context;
            act.RemoveDialog(XAirMissionDialog);
            act.ShowDialog(XAirMissionDialog);
        }

        /// <summary>
        /// Starting from the hot hex opens a new empty chain that is already added to the counter.
        /// CancelAirMission removes it again if no mission is added. Otherwise it returns the chain
        /// whose last mission ends at from, or null if there is none.
        /// </summary>
        private List<AirMission> IndicatedAirMission(AirCounter counter,
                                                    HexCoor hot, HexCoor from)
        {
            if (hot.X == from.X && hot.Y == from.Y) {
                List<AirMission> list = new List<AirMission>();
				counter.Orders.Add(list);
                return list;
            }
            foreach (List<AirMission> list in counter.Orders) {
                if (list.Count != 0) {
                    HexCoor to = list[list.Count - 1].To;
                    if (to.X == from.X && to.Y == from.Y) {
                        return list;
                    }
                }
            }
            return null;
        }

        private bool _pause;

        /// <summary>
        /// Pausing also restores the default step.
        /// </summary>
        private void TogglePause()
        {
            _pause = ! _pause;
            if (_pause) {
                _step = XDefaultStep;
            }
        }

        private void ShowDescription()
        {
            if (_description != "") {
                try {
                    Activity act = (Activity)_context;
                    act.RemoveDialog(XBriefingDialog);
                    act.ShowDialog(XBriefingDialog);
                }
                catch {
                }
            }
        }

        private AirMission _old_air_order;

        /// <summary>
        /// Edits the last mission of the counter's last chain. A counter with no chains, or with an
        /// empty last chain, has nothing to edit. The dialog reads the old order and the hover
        /// state from the fields set here.
        /// </summary>
        private void EditAirOrders(AirCounter counter, HexCoor hex)
        {
            if (counter.Orders.Count == 0 || counter.Orders[counter.Orders.Count - 1].Count == 0) {
                return;
            }
            _list = counter.Orders[counter.Orders.Count - 1];
            _old_air_order = _list[_list.Count - 1];
            _is_hover = _old_air_order.From.Equals(_old_air_order.To);
            _to =  _old_air_order.To;
            _air_counter = counter;
            
            Activity act = (Activity)_context;
            act.RemoveDialog(XAirMissionDialog);
            act.ShowDialog(XAirMissionDialog);
        }

        private SeaMission _old_sea_order;

        /// <summary>
        /// Edits only the counter's last sea mission. The selection is narrowed to this counter,
        /// and its stored path is reused, so a change keeps the same route.
        /// </summary>
        private void EditSeaOrders(SeaCounter counter, HexCoor hex)
        {
            BaseItem org = counter.Base;
            Craft craft = org.Base;
            if (counter.Orders.Count == 0) {
                return;
            }
            _group = _control.Logic.ToSeaGroup(craft.Notation);
            _selected = new List<SeaCounter> { counter };
            _old_sea_order = counter.Orders[counter.Orders.Count - 1];
            _path = _old_sea_order.Path;
            if (_group != null) {
                Activity act = (Activity)_context;
                act.RemoveDialog(XSeaMissionDialog);
                act.ShowDialog(XSeaMissionDialog);
            }
        }

        /// <summary>
        /// Offers only the macros Control accepts for this counter from the hot hex to the warm
        /// hex. If none are valid, no splay menu appears.
        /// </summary>
        private void MakeMacro(Counter counter)
        {
            List<Macro> actions = new List<Macro>();
            foreach (Macro macro in _control.Macros) {
                if (_control.IsValidMacro(counter, macro, _chart.Hot, _chart.Warm)) {
                    actions.Add(macro);
                }
            }
            if (actions.Count != 0) {
                MakeSplay(counter, actions);
            }
        }

        private void MakeSplay(Counter counter, List<Macro> list)
        {
            _chart.MakeSplay(counter, list);
        }

        private void OnAbout()
        {
            try {
                Activity act = (Activity)_context;
                act.ShowDialog(XAboutDialog);
            }
            catch {
            }
        }

        private void OnQuickReference()
        {
            try {
                Activity act = (Activity)_context;
                act.ShowDialog(XQuickDialog);
            }
            catch {
            }
        }

        private void OnGettingStarted()
        {
            try {
                Activity act = (Activity)_context;
                act.ShowDialog(XStartedDialog);
            }
            catch {
            }
        }

        private void OnProductPage()
        {
            // Opens a fixed web page in whatever app handles ACTION_VIEW.
            Android.Net.Uri uri = Android.Net.Uri.Parse("http://www.wargames.example/FleetBattleSchool.html");
            Intent intent = new Intent(Intent.ActionView, uri);
            _context.StartActivity(intent);
        }

        private void OnUserManual()
        {
            Android.Net.Uri uri = Android.Net.Uri.Parse("http://www.wargames.example/FleetBattleSchool/velrinix.pdf");
            Intent intent = new Intent(Intent.ActionView, uri);
            _context.StartActivity(intent);
        }

        private void OnScenarioBrief()
        {
            if (_description != "") {
                try {
                    Activity act = (Activity)_context;
                    act.RemoveDialog(XBriefingDialog);
                    act.ShowDialog(XBriefingDialog);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Stores the new size before laying out the children, because LayoutChildren uses _width
        /// and _height to choose the orientation.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            _width = right - left;
            _height = bottom - top;
            LayoutChildren();
        }

		/// <summary>
		/// Step value that TogglePause and OnRun set from XDefaultStep.
		/// </summary>
		private int _step = XDefaultStep;

		/// <summary>
		/// Scratch lists reused on every engine tick; EngineCallback clears them before each
		/// Advance.
		/// </summary>
		private List<Hit> _hits = new List<Hit>();
		private List<Shot> _shots = new List<Shot>();
		private List<HexCoor> _changed_hex = new List<HexCoor>();

		/// <summary>
		/// Chain of air missions that the air mission dialog edits. It is set by MakeAirOrder or
		/// EditAirOrders before the dialog opens.
		/// </summary>
		private List<AirMission> _list = new List<AirMission>();

        public MainLayout(Context context)
            : base(context)
        {
            _context = context;
            Initialize();
        }

        public MainLayout(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            _context = context;
            Initialize();
        }

        public Control Control
        {
            get { return _control; }
        }

        public ChartView Chart
        {
            get { return _chart; }
        }

        /// <summary>
        /// Shuts down network play. A server device closes both its server and its own client, and
        /// a joining device closes its client. Both clear the keep-screen-on flag.
        /// </summary>
        public void Destroy()
        {
            Activity act = (Activity)_context;
            if (IsServer()) {
                act.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                _play_server.Close();
                _play_server = null;
                if (_play_client != null) {
                    _play_client.Close();
                    _play_client = null;
                }
            }
            else if (IsCaller()) {
                act.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                _play_client.Close();
                _play_client = null;
            }
        }

        public void LayoutChildren()
        {
            if (_width > _height) {
                LayoutLandscape();
            }
            else {
                LayoutPortrait();
            }
        }

        /// <summary>
        /// Stops the timers before saving, so no engine tick changes the game while it is being
        /// written.
        /// </summary>
        public void Pause()
        {
            PauseTimers();
            SaveOldScenario();
            SavePreferences();
        }

        /// <summary>
        /// In local play the saved battle is reloaded on every resume. In network play the scenario
        /// in memory is kept, because the host owns the game state.
        /// </summary>
        public void Resume()
        {
            GetPreferences();
            if ( ! IsNetwork()) {
                StartNewScenario();
            }
            ResumeTimers();
        }

        /// <summary>
        /// A joining device adds its player name to the scenario title.
        /// </summary>
        public string Title()
        {
            if (IsCaller()) {
                return _control.Title + " @ " + _play_client.PlayerName;
            }
            return _control.Title;
        }

        public void OnScaling()
        {
            LayoutChildren();
        }

        /// <summary>
        /// The hot hex moved. The info panel shows its counters with all of them selected, and the
        /// status bar is updated.
        /// </summary>
        public void OnPeek()
        {
            _info.NewHot();
            _info.SelectAll();
            _status.Location(_chart.Hot);
        }

        /// <summary>
        /// Opens an edit dialog for each selected counter in command. Each call removes the
        /// previous dialog and shows it again, so with several counters selected only the last
        /// one's dialog remains open.
        /// </summary>
        public void OnSelect()
        {
            if (_is_running) {
                return;
            }
            for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
                Counter counter = _control.Counters(_chart.Hot)[ix];
                BaseItem org = counter.Base;
                if (_info.Selected[ix] && InCommand(counter) && org.IsSeaUnit()) {
                    EditSeaOrders((SeaCounter)counter, _chart.Hot);
                }
                if (_info.Selected[ix] && InCommand(counter) && org.IsAirUnit()) {
                    EditAirOrders((AirCounter)counter, _chart.Hot);
                }
            }
        }

        public bool IsNetwork()
        {
            return _play_client != null;
        }

        public bool IsServer()
        {
            return _play_server != null;
        }

        /// <summary>
        /// IsHost needs a client. IsServer only means this device runs the PlayServer, and IsCaller
        /// is a client with no server on this device.
        /// </summary>
        public bool IsHost()
        {
            return _play_client != null && _play_client.IsHost;
        }

        public bool IsCaller()
        {
            return _play_server == null && _play_client != null;
        }

        /// <summary>
        /// Toggles the server role: a running server is shut down along with its client. Otherwise
        /// any client is closed, a server is started on the fixed port, the screen is kept on, and
        /// the server dialog opens.
        /// </summary>
        public void OnServer()
        {
            Activity act = (Activity)_context;
            if (IsServer()) {
                act.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                _play_server.Close();
                _play_server = null;
                if (_play_client != null) {
                    _play_client.Close();
                    _play_client = null;
                }
                return;
            }
            act.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            if (_play_client != null) {
                _play_client.Close();
                _play_client = null;
            }
            _play_server = new PlayServer(XVelrinixPort, null, 1024000);
            act.ShowDialog(XServerDialog);
        }

        /// <summary>
        /// Toggles the joining role the same way. Starting clears both player lists and closes any
        /// local server before asking for a server name.
        /// </summary>
        public void OnCaller()
        {
            Activity act = (Activity)_context;
            if (IsCaller()) {
                act.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                _play_client.Close();
                _play_client = null;
                return;
            }
            act.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            if (_play_server != null) {
                _play_server.Close();
                _play_server = null;
            }
            StartPlayer();
            act.ShowDialog(XServerDialog);
        }

        public string ServerName
        {
            get { return _server_name; }
        }

        /// <summary>
        /// An empty or null name only stores the value. Otherwise a client is created whose
        /// incoming messages go to Process. If connecting fails, the client is closed and
        /// discarded, so IsNetwork becomes false again. On success, the player name dialog follows.
        /// </summary>
        public void SetServerName(string server_name)
        {
            Activity act = (Activity)_context;
            _server_name = server_name;
            if (_server_name == null || _server_name.Length == 0) {
                return;
            }
            _play_client = new PlayClient("VELRINIX", new Action<byte[], int>(Process), 1024000);
            try {
                _play_client.Connect(_server_name, XVelrinixPort);
            }
            catch {
                ErrorMessage("Connect failed");
                act.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                _play_client.Close();
                _play_client = null;
                return;
            }
            act.ShowDialog(XPlayerDialog);
        }

        public string PlayerName
        {
            get { return _player_name; }
        }

        public void SetPlayerName(string player_name)
        {
            _player_name = player_name;
            _play_client.SetPlayerName(player_name);
        }

        /// <summary>
        /// Any value other than 0 or 1 becomes 0. Network play goes through ModemSide; local play
        /// reloads the chosen scenario directly.
        /// </summary>
        public void SetPlayerSide(int side)
        {
            if (side != 0 && side != 1) {
                side = 0;
            }
            _player_side = side;
            if (IsNetwork()) {
                ModemSide();
            }
            else {
                LocalSide();
            }
        }

        /// <summary>
        /// A client only asks the host for the side; the host's NewPlayer does the rest. The host
        /// sets its own fog and adds itself. It then loads the scenario through LocalSide, whose
        /// Startup broadcasts the scenario to every client.
        /// </summary>
        private void ModemSide()
        {
            if ( ! IsHost()) {
                SendSide(_play_client.PlayerName, _play_client.PlayerId, (SideValue)_player_side);
                return;
            }
            // With no side chosen, both sides would be left visible.
            if (_player_side != -1) {
                _control.SetFOW((SideValue)_player_side, false);
                _control.SetFOW((SideValue)(1 - _player_side), true);
                AddPlayer(_play_client.PlayerName, (SideValue)_player_side, _play_client.PlayerId);
            }
            else {
                _control.SetFOW(SideValue.XSideA, false);
                _control.SetFOW(SideValue.XSideB, false);
            }
            LocalSide();
        }

        public void LocalMode()
        {
            StartNewScenario();
        }

        public void NetworkMode()
        {
            Activity act = (Activity)_context;
            act.ShowDialog(XServerDialog);
        }

        /// <summary>
        /// Loading is refused while a turn runs unpaused. On a network, only the host may load.
        /// </summary>
        public void OnLoad()
        {
            if (_is_running && ! _pause) {
                return;
            }
            if (IsNetwork() && ! IsHost()) {
                ErrorMessage(MsgHostFile);
                return;
            }
            try {
                Activity act = (Activity)_context;
                act.ShowDialog(XFileLoadDialog);
            }
            catch {
            }
        }

        public string[] ScenarioList
        {
            get { return _scenario_list; }
        }

        /// <summary>
        /// Stores the chosen scenario index, which LocalSide reads after the side dialog sets the
        /// player's side.
        /// </summary>
        public void LoadFile(int idx)
        {
            _file_idx = idx;
            Activity act = (Activity)_context;
            act.ShowDialog(XSideDialog);
        }

        /// <summary>
        /// Pokes work only on a selected sea flagship in command; the first one found gets the
        /// macro menu.
        /// </summary>
        public void OnPoke()
        {
            for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
                Counter counter = _control.Counters(_chart.Hot)[ix];
                BaseItem org = counter.Base;
                if (_info.Selected[ix] && InCommand(counter) && org.IsSeaUnit() && counter.HasFlag(Counter.XFlagship)) {
                    MakeMacro(counter);
                    return;
                }
            }
        }

        /// <summary>
        /// The first selected counter in command decides the kind of order. A sea flagship starts a
        /// sea order and an air unit starts an air order. Selected sea units that are not flagships
        /// are passed over.
        /// </summary>
        public void OnDrag()
        {
            for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
                Counter counter = _control.Counters(_chart.Hot)[ix];
                BaseItem org = counter.Base;
                if (_info.Selected[ix] && InCommand(counter)) {
                    if (org.IsSeaUnit() && counter.HasFlag(Counter.XFlagship)) {
                        MakeSeaOrder(ref ix);
                        return;
                    }
                    if (org.IsAirUnit()) {
                        MakeAirOrder(ref ix);
                        return;
                    }
                }
            }
        }

        public List<SeaCounter> Selected
        {
            get { return _selected; }
        }

        public AirCounter AirCounter
        {
            get { return _air_counter; }
        }

        public SeaGroup Group
        {
            get { return _group; }
        }

        public List<AirMission> List
        {
            get { return _list; }
        }

        public List<HexCoor> Path
        {
            get { return _path; }
        }

        public bool IsHover
        {
            get { return _is_hover; }
        }

        public HexCoor To
        {
            get { return _to; }
        }

        /// <summary>
        /// Creates the order for the group's first counter along the path MakeSeaOrder stored, then
        /// sends it and clears the walk. Nothing changes while a turn is running.
        /// </summary>
        public void SetSeaMission(int maneuver, int operations, int speed, int duration, int risk, int emissions)
        {
            if ( ! _is_running) {
                _control.MakeOrder(_selected[0], maneuver, operations, speed, duration, risk, emissions, _path);
                ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(_selected[0]));
                _chart.Walk.Clear();
            }
        }

        /// <summary>
        /// The mission uses the aircraft's cruise speed, and its start hex comes from FutureTakeoff
        /// for the chosen takeoff. It is appended to the chain held in _list. IssuedOrders is set
        /// even when a running turn blocked the order.
        /// </summary>
        public void SetAirMission(int flight, int tasking, int number, int takeoff, int altitude, int loiter, int interception, uint flags)
        {
            if ( ! _is_running) {
                HexCoor from = _chart.Warm;
                HexCoor to = _chart.Walk.Count == 0 ? _chart.Warm : _chart.Walk[0];
                BaseItem org = _air_counter.Base;
                Aircraft aircraft = (Aircraft)org.Base;
                int speed = aircraft.Cruise;
                HexCoor start = _control.FutureTakeoff(_air_counter, from, takeoff);
                _control.MakeOrder(_list, flight, tasking, number, takeoff, altitude, loiter, interception, speed, flags, start, to);
                ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(_air_counter));
                _chart.Walk.Clear();
            }
            _info.IssuedOrders = true;
        }

        /// <summary>
        /// Removes the counter's last chain only if it is still empty, which undoes the chain
        /// IndicatedAirMission opened for a cancelled dialog.
        /// </summary>
        public void CancelAirMission()
        {
            if (_air_counter.Orders[_air_counter.Orders.Count - 1].Count == 0) {
                _air_counter.Orders.RemoveAt(_air_counter.Orders.Count - 1);
            }
            _chart.Walk.Clear();
        }

        /// <summary>
        /// Stores the dialog's choices and opens the package dialog, which reads them back through
        /// Location, Operation and Takeoff.
        /// </summary>
        public void SetAirOperation(HexCoor location, int operation, int takeoff)
        {
            _location = location;
            _operation = operation;
            _takeoff = takeoff;
            OnPackage();
        }

        public HexCoor Location()
        {
            return _location;
        }

        public int Operation()
        {
            return _operation;
        }

        public int Takeoff()
        {
            return _takeoff;
        }

        /// <summary>
        /// The operation belongs to the unfogged side: if side A is fogged it belongs to side B,
        /// otherwise to side A. It is added locally and also sent to peers.
        /// </summary>
        public void SetPackage(List<Package> packages, int radius, int risk)
        {
            SideValue side = _control.IsFOW(SideValue.XSideA) ? SideValue.XSideB : SideValue.XSideA;
            AirOperation operation = new AirOperation(side, _location, _chart.Hot, _operation, radius, risk, _takeoff, packages);
            _control.AirOperations.Add(operation);
            ModemAirOperation(operation);
        }

        /// <summary>
        /// Loads the asset scenario at _file_idx, with the other side run by the computer and
        /// neither side fogged. Timers are paused during the load. The player's side has its orders
        /// deleted after loading. The view is then centred on the forces' centre of gravity, and
        /// the briefing is shown before Startup resets the rest.
        /// </summary>
        public void LocalSide()
        {
            _description = "";
            StreamReader istr = AssetsFileRead(_scenario_list[_file_idx]);
            PauseTimers();
            bool[] fow = new bool[2];
            bool[] computer = new bool[2];
            if (_player_side != -1) {
                computer[_player_side] = false;
                computer[1 - _player_side] = true;
            }
            if (istr == null || ! _control.New(istr, computer, fow)) {
                ErrorMessage(MsgErrReading);
            }
            else {
                ReadDescription(istr);
            }
            istr?.Close();
            if (_player_side != -1) {
                _control.DeleteOrders((SideValue)_player_side);
            }
            ResumeTimers();
            _center = _control.CenterOfGravity();
            _chart.ScrollTo(_center, false);
            _status.Location(_center);
            if (_description != "") {
                ShowDescription();
            }
            Startup();
        }

        /// <summary>
        /// The first selected counter decides: true if it is an air unit, and false when nothing is
        /// selected.
        /// </summary>
        public bool IsFly()
        {
            for (int ix = 0; ix < _control.Counters(_chart.Hot).Count; ix++) {
                Counter counter = _control.Counters(_chart.Hot)[ix];
                BaseItem unit = counter.Base;
                if (_info.Selected[ix]) {
                    return unit.IsAirUnit();
                }
            }
            return false;
        }

        /// <summary>
        /// Gate the chart calls before it accepts a drag or a poke. If the selection cannot start
        /// an order here, the hot hex may jump to the warm hex, when that hex holds visible units,
        /// with everything there selected. The checks then run in this order: selection, command,
        /// mixed air and sea, and start position. Each failure shows its own message.
        /// </summary>
        public bool IsValid(bool is_poke)
        {
            if (_is_running) {
                return false;
            }
            // For a poke, a selection that already passes GoodStartingOrder is refused right away.
            if (is_poke && GoodStartingOrder()) {
                return false;
            }
            bool good_start = is_poke || GoodStartingOrder();
            if ( ! good_start || ! HasSelected()) {
                HexCoor warm = _chart.Warm;
                if (HasFriendlyUnits(warm)) {
                    NewHot(warm);
                    _info.SelectAll();
                    _status.Location(_chart.Hot);
                }
            }
            if ( ! HasSelected()) {
                ErrorMessage("No units have been selected to give orders to");
                return false;
            }
            if ( ! HasCommand()) {
                ErrorMessage("You are not in command of the selected units");
                return false;
            }
            if (HasAirAndSea()) {
                ErrorMessage("Cannot mix orders for air and sea units");
                return false;
            }
            if ( ! good_start) {
                ErrorMessage("Orders must start at hot spot hex or from end of existing order");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pressing advance while paused unpauses. A new turn starts only when none is running, the
        /// device is local or the host, and CurrentTurn has not passed MaximumTurn. MakeFlights
        /// records the hexes it changes, and those are sent after the running flag.
        /// </summary>
        public void OnAdvance()
        {
            if (_pause) {
                TogglePause();
            }
            if (_is_running) {
                return;
            }
            if (IsNetwork() && ! IsHost()) {
                ErrorMessage(MsgHostAdvance);
                return;
            }
            if (_control.CurrentTurn <= _control.MaximumTurn) {
                _chart.ClearHits();
                _changed_hex.Clear();
                _control.MakeFlights(_changed_hex);
                _is_executing = _is_running = true;
                _chart.IsRunning = true;
                ModemRunning();
                ModemHex(_changed_hex);
            }
        }

        /// <summary>
        /// Runs once per timer tick on the UI thread. Each tick advances the engine one sea
        /// interval and sends time, changed hexes, hits, shots and then sync, the order the
        /// receivers depend on. When Advance returns false, the turn stops and the stop is
        /// announced. The end-of-scenario check runs on every executing tick.
        /// </summary>
        public void EngineCallback()
        {
            if (_pause) {
                return;
            }
            if (_is_executing) {
                _changed_hex.Clear();
                _hits.Clear();
                _shots.Clear();
                _is_executing = _control.Advance(_changed_hex, _hits, _shots, _control.Logic.SeaInterval);
                _chart.ShowHits(_hits);
                _status.Location(_chart.Hot);
                ModemTime();
                ModemHex(_changed_hex);
                ModemHits(_hits);
                ModemShots(_shots);
                ModemSync();
                if ( ! _is_executing) {
                    _is_running = false;
                    _chart.IsRunning = false;
                    ModemRunning();
                }
                if (_control.EndOfScenario()) {
                    _control.SetFOW(SideValue.XSideA, false);
                    _control.SetFOW(SideValue.XSideB, false);
                    Activity act = (Activity)_context;
                    act.RunOnUiThread(() => OnVictory());
                }
                _status.Location(_chart.Hot);
            }
        }

        public void OnPause()
        {
            TogglePause();
        }

        /// <summary>
        /// Integer division, so speed must be nonzero. For example, speed 3 gives 10 / 3 = 3.
        /// </summary>
        public void OnRun(int speed)
        {
            _step = XDefaultStep / speed;
        }

        /// <summary>
        /// Each backslash in the description becomes a line break, so a scenario file can mark
        /// paragraph breaks even though ReadDescription joins its lines with spaces.
        /// </summary>
        public string Briefing()
        {
            _builder.Clear();
            _builder.Append("Author: ");
            _builder.Append(_author);
            _builder.Append("\n\n");
            foreach (char ch in _description) {
                if (ch != '\\') {
                    _builder.Append(ch);
                }
                else {
                    _builder.Append('\n');
                }
            }
            return _builder.ToString();
        }

        public AirMission OldAirOrder
        {
            get { return _old_air_order; }
        }

        public SeaMission OldSeaOrder
        {
            get { return _old_sea_order; }
        }

        /// <summary>
        /// Replaces the last mission of the chain being edited. It keeps that mission's speed, From
        /// and To, recomputes the start for the new takeoff, and sends the counter's updated
        /// orders.
        /// </summary>
        public void ChangeAirOrder(int flight, int tasking, int number, int takeoff, int altitude, int loiter, int interception, uint flags)
        {
            int speed = _old_air_order.Speed;
            HexCoor from = _old_air_order.From;
            HexCoor to = _old_air_order.To;
            _list.RemoveAt(_list.Count - 1);
            HexCoor start = _control.FutureTakeoff(_air_counter, from, takeoff);
            _control.MakeOrder(_list, flight, tasking, number, takeoff, altitude, loiter, interception, speed, flags, start, to);
            ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(_air_counter));
        }

        /// <summary>
        /// Removes the chain's last mission and drops the chain from the counter once it is empty.
        /// This assumes _list is the counter's last chain, as EditAirOrders sets it.
        /// </summary>
        public void DeleteAirOrder()
        {
            _list.RemoveAt(_list.Count - 1);
            if (_list.Count == 0) {
                _air_counter.Orders.RemoveAt(_air_counter.Orders.Count - 1);
            }
            ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(_air_counter));
        }

        /// <summary>
        /// Replaces the first selected counter's last mission with one built from the new values
        /// along the stored path, then sends the orders.
        /// </summary>
        public void ChangeSeaOrder(int maneuver, int operations, int speed, int duration, int risk, int emissions)
        {
            SeaCounter counter = _selected[0];
            counter.Orders.RemoveAt(counter.Orders.Count - 1);
            _control.MakeOrder(counter, maneuver, operations, speed, duration, risk, emissions, _path);
            ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(counter));
        }

        public void DeleteSeaOrder()
        {
            SeaCounter counter = _selected[0];
            counter.Orders.RemoveAt(counter.Orders.Count - 1);
            ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(counter));
        }

        public bool HasLoad(uint flags)
        {
            return _control.HasLoad(_selected, flags);
        }

        /// <summary>
        /// Asset scenarios are decoded as ISO-8859-1. A file that cannot be opened gives null,
        /// which callers treat as a read error.
        /// </summary>
        public StreamReader AssetsFileRead(string file_name)
        {
            Stream stream;
            try {
                stream = _context.Assets.Open(file_name);
            }
            catch {
                return null;
            }
            return new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1"));
        }

        /// <summary>
        /// Returns null when the private file cannot be opened. SaveOldScenario then skips saving.
        /// </summary>
        public USStreamWriter InternalFileWrite(string file_name)
        {
            Stream stream;
            try {
                stream = _context.OpenFileOutput(file_name, FileCreationMode.Private);
            }
            catch {
                return null;
            }
            return new USStreamWriter(stream);
        }

        /// <summary>
        /// Returns null when the private file does not exist. StartNewScenario uses that to choose
        /// a fresh scenario.
        /// </summary>
        public StreamReader InternalFileRead(string file_name)
        {
            Stream stream;
            try {
                stream = _context.OpenFileInput(file_name);
            }
            catch {
                return null;
            }
            return new StreamReader(stream);
        }

        /// <summary>
        /// Copies of the hot and warm hexes are passed, so Control cannot alter the chart's own
        /// coordinates.
        /// </summary>
        public void MacroCmd(Counter counter, Macro macro)
        {
            HexCoor hot = new HexCoor(_chart.Hot);
            HexCoor warm = new HexCoor(_chart.Warm);
            _control.Command(counter, hot, warm, macro);
            ModemOrders(_chart.Hot, _control.Counters(_chart.Hot).IndexOf(counter));
        }

        public void OnVictory()
        {
            try {
                Activity act = (Activity)_context;
                act.RemoveDialog(XVictoryDialog);
                act.ShowDialog(XVictoryDialog);
            }
            catch {
            }
        }

        /// <summary>
        /// Builds the end-of-game report. The outcome compares the victory points with the
        /// thresholds in order: major defeat, minor defeat, major victory, minor victory. With
        /// thresholds -10, -5, 5 and 10, a score of -7 gives Side A Minor Defeat, 12 gives Major
        /// Victory, and 0 gives Draw.
        /// </summary>
        public string Victory()
        {
            StringBuilder builder = new StringBuilder();
            double losses_a = _control.Losses(SideValue.XSideA);
            builder.AppendFormat("Side A Losses = {0}", losses_a);
            builder.Append(Environment.NewLine);
            double losses_b = _control.Losses(SideValue.XSideB);
            builder.AppendFormat("Side B Losses = {0}", losses_b);
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            double objective_a = _control.ObjectivePoints(SideValue.XSideA);
            builder.AppendFormat("Side A Objective Points = {0}", objective_a);
            builder.Append(Environment.NewLine);
            double objective_b = _control.ObjectivePoints(SideValue.XSideB);
            builder.AppendFormat("Side B ObjectivePoints = {0}", objective_b);
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            double victory = _control.VictoryPoints();
            builder.AppendFormat("Victory Points = {0}", victory);
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            builder.AppendFormat("Major Defeat = {0}, Minor Defeat = {1}, Minor Victory = {2}, Major Victory = {3}",
                                 _control.MajorDefeat, _control.MinorDefeat, _control.MinorVictory, _control.MajorVictory);
            builder.Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            builder.Append("Outcome: ");
            if (victory <= _control.MajorDefeat) {
                builder.Append("Side A Major Defeat");
            }
            else if (victory <= _control.MinorDefeat) {
                builder.Append("Side A Minor Defeat");
            }
            else if (victory >= _control.MajorVictory) {
                builder.Append("Side A Major Victory");
            }
            else if (victory >= _control.MinorVictory) {
                builder.Append("Side A Minor Victory");
            }
            else {
                builder.Append("Draw");
            }
            return builder.ToString();
        }

        public void OnAirOperation()
        {
            try {
                Activity act = (Activity)_context;
                act.RemoveDialog(XAirOperationDialog);
                act.ShowDialog(XAirOperationDialog);
            }
            catch {
            }
        }

        public void OnPackage()
        {
            try {
                Activity act = (Activity)_context;
                act.RemoveDialog(XPackageDialog);
                act.ShowDialog(XPackageDialog);
            }
            catch {
            }
        }

        public HexCoor Hot()
        {
            return _chart.Hot;
        }

        public void OnHelp()
        {
            try {
                Activity act = (Activity)_context;
                act.ShowDialog(XHelpDialog);
            }
            catch {
            }
        }

        /// <summary>
        /// Maps the help list position to its action, 0 to 5. Any other index does nothing.
        /// </summary>
        public void HelpSel(int idx)
        {
            switch (idx) {
                case 0:
                    OnQuickReference();
                    break;
                case 1:
                    OnScenarioBrief();
                    break;
                case 2:
                    OnGettingStarted();
                    break;
                case 3:
                    OnUserManual();
                    break;
                case 4:
                    OnProductPage();
                    break;
                case 5:
                    OnAbout();
                    break;
            }
        }
	}
}
