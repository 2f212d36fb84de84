using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VELRINIX;
using Xunit;

// The turn's combat as MainLayout runs it (MakeFlights, then Advance a sea interval at a time) on a tutorial
// set up for each case; every roll of the Scenario's Random gives one fixed value.
public class ScenarioTests
{
	// Random.NextDouble (the Scenario's NextRandom) always returns the same value
	sealed class Roll : Random
	{
		readonly double _value;
		public Roll(double value) { _value = value; }
		/// <summary>
		/// overriding Sample as well gives Random's other draws, which build on it, the same value
		/// </summary>
		protected override double Sample() { return _value; }
		public override double NextDouble() { return _value; }
	}

	// Loads the tutorial as MainLayout does; replace gives an Assets/ file other text
	static Control Load(string scenario, double roll, Dictionary<string, string> replace = null)
	{
		var control = new Control(DataTests.Opener(replace));
		Assert.True(DataTests.New(control, DataTests.Text(scenario)));
		// the field is private to Scenario, so it is looked up there and set on the Control;
		// renaming it breaks this only at run time
		typeof(Scenario).GetField("_random", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(control, new Roll(roll));
		return control;
	}

	static HexCoor Hex(int x, int y) { return new HexCoor(x, y); }

	// The squadron (or, with flight, its airborne flight) of that craft in the hex
	static T Unit<T>(Control control, HexCoor hex, string craft, bool flight = false) where T : Counter
	{
		// First throws when the hex has no such counter
		return (T)control.Counters(hex).First(c => c.Base.Base.Id == craft && c.HasFlag(Counter.XIsFlight) == flight);
	}

	// An air order as the air mission dialog gives it (Fly To 0, Patrol 2; loiter 1 = 30 min, 3 = 120 min)
	static void Order(Control control, AirCounter squadron, int flight, int number, int loiter, HexCoor from, HexCoor to, uint flags = 0)
	{
		var list = new List<AirMission>();
		squadron.Orders.Add(list);
		// the order flies at the aircraft's cruise speed, and MakeOrder takes number - 1
		control.MakeOrder(list, flight, 4, number - 1, 0, 3, loiter, 0, ((Aircraft)squadron.Base.Base).Cruise, flags, from, to);
	}

	static List<Hit> Advance(Control control, int steps = 1)
	{
		var hits = new List<Hit>();
		// each step advances one sea interval, and hits collects across all the steps
		for (int i = 0; i < steps; i++)
			control.Advance(new List<HexCoor>(), hits, new List<Shot>(), control.Logic.SeaInterval);
		return hits;
	}

	static AirOperation Operation(Control control, SideValue side, HexCoor from, HexCoor to, int operation, params Package[] packages)
	{
		var air_operation = new AirOperation(side, from, to, operation, 3, AirOperation.XNoRisk, 0, packages.ToList());
		control.AirOperations.Add(air_operation);
		return air_operation;
	}

	// ---- Air units ----

	[Fact]
	public void AFlightLandingInItsOwnHexBehindAnotherFlightJoinsItsOwnSquadron()
	{
		Control control = Load("TUTORIAL_03_AIR.scn", 0.99);
		HexCoor base_hex = Hex(16, 6);
		AirCounter fighters = Unit<AirCounter>(control, base_hex, "J15");
		AirCounter bombers = Unit<AirCounter>(control, base_hex, "H6D");
		fighters.Orders.Clear();
		bombers.Orders.Clear();
		Order(control, fighters, 2, 4, 3, base_hex, base_hex);   // patrol over the base, 2 hours
		Order(control, bombers, 2, 2, 1, base_hex, base_hex);    // the same for 30 minutes, then land there
		control.MakeFlights(new List<HexCoor>());
		AirCounter fighter_flight = Unit<AirCounter>(control, base_hex, "J15", true);
		AirCounter bomber_flight = Unit<AirCounter>(control, base_hex, "H6D", true);
		// the fighter flight at index 0 is ahead of the bomber flight
		Assert.Equal(1, control.Counters(base_hex).IndexOf(bomber_flight));

		// four intervals take the bombers past their 30 minutes, so they turn around and land
		Advance(control, 4);
		Assert.True(bomber_flight.HasFlag(Counter.XTurnAround | Counter.XOnSurface));
		List<Counter> list = control.Counters(base_hex);
		// the landed flight moves to just after its own squadron, not to where it stood behind the
		// fighter flight
		Assert.Equal(list.IndexOf(bombers) + 1, list.IndexOf(bomber_flight));
		Assert.Equal(0, list.IndexOf(fighter_flight));   // still on patrol, where it was
	}

	[Fact]
	public void APersistentMissionRepeatsWithItsOwnCopyOfTheOrders()
	{
		Control control = Load("TUTORIAL_03_AIR.scn", 0.99);
		HexCoor base_hex = Hex(16, 6);
		AirCounter fighters = Unit<AirCounter>(control, base_hex, "J15");
		fighters.Orders.Clear();
		// flags 1u makes the mission persistent
		Order(control, fighters, 2, 4, 3, base_hex, Hex(12, 7), 1u);
		control.MakeFlights(new List<HexCoor>());
		AirMission flying = Unit<AirCounter>(control, base_hex, "J15", true).Orders[0][0];
		AirMission repeat = fighters.Orders.Single()[0];
		Assert.NotSame(flying, repeat);
		Assert.Equal(0, flying.Takeoff);
		// the repeat takes off a turn later, at TurnDelta hours in seconds; a TurnDelta of 1 gives
		// 3600
		Assert.Equal(3600 * control.Logic.TurnDelta, repeat.Takeoff);
	}

	[Fact]
	public void CloseInAnInterceptorWithNoBeyondVisualRangeShotsLeftFiresItsShortRangeMissiles()
	{
		// the F35C also carries a short range missile (range 4 nm, under half a hex)
		Control control = Load("TUTORIAL_03_AIR.scn", 0.0, new Dictionary<string, string>
		{
			["Loads.dat"] = DataTests.Text("Loads.dat") + "SRM 1 6 4 1000 1 0.7 1 Short Range Air-to-Air Missile\n",
			["Aircraft.dat"] = DataTests.Text("Aircraft.dat").Replace(" 1 6 AAM\nSH60", " 2 4 AAM 2 SRM\nSH60"),
		});
		HexCoor base_hex = Hex(16, 6), carrier = Hex(4, 7);
		AirCounter fighters = Unit<AirCounter>(control, base_hex, "J15");
		AirCounter stealth = Unit<AirCounter>(control, carrier, "F35C");
		fighters.Orders.Clear();
		Order(control, fighters, 2, 4, 3, base_hex, base_hex);
		Order(control, stealth, 2, 2, 3, carrier, carrier);
		control.MakeFlights(new List<HexCoor>());
		AirCounter target = Unit<AirCounter>(control, base_hex, "J15", true);
		AirCounter interceptor = Unit<AirCounter>(control, carrier, "F35C", true);
		// two F35Cs, each with 4 AAM and 2 SRM, give 8 and 4
		Assert.Equal(new[] { 8, 4 }, interceptor.Count);

		// the interceptor has closed on the Red flight: it intercepts in the same hex (within visual range)
		control.Counters(carrier).Remove(interceptor);
		// index 0 of the Red base hex puts the interceptor in the same hex as its target
		control.Counters(base_hex).Insert(0, interceptor);
		var intercept = new AirMission();
		intercept.Flight = control.Logic.InterceptCode;
		intercept.Tasking = "AA";
		intercept.Number = 2;
		intercept.Altitude = control.Logic.Altitudes[0].Code;
		intercept.Speed = 500;
		intercept.Interception = "N";
		intercept.From = Hex(16, 6);
		intercept.To = Hex(16, 6);
		intercept.Target = target;
		intercept.Thex = Hex(16, 6);
		intercept.Starting = new Time(control.CurrentTime);
		control.MakePath(intercept.From, intercept.To, intercept.Path);
		// inserted first, so this is the flight's current order
		interceptor.Orders[0].Insert(0, intercept);

		Advance(control);
		Assert.Equal(2, target.Losses);
		// with roll 0 every shot hits: 2 SRMs fired for 2 losses, and the AAMs are untouched
		Assert.Equal(new[] { 8, 2 }, interceptor.Count);
	}

	// ---- Air operations ----

	[Fact]
	public void ADefenderReturnsFireThroughTheAttackersJammingNotItsOwn()
	{
		// the Red bomber regiment flies electronic attack: the H6D is given the EA notation
		Control control = Load("TUTORIAL_03_AIR.scn", 0.5, new Dictionary<string, string>
		{
			["Aircraft.dat"] = DataTests.Text("Aircraft.dat").Replace("H6D B ", "H6D EA "),
		});
		AirOperation blue = Operation(control, SideValue.XSideA, Hex(4, 7), Hex(10, 7), 2, new Package(2, 4, 5));
		Operation(control, SideValue.XSideB, Hex(16, 6), Hex(10, 7), 0, new Package(0, 4, 8), new Package(5, 2, 9));

		Advance(control);
		// Red J15 AAM against the F35C: 62% with no Blue jamming (only 17% if Red's own jamming counted)
		Assert.True(blue.Packages[0].Flight.Losses > 0);
	}

	[Fact]
	public void AnAEWOperationNotYetAirborneDetectsNothing()
	{
		Control control = Load("TUTORIAL_03_AIR.scn", 0.99);   // every detection roll fails
		// Takeoff 1 keeps the AEW operation on the ground during this advance
		Operation(control, SideValue.XSideA, Hex(4, 7), Hex(6, 7), 6, new Package(6, 1, 6)).Takeoff = 1;
		AirOperation blue = Operation(control, SideValue.XSideA, Hex(4, 7), Hex(10, 7), 2, new Package(2, 4, 5));
		Operation(control, SideValue.XSideB, Hex(16, 6), Hex(10, 7), 0, new Package(0, 4, 8));

		Advance(control);
		Assert.Equal(0, blue.Packages[0].Flight.Losses);
	}

	[Fact]
	public void AMissileSiteFiresAtTheLeadPackageWhenTheSEADPackageHasNoFlight()
	{
		Control control = Load("TUTORIAL_04_CAPSTONE.scn", 0.0);
		HexCoor carrier = Hex(3, 8), battery = Hex(9, 6);
		// with no F35C left, the SEAD package gets no flight, so the site fires at package 0
		Unit<AirCounter>(control, carrier, "F35C").Number = 0;   // every F35C already airborne
		AirOperation strike = Operation(control, SideValue.XSideA, carrier, battery, 0, new Package(0, 4, 5), new Package(7, 2, 6));

		Advance(control, 3 * 3);   // to the end of the turn
		Assert.Null(strike.Packages[1].Flight);
		Assert.True(strike.Packages[0].Flight.Losses > 0);
		Assert.True(control.MarkerAt(battery).Damage > 0);
	}

	[Fact]
	public void AnAntiShipStrikeSpendsOnlyTheLoadsItFires()
	{
		Control control = Load("TUTORIAL_03_AIR.scn", 0.0);
		AirOperation strike = Operation(control, SideValue.XSideA, Hex(4, 7), Hex(13, 9), 4, new Package(4, 4, 4));

		Advance(control);
		AirCounter flight = strike.Packages[0].Flight;
		Assert.True(Unit<SeaCounter>(control, Hex(13, 9), "CG1").Damage > 0);
		Assert.Equal(new[] { 8, 15 }, flight.Count);   // 2 AAM, 4 ASM each: one ASM fired, no AAM
	}

	// ---- Shots ----

	[Fact]
	public void EachMissileHittingAShipDoesItsOwnDamageOnce()
	{
		// 0.8: the carrier's SAM (78%) misses, the missile (87%) hits
		Control control = Load("TUTORIAL_03_AIR.scn", 0.8);
		HexCoor carrier = Hex(4, 7);
		SeaCounter cvn = Unit<SeaCounter>(control, carrier, "CVN1");
		Load asm = control.Loads.First(load => load.Id == "ASM");
		// a shot of 2 ASMs fired 3600 before the current time at the carrier
		control.Shots.Add(new Shot(2, asm, Hex(7, 7), carrier, control.CurrentTime.Total() - 3600, cvn));

		Advance(control);
		// 2 missiles at one Damage each: a missile counted twice would double this
		Assert.Equal(2 * asm.Damage, cvn.Damage);
	}

	[Fact]
	public void ABombOnAMissileSiteIsRolledOnce()
	{
		Control control = Load("TUTORIAL_04_CAPSTONE.scn", 0.0);
		HexCoor battery = Hex(9, 6);
		Load bomb = control.Loads.First(load => load.Id == "BOMB");
		control.Shots.Add(new Shot(1, bomb, battery, battery, control.CurrentTime.Total()));

		List<Hit> hits = Advance(control);
		Assert.Equal(bomb.Damage, control.MarkerAt(battery).Damage);
		// the one bomb gives exactly one hit
		Assert.Single(hits);
	}
}
