/*
 * Loads the game's data files from Assets/ through the same kind of opener a Scenario is given,
 * and checks each reader on the real files and on small hand-written inputs that must be refused.
 * Opener serves an Assets file by name, but a test can swap in its own text or make the opener
 * return null by mapping that name to null. LoadScenario joins such an opener to Control.New, so
 * one altered or absent file can be tried inside a whole scenario load. Save writes a Control to
 * text that Control.Read can take back. All text is handled as Latin-1, on both the byte and the
 * reader side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using VELRINIX;
using Xunit;

// The data files in Assets/: each tutorial loads as MainLayout loads it, and each reader's failure path.
public class DataTests
{
    /// <summary>
    /// This runs once, when the class is first used; if the search throws, every test here fails
    /// with a TypeInitializationException.
    /// </summary>
    static readonly string Assets = FindAssets();

    /// <summary>
    /// CallerFilePath fills source with this source file's path at compile time, so the search also
    /// works when the build output lies outside the source tree. Each start folder is walked up to
    /// the filesystem root, and the build folder is tried before the source folder.
    /// </summary>
    static string FindAssets([CallerFilePath] string source = "")
    {
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string assets = Path.Combine(dir.FullName, "Assets");
                // An Assets folder counts only if it holds Loads.dat, so a folder that is merely
                // named Assets is passed over.
                if (File.Exists(Path.Combine(assets, "Loads.dat"))) return assets;
            }
        }
        throw new DirectoryNotFoundException("Assets/ not found above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// The Latin-1 encoder and decoder are paired, so each character from 0 to 255 round-trips as
    /// one byte, the same way the file reader reads Assets.
    /// </summary>
    static StreamReader Reader(string text) =>
        new StreamReader(new MemoryStream(Encoding.Latin1.GetBytes(text)), Encoding.Latin1);

    internal static string Text(string name) => File.ReadAllText(Path.Combine(Assets, name), Encoding.Latin1);

    // The opener handed to the Scenario: the Assets/ file, unless replaced (null = missing file).
    internal static Classic.FileOpener Opener(Dictionary<string, string> replace = null) => name =>
    {
        // A mapped name wins over the real file: null makes the opener return null, and any text,
        // even "", becomes a reader over that text.
        if (replace != null && replace.TryGetValue(name, out string text))
            return text == null ? null : Reader(text);
        string path = Path.Combine(Assets, name);
        // An unmapped name falls back to the Assets file, or null if Assets has no such file.
        return File.Exists(path) ? new StreamReader(path, Encoding.Latin1) : null;
    };

    /// <summary>
    /// Both flag pairs are all false here, unlike the { false, true } pairs that the tutorial test
    /// passes.
    /// </summary>
    internal static bool New(Control control, string text) =>
        control.New(Reader(text), new bool[2], new bool[2]);

    /// <summary>
    /// text replaces the scenario's own text, and replace alters only the files it names; both can
    /// be used together.
    /// </summary>
    static bool LoadScenario(string scenario, Dictionary<string, string> replace = null, string text = null) =>
        New(new Control(Opener(replace)), text ?? Text(scenario));

    /// <summary>
    /// Each row pairs a scenario with the chart file named on its fourth line, which the test
    /// checks against lines[3].
    /// </summary>
    public static TheoryData<string, string> Scenarios => new TheoryData<string, string>
    {
        { "TUTORIAL_01_ASUW.scn", "Beacarium_Tutorial_01_ASuW.cht" },
        { "TUTORIAL_02_ASW.scn", "Beacarium_Tutorial_02_ASW.cht" },
        { "TUTORIAL_03_AIR.scn", "Beacarium_Tutorial_03_Air.cht" },
        { "TUTORIAL_04_CAPSTONE.scn", "Beacarium_Tutorial_04_Capstone.cht" },
    };

    [Theory]
    [MemberData(nameof(Scenarios))]
    public void TutorialLoadsAsMainLayoutOpensIt(string scenario, string chart)
    {
        var control = new Control(Opener());
        // New reads only the scenario header from istr and leaves the stream at the description,
        // which the reads below then check.
        using (StreamReader istr = Opener()(scenario))
        {
            Assert.True(control.New(istr, new bool[] { false, true }, new bool[] { false, true }));
            // MainLayout.ReadDescription: rest of the "0" line, the author, the briefing
            istr.ReadLine();
            Assert.False(string.IsNullOrWhiteSpace(istr.ReadLine()));
            Assert.False(string.IsNullOrWhiteSpace(istr.ReadToEnd()));
        }
        // Split on '\n' only: lines[1] must equal the title that New read, and lines[3] the chart
        // name.
        string[] lines = Text(scenario).Split('\n');
        Assert.Equal(lines[1], control.Title);
        Assert.StartsWith("Tutorial", control.Title);
        Assert.Equal(chart, lines[3]);
        // All four tutorials use a 20 by 14 chart.
        Assert.Equal(20, control.Width);
        Assert.Equal(14, control.Height);
        Assert.NotEmpty(control.Objectives);
        // The four thresholds must be strictly ordered, for example -30 < -10 and 10 < 30.
        Assert.True(control.MajorDefeat < control.MinorDefeat && control.MinorVictory < control.MajorVictory);
        Assert.NotEmpty(control.Macros);

        Rules rules = control.Logic;
        Assert.True(rules.HexSize > 0 && rules.TurnDelta > 0 && rules.StartOfDay > 0);
        Assert.True(rules.DamageRows() > 0 && rules.MissionRows() > 0);
        Assert.Equal(0.5, rules.MissionTable(0, 0)); // written as (/ 1 2): no locale-dependent decimal point

        // Every hex is walked: land is noted, the side of each counter is collected, and each sea
        // counter must stand on water with a craft notation that maps to a sea group.
        var sides = new HashSet<SideValue>();
        bool land = false;
        for (int x = 0; x < control.Width; x++)
        {
            for (int y = 0; y < control.Height; y++)
            {
                var hex = new HexCoor(x, y);
                land |= control.Area(hex).IsLand;
                foreach (Counter counter in control.Counters(hex))
                {
                    sides.Add(control.SideOf(counter));
                    Craft craft = counter.Base.Base;
                    if (counter is SeaCounter)
                    {
                        Assert.True(control.Area(hex).IsWater);
                        Assert.NotNull(rules.ToSeaGroup(craft.Notation));
                    }
                }
            }
        }
        Assert.Equal(2, sides.Count);
        Assert.True(land, "each chart has land, so that a move onto it is refused");
    }

    [Fact]
    public void LoadAndCraftListsRejectBadVersionsAndStopAtABadRecord()
    {
        var loads = new List<Load>();
        // A version of 3 makes the reader refuse the file, and loads stays empty.
        Assert.False(Load.ReadLoads(Reader("3\nGUN 0 5 12 30 1 0.6 11 Gun\n"), loads));
        Assert.Empty(loads);
        // "SSM x" cannot be parsed, so reading stops there but still returns true: GUN is kept,
        // and the SAM record after it is never read.
        Assert.True(Load.ReadLoads(Reader("2\nGUN 0 5 12 30 1 0.6 11 Gun\nSSM x\nSAM 1 6 30 900 1 0.7 1 SAM\n"), loads));
        Assert.Single(loads);

        var crafts = new List<Craft>();
        // A craft list with version 5 is refused outright.
        Assert.False(Craft.ReadCrafts(Reader("5\n"), CraftValue.XSeacraft, crafts, loads));
        // Each craft line is followed by an indented load line. GUN is the only load in loads by
        // now, so the second craft's NONE cannot be found.
        string sea = "4\nA1 DD 6 6 12 0 30 0 2 1 First\n 1 GUN\nB1 DD 6 6 12 0 30 0 2 1 Second\n 1 NONE\nC1 DD 6 6 12 0 30 0 2 1 Third\n 1 GUN\n";
        Assert.True(Craft.ReadCrafts(Reader(sea), CraftValue.XSeacraft, crafts, loads));
        Assert.Single(crafts); // the unknown load drops that craft and all after it
    }

    [Fact]
    public void ChartRulesAndContextReadersFailOnBadInput()
    {
        var chart = new Chart(Opener());
        Assert.True(chart.Read(Opener()("Beacarium_Tutorial_01_ASuW.cht")));
        // Two hand-written 2 by 2 charts must both be refused; the second ends right after its
        // second line.
        Assert.False(new Chart(Opener()).Read(Reader("2 2\n0\n0\n0 2 0\n0 2 0\n1 0\n")));
        Assert.False(new Chart(Opener()).Read(Reader("2 2\n1\n")));

        Assert.True(new Rules().Read(Opener()("Tutorial.rul")));
        // The first rule lacks its "=>", and the second lacks its closing parenthesis.
        Assert.False(new Rules().Read(Reader("(Data Scale) conclude (Scale 12 3 6)\n")));
        Assert.False(new Rules().Read(Reader("(Data Scale) => conclude (Scale 12 3 6\n")));

        var rules = new Rules();
        string rul = Text("Tutorial.rul");
        // The same Rules object reads twice. The second read changes the SS hull's first value
        // from 1 to 9, and FuelUsed("SS", 0) must then give 9, so each read replaces what the one
        // before it left.
        Assert.True(rules.Read(new StringReader(rul)));                                    // read again, as each Load does
        Assert.True(rules.Read(new StringReader(rul.Replace("(Hull \"SS\") => conclude (1 1 2", "(Hull \"SS\") => conclude (9 1 2"))));
        Assert.Equal(9, rules.FuelUsed("SS", 0));

        Assert.True(new SideContext().Read(Opener()("Tutorial.ctx")));
        // One side name alone fails, and so do two names followed by a cut-off line.
        Assert.False(new SideContext().Read(Reader("Blue\n")));
        Assert.False(new SideContext().Read(Reader("Blue\nRed\n0")));
    }

    [Fact]
    public void OrderOfBattleFailsOnMissingContextAndWrongCraft()
    {
        var control = new Control(Opener());
        // Here only the context file is absent; reading an OOB that names it must fail.
        var missing = new OB(Opener(new Dictionary<string, string> { ["Tutorial.ctx"] = null }));
        Assert.False(missing.Read(Opener()("TUTORIAL_01.oob"), control.Crafts));

        var ob = new OB(Opener());
        Assert.True(ob.Read(Opener()("TUTORIAL_04.oob"), control.Crafts));
        // After the "18 2" header and the context name, a P record naming an aircraft as a ship is
        // refused, and so is the unknown X record code.
        Assert.False(new OB(Opener()).Read(Reader("18 2\nTutorial.ctx\nP 1 4 0 FA18 Not a ship\n"), control.Crafts));
        Assert.False(new OB(Opener()).Read(Reader("18 2\nTutorial.ctx\nX 1 4 0 Unknown item\n"), control.Crafts));
    }

    [Fact]
    public void ScenarioFailsOnMissingNamedFilesAndBadRecords()
    {
        const string scn = "TUTORIAL_01_ASUW.scn";
        // Taking away any one of these four files fails the whole load, while the .mac may be
        // absent but may not be empty.
        foreach (string name in new[] { "Beacarium_Tutorial_01_ASuW.cht", "TUTORIAL_01.oob", "Tutorial.rul", "Tutorial.ctx" })
            Assert.False(LoadScenario(scn, new Dictionary<string, string> { [name] = null }), name + " missing");
        Assert.True(LoadScenario(scn, new Dictionary<string, string> { ["Tutorial.mac"] = null }), "the .mac is optional");
        Assert.False(LoadScenario(scn, new Dictionary<string, string> { ["Tutorial.mac"] = "" }), "but not empty");

        string text = Text(scn);
        // "19" overwrites the first two characters, the version field.
        Assert.False(LoadScenario(scn, text: "19" + text.Substring(2)));                       // version above 18
        Assert.False(LoadScenario(scn, text: text.Replace("\n0\n", "\n9 1 1\n0\n")));          // unknown record code
        Assert.False(LoadScenario(scn, text: text.Replace("1 4 9 2 1", "1 4 9 1 1")));         // OB index 1 is an O item
        Assert.False(LoadScenario(scn, text: text.Replace("8 4 9 2 0 1 0\n0\n", "8 4 9 2 0\n"))); // truncated objective
    }

    // battle.btl as MainLayout saves it on pause (Control.Write) and reads it on restart (Control.Read)
    static string Save(Control control)
    {
        // Write must report success, or the text handed back would be only part of a save.
        var ostr = new StringWriter();
        Assert.True(control.Write(ostr));
        return ostr.ToString();
    }

    [Fact]
    public void SavedAirUnitKeepsAnOrderListStillEmpty()
    {
        var control = new Control(Opener());
        Assert.True(New(control, Text("TUTORIAL_03_AIR.scn")));
        var hex = new HexCoor(16, 6);
        ((AirCounter)control.Counters(hex)[0]).Orders.Add(new List<AirMission>()); // as the Air Mission dialog opens
        // A fresh Control reads the saved text. A count of 2 means the scenario's own order list
        // plus the empty one added, so an empty order list survives the round trip.
        var reloaded = new Control(Opener());
        Assert.True(reloaded.Read(new StringReader(Save(control))));
        Assert.Equal(2, ((AirCounter)reloaded.Counters(hex)[0]).Orders.Count);
    }

    [Fact]
    public void ScenarioReadAgainKeepsOnlyItsOwnShots()
    {
        var control = new Control(Opener());
        Assert.True(New(control, Text("TUTORIAL_01_ASUW.scn")));
        control.Shots.Add(new Shot(2, control.Loads[0], new HexCoor(4, 9), new HexCoor(7, 9), 0));
        // The control that read the scenario now reads its own save, which holds the added shot. A
        // single shot afterwards shows the read replaced the shot list rather than adding to it.
        Assert.True(control.Read(new StringReader(Save(control))));
        Assert.Single(control.Shots);
    }

    [Fact]
    public void SubmergedPathSearchRefusesTheHarbourOnLand()
    {
        var control = new Control(Opener());
        Assert.True(New(control, Text("TUTORIAL_04_CAPSTONE.scn")));
        // Index 0 at hex (6,10) is taken to be the submerged submarine named in the comment.
        Counter seawolf = control.Counters(new HexCoor(6, 10))[0];                   // SSN1, submerged
        var path = new List<HexCoor>();
        // FastPath fills path toward the land hex, which must never be added to it.
        control.FastPath(new HexCoor(4, 12), new HexCoor(4, 13), seawolf, path);    // Blue Harbour's land hex
        Assert.DoesNotContain(new HexCoor(4, 13), path);
    }

    [Fact]
    public void SeaMacroIsInvalidForAHullInNoSeaGroup()
    {
        // Dropping "DD" from the Hull rule's list leaves the destroyer's hull in no sea group.
        // Every macro must then be invalid for it, from 0409 to 0709.
        string rul = Text("Tutorial.rul").Replace("(Hull) => conclude (\"DD\" ", "(Hull) => conclude (");
        var control = new Control(Opener(new Dictionary<string, string> { ["Tutorial.rul"] = rul }));
        Assert.True(New(control, Text("TUTORIAL_01_ASUW.scn")));
        var hex = new HexCoor(4, 9);
        Counter destroyer = control.Counters(hex)[0];                                 // DDG1, hull DD
        Assert.All(control.Macros, macro => Assert.False(control.IsValidMacro(destroyer, macro, hex, new HexCoor(7, 9))));
    }
}
