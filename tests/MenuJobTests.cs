// The menu jobs through the stand-in device: Load, Advance, Victory, Help, Server with no client, and the pause/quit/restart lifecycle.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using VELRINIX;
using VelrinixDevice;
using Xunit;

/// <summary>
/// Sharing the "device" collection runs these tests one at a time with the other device test
/// classes.
/// </summary>
[Collection("device")]
public class MenuJobTests
{
    /// <summary>
    /// Each call gives a new folder, so tests never share or resume each other's data.
    /// </summary>
    static string NewData() { return Path.Combine(Path.GetTempPath(), "velrinix-menu-" + Guid.NewGuid().ToString("N")); }

    // Starts the app on the data folder, runs the commands, quits; the device's output.
    static string Run(string data, params string[] commands)
    {
        // Each Run is one whole app lifetime: start, the commands, then quit. A later Run on the
        // same folder resumes whatever the earlier one saved there.
        StringWriter output = new StringWriter();
        Device device = new Device(1280, 800, data, output);
        device.Start();
        foreach (string command in commands) device.Execute(command);
        device.Execute("quit");
        return output.ToString();
    }

    /// <summary>
    /// Both files sit where the device keeps app data: the battle under files/, and the preferences
    /// under shared_prefs/.
    /// </summary>
    static string Battle(string data) { return File.ReadAllText(Path.Combine(data, "files", "battle.btl")); }
    static string Prefs(string data) { return File.ReadAllText(Path.Combine(data, "shared_prefs", "VelrinixPrefsFile.xml")); }

    [Fact]
    public void LoadListsTheTutorialsAsksTheSideAndOpensCentredWithTheBriefing()
    {
        string data = NewData();
        try
        {
            // The two backs close Getting Started and the briefing. Load then lists the tutorials,
            // item 2 picks the second one, the side dialog is answered, and the last "dialog"
            // prints the new briefing.
            string output = Run(data, "dialog", "back", "dialog", "back", "menu", "menu Load", "dialog", "item 2", "dialog", "click 3", "button positive", "dialog");
            Assert.Contains("dialog: Getting Started", output);
            // Searching only after the first Getting Started checks that a briefing follows it.
            Assert.Contains("dialog: Scenario Briefing", output.Substring(output.IndexOf("dialog: Getting Started")));
            Assert.Contains("menu: Load | Air Operation | Advance | Victory | Caller | Server | Help", output);
            foreach (string title in new[] { "Tutorial 1: Surface Warfare", "Tutorial 2: Anti-Submarine Warfare", "Tutorial 3: Air Operations", "Tutorial 4: Capstone Exercise" })
                Assert.Contains(title, output);
            Assert.Contains("dialog: Player Side Dialog", output);
            // LastIndexOf picks the briefing of the newly loaded tutorial rather than the first
            // one.
            Assert.Contains("An enemy diesel submarine is closing", output.Substring(output.LastIndexOf("dialog: Scenario Briefing")));
            Assert.Contains("Tutorial 2: Anti-Submarine Warfare", Battle(data));
            // Side B's units (SS at 14,8 and COR at 15,4): the chart opens on their centre
            Assert.Contains("<int name=\"center_x\" value=\"14\" />", Prefs(data));
            // The centre of (14,8) and (15,4) is x 14.5, stored as 14, and y (8+4)/2 = 6.
            Assert.Contains("<int name=\"center_y\" value=\"6\" />", Prefs(data));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void AdvanceRunsTheTurnsOnTheTimerAndTheEndLiftsFogOfWarAndShowsVictory()
    {
        string data = NewData();
        try
        {
            // One second of waiting after Advance is enough for one turn to run on the timer.
            string output = Run(data, "back", "back", "menu Advance", "wait 1000", "dialog");
            Assert.Contains("dialog: none", output);
            string battle = Battle(data);
            Assert.Contains("\n2 8 1 9 0 0", battle);                   // turn 2, 09:00
            Assert.DoesNotContain("\n1 15 9 5 ", battle);               // the Red flagship moved along its order
            // This run resumes the saved battle and advances eight more times, one second each,
            // before printing the dialog.
            output = Run(data, Enumerable.Range(0, 8).SelectMany(i => new[] { "menu Advance", "wait 1000" }).Append("dialog").ToArray());
            Assert.Contains("dialog: Victory Dialog", output);
            // The number after '=' on each Losses line is summed over both sides; any combat makes
            // the sum positive.
            double losses = output.Split('\n').Where(l => l.Contains(" Losses = ")).Sum(l => double.Parse(l.Substring(l.IndexOf('=') + 1)));
            Assert.True(losses > 0, "no combat: " + output);
            Assert.Contains("\n0 0\n0 1\n", Battle(data).Replace("\r", ""));  // no side under fog of war
        }
        finally { Directory.Delete(data, true); }
    }

    // The engine's timer hands each step to the UI thread: while that thread is busy, the battle stands still
    [Fact]
    public void AdvanceStepsTheBattleOnlyOnTheUiThread()
    {
        // The device is made before the try so that the finally can always quit it.
        string data = NewData();
        Device device = new Device(1280, 800, data, new StringWriter());
        try
        {
            device.Start();
            foreach (string command in new[] { "back", "back", "menu Advance" }) device.Execute(command);
            Control control = ((MainLayout)DeviceHost.ContentView).Control;
            int start = control.CurrentTime.Total();
            // The test thread carries out the device commands, so while it sleeps no step can run
            // and the time must not move.
            Thread.Sleep(500);                                        // the UI thread does no work
            Assert.Equal(start, control.CurrentTime.Total());
            device.Execute("wait 500");
            Assert.True(control.CurrentTime.Total() > start);
        }
        finally { device.Execute("quit"); Directory.Delete(data, true); }
    }

    [Fact]
    public void VictoryCountsLossesObjectivePointsAndTheOutcome()
    {
        string data = NewData();
        try
        {
            string output = Run(data, "back", "back", "menu Victory", "dialog");
            Assert.Contains("Side A Losses = 0", output);
            Assert.Contains("Side A Objective Points = 32", output);   // DDG1 2 VP x 12 + FFG1 1 VP x 8 in the objective
            Assert.Contains("Victory Points = 32", output);
            // These are the "-30 -10 10 30" thresholds that the theory below edits in the saved
            // battle.
            Assert.Contains("Major Defeat = -30, Minor Defeat = -10, Minor Victory = 10, Major Victory = 30", output);
            Assert.Contains("Outcome: Side A Major Victory", output);
        }
        finally { Directory.Delete(data, true); }
    }

    // 32 victory points against thresholds that put it on each boundary or between them
    [Theory]
    [InlineData("32 40 50 60", "Side A Major Defeat")]
    [InlineData("-30 32 50 60", "Side A Minor Defeat")]
    [InlineData("-30 -10 40 50", "Draw")]
    [InlineData("-30 -10 32 50", "Side A Minor Victory")]
    public void VictoryOutcomeFollowsTheThresholds(string thresholds, string outcome)
    {
        string data = NewData();
        try
        {
            Run(data);
            string path = Path.Combine(data, "files", "battle.btl");
            // The edited file is resumed by the next Run. With 32 points: 32 at major defeat gives
            // Major Defeat; 32 at minor defeat gives Minor Defeat; 32 between -10 and 40 gives
            // Draw; 32 at minor victory gives Minor Victory. A score on a threshold therefore
            // counts as reaching it.
            File.WriteAllText(path, File.ReadAllText(path).Replace("-30 -10 10 30", thresholds));
            Assert.Contains("Outcome: " + outcome, Run(data, "menu Victory", "dialog"));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void HelpOpensEachPage()
    {
        string data = NewData();
        try
        {
            // Items 4 and 5 open external addresses and show no dialog, so no "dialog" or "back"
            // follows them.
            string output = Run(data, "back", "back",
                "menu Help", "dialog", "item 1", "dialog", "back", "menu Help", "item 2", "dialog", "back",
                "menu Help", "item 3", "dialog", "back", "menu Help", "item 4", "menu Help", "item 5", "menu Help", "item 6", "dialog");
            Assert.Contains("item 6: About", output);
            Assert.Contains("dialog: Quick Reference", output);
            Assert.Contains("A Red surface group is steaming west", output);
            Assert.Contains("WebView file:///android_asset/Hlp/started.html: Getting Started", output);
            Assert.Contains("open: http://www.wargames.example/FleetBattleSchool/velrinix.pdf", output);
            Assert.Contains("open: http://www.wargames.example/FleetBattleSchool.html", output);
            Assert.Contains("dialog: About VELRINIX: Fleet Battle School", output);
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void PauseAndQuitSaveTheBattleAndPreferencesAndTheNextStartResumesThere()
    {
        string data = NewData();
        try
        {
            // Server asks for the host, then a player name dialog follows. Tapping 0609 makes
            // column 6 hot, which pause saves as center_x.
            string output = Run(data, "back", "back", "menu Advance", "wait 1000", "menu Server", "wait 300", "type 1 localhost", "button positive",
                "dialog", "type 1 Alice", "button positive", "tap 949 385", "pause");
            Assert.Contains("\n2 8 1 9 0 0", Battle(data));
            string prefs = Prefs(data);
            Assert.Contains("<string name=\"server_name\">localhost</string>", prefs);
            Assert.Contains("<string name=\"player_name\">Alice</string>", prefs);
            Assert.Contains("<int name=\"center_x\" value=\"6\" />", prefs);
            // the resumed battle goes on from turn 2 and is saved again over the file it was read from
            output = Run(data, "dialog", "menu Advance", "wait 1000", "pause");
            // A resumed battle opens with no dialog, unlike the Getting Started page of a fresh
            // start.
            Assert.Contains("dialog: none", output);
            // The second run adds one turn: turn 3 at 12:00 after turn 2 at 09:00.
            Assert.Contains("\n3 8 1 12 0 0", Battle(data));
            Assert.Contains("<int name=\"center_x\" value=\"6\" />", Prefs(data));
        }
        finally { Directory.Delete(data, true); }
    }

    // Server runs its server before its dialog: cancelled, or with an address that fails, there is no client to close
    [Theory]
    [InlineData("button negative")]
    [InlineData("type 1 nohost.invalid", "button positive")]
    public void ServerWithNoClientTurnsOffAndQuits(params string[] server_dialog)
    {
        string data = NewData();
        try
        {
            // After the Server dialog is cancelled or given a failing address, the menu is
            // printed, Server is toggled, the menu is printed again, and Server is toggled once
            // more.
            string output = Run(data, new[] { "back", "back", "menu Server" }.Concat(server_dialog).Concat(new[] { "menu", "menu Server", "menu", "menu Server" }).ToArray());
            Assert.DoesNotContain("crash:", output);
            string[] menus = output.Split('\n').Where(line => line.StartsWith("menu: ")).ToArray();
            // Server is the sixth entry of each printed menu. The first print marks it on with ">
            // ", and the second, after the toggle, shows it off.
            Assert.Equal(new[] { "> Server", "Server" }, menus.Select(menu => menu.Split(" | ")[5]));
        }
        finally { Directory.Delete(data, true); }
    }
}
