/*
 * Builds an Android alert dialog where the user picks an air mission, a takeoff offset and a
 * launch location, then passes the choice to MainLayout.SetAirOperation on OK. Changing the
 * mission or takeoff rebuilds the location list. The rebuild scans every hex for air bases and sea
 * units whose aircraft can fly that mission and sums how many are free. _locations_hex and
 * _locations_str are filled in step and shown through an ArrayAdapter, and the clicked row index
 * _loc selects the hex. Radio button ids are 0-based indices, so a checked id is directly the
 * mission number or, times the turn length, the takeoff hours.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.OS;
using Android.Graphics;
using Classic;
namespace VELRINIX
{
  public class AirOperationDialog
   {
     /// <summary>
     /// Entry i is the hex for row i of the displayed list.
     /// </summary>
     List<HexCoor> _locations_hex = new List<HexCoor>();
     List<string> _locations_str = new List<string>();

     Activity _activity;

     MainLayout _view;
     LinearLayout _layout;

     RadioGroup _operation_group;

     ListView _locations_view;

     RadioGroup _takeoff_group;

     /// <summary>
     /// Selected row; it is reset to -1 on each rebuild until a row is clicked.
     /// </summary>
     int _loc;
     /// <summary>
     /// Scratch hex reused for each cell of the map scan.
     /// </summary>
     private HexCoor _thex = new HexCoor(-1,-1);
     StringBuilder _builder = new StringBuilder();
     public AirOperationDialog(Activity activity, MainLayout view)
     {
       _activity = activity;
       _view = view;
     }
     /// <summary>
     /// MakeTop runs first and builds the initial list with mission 0 and takeoff 0 before the
     /// takeoff group exists. The handlers that read that group only fire after both parts are
     /// built.
     /// </summary>
     public void Create(AlertDialog.Builder builder)
     {
       builder.SetTitle ("Air Operation Dialog");

       _layout = new LinearLayout(_activity);
       _layout.Orientation = Orientation.Vertical;

       MakeTop();
       MakeBottom();
       ScrollView scrollView = new ScrollView(_activity) {
         VerticalScrollBarEnabled = true
       };

       scrollView.AddView(_layout);
       builder.SetView(scrollView);

       builder.SetPositiveButton ("OK", OkButtonClicked);
       builder.SetNegativeButton ("Cancel", (sender, args) => {});
     }
     private void MakeOperation(LinearLayout operations_layout)
     {
       TextView text = new TextView(_activity);
       text.Text = "Operations";
       operations_layout.AddView(text);

       _operation_group = new RadioGroup(_activity);
       _operation_group.Orientation = Orientation.Vertical;

       int id = 0;

       // Ids 0 to 7 match indices into AirOperation.Name, so CheckedRadioButtonId is the mission
       // number.
       for (int z = 0; z < AirOperation.NumOperations; ++z) {
         RadioButton button = new RadioButton(_activity);
         button.Id = id++;
         button.Text = AirOperation.Name[z];
         button.TextSize = 13;
         button.Click += OperationEvent;
         _operation_group.AddView(button);
       }
       _operation_group.Check(0);

       operations_layout.AddView (_operation_group);
     }
     private void MakeLocations(LinearLayout locations_layout)
     {
       TextView text = new TextView(_activity);
       text.Text = "Locations";
       locations_layout.AddView(text);

       _locations_view = new ListView(_activity);
      _locations_view.ChoiceMode = ChoiceMode.Single;
      _locations_view.ItemClick += LocationsEvent;
       locations_layout.AddView(_locations_view);

       ListLocations(0, 0);
     }
     private void LocationsEvent(object sender,
                                  AdapterView.ItemClickEventArgs args)
     {
       // For an ArrayAdapter the item id is the row position, which indexes _locations_hex.
       _loc = (int) args.Id;
     }
     void OperationEvent(object sender, EventArgs args)
     {
       int operation = _operation_group.CheckedRadioButtonId;
       // Hours from the button id, for example id 2 with TurnDelta 6 gives 12.
       int takeoff = _takeoff_group.CheckedRadioButtonId *
                      _view.Control.Logic.TurnDelta;
       ListLocations(operation, takeoff);
     }

     /// <summary>
     /// Resetting _loc stops OK from using a row of the old list. If the hot item cannot run this
     /// mission at all, the list is emptied without scanning.
     /// </summary>
     void ListLocations(int operation, int takeoff)
     {
       _locations_hex.Clear();
       _locations_str.Clear();
       _loc = -1;

       if (!_view.Control.CanAirOperation(operation, _view.Hot())) {
         SetLocations();
         return;
       }
       // Scans x then y, which fixes the row order.
       for (int x = 0; x < _view.Control.Width; x++) {
         for (int y = 0; y < _view.Control.Height; y++) {
           _thex.Set(x, y);
           ListLocations(_thex, operation, takeoff);
         }
       }

       SetLocations();
     }
     void SetLocations()
     {
       ArrayAdapter<string> adapter =
             new ArrayAdapter<string> (_activity,
               Resource.Layout.list_item,
               _locations_str.ToArray());

       _locations_view.Adapter = adapter;
     }
     /// <summary>
     /// One hex can give an air base row, shown only when IsFOW is false for the base's side, plus
     /// rows for sea units.
     /// </summary>
     void ListLocations(HexCoor hex, int operation, int takeoff)
     {
        Marker marker = _view.Control.MarkerAt(hex,
                          MarkerType.XAirBaseMarker);
        SideValue side = _view.Control.SideOf(marker);
        if (marker != null && !_view.Control.IsFOW(side)) {
          ListAirBaseLocation(marker, hex, operation, takeoff);
        }
        ListCounterLocation(hex, operation, takeoff);
     }
     /// <summary>
     /// Lists a row for each sea unit whose side has IsFOW false.
     /// </summary>
     void ListCounterLocation(HexCoor hex, int operation, int takeoff)
     {
       for (int z = 0; z < _view.Control.Counters(hex).Count; z++) {
         Counter counter = _view.Control.Counters(hex)[z];
         BaseItem baseItem = counter.Base;
         SideValue itemSide = _view.Control.SideOf(counter);
         if (baseItem.IsSeaUnit() && !_view.Control.IsFOW(itemSide)) {
           ListCounterLocation(z, hex, operation, takeoff);
         }
       }
     }
     /// <summary>
     /// Aircraft count toward the sea unit at idx when they follow it in the hex's counter list;
     /// the scan stops at the next sea unit. Counters that pass CanAirOperation are cast to
     /// AirCounter.
     /// </summary>
     void ListCounterLocation(int idx, HexCoor hex, int operation,
                               int takeoff)
     {
       int numAircraft = 0;
       int allocated   = 0;
       int engaged     = 0;

       for (int z = idx + 1; z < _view.Control.Counters(hex).Count; z++) {
         Counter counter = _view.Control.Counters(hex)[z];
         BaseItem baseItem = counter.Base;
         if (_view.Control.CanAirOperation(counter, operation, hex, _view.Hot())) {
           numAircraft += ((AirCounter) counter).Number;
           // Turn within the day: with TurnDelta 6 there are 4 turns per day, turn 6 gives (6-1)%4
           // = 1, and takeoff 12 then asks Allocated(13).
           int turnsPerDay = 24 / _view.Control.Logic.TurnDelta;
           int today = (_view.Control.CurrentTurn - 1) % turnsPerDay;
           allocated += ((AirCounter) counter).Allocated(takeoff + today);
           engaged += _view.Control.InAirOperation((AirCounter) counter,
                                                    takeoff);
         }
         if (baseItem.IsSeaUnit()) break;
       }

       // Only units with a qualifying aircraft get a row. Both counts are shown less engaged, and
       // the hex prints as two two-digit numbers, so (3,7) reads "0307".
       if (numAircraft != 0) {
         Counter unit = _view.Control.Counters(hex)[idx];
         BaseItem baseItem = unit.Base;
         Craft craft = baseItem.Base;
         SideValue itemSide = _view.Control.SideOf(unit);

         _builder.Clear();
         _builder.AppendFormat ("{0} {1} ({2}/{3} aircraft) at {4:d2}{5:d2}",
           craft.Notation, baseItem.Name, allocated - engaged,
           numAircraft - engaged, hex.X, hex.Y);
         // Copied because hex may be _thex, which the scan changes next.
         _locations_hex.Add(new HexCoor(hex));
         _locations_str.Add(_builder.ToString());
       }
     }
     /// <summary>
     /// Unlike the sea unit case, every counter in the hex is checked.
     /// </summary>
     void ListAirBaseLocation(Marker marker, HexCoor hex,
                               int operation, int takeoff)
     {
       int numAircraft = 0;
       int allocated   = 0;
       int engaged     = 0;
       for (int z = 0; z < _view.Control.Counters(hex).Count; z++) {
         Counter counter = _view.Control.Counters(hex)[z];
         if (_view.Control.CanAirOperation(counter, operation, hex, _view.Hot())) {
           numAircraft += ((AirCounter) counter).Number;
           int turnsPerDay = 24 / _view.Control.Logic.TurnDelta;
           int today = (_view.Control.CurrentTurn - 1) % turnsPerDay;
           allocated += ((AirCounter) counter).Allocated(takeoff + today);
           engaged += _view.Control.InAirOperation((AirCounter) counter,
                                                    takeoff);
         }
       }
       SideValue itemSide = _view.Control.SideOf(marker);

       if (numAircraft != 0) {
         _builder.Clear();
         _builder.AppendFormat ("{0} ({1}/{2} aircraft) at {3:d2}{4:d2}", marker.Name,
            allocated - engaged, numAircraft - engaged,
            hex.X, hex.Y);
         _locations_hex.Add(new HexCoor(hex));
         _locations_str.Add(_builder.ToString());
       }
     }
     void MakeTop()
     {
       LinearLayout top = new LinearLayout(_activity);
       top.Orientation = Orientation.Horizontal;

       LinearLayout operations = new LinearLayout(_activity);
       operations.Orientation = Orientation.Vertical;
       top.AddView(operations);
       MakeOperation(operations);

       LinearLayout locations = new LinearLayout(_activity);
       locations.Orientation = Orientation.Vertical;
       top.AddView(locations);
       MakeLocations(locations);

       _layout.AddView (top);
     }
     void MakeBottom()
     {
       LinearLayout bottom = new LinearLayout(_activity);
       bottom.Orientation = Orientation.Vertical;
       MakeTakeoff(bottom);
       _layout.AddView (bottom);
     }
     void MakeTakeoff(LinearLayout bottom)
     {
       TextView text = new TextView(_activity);
       text.Text = "Takeoff";
       bottom.AddView(text);

       _takeoff_group = new RadioGroup(_activity);
       _takeoff_group.Orientation = Orientation.Horizontal;
       int length = _view.Control.Logic.TurnDelta;
       int id = 0;
       // One button per turn step below 24 hours; TurnDelta 6 gives +0, +6, +12 and +18 with ids 0
       // to 3.
       for (int z = 0; z <= 24 - length; z += length) {
         RadioButton button = new RadioButton(_activity);
         button.Id = id++;
         button.Text = "+" + z.ToString() + " hrs";
         button.TextSize = 12;
         button.Click += TakeoffEvent;
         _takeoff_group.AddView(button);
       }
       _takeoff_group.Check(0);
       HorizontalScrollView scroll =
          new HorizontalScrollView(_activity);
       scroll.AddView(_takeoff_group);
       bottom.AddView (scroll);
     }
     void TakeoffEvent(object sender, EventArgs args)
     {
       int operation = _operation_group.CheckedRadioButtonId;
       int takeoff = _takeoff_group.CheckedRadioButtonId *
                      _view.Control.Logic.TurnDelta;
       ListLocations(operation, takeoff);
     }

     void OkButtonClicked (object sender, DialogClickEventArgs args)
     {
       HexCoor hex = new HexCoor(-1, -1);
       // With no row chosen _loc is out of range, the indexer throws, and the dialog closes
       // without setting an operation.
       try {
         hex = _locations_hex[_loc];
       } catch {
         return;
       }
       int operation = _operation_group.CheckedRadioButtonId;
       int takeoff = _takeoff_group.CheckedRadioButtonId *
                      _view.Control.Logic.TurnDelta;
       _view.SetAirOperation(hex, operation, takeoff);
     }
   }
}
