/*
 * Builds the body of an Android alert dialog for setting up a new air mission or viewing an
 * existing one. It lays out horizontal radio-group rows for flight, tasking, number, takeoff,
 * altitude, loiter and interception, plus an options checkbox. Create makes every row, then
 * SetDefaults seeds the selections from the edited order, the first listed order or the counter's
 * capabilities, and SetLoiterButtons allows loiter choices only for patrol flights. Each radio
 * button's Id is its position in its list, so a checked Id is also an index into the Logic lists.
 * The dialog buttons hand those indexes back to the view.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Widget;
using Android.Views;

namespace VELRINIX {
    /// <summary>
    /// Holds one radio group per setting. All of them are built in Create, and every later method
    /// and handler reads them, so Create must run before any of them fires.
    /// </summary>
    public class AirMissionDialog {
        // Data members
        private Activity _activity;
        private MainLayout _view;
        /// <summary>
        /// The order being edited, taken from the view's OldAirOrder. Null means a new mission is
        /// being set up, which switches both the dialog buttons and the defaulting rules.
        /// </summary>
        private AirMission _order;
        private LinearLayout _layout;
        /// <summary>
        /// In every group below, button Ids run 0, 1, 2 and so on in creation order, so
        /// CheckedRadioButtonId gives the list index that SetAirMission and ChangeAirOrder receive.
        /// </summary>
        private RadioGroup _flight_group;
        private RadioGroup _tasking_group;
        private RadioGroup _number_group;
        private RadioGroup _takeoff_group;
        private RadioGroup _altitude_group;
        private RadioGroup _loiter_group;
        private RadioGroup _interception_group;
        private CheckBox _perpetual;
        // Construction and destruction
        public AirMissionDialog(Activity activity, MainLayout view)
        {
            _activity = activity;
            _view = view;
        }
        // Creation
        public void Create(AlertDialog.Builder builder)
        {
            builder.SetTitle("Air Mission Dialog");
            _layout = new LinearLayout(_activity);
            _layout.Orientation = (Orientation.Vertical);
            // _order must be read before the Make calls and SetDefaults, which branch on whether
            // it is null.
            _order = _view.OldAirOrder;
            // Rows are added to _layout in this order, which is the order shown on screen. Every
            // group must exist before SetDefaults and SetLoiterButtons run, because they read the
            // flight, tasking, altitude and loiter groups together.
            MakeFlight();
            MakeTasking();
            MakeNumber();
            MakeTakeoff();
            MakeAltitude();
            MakeLoiter();
            MakeInterception();
            MakeFlags();
            SetDefaults();
            // Runs after SetDefaults so the loiter row matches the flight finally checked, not the
            // one MakeFlight picked.
            SetLoiterButtons();
            // The column of rows can be taller than the dialog, so it is wrapped in a vertical
            // scroll view.
            var scrollView = new ScrollView(_activity);
            scrollView.VerticalScrollBarEnabled = true;
			scrollView.AddView(_layout);
            builder.SetView(scrollView);
            // An existing order gets DELETE and Done, where Done saves changes through
            // ChangeAirOrder. A new mission gets OK and Cancel.
            if (_order != null)
            {
                builder.SetPositiveButton("DELETE", DeleteButtonClicked);
                builder.SetNegativeButton("Done", DoneButtonClicked);
            }
            else
            {
                builder.SetPositiveButton("OK", OkButtonClicked);
                builder.SetNegativeButton("Cancel", CancelButtonClicked);
            }
        }
        private void MakeFlags()
        {
            TextView flag_sign = new TextView(_activity);
            flag_sign.Text = "Options";
            _layout.AddView(flag_sign);
            LinearLayout flag_layout = new LinearLayout(_activity);
            flag_layout.Orientation = (Orientation.Horizontal);
            int flag_code = 0;
            _perpetual = new CheckBox(_activity);
            // The checkbox is read through Checked, not through its Id.
            _perpetual.Id = (flag_code++);
            _perpetual.Text = "Perpetual";
			flag_layout.AddView(_perpetual);
            _layout.AddView(flag_layout);
        }
        private void MakeFlight()
        {
            TextView flight_sign = new TextView(_activity);
            flight_sign.Text = "Flight";
            _layout.AddView(flight_sign);
            _flight_group = new RadioGroup(_activity);
            _flight_group.Orientation = (Orientation.Horizontal);
            int flight_code = 0;
            // One button per AirFlight in list order, so button n stands for AirFlights[n].
            foreach (AirFlight flight_item in _view.Control.Logic.AirFlights)
            {
                RadioButton flight_button = new RadioButton(_activity);
                flight_button.Id = (flight_code++);
                flight_button.Text = (flight_item.Name);
                flight_button.Click += FlightEvent;
				_flight_group.AddView(flight_button);
                // In hover mode the flight is fixed: every button is disabled and only the patrol
                // flight is checked. flight_code - 1 is the Id just given to this button.
                if (_view.IsHover == true)
                {
                    if (flight_item.Code == _view.Control.Logic.PatrolCode)
                        _flight_group.Check(flight_code - 1);
                    flight_button.Enabled = (false);
                }
            }
            // Otherwise the first flight is checked for now; SetDefaults may change it.
            if (_view.IsHover == false)
            {
                _flight_group.Check(0);
            }
            // Each group sits in a horizontal scroll view so long lists stay reachable on a narrow
            // screen.
            var scroll = new HorizontalScrollView(_activity);
            scroll.AddView(_flight_group);
            _layout.AddView(scroll);
        }
        /// <summary>
        /// A flight change can switch patrol on or off, and patrol governs both the loiter buttons
        /// and the default altitude.
        /// </summary>
        private void FlightEvent(object sender, EventArgs args)
        {
            SetLoiterButtons();
            SetAltitudeDefault();
        }
        /// <summary>
        /// Enables every loiter button when the checked flight's Code equals PatrolCode and
        /// disables them all otherwise. The checked Id is used directly as the AirFlights index.
        /// </summary>
        private void SetLoiterButtons()
        {
            int flight_code = _flight_group.CheckedRadioButtonId;
            AirFlight flight_item = _view.Control.Logic.AirFlights[flight_code];
            bool patrol_flag = (flight_item.Code == _view.Control.Logic.PatrolCode);
			for (int n = 0; n < _loiter_group.ChildCount; ++n)
            {
				Button loiter_button = (Button)_loiter_group.GetChildAt(n);
                loiter_button.Enabled = (patrol_flag);
            }
        }
        private void MakeTasking()
        {
            TextView tasking_sign = new TextView(_activity);
            tasking_sign.Text = ("Tasking");
            _layout.AddView(tasking_sign);
            _tasking_group = new RadioGroup(_activity);
            _tasking_group.Orientation = (Orientation.Horizontal);
            int tasking_code = 0;
            foreach (AirTasking tasking_item in _view.Control.Logic.AirTaskings)
            {
                RadioButton tasking_button = new RadioButton(_activity);
                tasking_button.Id = (tasking_code++);
                tasking_button.Text = (tasking_item.Name);
                tasking_button.Click += TaskingEvent;
                _tasking_group.AddView(tasking_button);
            }
            // The first tasking is checked until SetDefaults picks one.
            _tasking_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_tasking_group);
			_layout.AddView(scroll);
        }
        /// <summary>
        /// Tasking is one of the keys for the default altitude, so a new tasking re-runs that
        /// choice.
        /// </summary>
        private void TaskingEvent(object sender, EventArgs args)
        {
            SetAltitudeDefault();
        }
        private void MakeNumber()
        {
            TextView number_sign = new TextView(_activity);
            number_sign.Text = "Number";
            _layout.AddView(number_sign);
            _number_group = new RadioGroup(_activity);
            _number_group.Orientation = (Orientation.Horizontal);
            int number_code = 0;
            // Labels read 1 to 8 while Ids run 0 to 7, so the value handed back is the number
            // minus one. For example, the button labelled 3 has Id 2.
            for (int number_value = 1; number_value <= 8; ++number_value)
            {
                RadioButton number_button = new RadioButton(_activity);
                number_button.Id = (number_code++);
				number_button.Text = number_value.ToString();
				_number_group.AddView(number_button);
            }
            _number_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_number_group);
			_layout.AddView(scroll);
        }
        private void MakeTakeoff()
        {
            TextView takeoff_sign = new TextView(_activity);
            takeoff_sign.Text = ("Takeoff");
            _layout.AddView(takeoff_sign);
            _takeoff_group = new RadioGroup(_activity);
            _takeoff_group.Orientation = (Orientation.Horizontal);
            int takeoff_code = 0;
            int turn_delta = _view.Control.Logic.TurnDelta;
            // Offers takeoff delays from +0 hrs in steps of TurnDelta up to 24 - TurnDelta. With
            // TurnDelta 6 that gives +0, +6, +12 and +18 hrs: four buttons with Ids 0 to 3.
            for (int hours = 0; hours <= (24 - turn_delta); hours += turn_delta)
            {
                RadioButton takeoff_button = new RadioButton(_activity);
                takeoff_button.Id = (takeoff_code++);
                takeoff_button.Text = ("+" + hours.ToString() + " hrs");
				_takeoff_group.AddView(takeoff_button);
            }
            _takeoff_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_takeoff_group);
			_layout.AddView(scroll);
        }
        private void MakeAltitude()
        {
            TextView altitude_sign = new TextView(_activity);
            altitude_sign.Text = ("Altitude");
            _layout.AddView(altitude_sign);
            _altitude_group = new RadioGroup(_activity);
            _altitude_group.Orientation = (Orientation.Horizontal);
            int altitude_code = 0;
            foreach (Altitude altitude_item in _view.Control.Logic.Altitudes)
            {
                RadioButton altitude_button = new RadioButton(_activity);
                altitude_button.Id = (altitude_code++);
                altitude_button.Text = (altitude_item.Name);
                _altitude_group.AddView(altitude_button);
            }
            _altitude_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_altitude_group);
		    _layout.AddView(scroll);
        }
        private void MakeLoiter()
        {
            TextView loiter_sign = new TextView(_activity);
            loiter_sign.Text = ("Loiter");
            _layout.AddView(loiter_sign);
            _loiter_group = new RadioGroup(_activity);
            _loiter_group.Orientation = (Orientation.Horizontal);
            int loiter_code = 0;
            // AirLoiter holds durations in minutes. The button text comes from LoiterLabel and the
            // Id is the list position.
            foreach (int loiter_value in _view.Control.Logic.AirLoiter)
            {
                RadioButton loiter_button = new RadioButton(_activity);
                loiter_button.Id = (loiter_code++);
                loiter_button.Text = (LoiterLabel(loiter_value));
                _loiter_group.AddView(loiter_button);
            }
            _loiter_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_loiter_group);
			_layout.AddView(scroll);
        }
        /// <summary>
        /// Turns a minute count into text. Whole hours drop the minutes: 120 gives "2 hrs" and 60
        /// gives "1 hr". Otherwise minutes are always shown, with hours only when nonzero: 90 gives
        /// "1 hr 30 mins", 45 gives "45 mins" and 0 gives "0 mins".
        /// </summary>
        private string LoiterLabel(int value)
        {
            int hours = value / 60;
            int mins = value % 60;
            if ((hours != 0) && (mins == 0))
                return hours.ToString() + ((hours == 1) ? " hr" : " hrs");
            else
                return ((hours != 0) ? hours.ToString() + ((hours == 1) ? " hr " : " hrs ") : "") + mins.ToString() + (" mins");
        }
        private void MakeInterception()
        {
            TextView inter_sign = new TextView(_activity);
            inter_sign.Text = ("Interception");
            _layout.AddView(inter_sign);
            _interception_group = new RadioGroup(_activity);
            _interception_group.Orientation = (Orientation.Horizontal);
            int inter_code = 0;
            foreach (AirInterception inter_item in _view.Control.Logic.AirInterceptions)
            {
                RadioButton inter_button = new RadioButton(_activity);
                inter_button.Id = (inter_code++);
                inter_button.Text = (inter_item.Name);
                _interception_group.AddView(inter_button);
            }
            _interception_group.Check(0);
            var scroll = new HorizontalScrollView(_activity);
			scroll.AddView(_interception_group);
			_layout.AddView(scroll);
        }
		// Automatic
		private void SetDefaults() {
			// order is a template to copy settings from: the first order already in the view's
			// list, replaced below by the edited order when there is one.
			AirMission order = null;
			if (_view.List.Count != 0)
				order = _view.List[0];
			// Editing restores the saved flight. A new mission lets SetFlight pick and restrict
			// flights for the counter.
			if (_order != null) {
				order = _order;
				SetFlightDefault(order);
			} else
				SetFlight(_view.AirCounter);
			// With a template, tasking, number, takeoff, loiter, interception and the perpetual
			// flag are copied from it, and the tasking, number, takeoff and flag inputs are
			// locked. Without one, tasking is limited to what the counter's aircraft can fly.
			if (order != null) {
				SetTaskingDefault(order);
				SetNumberDefault(order);
				SetTakeoffDefault(order);
				SetLoiterDefault(order);
				SetInterceptionDefault(order);
				SetFlagsDefault(order);
			} else {
				SetTasking(_view.AirCounter);
			}
			// Altitude is taken from the edited order. For a new mission it is recomputed from
			// flight and tasking, even when a template exists.
			if (_order != null)
				SetAltitudeDefault(_order);
			else
				SetAltitudeDefault();
		}
        /// <summary>
        /// Once copied from an order, the flag is shown but cannot be changed.
        /// </summary>
        private void SetFlagsDefault(AirMission order) {
            _perpetual.Checked = (order.HasFlag(Mission.XPerpetual));
            _perpetual.Enabled = (false);
        }
        /// <summary>
        /// Checks the first altitude whose Default contains the checked tasking's Code, but only
        /// while the checked flight is the patrol flight. Otherwise, or when no altitude matches,
        /// the current altitude selection is left alone. Both groups' checked Ids serve as list
        /// indexes.
        /// </summary>
        private void SetAltitudeDefault()
        {
            int flight_code = _flight_group.CheckedRadioButtonId;
            AirFlight flight_item = _view.Control.Logic.AirFlights[flight_code];
            int tasking_code = _tasking_group.CheckedRadioButtonId;
            AirTasking tasking_item = _view.Control.Logic.AirTaskings[tasking_code];
            for (int n = 0; n < _altitude_group.ChildCount; ++n)
            {
				Button altitude_button = (Button)_altitude_group.GetChildAt(n);
				if ((flight_item.Code == _view.Control.Logic.PatrolCode) &&
                    (_view.Control.Logic.Altitudes[n].Default.IndexOf(tasking_item.Code) != -1))
                {
                    _altitude_group.Check(n);
                    return;
                }
            }
        }
        /// <summary>
        /// Checks the altitude whose Code equals the order's. If none matches, the earlier
        /// selection stays, which is initially the first altitude.
        /// </summary>
        private void SetAltitudeDefault(AirMission order)
        {
            for (int n = 0; n < _altitude_group.ChildCount; ++n)
            {
				Button altitude_button = (Button)_altitude_group.GetChildAt(n);
				if (order.Altitude == _view.Control.Logic.Altitudes[n].Code)
                {
                    _altitude_group.Check(n);
                    return;
                }
            }
        }
        /// <summary>
        /// counter.Base.Base is cast to Aircraft, so the counter must carry an aircraft. A tasking
        /// is disabled when it lacks the capability for the aircraft's Notation or the aircraft
        /// cannot carry its Load. The first tasking that passes is checked; if none passes, the
        /// first tasking stays checked from MakeTasking.
        /// </summary>
        private void SetTasking(AirCounter counter)
        {
            BaseItem base_item = counter.Base;
            Aircraft cap_item = (Aircraft)(base_item.Base);
            bool found = false;
            for (int n = 0; n < _tasking_group.ChildCount; ++n)
            {
                Button tasking_button = (Button)_tasking_group.GetChildAt(n);
                AirTasking tasking_item = _view.Control.Logic.AirTaskings[n];
                if (!tasking_item.HasCapability(cap_item.Notation) || !cap_item.HasLoad(tasking_item.Load))
                {
                    tasking_button.Enabled = (false);
                    continue;
                }
                if (!found)
                {
                    _tasking_group.Check(n);
                    found = true;
                }
            }
        }
        /// <summary>
        /// In hover mode MakeFlight has already fixed the flight. Only flights for which
        /// SpecialFlight is true are tested with CanFlight toward _view.To: allowed ones stay
        /// enabled and the last allowed one is checked, while refused ones are disabled. Example:
        /// with special flights 1 and 3 both allowed, flight 3 is checked; with none allowed,
        /// flight 0 is.
        /// </summary>
        private void SetFlight(AirCounter counter)
        {
            if (_view.IsHover)
                return;
            int result = 0;
            for (int n = 0; n < _flight_group.ChildCount; ++n)
            {
                Button flight_button = (Button)_flight_group.GetChildAt(n);
                string code = _view.Control.Logic.AirFlights[n].Code;
                if (!_view.Control.SpecialFlight(code))
                    continue;
                if (_view.Control.CanFlight(counter, _view.To, code))
                    result = n;
                else
                    flight_button.Enabled = (false);
            }
            _flight_group.Check(result);
        }
        /// <summary>
        /// Checks the flight matching the order's Flight code. The buttons stay enabled, and with
        /// no match the earlier choice stays.
        /// </summary>
        private void SetFlightDefault(AirMission order)
        {
            for (int n = 0; n < _flight_group.ChildCount; ++n)
            {
				Button flight_button = (Button)_flight_group.GetChildAt(n);
				if (order.Flight == _view.Control.Logic.AirFlights[n].Code)
                    _flight_group.Check(n);
            }
        }
        /// <summary>
        /// Checks the order's tasking and disables every tasking button, so the tasking cannot be
        /// changed.
        /// </summary>
        private void SetTaskingDefault(AirMission order)
        {
            for (int n = 0; n < _tasking_group.ChildCount; ++n)
            {
				Button tasking_button = (Button)_tasking_group.GetChildAt(n);
				if (order.Tasking == _view.Control.Logic.AirTaskings[n].Code)
                    _tasking_group.Check(n);
                tasking_button.Enabled = (false);
            }
        }
        /// <summary>
        /// Button n stands for n + 1 aircraft, so an order with Number 4 checks button 3. All
        /// number buttons are disabled.
        /// </summary>
        private void SetNumberDefault(AirMission order)
        {
            for (int n = 0; n < _number_group.ChildCount; ++n)
            {
				Button number_button = (Button)_number_group.GetChildAt(n);
                if ((n + 1) == order.Number)
                    _number_group.Check(n);
                number_button.Enabled = (false);
            }
        }
        /// <summary>
        /// Order takeoff is kept in seconds, and button n is n steps of TurnDelta hours. With
        /// TurnDelta 6, an order with Takeoff 43200 checks button 2 (+12 hrs). All takeoff buttons
        /// are disabled.
        /// </summary>
        private void SetTakeoffDefault(AirMission order)
        {
            for (int n = 0; n < _takeoff_group.ChildCount; ++n)
            {
				Button takeoff_button = (Button)_takeoff_group.GetChildAt(n);
                if (order.Takeoff == (n * 3600 * _view.Control.Logic.TurnDelta))
                    _takeoff_group.Check(n);
                takeoff_button.Enabled = (false);
            }
        }
        /// <summary>
        /// Matches the loiter minutes exactly and leaves the buttons as they are. SetLoiterButtons
        /// runs afterwards to enable or disable them by flight.
        /// </summary>
        private void SetLoiterDefault(AirMission order)
        {
            for (int n = 0; n < _loiter_group.ChildCount; ++n)
            {
				Button loiter_button = (Button)_loiter_group.GetChildAt(n);
				if (order.Loiter == _view.Control.Logic.AirLoiter[n])
                    _loiter_group.Check(n);
            }
        }
        /// <summary>
        /// Matches by interception Code and leaves the buttons enabled.
        /// </summary>
        private void SetInterceptionDefault(AirMission order)
        {
            for (int n = 0; n < _interception_group.ChildCount; ++n)
            {
				if (order.Interception == _view.Control.Logic.AirInterceptions[n].Code)
                    _interception_group.Check(n);
            }
        }
        // Events
        private void OkButtonClicked(object sender, DialogClickEventArgs args)
        {
            // Each value is a checked Id and therefore a list position. number_value is the
            // aircraft count minus one, and takeoff_code is the count of TurnDelta steps, not
            // seconds.
            int flight_code = _flight_group.CheckedRadioButtonId;
            int tasking_code = _tasking_group.CheckedRadioButtonId;
            int number_value = _number_group.CheckedRadioButtonId;
            int takeoff_code = _takeoff_group.CheckedRadioButtonId;
            int altitude_code = _altitude_group.CheckedRadioButtonId;
            int loiter_code = _loiter_group.CheckedRadioButtonId;
            int inter_code = _interception_group.CheckedRadioButtonId;
            uint flags = Flags();
            _view.SetAirMission(flight_code, tasking_code,
                number_value, takeoff_code, altitude_code, loiter_code, inter_code,
                flags);
        }
        private void CancelButtonClicked(object sender, DialogClickEventArgs args)
        {
            _view.CancelAirMission();
        }
        private void DeleteButtonClicked(object sender, DialogClickEventArgs args)
        {
            // Only offered when an existing order was loaded.
            _view.DeleteAirOrder();
        }
        private void DoneButtonClicked(object sender, DialogClickEventArgs args)
        {
            // Sends the same indexes as OkButtonClicked, but to ChangeAirOrder. Locked rows still
            // return their copied values.
            int flight_code = _flight_group.CheckedRadioButtonId;
            int tasking_code = _tasking_group.CheckedRadioButtonId;
            int number_value = _number_group.CheckedRadioButtonId;
            int takeoff_code = _takeoff_group.CheckedRadioButtonId;
            int altitude_code = _altitude_group.CheckedRadioButtonId;
            int loiter_code = _loiter_group.CheckedRadioButtonId;
            int inter_code = _interception_group.CheckedRadioButtonId;
            uint flags = Flags();
            _view.ChangeAirOrder(flight_code, tasking_code,
                number_value, takeoff_code, altitude_code, loiter_code, inter_code,
                flags);
        }
        /// <summary>
        /// Builds the mission flag bitmask from the checkbox: Mission.XPerpetual when Perpetual is
        /// checked, otherwise 0.
        /// </summary>
        private uint Flags() {
            uint result = 0;
            if (_perpetual.Checked)
                result |= Mission.XPerpetual;
            return result;
        }
	}
}
