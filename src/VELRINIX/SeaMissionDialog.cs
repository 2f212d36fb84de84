/*
 * Builds the body and buttons of an Android alert dialog for setting a sea mission, with one row
 * of radio buttons for each choice. Create fills a vertical layout with the rows in a fixed order,
 * applies defaults, then wraps the layout in a scroll view. Each button's Id is its index in the
 * list it came from, so the checked Id is passed straight back to MainLayout as an index. When
 * MainLayout has an old order, that order is edited (DELETE/Done); otherwise a new one is set
 * (OK/Cancel).
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace VELRINIX
{
  public class SeaMissionDialog
   {
    Activity _activity;
    MainLayout _view;
    /// <summary>
    /// The order being edited, read from MainLayout.OldSeaOrder in Create; null when a new mission
    /// is being set up.
    /// </summary>
    SeaMission _order;
    LinearLayout _layout;
    RadioGroup _maneuver_group;
    RadioGroup _operations_group;
    RadioGroup _speed_group;
    RadioGroup _duration_group;
    RadioGroup _risk_group;
    RadioGroup _emissions_group;

    void MakeManeuver()
      {
      TextView label = new TextView(_activity);
      label.Text = "Maneuver";
      _layout.AddView(label);

      _maneuver_group = new RadioGroup(_activity);
      _maneuver_group.Orientation = Orientation.Horizontal;
      int i = 0;
      foreach (var mv in _view.Group.Maneuver)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = mv.Name;
        // Zero-cost maneuvers are enabled only when the path has a single point, and costed
        // maneuvers only when it has more than one, so each path enables only one of the two
        // kinds.
        if ((mv.Cost == 0) && (_view.Path.Count > 1) || (mv.Cost != 0) && (_view.Path.Count == 1))
          b.Enabled = false;
        else
          b.Click += ManeuverEvent;
        _maneuver_group.AddView(b);
        }
      // This may check a disabled button; SetDefaults later moves the check to the first enabled
      // one.
      _maneuver_group.Check(0);
      var scroll = new HorizontalScrollView(_activity);
      scroll.AddView(_maneuver_group);
      _layout.AddView(scroll);
      }

    void ManeuverEvent(object sender, EventArgs args)
      {
      int idx = _maneuver_group.CheckedRadioButtonId;
      SetManeuverSpeed(idx);
      }

    /// <summary>
    /// Relabels the speed buttons as multiples of a step, the maneuver cost times the minimum speed
    /// rounded to the nearest whole. For example, cost 1.5 and minimum speed 4 give a step of 6, so
    /// the labels read 6, 12, 18 kts, and so on. Buttons above the vessel's top speed are disabled.
    /// </summary>
    void SetManeuverSpeed(int idx)
      {
      int vessel_speed = _view.Control.MaxSpeed(_view.Selected);
      var mv = _view.Group.Maneuver[idx];
      var maneuver_cost = mv.Cost;

      // The speed row exists only for paths of more than one point, and it can have no buttons if
      // the minimum speed exceeds the vessel's top speed.
      if (_speed_group != null && _speed_group.ChildCount > 0)
        {
        int speed = (int)(maneuver_cost * _view.Control.Logic.MinSpeed() + 0.5);
        int delta = speed;
        // Set speeds rates.
        for (int i = 0; i < _speed_group.ChildCount; i++)
          {
          var b = (RadioButton)_speed_group.GetChildAt(i);
          b.Text = SpeedLabel(speed);
          b.Enabled = speed <= vessel_speed;
          speed += delta;
          }
        if (_order != null)
          {
          // Maps the edited order's speed back to a button index, for example 12 kts with a step
          // of 6 gives index 1, clamped so it never goes below 0.
          int i = _order.Speed / delta - 1;
          if (i < 0)
            i = 0;
          _speed_group.Check(i);
          return;
          }
        // Select the default speed.
        int default_speed = _speed_group.CheckedRadioButtonId;
        // Steps the current choice down until its speed fits. With choice 3, a step of 6 and a top
        // speed of 15, the speeds 24 and 18 are too fast, so it stops at index 1 (12 kts).
        for (; (default_speed + 1) * delta > vessel_speed && default_speed > 0; default_speed--);
        _speed_group.Check(default_speed);
        }
      }

    string SpeedLabel(int speed)
      {
      return speed.ToString() + " kts";
      }

    void MakeOperations()
      {
      TextView label = new TextView(_activity);
      label.Text = "Operations";
      _layout.AddView(label);

      _operations_group = new RadioGroup(_activity);
      _operations_group.Orientation = Orientation.Horizontal;
      int i = 0;
      foreach (var mv in _view.Group.Operations)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = mv.Name;
        // Operations whose load MainLayout does not have are shown but disabled.
        if (!_view.HasLoad(mv.Load))
          b.Enabled = false;
        _operations_group.AddView(b);
        }
      _operations_group.Check(0);
      var scroll = new HorizontalScrollView(_activity);
      scroll.AddView(_operations_group);
      _layout.AddView(scroll);
      }

    void MakeSpeed()
      {
      int min_speed = _view.Control.Logic.MinSpeed();
      int max_speed = _view.Control.MaxSpeed(_view.Selected);

      TextView label = new TextView(_activity);
      label.Text = "Speed";
      _layout.AddView(label);

      _speed_group = new RadioGroup(_activity);
      _speed_group.Orientation = Orientation.Horizontal;
      int i = 0;
      // Starts with plain multiples of the minimum speed; SetManeuverSpeed rescales them by
      // maneuver cost when a maneuver is clicked.
      for (int base_speed = min_speed; base_speed <= max_speed;  base_speed += min_speed)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = SpeedLabel(base_speed);
        _speed_group.AddView(b);
        }
      _speed_group.Check(0);
      var scroll = new HorizontalScrollView(_activity);
      scroll.AddView(_speed_group);
      _layout.AddView(scroll);
      }

    void MakeDuration()
      {
      TextView label = new TextView(_activity);
      label.Text = "Duration";
      _layout.AddView(label);

      _duration_group = new RadioGroup(_activity);
      _duration_group.Orientation = Orientation.Horizontal;
      int i = 0;
      int min_time = _view.Control.Logic.TurnDelta;
      // Offers every multiple of the turn step up to 24 hours, for example a step of 6 gives 6,
      // 12, 18 and 24.
      for (int hours = min_time; hours <= 24; hours += min_time)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = hours.ToString() + " hrs";
        _duration_group.AddView(b);
        }
      _duration_group.Check(0);
      var scroll = new HorizontalScrollView(_activity);
      scroll.AddView(_duration_group);
      _layout.AddView(scroll);
      }

    void MakeRisk()
      {
      TextView label = new TextView(_activity);
      label.Text = "Risk";
      _layout.AddView(label);

      _risk_group = new RadioGroup(_activity);
      _risk_group.Orientation = Orientation.Horizontal;
      int i = 0;
      for (int risk = 0; risk < _view.Control.Logic.MaxRisk; risk++)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = _view.Control.Logic.Risk[risk];
        _risk_group.AddView(b);
        }
      // The second risk level is the default; this row has no horizontal scroll, unlike the rows
      // built from lists.
      _risk_group.Check(1);
      _layout.AddView(_risk_group);
      }

    void MakeEmissions()
      {
      TextView label = new TextView(_activity);
      label.Text = "Emissions";
      _layout.AddView(label);

      _emissions_group = new RadioGroup(_activity);
      _emissions_group.Orientation = Orientation.Horizontal;
      int i = 0;
      foreach (var e in _view.Control.Logic.SeaEmissions)
        {
        var b = new RadioButton(_activity);
        b.Id = i++;
        b.Text = e.Name;
        _emissions_group.AddView(b);
        }
      // The second emission is the default unless SetDefaults finds an order to copy.
      _emissions_group.Check(1);
      _layout.AddView(_emissions_group);
      }

    void SetDefaults()
      {
      // Maneuver check if it isn't disable.
      for (int i = 0; i <_maneuver_group.ChildCount; i++)
        {
        var b = (RadioButton)_maneuver_group.GetChildAt(i);
        if (b.Enabled)
          {
          _maneuver_group.Check(i);
          break;
          }
        }

      // Choose the order to take the defaults from.
      var order = _order;
      if (order == null && _view.Selected[0].Orders.Count != 0)
          order = _view.Selected[0].Orders[0];

      // Speed and duration are not taken from the order here; only maneuver, operations, risk and
      // emissions are.
      if ((order != null) && _view.Group != null)
        {
        SetManeuverDefault(order);
        SetOperationsDefault(order);

        // Set Risk
        SetRiskDefault(order);

        // Set Emission
        SetEmissionsDefault(order);
        }
      // else use default maneuver.
      }

    void SetManeuverDefault(SeaMission order)
      {
      for (int i = 0; i < _maneuver_group.ChildCount; i++)
        {
        var b = (RadioButton)_maneuver_group.GetChildAt(i);
        // An order's maneuver is restored only if its button is enabled for the current path;
        // otherwise the first enabled one chosen above stays.
        if (order.Maneuver == _view.Group.Maneuver[i].Code && b.Enabled)
          {
          _maneuver_group.Check(i);
          return;
          }
        }
      }


    void SetOperationsDefault(SeaMission order)
      {
      for (int i = 0; i < _operations_group.ChildCount; i++)
        {
        // Unlike maneuvers, a matching operation is checked even if its button is disabled.
        if (order.Operations == _view.Group.Operations[i].Code)
          {
          _operations_group.Check(i);
          return;
          }
        }
      }

    void SetRiskDefault(SeaMission order)
      {
      // Just minus one, because the controller makes plus one.
      _risk_group.Check(order.Risk - 1);
      }

    void SetEmissionsDefault(SeaMission order)
      {
      for (int i = 0; i < _emissions_group.ChildCount; i++)
        {
        if (order.Emission == _view.Control.Logic.SeaEmissions[i].Code)
          {
          _emissions_group.Check(i);
          return;
          }
        }
      }

    void OkButtonClicked(object sender, DialogClickEventArgs args)
      {
      int maneuver = _maneuver_group.CheckedRadioButtonId;
      int operation = _operations_group.CheckedRadioButtonId;
      // Only one of the speed and duration rows is built, so the missing one is reported as -1.
      int speed = (_speed_group != null) ? _speed_group.CheckedRadioButtonId : -1;
      int duration = (_duration_group != null) ? _duration_group.CheckedRadioButtonId : -1;
      int risk = _risk_group.CheckedRadioButtonId;
      int emission = _emissions_group.CheckedRadioButtonId;
      _view.SetSeaMission(maneuver, operation, speed, duration, risk, emission);
      }

    void CancelButtonClicked(object sender, DialogClickEventArgs args)
      {
      // Clears the chart's Walk, so a cancelled new mission leaves nothing behind.
      _view.Chart.Walk.Clear();
      }

    void DeleteButtonClicked(object sender, DialogClickEventArgs args)
      {
      _view.DeleteSeaOrder();
      }

    /// <summary>
    /// Sends the same index set as OK, but to ChangeSeaOrder so the old order is changed instead of
    /// a new one being set.
    /// </summary>
    void DoneButtonClicked(object sender, DialogClickEventArgs args)
      {
      int maneuver = _maneuver_group.CheckedRadioButtonId;
      int operation = _operations_group.CheckedRadioButtonId;
      int speed = (_speed_group != null) ? _speed_group.CheckedRadioButtonId : -1;
      int duration = (_duration_group != null) ? _duration_group.CheckedRadioButtonId : -1;
      int risk = _risk_group.CheckedRadioButtonId;
      int emission = _emissions_group.CheckedRadioButtonId;
      _view.ChangeSeaOrder(maneuver, operation, speed, duration, risk, emission);
      }

    public SeaMissionDialog(Activity activity, MainLayout view)
      {
      _activity = activity;
      _view = view;
      }

    public void Create(AlertDialog.Builder builder)
      {
      builder.SetTitle("Sea Mission Dialog");
      _layout = new LinearLayout(_activity);
      _layout.Orientation = Orientation.Vertical;

      // This must be read before the rows are built, because SetDefaults and the button choice
      // below depend on it.
      _order = _view.OldSeaOrder;
      MakeManeuver();
      MakeOperations();
      // Speed applies to a path of more than one point, and duration to a single point.
      if (_view.Path.Count > 1)
        MakeSpeed();
      else
        MakeDuration();
      MakeRisk();
      MakeEmissions();
      SetDefaults();

      // Set layout
      ScrollView scroll_view = new ScrollView(_activity);
      scroll_view.VerticalScrollBarEnabled = true;
      scroll_view.AddView(_layout);
      builder.SetView(scroll_view);
      // With an old order, the positive button deletes it and the negative one saves the changes,
      // so no button here discards edits.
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
   }
}
