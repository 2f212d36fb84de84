// Chart and info panel jobs on tutorial 1 through the stand-in device: scroll, fling and zoom, the hot hex,
// sea orders dragged from the hot hex (made, refused, changed, deleted), macros from the splay, the hit list
// and the info panel. The chart opens on the Blue group at 0409 (screen 824,385); the info panel is the left 520 px.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Views;
using LorbeVel;
using VELRINIX;
using VelrinixDevice;
using Xunit;

/// <summary>
/// The shared "device" collection makes xUnit run these tests one at a time with the other device
/// test classes, which matters because DeviceHost.ContentView and DeviceHost.AppDir are read as
/// static state.
/// </summary>
[Collection("device")]
public class ChartJobTests
{
    /// <summary>
    /// Wraps one app run on a fresh data folder. The constructor starts the device and clears the
    /// opening dialogs, the properties read the live views through DeviceHost, and Dispose quits
    /// the device and then deletes the folder with all the app wrote.
    /// </summary>
    sealed class App : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each App gets its own folder and
        /// never resumes a battle saved by another test.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "velrinix-chart-" + Guid.NewGuid().ToString("N"));
        readonly Device _device;
        /// <summary>
        /// Every line the device reports (dialogs, toasts, buttons) collects here, and tests search
        /// it with Contains.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();

        public App()
        {
            // The screen coordinates used below, such as 824,385 for hex 0409, hold only for this
            // 1280 by 800 screen.
            _device = new Device(1280, 800, _data, Output);
            _device.Start();
            Do("back", "back");                                  // Getting Started and the briefing
        }
        public void Do(params string[] commands) { foreach (string command in commands) _device.Execute(command); }
        public void Draw() { Do("screen " + Path.Combine(_data, "screen.png")); }
        /// <summary>
        /// If the content view were not a MainLayout, the cast would throw and fail the test at
        /// once.
        /// </summary>
        public MainLayout Layout => (MainLayout)DeviceHost.ContentView;
        public ForcesView Chart => (ForcesView)Layout.Chart;
        /// <summary>
        /// The info panel is taken to be child 1 of the content view, so this depends on the
        /// layout's child order.
        /// </summary>
        public TScrollView Info => (TScrollView)((ViewGroup)DeviceHost.ContentView).GetChildAt(1);
        /// <summary>
        /// The flagship is the first counter at hex (4,9); the frigate is index 1, as the info
        /// panel test uses.
        /// </summary>
        public SeaCounter Flagship => (SeaCounter)Layout.Control.Counters(new HexCoor(4, 9))[0];
        /// <summary>
        /// This reads a private instance field by reflection. An unknown name makes GetField return
        /// null, so GetValue then throws. List fields come back as the chart's own object, so later
        /// changes show through them.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(ForcesView).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Chart);
        /// <summary>
        /// Quit runs before the delete, so whatever the app writes as it quits lands in the folder
        /// before the folder is removed.
        /// </summary>
        public void Dispose() { _device.Execute("quit"); Directory.Delete(_data, true); }
    }

    /// <summary>
    /// The three points step about 62 px right and 36 px down or up, which is the spacing between
    /// neighbouring hex centres on this screen.
    /// </summary>
    const string OrderTo0609 = "long 824 385 887 421 949 385";   // 0409 -> 0509 -> 0609

    /// <summary>
    /// Each hex is written as a two-digit X then a two-digit Y, so the path (4,9),(5,9),(6,9)
    /// becomes "0409 0509 0609".
    /// </summary>
    static string Route(SeaMission order) => string.Join(" ", order.Path.ConvertAll(h => $"{h.X:d2}{h.Y:d2}"));

    [Fact]
    public void ChartScrollsFlingsAndZooms()
    {
        using App app = new App();
        app.Do("drag 1100 400 700 400");
        // The drag moves 400 px to the left, and LeftEdge is expected to land within 10 of 400
        // right after it.
        float dragged = app.Chart.LeftEdge;
        Assert.InRange(dragged, 390, 410);
        app.Do("wait 500");
        Assert.True(app.Chart.LeftEdge > dragged, "the fling carries on after the finger lifts");
        // Both pinches are compared with the scale from before the first one, not with each other.
        float scale = app.Chart.Scale;
        app.Do("pinch 900 400 0.5");
        Assert.True(app.Chart.Scale < scale);
        app.Do("pinch 900 400 2");
        Assert.True(app.Chart.Scale > scale);
    }

    static class Resource { public static class Drawable { public const int Undecodable = 0x7f02ff00; } }   // found by BitmapFactory as the app's are

    [Fact]
    public void ChartPictureThatDecodesToNothingLeavesTheChartBareAndTheStartGoesOn()
    {
        using App app = new App();
        // The file takes the constant's name, so the resource lookup by id finds this text file in
        // place of a picture.
        string file = Path.Combine(DeviceHost.AppDir, "Resources", "drawable", "Undecodable.png");
        File.WriteAllText(file, "not a picture");                // BitmapFactory gives null for it
        // The finally removes the fake picture even if an assertion fails, so no later test can
        // decode it.
        try
        {
            app.Chart.SetChartBitmap("Undecodable.cht", Resource.Drawable.Undecodable);
            // Startup runs on a worker task, so a hang fails the test after ten seconds instead of
            // blocking the run; Wait returns false on timeout.
            Task start = Task.Run(() => app.Chart.Startup("Undecodable.cht", app.Chart.Hot));   // scale 1, as Startup passes
            Assert.True(start.Wait(10000), "Startup returns");
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void TapMakesTheHotHexWithItsFriendlyUnitsSelected()
    {
        using App app = new App();
        // 0509 has no friendly units, so it becomes hot with nothing selected.
        app.Do("tap 887 421", "wait 300");                       // taps 250 ms apart would make a double tap
        // Draw renders a screenshot after each tap, which runs the drawing code in that selection
        // state.
        app.Draw();
        Assert.Equal((5, 9), (app.Chart.Hot.X, app.Chart.Hot.Y));
        Assert.Null(app.Chart.Selected);
        // Tapping 0409 makes it hot and selects its first counter, the flagship.
        app.Do("tap 824 385", "wait 300");
        app.Draw();
        Assert.Equal((4, 9), (app.Chart.Hot.X, app.Chart.Hot.Y));
        Assert.Same(app.Flagship, app.Chart.Selected);
    }

    [Fact]
    public void SeaOrderDraggedFromTheHotHexIsMadeInTheDialog()
    {
        using App app = new App();
        // The drag opens the Sea Mission dialog, "dialog" prints its contents into Output (which
        // is where the 4 kts radio line comes from), and the positive button confirms the order.
        app.Do(OrderTo0609, "dialog", "click 7", "button positive");
        Assert.Contains("dialog: Sea Mission Dialog", app.Output.ToString());
        Assert.Contains("RadioButton (x) 4 kts", app.Output.ToString());
        // Assert.Single both checks that there is exactly one order and returns it.
        SeaMission order = Assert.Single(app.Flagship.Orders);
        Assert.Equal("0409 0509 0609", Route(order));
        Assert.Equal(("P", "X", 4), (order.Maneuver, order.Operations, order.Speed));
    }

    [Fact]
    public void OrdersAreRefusedOntoLandAndWithNothingSelected()
    {
        using App app = new App();
        app.Do("long 824 385 762 421 699 385 637 421 574 385", "dialog");   // west to 0009, a land hex
        app.Do("tap 887 421", "long 887 421 949 385", "dialog");            // from the empty hex 0509
        string output = app.Output.ToString();
        // Both ships at 0409 are refused in one toast, one line each; removing "\r" lets the
        // joined lines compare the same where "\r\n" is written.
        Assert.Contains("toast: DD Halsey: Cannot enter a land hex\nFF Ingraham: Cannot enter a land hex", output.Replace("\r", ""));
        Assert.Contains("toast: No units have been selected to give orders to", output);
        Assert.DoesNotContain("Sea Mission Dialog", output);
        Assert.Empty(app.Flagship.Orders);
    }

    [Fact]
    public void LastSeaOrderIsChangedThenDeletedByDoubleTappingItsHex()
    {
        using App app = new App();
        // The first positive button makes the order. A double tap on its start hex reopens the
        // last order, whose buttons read DELETE and Done; the click changes operations, and Done
        // keeps the order.
        app.Do(OrderTo0609, "button positive", "double 824 385", "dialog", "click 13", "button negative");
        Assert.Contains("button positive: DELETE\n  button negative: Done", app.Output.ToString().Replace("\r", ""));
        SeaMission order = Assert.Single(app.Flagship.Orders);
        Assert.Equal(("AH", "0409 0509 0609"), (order.Operations, Route(order)));
        // A second double tap and DELETE remove that order, leaving the list empty.
        app.Do("double 824 385", "button positive");
        Assert.Empty(app.Flagship.Orders);
    }

    [Fact]
    public void MacroTappedInTheSplayGivesTheGroupItsOrder()
    {
        using App app = new App();
        // A long press on a hex while a group is selected fills _splay_code with the codes of the
        // macros offered there.
        app.Do("long 1012 421");                                 // 0709, with the group at 0409 selected
        Assert.Equal(new[] { "AH", "AA" }, app.Field<List<string>>("_splay_code"));
        // Picking a splay entry issues its order and empties _splay_code, which is checked at the
        // end.
        app.Do("tap 950 160");                                   // "Anti-ship transit"
        SeaMission order = Assert.Single(app.Flagship.Orders);
        Assert.Equal(("T", "AH", 16), (order.Maneuver, order.Operations, order.Speed));
        // Only the end of the path is checked: it must be the pressed hex 0709.
        Assert.EndsWith("0709", Route(order));
        Assert.Empty(app.Field<List<string>>("_splay_code"));
    }

    [Fact]
    public void TappedHitLineIsCentredAndDetailed()
    {
        using App app = new App();
        app.Do("long 1012 421", "tap 950 160");                  // anti-ship transit toward the Red group
        // hits is read once, but it is the chart's own list, so it grows as the turns run.
        List<Hit> hits = app.Field<List<Hit>>("_hits");
        // At most six turns are run, stopping once two hits exist; each turn is waited on in 200
        // ms steps, up to 50 steps or 10 s, while the chart runs.
        for (int turn = 0; turn < 6 && hits.Count < 2; turn++)
        {
            app.Do("menu Advance");
            for (int i = 0; i < 50 && app.Chart.IsRunning; i++) app.Do("wait 200");
        }
        Assert.True(hits.Count >= 2, "tutorial 1 comes to combat");
        // The tap lands just above the second line's baseline, so _hit_idx becomes 1 and the hot
        // hex moves to where that hit happened.
        app.Do("tap 900 60");                                    // the text of the second line (baseline 70)
        Assert.Equal(1, app.Field<int>("_hit_idx"));
        Assert.True(hits[1].Where.Equals(app.Chart.Hot));
    }

    [Fact]
    public void InfoPanelTogglesTheGroupAndItsZoomResplitsTheScreen()
    {
        using App app = new App();
        // The group at 0409 starts selected, so tapping the flagship's card unselects it.
        app.Do("tap 260 100", "wait 300");                       // the flagship's card: the group is unselected
        app.Draw();
        Assert.Null(app.Chart.Selected);
        app.Do("tap 260 340", "wait 300");                       // the frigate's card selects it alone
        app.Draw();
        Assert.Same(app.Layout.Control.Counters(new HexCoor(4, 9))[1], app.Chart.Selected);
        // The long press on the card is only checked not to crash the app.
        app.Do("long 260 100");
        app.Draw();
        Assert.DoesNotContain("crash", app.Output.ToString());
        // Dragging up by 200 px must scroll the panel down from the top.
        app.Do("drag 260 500 260 300");
        Assert.True(app.Info.TopEdge > 0, "the panel scrolls");
        app.Do("pinch 260 300 0.6");
        Assert.InRange(app.Chart.Left, 300, 350);                // 260 px cards at scale 1.2 or so
        // The chart's left edge must equal the panel's new width exactly, so the screen split
        // follows the panel's zoom.
        Assert.Equal(app.Info.Width, app.Chart.Left);
    }
}
