// Air jobs on tutorial 3 through the stand-in device: an air operation set up in the Air Operation and Package
// dialogs, and an air mission dragged from the carrier's hex, then changed and deleted by double-tapping that hex.
// The chart opens scrolled to the carrier at 0407 (screen 824,380); the info panel's second card is VFA-1.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using VELRINIX;
using VelrinixDevice;
using Xunit;

/// <summary>
/// xUnit runs tests of the "device" collection one at a time. The stubs read static DeviceHost
/// members such as DataDir, which devices running side by side would share.
/// </summary>
[Collection("device")]
public class AirJobTests
{
    /// <summary>
    /// Every run starts with these commands, so each test begins on the tutorial 3 battle.
    /// </summary>
    static readonly string[] LoadTutorial3 = { "back", "menu Load", "item 3", "button positive", "back" };

    // Runs the commands on a fresh device and returns what it printed and the battle it saved on pause or quit.
    static (string Output, string Battle) Run(params string[] commands)
    {
        // A fresh directory per run keeps one test's saved battle and preferences out of the next.
        // The finally removes it even when an assertion or the device throws.
        string data = Path.Combine(Path.GetTempPath(), "velrinix-air-" + Guid.NewGuid().ToString("N"));
        try
        {
            StringWriter output = new StringWriter();
            Device device = new Device(1280, 800, data, output);
            device.Start();
            foreach (string command in LoadTutorial3.Concat(commands)) device.Execute(command);
            // The battle is read only after quit, which saves it; reading it earlier could find no
            // file.
            device.Execute("quit");
            // The battle is read here because the finally deletes the directory.
            return (output.ToString(), File.ReadAllText(Path.Combine(data, "files", "battle.btl")));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void AirOperationThroughThePackageDialogIsAdded()
    {
        var (output, battle) = Run(
            "menu Air Operation", "dialog", "button positive", "dialog",     // Ground Strike lists no location at 0407
            "tap 1136 416", "wait 300",                                       // hex 0907, on screen
            "menu Air Operation", "click 9", "dialog", "item 1", "button positive",
            "dialog", "click 17", "button positive", "dialog",
            "menu Air Operation", "click 9", "dialog", "click 23", "dialog", "button negative");   // again, at +0 and +3 hrs
        // Splitting on the device's "dialog: " report and skipping the text before the first one
        // leaves one entry per dialog command, in order. The indexes below count those entries.
        string[] dialogs = output.Split("dialog: ").Skip(1).ToArray();
        Assert.StartsWith("Air Operation Dialog", dialogs[0]);
        Assert.DoesNotContain("row 1", dialogs[0]);
        Assert.StartsWith("none", dialogs[1]);                               // OK with no location does nothing
        Assert.Contains("row 1: CVN Lincoln (20/20 aircraft) at 0407", dialogs[2]);   // VFA-1 and VFA-2 allocated
        Assert.StartsWith("Package Dialog", dialogs[3]);
        Assert.Contains("\"Offensive Counter Air (OCA)\"", dialogs[3]);
        Assert.StartsWith("none", dialogs[4]);
        // side 0, from 0407 to 0907, OCA, radius 3, risk 2, at +0 hrs, one package: 4 of VFA-2 (OB index 5)
        Assert.Single(battle.Split('\n'), line => line.StartsWith("7 "));
        // The hexes appear as column and row pairs: 0407 as 4 7 and 0907 as 9 7.
        Assert.Contains("\n7 0 4 7 9 7 2 3 2 0 0 1 2 4 5 0", battle);
        // The 20 aircraft less the 4 committed at +0 hrs leave 16. At +3 hrs nothing is committed,
        // so all 20 show again.
        Assert.Contains("row 1: CVN Lincoln (16/16 aircraft) at 0407", dialogs[5]);   // the 4 committed at +0 hrs
        Assert.Contains("row 1: CVN Lincoln (20/20 aircraft) at 0407", dialogs[6]);
    }

    // Tutorial 4's carrier hex 0308 lists CVN Lincoln for OCA and FF Ingraham for ASW: the location picked goes with its list
    [Fact]
    public void AirOperationLocationPickedIsDroppedWhenTheOperationChanges()
    {
        // This runs after the common tutorial 3 load, so the Load menu here replaces it with
        // tutorial 4.
        var (output, battle) = Run("menu Load", "item 4", "button positive", "back",
            "menu Air Operation", "click 9", "item 1", "click 10", "button positive", "dialog");
        Assert.StartsWith("none", output.Split("dialog: ")[1]);   // OK with no location picked does nothing
        // Only a saved air operation writes a line starting with 7, so its absence means OK added
        // nothing.
        Assert.DoesNotContain("\n7 ", battle);
    }

    [Fact]
    public void EarlyWarningPackageFliesAtTheFixedRadiusOfOne()
    {
        var (output, battle) = Run("tap 1136 416", "wait 300", "menu Air Operation", "click 13", "item 1", "button positive",
            "dialog", "click 8", "button positive");
        // The radius choice shows 1 checked and disabled, since an early warning package flies
        // only at radius 1.
        Assert.Contains("(x) 1 (disabled)", output);
        Assert.Contains("\n7 0 4 7 9 7 6 1 2 ", battle);        // AEW, radius 1, risk 2
    }

    [Fact]
    public void AirMissionIsMadeThenChangedAndDeleted()
    {
        // This test drives the device itself because Run reads the battle only after quit. The
        // pause in between saves the first order.
        string data = Path.Combine(Path.GetTempPath(), "velrinix-air-" + Guid.NewGuid().ToString("N"));
        string battle = Path.Combine(data, "files", "battle.btl");
        try
        {
            StringWriter output = new StringWriter();
            Device device = new Device(1280, 800, data, output);
            device.Start();
            foreach (string command in LoadTutorial3.Concat(new[] {
                "tap 824 380", "wait 300", "tap 260 360", "wait 300",         // hot hex 0407, select VFA-1
                "long 824 380 900 400 1011 416", "wait 300",                  // fly to 0707
                "click 6", "click 26", "button positive", "pause" }))         // Fly To, 4 aircraft
                device.Execute(command);
            // The saved order holds 4 aircraft; its hexes 0407 and 0707 appear near the end as 4 7
            // 7 7.
            Assert.Contains("    1 F AA 4 0 VL 0 480 N 0 -1 -1 4 7 7 7 ", File.ReadAllText(battle));

            // The first double-tap changes the altitude and the second deletes the mission. The
            // third then finds no order to open.
            foreach (string command in new[] { "resume", "tap 824 380", "wait 300", "tap 260 360", "wait 300",
                "double 824 380", "wait 300", "dialog", "click 48", "button negative",   // High-Medium, Done
                "double 824 380", "wait 300", "dialog", "button positive",               // DELETE
                "double 824 380", "wait 300", "dialog", "quit" })
                device.Execute(command);
            // Three dialog commands ran in this phase, so exactly three reports are expected.
            string[] dialogs = output.ToString().Split("dialog: ").Skip(1).ToArray();
            Assert.Equal(3, dialogs.Length);
            Assert.Contains("button positive: DELETE", dialogs[0]);
            Assert.Contains("(x) 4 (disabled)", dialogs[0]);
            Assert.Contains("(x) Very Low", dialogs[0]);
            Assert.Contains("(x) High-Medium", dialogs[1]);
            Assert.StartsWith("none", dialogs[2]);                           // no order left to change
            // Checking the file shows the deletion reached the battle written on quit, not just
            // the dialog.
            Assert.DoesNotContain(" F AA ", File.ReadAllText(battle));
        }
        finally { Directory.Delete(data, true); }
    }

    // An air counter belongs to the sea counter before it in the hex (Scenario.Carrier, the Air Operation
    // dialog's locations): that must be the carrier its record names. The air dialogs read each unit's allocation.
    [Theory]
    [InlineData("TUTORIAL_03_AIR.scn")]
    [InlineData("TUTORIAL_04_CAPSTONE.scn")]
    public void EachCarriedAircraftFollowsItsCarrierAndEachAirUnitIsAllocated(string scenario)
    {
        string assets = Path.Combine(DeviceHost.AppDir, "Assets");
        // The loader opens Assets files by name and gives null for a missing one. Latin-1 maps
        // each byte to exactly one char.
        Control control = new Control(name => File.Exists(Path.Combine(assets, name))
            ? new StreamReader(Path.Combine(assets, name), Encoding.Latin1) : null);
        using (StreamReader istr = new StreamReader(Path.Combine(assets, scenario), Encoding.Latin1))
            Assert.True(control.New(istr, new bool[2], new bool[2]));
        int carried = 0;
        for (int x = 0; x < control.Width; x++)
            for (int y = 0; y < control.Height; y++)
                foreach (AirCounter counter in control.Counters(new HexCoor(x, y)).OfType<AirCounter>())
                {
                    if (counter.SeaBase != null)
                    {
                        // Carrier must return the very object the record names, not merely an
                        // equal one.
                        Assert.Same(counter.SeaBase, control.Carrier(counter, new HexCoor(x, y)));
                        carried++;
                    }
                    for (int slot = 0; slot < 29; slot++)                     // takeoff +0..+21 hrs on each turn of the day
                        Assert.InRange(counter.Allocated(slot), 1, counter.Number);
                }
        // Requiring at least three carried counters keeps the carrier check from passing on a
        // scenario with none.
        Assert.True(carried >= 3);
    }
}
