/*
 * Builds and handles an Android dialog for planning an air-operation package at the view's current
 * location. The primary operation from the view's Operation() and each secondary operation in
 * AirOperation.Package get a caption, followed by one row per counter allowed to fly it. Each row
 * offers a flight size of 0, 1, 2, 4 or 8. Radius and risk choices sit side by side below the
 * rows. Create must run first to build the widgets; on OK, the chosen rows become Package objects,
 * which are passed with radius and risk to the view's SetPackage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Widget;
using Android.Views;
using Android.Content;

namespace VELRINIX {
  public class PackageDialog {
    Activity _activity;
    MainLayout _view;

    LinearLayout _layout;
    RadioGroup _radius_group;
    RadioGroup _risk_group;
    /// <summary>
    /// These are parallel lists: entry i of _counters, _operations and _buttons describes the same
    /// row. ListCounter appends to the first two and then ListNumber appends to the third, which
    /// keeps them aligned for GetPackages.
    /// </summary>
    List<AirCounter> _counters = new List<AirCounter>();
    List<int> _operations = new List<int>();
    List<RadioGroup> _buttons = new List<RadioGroup>();

    StringBuilder _builder = new StringBuilder();
    
    public PackageDialog(Activity activity, MainLayout view) {
      _activity = activity;
      _view = view;
    }

    public void Create(AlertDialog.Builder builder) { 
      builder.SetTitle("Package Dialog");

      _layout = new LinearLayout(_activity);
      _layout.Orientation = Android.Widget.Orientation.Vertical;
      
      MakePackage();
      
      ScrollView scroll = new ScrollView(_activity);
      scroll.VerticalScrollBarEnabled = true;
      scroll.AddView(_layout);
      
      builder.SetView(scroll);
      
      // OK reads the checked radio buttons; Cancel closes the dialog without calling SetPackage.
      builder.SetPositiveButton("OK", OkButtonClicked);

      builder.SetNegativeButton("Cancel", 
				delegate(object sender, DialogClickEventArgs args) { 
				  /* OK, don't do anything */
				});

    }

    /// <summary>
    /// Primary rows come first, then secondary ones, then one horizontal row with the radius group
    /// on the left and the risk group on the right.
    /// </summary>
    void MakePackage() {
      MakePrimary();
      
      MakeSecondary();

      LinearLayout airop_layout = new LinearLayout(_activity);
      airop_layout.Orientation = Android.Widget.Orientation.Horizontal;
      _layout.AddView(airop_layout);

      LinearLayout radius_layout = new LinearLayout(_activity);
      radius_layout.Orientation = Android.Widget.Orientation.Vertical;
      airop_layout.AddView(radius_layout);
      MakeRadius(radius_layout);

      LinearLayout risk_layout = new LinearLayout(_activity);
      risk_layout.Orientation = Android.Widget.Orientation.Vertical;
      airop_layout.AddView(risk_layout);
      MakeRisk(risk_layout);
    }
    
    void MakePrimary() {
      TextView view = new TextView(_activity);
      view.Text = AirOperation.Name[_view.Operation()];

      _layout.AddView(view);
      
      ListAircraft(_view.Operation());
    }
    
    void MakeSecondary() {
      // A counter that is allowed for several of these operations gets a separate row under each
      // one.
      foreach(int package in AirOperation.Package[_view.Operation()]) {
	MakeSecondary(package);
      }
    }

    void MakeSecondary(int package) {
      TextView view = new TextView(_activity);
      view.Text = AirOperation.Name[package];

      _layout.AddView(view);
      
      ListAircraft(package);
    }
    

    void ListAircraft(int operation) {
      // Loop through all the counters and make sure only the applicable ones
      // can be opearted

      for(int i=0;i<_view.Control.Counters(_view.Location()).Count;i++) {
	Counter counter = _view.Control.Counters(_view.Location())[i];
	
	if(_view.Control.CanAirOperation(counter, operation, _view.Location(), _view.Hot())) {
	  ListCounter((AirCounter) counter, operation);
	}
      }
    }

    void ListCounter(AirCounter counter, int operation) {
      // Save the counter and operation for later aggregation
      _counters.Add(counter);
      _operations.Add(operation);

      LinearLayout row = new LinearLayout(_activity);
      row.Orientation = Android.Widget.Orientation.Horizontal;
      _layout.AddView(row);
      
      ListNumber(row);
      
      ListLabel(counter, row);
    }


    void ListLabel(AirCounter counter, LinearLayout row) {
      BaseItem basePiece = counter.Base;
      Aircraft aircraft = (Aircraft) basePiece.Base;
      int existing = counter.Number;
      // For example, TurnDelta 3 gives 8 turns per day; with CurrentTurn 10, today is (10 - 1) % 8
      // = 1, so Allocated is asked for Takeoff() + 1.
      int turnsPerDay = 24 / _view.Control.Logic.TurnDelta;

      int today = (_view.Control.CurrentTurn - 1) % turnsPerDay;

      int available = counter.Allocated(_view.Takeoff() + today);
      int committed = _view.Control.InAirOperation(counter, _view.Takeoff());

      _builder.Clear();
      // Aircraft already committed at Takeoff() are subtracted from both figures. With available
      // 6, existing 8 and committed 2, the label reads " <= 4/6 x " followed by the notation and
      // the base name.
      _builder.AppendFormat(" <= {0}/{1} x {2} {3}", 
			    available - committed, existing - committed, aircraft.Notation, basePiece.Name);

      TextView view = new TextView(_activity);
      view.Text = _builder.ToString();
      view.TextSize = (float) 18.0;
      row.AddView(view);
    }

    /// <summary>
    /// Maps a flight-size button index to a number of aircraft: 0, 1, 2, 4, 8; any other index
    /// gives 0.
    /// </summary>
    int FlightSize(int idx) {
      switch(idx) {
      case 0: return 0;
      case 1: return 1;
      case 2: return 2;
      case 3: return 4;
      case 4: return 8;
      }
      return 0;
    }

    void ListNumber(LinearLayout row) {
      RadioGroup group = new RadioGroup(_activity);
      group.Orientation = Android.Widget.Orientation.Horizontal;

      int b_id = 0;
      // Button ids 0 to 4 equal the FlightSize index, and GetPackages relies on this to turn the
      // checked id back into a size.
      for(int i = 0; i <= 4; i++) {

	int size = FlightSize(i);

	RadioButton button = new RadioButton(_activity);
	button.Id = b_id++;
	button.Text = size.ToString();

	group.AddView(button);
      }
      group.Check(0); // The first button has the id "0".

      row.AddView(group);

      // Add the radio group to the list of choices
      _buttons.Add(group);
    }

    void MakeRadius(LinearLayout radius_layout) {
      TextView view = new TextView(_activity);
      view.Text = "Radius";

      radius_layout.AddView(view);

      _radius_group = new RadioGroup(_activity);
      _radius_group.Orientation = Android.Widget.Orientation.Horizontal;

      int value = _view.Operation();
      bool fixed_one = false;
      // Strike, AEW and SEAD lock the radius: every button is disabled, so the choice stays at 1.
      switch((AirOperationValue) value) {
      case AirOperationValue.Strike: 
      case AirOperationValue.AEW: 
      case AirOperationValue.SEAD:
	fixed_one = true;
	break;
      }

      int b_id = 0;
      for(int i = 0; i < 3; i++) {
	// Radii are 1, 3 and 5 for ids 0, 1 and 2; OkButtonClicked reverses this with 1 + 2 * id.
	int size = 1 + 2 * i;

	RadioButton button = new RadioButton(_activity);
	button.Id = b_id++;
	button.Text = size.ToString();

	if(fixed_one) { button.Enabled = false; }
	
	_radius_group.AddView(button);
      }
      _radius_group.Check(fixed_one ? 0 : 1); // The second button has the id "1", and the radius "3"; a fixed radius takes the first, "1"

      radius_layout.AddView(_radius_group);      
    }

    void MakeRisk(LinearLayout risk_layout) {
      TextView view = new TextView(_activity);
      view.Text = "Risk";

      risk_layout.AddView(view);

      _risk_group = new RadioGroup(_activity);
      _risk_group.Orientation = Android.Widget.Orientation.Horizontal;

      // Ids 0, 1 and 2 stand for Low, Medium and High, which OkButtonClicked maps to risk 1, 2 and
      // 3.
      int b_id = 0;
      {
	RadioButton button = new RadioButton(_activity);
	button.Id = b_id++;
	button.Text = "Low";
	
	_risk_group.AddView(button);
      }
      {
	RadioButton button = new RadioButton(_activity);
	button.Id = b_id++;
	button.Text = "Medium";
        button.TextSize = (float) 13.0;
	
	_risk_group.AddView(button);
      }
      {
	RadioButton button = new RadioButton(_activity);
	button.Id = b_id++;
	button.Text = "High";
        button.TextSize = (float) 13.0;

	_risk_group.AddView(button);
      }
      _risk_group.Check(1); // The second button has the id "1", and the risk "2"

      risk_layout.AddView(_risk_group);      

    }

    void OkButtonClicked(object sender, DialogClickEventArgs args) {
      List<Package> packages = GetPackages();
      
      // For example, radius id 2 gives 5, and risk id 0 gives 1.
      int radius = 1 + 2 * _radius_group.CheckedRadioButtonId;
      int risk = 1 + _risk_group.CheckedRadioButtonId;

      _view.SetPackage(packages, radius, risk);
    }

    List<Package> GetPackages() {
      List<Package> packages = new List<Package>();

      for(int i=0; i < _counters.Count; i++) {
	AirCounter counter = _counters[i];
	BaseItem basePiece = counter.Base;
	
	int operation = _operations[i];
	RadioGroup group = _buttons[i];
	
	int checked_id = group.CheckedRadioButtonId;
	// The id 0 stands for a flight size of zero
	if(checked_id != 0) {
	  // Rows left at zero produce no package. For example, checked id 3 gives a package of 4
	  // aircraft from the counter's base index.
	  Package package = new Package(operation, FlightSize(checked_id), basePiece.Index, null);
	  packages.Add(package);
	}
      }
      return packages;
    }
  }
}
