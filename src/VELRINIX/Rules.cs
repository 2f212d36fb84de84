/*
 * Loads a game's rule data from a text rule base and serves it to the simulation as cached lookup
 * tables. Read empties the current data, parses the text into the Expert engine held in _rules,
 * and then runs a fixed sequence of Get* loaders. Each loader asserts a query fact, calls Reason,
 * and copies the fields of the returned Fact into lists, dictionaries or matrices. Many loaders
 * build parallel lists: a Code query creates the entries, and later Name, Load, Cost or flag
 * queries fill them by position. The public accessors answer from that cache, clamping capability
 * and signature indices and falling back to zero, null or a placeholder when data is missing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Reason;

namespace VELRINIX
{
    /// <summary>
    /// Every query in the members shown goes through the Expert held in _rules, which Clear
    /// replaces on each Read.
    /// </summary>
    public class Rules : Reason.Engine
    {
        /// <summary>
        /// Sets the values used until Read supplies data. A hex size of 24 and a turn delta of 3
        /// give MinSpeed 24/3 = 8, and the intervals default to 60*20 = 1200 for sea and land and
        /// 60*1 = 60 for air. All lists, dictionaries and tables are allocated here so that Clear
        /// and the loaders can empty and fill them without null checks.
        /// </summary>
        public Rules()
        {
            _hex_size = 24;
            _turn_delta = 3;
            _start_of_day = 6;
            _max_risk = 3;
            // The three risk names are stored in index order, and their count matches _max_risk.
            List<string> risk = new List<string>();
            risk.Add("Cautious");
            risk.Add("Moderate");
            risk.Add("Aggressive");
            _risk = risk;
            _sea_interval = 60*20;
            _land_interval = 60*20;
            _air_interval = 60*1;
            _space_interval = 6;
            _cyber_interval = 1;
            _loiter_speed = 0.7;
            _intercept_speed = 1.2;
            _sea_emissions = new List<Emission>();
            _sea_groups = new List<SeaGroup>();
            _air_flights = new List<AirFlight>();
            _air_taskings = new List<AirTasking>();
            _air_loiter = new List<int>();
            _air_interceptions = new List<AirInterception>();
            _altitudes = new List<Altitude>();
            _flyto_code = "F";
            _attack_code = "A";
            _patrol_code = "P";
            _land_code = "L";
            _intercept_code = "-I";
            _avoid_code = "-A";
            _anti_sub_code = "AS";
            _anti_ship_code = "AH";
            _anti_air_code = "AA";
            _land_attack_code = "LA";
            _replenish_code = "U";
            _no_code = "X";
            _sea_patrol_code = "P";
            _sea_transit_code = "T";
            _sea_tactical_code = "Z";
            _max_station = 100;
            _rules = new Expert();
            _fuel_used = new Dictionary<string, int[]>();
            _replenish = new Replenishment();
            _detections = new List<Detection>();
            // The capability-by-signature tables are square with side CapabilityValue (9), while
            // the sea visual table is a fixed 6x6 grid indexed by ship size.
            _air_air_range = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _aew_air_range = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _sea_sea_visual = new double[6,6];
            _sea_sea_radar = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _active_shallow = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _passive_shallow = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _active_deep = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _passive_deep = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _nominal_signature = 5;
            // Each modifier table is a pair of dictionaries. Element 0 maps a maneuver or
            // operations code to a capability change, and element 1 maps it to a signature change,
            // as filled by EnterModifier.
            _radar_modifier_maneuver = new Dictionary<string, int>[2];
            _radar_modifier_operations = new Dictionary<string, int>[2];
            _sonar_modifier_maneuver = new Dictionary<string, int>[2];
            _sonar_modifier_operations = new Dictionary<string, int>[2];
            _effectiveness = new double[Rules.CapabilityValue,Rules.CapabilityValue];
            _vpoints = new Dictionary<string, double[]>();
            // This call must come after the four two-element arrays above exist. It fills their
            // slots with empty dictionaries, which EnterModifier, ClearDetections and the modifier
            // lookups all dereference.
            InitDetections();
        }

        /// <summary>
        /// Empties everything Read rebuilds and swaps in a fresh Expert, so rules parsed earlier
        /// are gone. Hex size and turn delta drop to 0. Intervals, start of day, flight codes,
        /// vpoints and the damage and mission tables are not reset here; they keep their values
        /// until later loaders overwrite them.
        /// </summary>
        public void Clear()
        {
            _rules = new Expert();
            _hex_size = _turn_delta = 0;
            _sea_emissions.Clear();
            _sea_groups.Clear();
            _air_flights.Clear();
            _air_taskings.Clear();
            _air_loiter.Clear();
            _air_interceptions.Clear();
            _altitudes.Clear();
            _fuel_used.Clear();
            ClearDetections();
            ClearEngagements();
        }

        // Simulation Data

        public int HexSize => _hex_size;
        public int TurnDelta => _turn_delta;

        /// <summary>
        /// Divides hex size by turn delta in integer arithmetic. The defaults give 24/3 = 8, and a
        /// hex size of 25 also gives 8 because the remainder is dropped. FuelUsed applies the
        /// inverse ratio to turn a speed into a table index.
        /// </summary>
        public int MinSpeed()
        {
            return _hex_size/_turn_delta;
        }

        /// <summary>
        /// SeaInterval and LandInterval always return equal values, because GetIntervals assigns
        /// both from the same rule-base field.
        /// </summary>
        public int SeaInterval => _sea_interval;
        public int LandInterval => _land_interval;
        public int AirInterval => _air_interval;
        public int SpaceInterval => _space_interval;
        public int CyberInterval => _cyber_interval;
        public int StartOfDay => _start_of_day;

        public double LoiterSpeed => _loiter_speed;
        public double InterceptSpeed => _intercept_speed;

        /// <summary>
        /// MaxRisk and Risk come only from the constructor; Read changes neither.
        /// </summary>
        public int MaxRisk => _max_risk;
        /// <summary>
        /// Returns the stored list itself, so a caller that modifies it changes the data every
        /// other user of this object sees.
        /// </summary>
        public List<string> Risk => _risk;

        public int MaxStation => _max_station;

        /// <summary>
        /// Searches every group's hull list in load order and returns the first group that lists
        /// the hull with exact string equality, or null if none does. After Read at least one group
        /// exists, but the placeholder group has no hulls, so null is still possible.
        /// </summary>
        public SeaGroup ToSeaGroup(string hull)
        {
            for (int i = 0; i < _sea_groups.Count; i++)
            {
                SeaGroup group = _sea_groups[i];
                foreach (string h in group.Hull)
                {
                    if (h == hull) return group;
                }
            }
            return null;
        }

        /// <summary>
        /// These list properties hand out the internal instances, which a later Read clears and
        /// refills in place.
        /// </summary>
        public List<Emission> SeaEmissions => _sea_emissions;

        public List<AirFlight> AirFlights => _air_flights;

        /// <summary>
        /// Returns the first flight whose Code matches exactly, or null; if a code is duplicated,
        /// later flights with that code are never returned here.
        /// </summary>
        public AirFlight ToAirFlight(string code)
        {
            foreach (AirFlight flight in _air_flights)
            {
                if (flight.Code == code) return flight;
            }
            return null;
        }

        public List<AirTasking> AirTaskings => _air_taskings;

        /// <summary>
        /// Uses the same first-match rule as ToAirFlight, over the taskings in load order.
        /// </summary>
        public AirTasking ToAirTasking(string code)
        {
            foreach (AirTasking tasking in _air_taskings)
            {
                if (tasking.Code == code) return tasking;
            }
            return null;
        }

        /// <summary>
        /// Holds loiter values as truncated integers, in the order the rule base lists them; the
        /// list is empty when none were supplied.
        /// </summary>
        public List<int> AirLoiter => _air_loiter;

        public string FlyToCode => _flyto_code;
        public string AttackCode => _attack_code;
        public string PatrolCode => _patrol_code;
        public string LandCode => _land_code;
        public string InterceptCode => _intercept_code;
        public string AvoidCode => _avoid_code;
        public string AntiSubCode => _anti_sub_code;
        public string AntiShipCode => _anti_ship_code;
        public string AntiAirCode => _anti_air_code;
        public string LandAttackCode => _land_attack_code;
        public string ReplenishCode => _replenish_code;
        public string NoCode => _no_code;

        public string SeaPatrolCode => _sea_patrol_code;
        public string SeaTransitCode => _sea_transit_code;
        public string SeaTacticalCode => _sea_tactical_code;

        public List<AirInterception> AirInterceptions => _air_interceptions;

        public List<Altitude> Altitudes => _altitudes;

        /// <summary>
        /// Looks up the hull's per-speed fuel table loaded by GetFuel and reads the entry at
        /// speed*turn_delta/hex_size, using integer division. With the defaults, speed 16 gives
        /// 16*3/24 = 2 and speed 10 gives 30/24 = 1.
        /// </summary>
        public int FuelUsed(string hull, int speed)
        {
            // Any exception returns 0. That includes an unknown or null hull, a negative index
            // from a negative speed, an empty table, and division by a zero hex size after Clear.
            try
            {
                int[] fuel_used = _fuel_used[hull];
                int index = speed*_turn_delta/_hex_size;
                if (index < fuel_used.Length) return fuel_used[index];
                // A speed beyond the table reads the final entry. For example, a three-entry table
                // answers speed 40, which gives index 5, with element 2.
                return fuel_used[fuel_used.Length-1];
            }
            catch
            {
                return 0;
            }
        }

        public Replenishment Replenish => _replenish;

        // Rule Base Maintenance

        public void Restart()
        {
            // Forwards to the engine's Restart, which the loaders call before asserting each new
            // top-level Data query.
            _rules.Restart();
        }

        /// <summary>
        /// Sets the writer only on the current engine. Clear, and therefore Read, replaces the
        /// engine, so call this after Read.
        /// </summary>
        public void Output(TextWriter ostr)
        {
            _rules.Output = ostr;
        }

        /// <summary>
        /// Passes a fact written in the rule-base text form, like the parenthesised strings the
        /// loaders use, to the engine; follow it with Reason to query.
        /// </summary>
        public void Assert(string fact)
        {
            Expert.Assert(_rules, fact);
        }

        /// <summary>
        /// Returns the Fact the engine derives from the asserted facts; every loader treats a null
        /// result as no data and keeps its defaults.
        /// </summary>
        public Fact Reason()
        {
            return _rules.Reason();
        }

        /// <summary>
        /// Clears all loaded data first, so a failed parse returns false and leaves the object
        /// emptied, with no loader run. On success the loaders run in a fixed order that later ones
        /// depend on.
        /// </summary>
        public bool Read(TextReader istr)
        {
            Clear();
            ReasonScan rs = new ReasonScan(istr);
            ReasonParse rp = new ReasonParse(_rules);
            if (!rp.Parse(rs)) return false;
            GetScale();
            GetIntervals();
            GetSeaGroups();
            GetAirMissions();
            // GetAltitudes has no Restart of its own, so its Altitude queries are asserted after
            // the air-missions context that GetAirMissions set up.
            GetAltitudes();
            GetDetection();
            GetDetectionAirAirRange();
            GetEngagement();
            // GetFuel asserts its Data Fuel context without a Restart, after the engagement
            // context, and it walks _sea_groups, so it must follow GetSeaGroups.
            GetFuel();
            GetDamage();
            GetVPoints();
            return true;
        }

        /// <summary>
        /// Accepts only a four-field fact whose first field is named Scale, and truncates fields 1
        /// to 3 to integers, so 24.9 becomes 24. Otherwise the values stay as Clear left them: 0
        /// for hex size and turn delta, and the earlier start of day.
        /// </summary>
        private void GetScale()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Scale)");
            Fact scale = _rules.Reason();
            if (scale != null && scale.Length() == 4 && scale[0].Name() == "Scale")
            {
                _hex_size = (int)scale[1].NumericValue();
                _turn_delta = (int)scale[2].NumericValue();
                _start_of_day = (int)scale[3].NumericValue();
            }
        }

        /// <summary>
        /// Needs a five-field fact headed Intervals. Sea and land share field 1 and air uses field
        /// 2, each multiplied by 60 before truncation, so 20 becomes 1200 and 0.5 becomes 30. Space
        /// and cyber take fields 3 and 4 unscaled. Without a match the earlier intervals stay,
        /// because Clear does not reset them.
        /// </summary>
        private void GetIntervals()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Intervals");
            Fact interval = _rules.Reason();
            if (interval != null && interval.Length() == 5 && interval[0].Name() == "Intervals")
            {
                _sea_interval = _land_interval = (int)(60.0*interval[1].NumericValue());
                _air_interval = (int)(60.0*interval[2].NumericValue());
                _space_interval = (int)(interval[3].NumericValue());
                _cyber_interval = (int)(interval[4].NumericValue());
            }
        }

        /// <summary>
        /// Builds the groups first, then each group's hulls, maneuvers and operations, then the
        /// shared emission list. Afterward at least one group and one emission exist: an unnamed
        /// group and an emission with code N named None are added when the rule base gives none, so
        /// index 0 is always valid.
        /// </summary>
        private void GetSeaGroups()
        {
            _rules.Restart();
            GetSeaGroupNames();
            GetSeaMissions();
            GetSeaEmissionCodes();
            GetSeaEmissionNames();
            GetSeaEmissionActive();
            GetSeaEmissionRadar();
            if (_sea_groups.Count == 0)
            {
                _sea_groups.Add(new SeaGroup(""));
            }
            if (_sea_emissions.Count == 0)
            {
                _sea_emissions.Add(new Emission("N","None",false,false));
            }
        }

        /// <summary>
        /// Each field of the answer becomes one group, in order. At this stage the name is the
        /// group's only data, and GetSeaMissions uses it to query the rest.
        /// </summary>
        private void GetSeaGroupNames()
        {
            Expert.Assert(_rules, "(Data Groups)");
            Fact groups = _rules.Reason();
            if (groups != null)
            {
                for (int i = 0; i < groups.Length(); i++)
                {
                    SeaGroup group = new SeaGroup("");
                    group.Name = groups[i].StringValue();
                    _sea_groups.Add(group);
                }
            }
        }

        /// <summary>
        /// For each group the engine is restarted, and both the Data Sea Missions context and the
        /// group's quoted name are asserted. The Hull, Maneuver and Operations queries that follow
        /// are therefore asked in that group's context.
        /// </summary>
        private void GetSeaMissions()
        {
            foreach (SeaGroup group in _sea_groups)
            {
                _rules.Restart();
                Expert.Assert(_rules, "(Data Sea Missions)");
                Expert.Assert(_rules, "(Group \"" + group.Name + "\")");
                GetSeaHulls(group);
                GetSeaManeuver(group);
                GetSeaOperations(group);
            }
        }

        /// <summary>
        /// Appends every field as a hull code without removing duplicates; ToSeaGroup and GetFuel
        /// rely on this list.
        /// </summary>
        private void GetSeaHulls(SeaGroup group)
        {
            Expert.Assert(_rules, "(Hull)");
            Fact hulls = _rules.Reason();
            if (hulls != null)
            {
                for (int i = 0; i < hulls.Length(); i++)
                {
                    group.Hull.Add(hulls[i].StringValue());
                }
            }
        }

        /// <summary>
        /// Codes must be read first, because the name and cost readers only fill maneuvers that
        /// already exist.
        /// </summary>
        private void GetSeaManeuver(SeaGroup group)
        {
            GetSeaManeuverCode(group);
            GetSeaManeuverName(group);
            GetSeaManeuverCost(group);
        }

        /// <summary>
        /// Creates one SeaManeuver per code, with an empty name and zero cost that the next two
        /// readers overwrite by position.
        /// </summary>
        private void GetSeaManeuverCode(SeaGroup group)
        {
            Expert.Assert(_rules, "(Maneuver Code)");
            Fact codes = _rules.Reason();
            if (codes != null)
            {
                for (int i = 0; i < codes.Length(); i++)
                {
                    SeaManeuver maneuver = new SeaManeuver("","",0.0);
                    maneuver.Code = codes[i].StringValue();
                    group.Maneuver.Add(maneuver);
                }
            }
        }

        /// <summary>
        /// Assigns the i-th name to the i-th maneuver and stops once names outnumber maneuvers.
        /// With three codes and only two names, the third maneuver keeps its empty name.
        /// </summary>
        private void GetSeaManeuverName(SeaGroup group)
        {
            Expert.Assert(_rules, "(Maneuver Name)");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= group.Maneuver.Count) return;
                    group.Maneuver[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Fills costs by position as doubles; a maneuver with no matching cost stays at 0.0.
        /// </summary>
        private void GetSeaManeuverCost(SeaGroup group)
        {
            Expert.Assert(_rules, "(Maneuver Cost)");
            Fact costs = _rules.Reason();
            if (costs != null)
            {
                for (int i = 0; i < costs.Length(); i++)
                {
                    if (i >= group.Maneuver.Count) return;
                    group.Maneuver[i].Cost = costs[i].NumericValue();
                }
            }
        }

        /// <summary>
        /// Codes come first because Load and Name fill existing entries by position. Reading Load
        /// before Name has no effect on the result, since each reader sets its own property.
        /// </summary>
        private void GetSeaOperations(SeaGroup group)
        {
            GetSeaOperationsCode(group);
            GetSeaOperationsLoad(group);
            GetSeaOperationsName(group);
        }

        /// <summary>
        /// Creates one SeaOperations per code, with an empty name and zero load.
        /// </summary>
        private void GetSeaOperationsCode(SeaGroup group)
        {
            Expert.Assert(_rules, "(Operations Code)");
            Fact codes = _rules.Reason();
            if (codes != null)
            {
                for (int i = 0; i < codes.Length(); i++)
                {
                    SeaOperations operations = new SeaOperations("",0,"");
                    operations.Code = codes[i].StringValue();
                    group.Operations.Add(operations);
                }
            }
        }

        /// <summary>
        /// Truncates each load to uint, so 2.7 becomes 2. Loads beyond the number of codes are
        /// ignored.
        /// </summary>
        private void GetSeaOperationsLoad(SeaGroup group)
        {
            Expert.Assert(_rules, "(Operations Load)");
            Fact loads = _rules.Reason();
            if (loads != null)
            {
                for (int i = 0; i < loads.Length(); i++)
                {
                    if (i >= group.Operations.Count) return;
                    group.Operations[i].Load = (uint)loads[i].NumericValue();
                }
            }
        }

        /// <summary>
        /// Fills operations names by position; operations without a name keep the empty default.
        /// </summary>
        private void GetSeaOperationsName(SeaGroup group)
        {
            Expert.Assert(_rules, "(Operations Name)");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= group.Operations.Count) return;
                    group.Operations[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Emissions are shared by all groups. The engine is restarted and only the Data Sea
        /// Missions context is asserted, with no Group fact. Each code creates an emission that
        /// starts as name None, inactive and non-radar, so a code with no later name keeps None.
        /// </summary>
        private void GetSeaEmissionCodes()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Sea Missions)");
            Expert.Assert(_rules, "(Emission Code)");
            Fact codes = _rules.Reason();
            if (codes != null)
            {
                for (int i = 0; i < codes.Length(); i++)
                {
                    Emission emission = new Emission("N","None",false,false);
                    emission.Code = codes[i].StringValue();
                    _sea_emissions.Add(emission);
                }
            }
        }

        /// <summary>
        /// Restarts and reasserts the same context before its query, as each emission reader does,
        /// so every reader starts from the same asserted facts.
        /// </summary>
        private void GetSeaEmissionNames()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Sea Missions)");
            Expert.Assert(_rules, "(Emission Name)");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _sea_emissions.Count) return;
                    _sea_emissions[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Reads one boolean per emission into Active, in the order the codes were read.
        /// </summary>
        private void GetSeaEmissionActive()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Sea Missions)");
            Expert.Assert(_rules, "(Emission Active)");
            Fact flags = _rules.Reason();
            if (flags != null)
            {
                for (int i = 0; i < flags.Length(); i++)
                {
                    if (i >= _sea_emissions.Count) return;
                    _sea_emissions[i].Active = flags[i].BooleanValue();
                }
            }
        }

        /// <summary>
        /// Reads one boolean per emission into Radar; flags beyond the number of emissions are
        /// dropped.
        /// </summary>
        private void GetSeaEmissionRadar()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Sea Missions)");
            Expert.Assert(_rules, "(Emission Radar)");
            Fact flags = _rules.Reason();
            if (flags != null)
            {
                for (int i = 0; i < flags.Length(); i++)
                {
                    if (i >= _sea_emissions.Count) return;
                    _sea_emissions[i].Radar = flags[i].BooleanValue();
                }
            }
        }

        /// <summary>
        /// Restarts once and asserts the air-missions context; every query below is added on top of
        /// it without further restarts. Flights, taskings and interceptions each follow the pattern
        /// of reading codes first, then filling the other fields by position.
        /// </summary>
        private void GetAirMissions()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Air Missions");
            GetAirFlightCodes();
            GetAirFlightNames();
            GetAirCodes();
            GetAirTaskingCodes();
            GetAirTaskingLoads();
            GetAirTaskingNames();
            GetAirTaskingDescs();
            GetAirTaskingCapability();
            GetAirLoiter();
            GetAirInterceptionCodes();
            GetAirInterceptionNames();
        }

        /// <summary>
        /// Creates one AirFlight per code, with an empty name.
        /// </summary>
        private void GetAirFlightCodes()
        {
            Expert.Assert(_rules, "(Flight Code");
            Fact flights = _rules.Reason();
            if (flights != null)
            {
                for (int i = 0; i < flights.Length(); i++)
                {
                    AirFlight flight = new AirFlight("","");
                    flight.Code = flights[i].StringValue();
                    _air_flights.Add(flight);
                }
            }
        }

        /// <summary>
        /// Assigns the i-th name to the i-th flight; names beyond the flight count are ignored.
        /// </summary>
        private void GetAirFlightNames()
        {
            Expert.Assert(_rules, "(Flight Name");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _air_flights.Count) return;
                    _air_flights[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Each of the six flight codes is replaced only when its query returns exactly one field;
        /// otherwise the current code stays. The anti-sub, anti-ship, anti-air, land-attack,
        /// replenish, none and sea codes are never read from the rule base and keep their
        /// constructor values.
        /// </summary>
        private void GetAirCodes()
        {
            GetFlyToCode();
            GetAttackCode();
            GetPatrolCode();
            GetLandCode();
            GetInterceptCode();
            GetAvoidCode();
        }

        /// <summary>
        /// A one-field answer replaces the code, and an absent or multi-field answer leaves it as
        /// it was; the next five readers use the same rule.
        /// </summary>
        private void GetFlyToCode()
        {
            Expert.Assert(_rules, "(Flight FlyTo Code");
            Fact flyto = _rules.Reason();
            if (flyto != null && flyto.Length() == 1)
            {
                _flyto_code = flyto[0].StringValue();
            }
        }

        private void GetAttackCode()
        {
            Expert.Assert(_rules, "(Flight Attack Code");
            Fact attack = _rules.Reason();
            if (attack != null && attack.Length() == 1)
            {
                _attack_code = attack[0].StringValue();
            }
        }

        private void GetPatrolCode()
        {
            Expert.Assert(_rules, "(Flight Patrol Code");
            Fact patrol = _rules.Reason();
            if (patrol != null && patrol.Length() == 1)
            {
                _patrol_code = patrol[0].StringValue();
            }
        }

        private void GetLandCode()
        {
            Expert.Assert(_rules, "(Flight Land Code");
            Fact land = _rules.Reason();
            if (land != null && land.Length() == 1)
            {
                _land_code = land[0].StringValue();
            }
        }

        private void GetInterceptCode()
        {
            Expert.Assert(_rules, "(Flight Intercept Code");
            Fact intercept = _rules.Reason();
            if (intercept != null && intercept.Length() == 1)
            {
                _intercept_code = intercept[0].StringValue();
            }
        }

        private void GetAvoidCode()
        {
            Expert.Assert(_rules, "(Flight Avoid Code");
            Fact avoid = _rules.Reason();
            if (avoid != null && avoid.Length() == 1)
            {
                _avoid_code = avoid[0].StringValue();
            }
        }

        /// <summary>
        /// Creates one AirTasking per code with an empty name and description and zero load. Load,
        /// Name and Desc are then filled by position, and Capability by code.
        /// </summary>
        private void GetAirTaskingCodes()
        {
            Expert.Assert(_rules, "(Tasking Code");
            Fact taskings = _rules.Reason();
            if (taskings != null)
            {
                for (int i = 0; i < taskings.Length(); i++)
                {
                    AirTasking tasking = new AirTasking("",0,"","");
                    tasking.Code = taskings[i].StringValue();
                    _air_taskings.Add(tasking);
                }
            }
        }

        /// <summary>
        /// Truncates each load to uint, so 3.9 becomes 3.
        /// </summary>
        private void GetAirTaskingLoads()
        {
            Expert.Assert(_rules, "(Tasking Load");
            Fact loads = _rules.Reason();
            if (loads != null)
            {
                for (int i = 0; i < loads.Length(); i++)
                {
                    if (i >= _air_taskings.Count) return;
                    _air_taskings[i].Load = (uint)loads[i].NumericValue();
                }
            }
        }

        /// <summary>
        /// Assigns names to taskings by position, stopping at the tasking count.
        /// </summary>
        private void GetAirTaskingNames()
        {
            Expert.Assert(_rules, "(Tasking Name");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _air_taskings.Count) return;
                    _air_taskings[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Assigns descriptions to taskings by position; a tasking without one keeps its empty
        /// description.
        /// </summary>
        private void GetAirTaskingDescs()
        {
            Expert.Assert(_rules, "(Tasking Desc");
            Fact descs = _rules.Reason();
            if (descs != null)
            {
                for (int i = 0; i < descs.Length(); i++)
                {
                    if (i >= _air_taskings.Count) return;
                    _air_taskings[i].Desc = descs[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Unlike the other tasking readers, this one matches by code. It asserts a Capability fact
        /// carrying each tasking's quoted code and appends every returned field to that tasking's
        /// Capability list. A tasking whose query returns null keeps an empty list.
        /// </summary>
        private void GetAirTaskingCapability()
        {
            foreach (AirTasking tasking in _air_taskings)
            {
                Expert.Assert(_rules, "(Capability \"" + tasking.Code + "\")");
                Fact capability = _rules.Reason();
                if (capability != null)
                {
                    for (int i = 0; i < capability.Length(); i++)
                    {
                        tasking.Capability.Add(capability[i].StringValue());
                    }
                }
            }
        }

        /// <summary>
        /// Appends each field, truncated to int, to AirLoiter.
        /// </summary>
        private void GetAirLoiter()
        {
            Expert.Assert(_rules, "(Loiter");
            Fact loiters = _rules.Reason();
            if (loiters != null)
            {
                for (int i = 0; i < loiters.Length(); i++)
                {
                    _air_loiter.Add((int)loiters[i].NumericValue());
                }
            }
        }

        /// <summary>
        /// Creates one AirInterception per code, with an empty name that the next reader fills.
        /// </summary>
        private void GetAirInterceptionCodes()
        {
            Expert.Assert(_rules, "(Interception Code");
            Fact interceptions = _rules.Reason();
            if (interceptions != null)
            {
                for (int i = 0; i < interceptions.Length(); i++)
                {
                    AirInterception interception = new AirInterception("","");
                    interception.Code = interceptions[i].StringValue();
                    _air_interceptions.Add(interception);
                }
            }
        }

        private void GetAirInterceptionNames()
        {
            Expert.Assert(_rules, "(Interception Name");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _air_interceptions.Count) return;
                    _air_interceptions[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Reads codes first, then fills names, fuel and default lists by position.
        /// </summary>
        private void GetAltitudes()
        {
            GetAltitudeCodes();
            GetAltitudeNames();
            GetAltitudeFuels();
            GetAltitudeDefaults();
        }

        /// <summary>
        /// Creates one Altitude per code; the later readers fill Name, Fuel and Default by index.
        /// </summary>
        private void GetAltitudeCodes()
        {
            Expert.Assert(_rules, "(Altitude Code)");
            Fact altitudes = _rules.Reason();
            if (altitudes != null)
            {
                for (int i = 0; i < altitudes.Length(); i++)
                {
                    Altitude altitude = new Altitude();
                    altitude.Code = altitudes[i].StringValue();
                    _altitudes.Add(altitude);
                }
            }
        }

        private void GetAltitudeNames()
        {
            Expert.Assert(_rules, "(Altitude Name)");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _altitudes.Count) return;
                    _altitudes[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// Keeps fuel as a double, unlike the integer hull fuel tables in _fuel_used.
        /// </summary>
        private void GetAltitudeFuels()
        {
            Expert.Assert(_rules, "(Altitude Fuel)");
            Fact fuels = _rules.Reason();
            if (fuels != null)
            {
                for (int i = 0; i < fuels.Length(); i++)
                {
                    if (i >= _altitudes.Count) return;
                    _altitudes[i].Fuel = fuels[i].NumericValue();
                }
            }
        }

        /// <summary>
        /// Each field must itself be a nested Fact whose fields are the class names that default to
        /// that altitude. A plain field at position i leaves altitude i with no defaults rather
        /// than failing.
        /// </summary>
        private void GetAltitudeDefaults()
        {
            Expert.Assert(_rules, "(Altitude Default)");
            Fact defaults = _rules.Reason();
            if (defaults != null)
            {
                for (int i = 0; i < defaults.Length(); i++)
                {
                    if (i >= _altitudes.Count) return;
                    if (defaults[i].Type() == FieldType.FactType)
                    {
                        Fact classes = (Fact)defaults[i];
                        for (int j = 0; j < classes.Length(); j++)
                        {
                            _altitudes[i].Default.Add(classes[j].StringValue());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For every hull of every loaded group, asserts the hull's code and stores the returned
        /// numbers, truncated to int, as its per-speed fuel table. A hull listed twice, or in two
        /// groups, keeps its first table, because Dictionary.Add throws on the duplicate key and
        /// the catch discards that. A hull with no answer gets no entry, and FuelUsed then returns
        /// 0 for it.
        /// </summary>
        private void GetFuel()
        {
            Expert.Assert(_rules, "(Data Fuel)");
            foreach (SeaGroup group in _sea_groups)
            {
                foreach (string code in group.Hull)
                {
                    Expert.Assert(_rules, "(Hull \"" + code + "\")");
                    Fact speeds = _rules.Reason();
                    if (speeds != null)
                    {
                        List<int> fuel_used = new List<int>();
                        for (int i = 0; i < speeds.Length(); i++)
                        {
                            fuel_used.Add((int)speeds[i].NumericValue());
                        }
                        try
                        {
                            _fuel_used.Add(code,fuel_used.ToArray());
                        }
                        catch
                        {}
                    }
                }
            }
        }

        /// <summary>
        /// Divisor paired with _turn_delta in MinSpeed and FuelUsed; it is 0 after Clear until
        /// GetScale sets it.
        /// </summary>
        private int _hex_size;
        private int _turn_delta;
        private int _start_of_day;
        private int _max_risk;
        private List<string> _risk;
        /// <summary>
        /// Sea and land share one rule-base value, already multiplied by 60 when stored.
        /// </summary>
        private int _sea_interval;
        private int _land_interval;
        private int _air_interval;
        private int _space_interval;
        private int _cyber_interval;
        private double _loiter_speed;
        private double _intercept_speed;
        /// <summary>
        /// Entries follow the order of the Emission Code answer, which the name and flag readers
        /// rely on. GetSeaGroups keeps at least one entry here.
        /// </summary>
        private List<Emission> _sea_emissions;
        private List<SeaGroup> _sea_groups;
        private List<AirFlight> _air_flights;
        private List<AirTasking> _air_taskings;
        private List<int> _air_loiter;
        private List<AirInterception> _air_interceptions;
        private List<Altitude> _altitudes;
        private string _flyto_code;
        private string _attack_code;
        private string _patrol_code;
        private string _land_code;
        private string _intercept_code;
        private string _avoid_code;
        private string _anti_sub_code;
        private string _anti_ship_code;
        private string _anti_air_code;
        private string _land_attack_code;
        private string _replenish_code;
        private string _no_code;
        private string _sea_patrol_code;
        private string _sea_transit_code;
        private string _sea_tactical_code;
        private int _max_station;
        private Expert _rules;
        /// <summary>
        /// Maps a hull code to its fuel table, indexed by speed*turn_delta/hex_size; see FuelUsed.
        /// </summary>
        private Dictionary<string,int[]> _fuel_used;
        private Replenishment _replenish;
        /// <summary>
        /// Never empty after GetDetection, which adds an Unknown entry with code DL0 when none are
        /// read.
        /// </summary>
        private List<Detection> _detections;
        /// <summary>
        /// The 9x9 tables are read at [capability-1, signature-1] by the clamping accessors, and
        /// stay all zero when the rule base omits them or gives the wrong size.
        /// </summary>
        private double[,] _air_air_range;
        private double[,] _aew_air_range;
        /// <summary>
        /// A 6x6 table read directly at ShipSizeValue casts, without clamping.
        /// </summary>
        private double[,] _sea_sea_visual;
        private double[,] _sea_sea_radar;
        private double[,] _active_shallow;
        private double[,] _passive_shallow;
        private double[,] _active_deep;
        private double[,] _passive_deep;
        /// <summary>
        /// Set to 5 in the constructor; Read never changes it.
        /// </summary>
        private int _nominal_signature;
        /// <summary>
        /// Two-slot arrays: [0] maps a code to a capability modifier and [1] maps it to a signature
        /// modifier.
        /// </summary>
        private Dictionary<string,int>[] _radar_modifier_maneuver;
        private Dictionary<string,int>[] _radar_modifier_operations;
        private Dictionary<string,int>[] _sonar_modifier_maneuver;
        private Dictionary<string,int>[] _sonar_modifier_operations;
        private double[,] _effectiveness;
        /// <summary>
        /// Sized by the rule base in GetDamageTable, or 0x0 when the data is absent; it is
        /// unassigned until Read has run GetDamage.
        /// </summary>
        private double[,] _damage_table;
        private double[,] _mission_table;
        /// <summary>
        /// Aircraft type names and hull names share this one dictionary; VPoints uses capability
        /// directly as the index into each array.
        /// </summary>
        private Dictionary<string,double[]> _vpoints; // by name

        // Detection Data

        private void GetDetection()
        {
            // Restarts and asserts the detection context. The code, name and show-flag readers
            // fill _detections by position, and then the range and encounter matrices and the
            // modifiers are read in the same context.
            _rules.Restart();
            Expert.Assert(_rules, "(Data Detection)");
            GetDetectionCodes();
            GetDetectionNames();
            GetDetectionCounter();
            GetDetectionSide();
            GetDetectionGroup();
            // Guarantees at least one detection level, so index 0 is always valid; the placeholder
            // shows neither unit, side nor group.
            if (_detections.Count == 0)
            {
                _detections.Add(new Detection("DL0","Unknown",false,false,false));
            }
            GetDetectionAirAirRange();
            GetDetectionAEWAirRange();
            GetEncounterSeaSeaVisual();
            GetEncounterSeaSeaRadar();
            GetEncounterPassiveShallow();
            GetEncounterActiveShallow();
            GetEncounterPassiveDeep();
            GetEncounterActiveDeep();
            GetEncounterModifiers();
        }

        /// <summary>
        /// Each code adds a detection whose DL0 code is replaced at once. Its name stays Unknown
        /// and its flags stay false unless later answers fill them.
        /// </summary>
        private void GetDetectionCodes()
        {
            Expert.Assert(_rules, "(Code)");
            Fact codes = _rules.Reason();
            if (codes != null)
            {
                for (int i = 0; i < codes.Length(); i++)
                {
                    Detection detection = new Detection("DL0","Unknown",false,false,false);
                    detection.Code = codes[i].StringValue();
                    _detections.Add(detection);
                }
            }
        }

        /// <summary>
        /// Assigns the i-th name to the i-th detection level, stopping at the level count.
        /// </summary>
        private void GetDetectionNames()
        {
            Expert.Assert(_rules, "(Name)");
            Fact names = _rules.Reason();
            if (names != null)
            {
                for (int i = 0; i < names.Length(); i++)
                {
                    if (i >= _detections.Count) return;
                    _detections[i].Name = names[i].StringValue();
                }
            }
        }

        /// <summary>
        /// The Show Unit answer sets ShowUnit for each level by position.
        /// </summary>
        private void GetDetectionCounter()
        {
            Expert.Assert(_rules, "(Show Unit)");
            Fact counter = _rules.Reason();
            if (counter != null)
            {
                for (int i = 0; i < counter.Length(); i++)
                {
                    if (i >= _detections.Count) return;
                    _detections[i].ShowUnit = counter[i].BooleanValue();
                }
            }
        }

        /// <summary>
        /// The Show Side answer sets ShowSide for each level by position.
        /// </summary>
        private void GetDetectionSide()
        {
            Expert.Assert(_rules, "(Show Side)");
            Fact side = _rules.Reason();
            if (side != null)
            {
                for (int i = 0; i < side.Length(); i++)
                {
                    if (i >= _detections.Count) return;
                    _detections[i].ShowSide = side[i].BooleanValue();
                }
            }
        }

        /// <summary>
        /// The Show Group answer sets ShowGroup for each level by position.
        /// </summary>
        private void GetDetectionGroup()
        {
            Expert.Assert(_rules, "(Show Group)");
            Fact group = _rules.Reason();
            if (group != null)
            {
                for (int i = 0; i < group.Length(); i++)
                {
                    if (i >= _detections.Count) return;
                    _detections[i].ShowGroup = group[i].BooleanValue();
                }
            }
        }

        /// <summary>
        /// Accepts a three-field fact: row count, column count, and a nested Fact of values. Both
        /// counts must equal CapabilityValue (9), and the values are read row-major, so cell [i,j]
        /// comes from position i*9+j; cell [2,4] is value 22. Any other shape leaves the table as
        /// ClearDetections set it, all zero.
        /// </summary>
        private void GetDetectionAirAirRange()
        {
            Expert.Assert(_rules, "(Range AirAir)");
            Fact range = _rules.Reason();
            if (range != null && range.Length() == 3)
            { 
                int cap = (int)range[0].NumericValue();
                int sig = (int)range[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && range[2].Type() == FieldType.FactType)
                {
                    Fact ranges = (Fact)range[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _air_air_range[i,j] = ranges[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same shape rule and row-major layout as GetDetectionAirAirRange, filling the
        /// AEW table.
        /// </summary>
        private void GetDetectionAEWAirRange()
        {
            Expert.Assert(_rules, "(Range AEWAir)");
            Fact range = _rules.Reason();
            if (range != null && range.Length() == 3)
            { 
                int cap = (int)range[0].NumericValue();
                int sig = (int)range[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && range[2].Type() == FieldType.FactType)
                {
                    Fact ranges = (Fact)range[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _aew_air_range[i,j] = ranges[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses a fixed size of 6 instead of CapabilityValue: both counts must be 6, and cell [i,j]
        /// comes from position i*6+j, so cell [1,3] is value 9.
        /// </summary>
        private void GetEncounterSeaSeaVisual()
        {
            int n = 6;
            Expert.Assert(_rules, "(Visual SeaSea)");
            Fact visual = _rules.Reason();
            if (visual != null && visual.Length() == 3)
            {
                int r = (int)visual[0].NumericValue();
                int c = (int)visual[1].NumericValue();
                if (r == n && c == n && visual[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)visual[2];
                    for (int i = 0; i < n; i++)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            _sea_sea_visual[i,j] = values[i*n+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 9x9 shape check and row-major layout, filling the sea radar table.
        /// </summary>
        private void GetEncounterSeaSeaRadar()
        {
            Expert.Assert(_rules, "(Radar SeaSea)");
            Fact radar = _rules.Reason();
            if (radar != null && radar.Length() == 3)
            {
                int cap = (int)radar[0].NumericValue();
                int sig = (int)radar[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && radar[2].Type() == FieldType.FactType)
                {
                    Fact radars = (Fact)radar[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _sea_sea_radar[i,j] = radars[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 9x9 format, filling the passive shallow table.
        /// </summary>
        private void GetEncounterPassiveShallow()
        {
            Expert.Assert(_rules, "(Passive Shallow)");
            Fact passive = _rules.Reason();
            if (passive != null && passive.Length() == 3)
            {
                int cap = (int)passive[0].NumericValue();
                int sig = (int)passive[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && passive[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)passive[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _passive_shallow[i,j] = values[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 9x9 format, filling the active shallow table.
        /// </summary>
        private void GetEncounterActiveShallow()
        {
            Expert.Assert(_rules, "(Active Shallow)");
            Fact active = _rules.Reason();
            if (active != null && active.Length() == 3)
            {
                int cap = (int)active[0].NumericValue();
                int sig = (int)active[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && active[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)active[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _active_shallow[i,j] = values[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 9x9 format, filling the passive deep table.
        /// </summary>
        private void GetEncounterPassiveDeep()
        {
            Expert.Assert(_rules, "(Passive Deep)");
            Fact passive = _rules.Reason();
            if (passive != null && passive.Length() == 3)
            {
                int cap = (int)passive[0].NumericValue();
                int sig = (int)passive[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && passive[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)passive[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _passive_deep[i,j] = values[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 9x9 format, filling the active deep table.
        /// </summary>
        private void GetEncounterActiveDeep()
        {
            Expert.Assert(_rules, "(Active Deep)");
            Fact active = _rules.Reason();
            if (active != null && active.Length() == 3)
            {
                int cap = (int)active[0].NumericValue();
                int sig = (int)active[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && active[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)active[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _active_deep[i,j] = values[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads four modifier lists. Each accepted answer starts with a field named Modifier,
        /// followed by nested three-field facts that are handed to EnterModifier.
        /// </summary>
        private void GetEncounterModifiers()
        {
            GetRadarModifiersManeuver();
            GetRadarModifiersOperations();
            GetSonarModifiersManeuver();
            GetSonarModifiersOperations();
        }

        /// <summary>
        /// Field 0 must be named Modifier and is skipped. Every later field must be a nested Fact,
        /// since each is cast to Fact directly.
        /// </summary>
        private void GetRadarModifiersManeuver()
        {
            Expert.Assert(_rules, "(Radar Modifier Maneuver)");
            Fact modifiers = _rules.Reason();
            if (modifiers != null && modifiers.Length() >= 1 && modifiers[0].Name() == "Modifier")
            {
                for (int i = 1; i < modifiers.Length(); i++)
                {
                    Fact modifier = (Fact)modifiers[i];
                    EnterModifier(_radar_modifier_maneuver,modifier);
                }
            }
        }

        private void GetRadarModifiersOperations()
        {
            Expert.Assert(_rules, "(Radar Modifier Operations)");
            Fact modifiers = _rules.Reason();
            if (modifiers != null && modifiers.Length() >= 1 && modifiers[0].Name() == "Modifier")
            {
                for (int i = 1; i < modifiers.Length(); i++)
                {
                    Fact modifier = (Fact)modifiers[i];
                    EnterModifier(_radar_modifier_operations,modifier);
                }
            }
        }

        private void GetSonarModifiersManeuver()
        {
            Expert.Assert(_rules, "(Sonar Modifier Maneuver)");
            Fact modifiers = _rules.Reason();
            if (modifiers != null && modifiers.Length() >= 1 && modifiers[0].Name() == "Modifier")
            {
                for (int i = 1; i < modifiers.Length(); i++)
                {
                    Fact modifier = (Fact)modifiers[i];
                    EnterModifier(_sonar_modifier_maneuver,modifier);
                }
            }
        }

        private void GetSonarModifiersOperations()
        {
            Expert.Assert(_rules, "(Sonar Modifier Operations)");
            Fact modifiers = _rules.Reason();
            if (modifiers != null && modifiers.Length() >= 1 && modifiers[0].Name() == "Modifier")
            {
                for (int i = 1; i < modifiers.Length(); i++)
                {
                    Fact modifier = (Fact)modifiers[i];
                    EnterModifier(_sonar_modifier_operations,modifier);
                }
            }
        }

        /// <summary>
        /// Takes a fact of name, capability change and signature change, and stores the two values
        /// under the name in table[0] and table[1]. Facts without exactly three fields are skipped,
        /// and the first entry for a name wins in each slot, so a repeated name later in the list
        /// has no effect.
        /// </summary>
        private void EnterModifier(Dictionary<string,int>[] table, Fact modifier)
        {
            if (modifier.Length() == 3)
            {
                string name = modifier[0].StringValue();
                int cap = (int)modifier[1].NumericValue();
                int sig = (int)modifier[2].NumericValue();
                if (!table[0].ContainsKey(name)) table[0].Add(name,cap);
                if (!table[1].ContainsKey(name)) table[1].Add(name,sig);
            }
        }

        /// <summary>
        /// Creates both dictionaries in each modifier pair. It runs once, from the constructor;
        /// after that, ClearDetections only empties them.
        /// </summary>
        private void InitDetections()
        {
            _radar_modifier_maneuver[0] = new Dictionary<string, int>();
            _radar_modifier_maneuver[1] = new Dictionary<string, int>();
            _radar_modifier_operations[0] = new Dictionary<string, int>();
            _radar_modifier_operations[1] = new Dictionary<string, int>();
            _sonar_modifier_maneuver[0] = new Dictionary<string, int>();
            _sonar_modifier_maneuver[1] = new Dictionary<string, int>();
            _sonar_modifier_operations[0] = new Dictionary<string, int>();
            _sonar_modifier_operations[1] = new Dictionary<string, int>();
        }

        /// <summary>
        /// Resets detection data so that a matrix the next Read does not supply reads as 0.0 and an
        /// unsupplied modifier reads as 0.
        /// </summary>
        private void ClearDetections()
        {
            _detections.Clear();
            for (int i = 0; i < Rules.CapabilityValue; i++)
            {
                for (int j = 0; j < Rules.CapabilityValue; j++)
                {
                    // One chained assignment zeroes the same cell in all seven 9x9 detection
                    // tables.
                    _active_deep[i,j] =
                    _active_shallow[i,j] =
                    _passive_deep[i,j] =
                    _passive_shallow[i,j] =
                    _sea_sea_radar[i,j] =
                    _aew_air_range[i,j] =
                    _air_air_range[i,j] = 0.0;
                }
            }
            int n = 6;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    _sea_sea_visual[i,j] = 0.0;
                }
            }
            _radar_modifier_maneuver[0].Clear();
            _radar_modifier_maneuver[1].Clear();
            _radar_modifier_operations[0].Clear();
            _radar_modifier_operations[1].Clear();
            _sonar_modifier_maneuver[0].Clear();
            _sonar_modifier_maneuver[1].Clear();
            _sonar_modifier_operations[0].Clear();
            _sonar_modifier_operations[1].Clear();
        }

        public List<Detection> Detections => _detections;

        public int NominalSignature => _nominal_signature;

        /// <summary>
        /// Clamps both indices into 1..9 and then shifts them to zero-based. Capability 0 reads row
        /// 0 and capability 12 reads row 8, so out-of-range input is bounded rather than rejected.
        /// </summary>
        public double DetectionAirAirRange(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _air_air_range[capability-1,signature-1];
        }

        /// <summary>
        /// Applies the same clamping as DetectionAirAirRange, reading the AEW table.
        /// </summary>
        public double DetectionAEWAirRange(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _aew_air_range[capability-1,signature-1];
        }

        /// <summary>
        /// Applies the same 1..9 clamping, reading the sea radar table.
        /// </summary>
        public double EncounterSeaSeaRadar(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _sea_sea_radar[capability-1,signature-1];
        }

        /// <summary>
        /// No clamping here: both ship-size values are cast to int and must fall in 0..5 to index
        /// the 6x6 table, with value0 selecting the row.
        /// </summary>
        public double EncounterSeaSeaVisual(ShipSizeValue value0, ShipSizeValue value1)
        {
            return _sea_sea_visual[(int)value0,(int)value1];
        }

        /// <summary>
        /// Applies the same 1..9 clamping, reading the passive shallow table.
        /// </summary>
        public double EncounterPassiveShallow(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _passive_shallow[capability-1,signature-1];
        }

        /// <summary>
        /// Applies the same 1..9 clamping, reading the active shallow table.
        /// </summary>
        public double EncounterActiveShallow(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _active_shallow[capability-1,signature-1];
        }

        /// <summary>
        /// Applies the same 1..9 clamping, reading the passive deep table.
        /// </summary>
        public double EncounterPassiveDeep(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _passive_deep[capability-1,signature-1];
        }

        /// <summary>
        /// Applies the same 1..9 clamping, reading the active deep table.
        /// </summary>
        public double EncounterActiveDeep(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _active_deep[capability-1,signature-1];
        }

        /// <summary>
        /// idx selects the slot: 0 returns the capability modifier and 1 the signature modifier. An
        /// unknown or null code, or an idx outside 0..1, lands in the catch and returns 0, which
        /// ApplyModifier treats as no change.
        /// </summary>
        public int RadarModifierManeuver(int idx, string maneuver)
        {
            try
            {
                return _radar_modifier_maneuver[idx][maneuver];
            }
            catch
            {}
            return 0;
        }

        /// <summary>
        /// Follows the same slot and fallback rules, using the radar operations table.
        /// </summary>
        public int RadarModifierOperations(int idx, string operations)
        {
            try
            {
                return _radar_modifier_operations[idx][operations];
            }
            catch
            {}
            return 0;
        }

        /// <summary>
        /// Follows the same slot and fallback rules, using the sonar maneuver table.
        /// </summary>
        public int SonarModifierManeuver(int idx, string maneuver)
        {
            try
            {
                return _sonar_modifier_maneuver[idx][maneuver];
            }
            catch
            {}
            return 0;
        }

        /// <summary>
        /// Follows the same slot and fallback rules, using the sonar operations table.
        /// </summary>
        public int SonarModifierOperations(int idx, string operations)
        {
            try
            {
                return _sonar_modifier_operations[idx][operations];
            }
            catch
            {}
            return 0;
        }

        /// <summary>
        /// A positive value raises capability, and a negative one raises signature by its
        /// magnitude: 2 adds 2 to capability, -3 adds 3 to signature, and 0 changes nothing.
        /// Neither result is clamped here; the range lookups above clamp their arguments to 1..9.
        /// </summary>
        public void ApplyModifier(int modifier, ref int capability, ref int signature)
        {
            if (modifier > 0) capability += modifier;
            else if (modifier < 0) signature += -modifier;
        }

        /// <summary>
        /// Looks up the order's maneuver and operations codes in the sonar tables for slot idx and
        /// applies both, so their effects add. A maneuver of +1 and operations of -2 give
        /// capability +1 and signature +2.
        /// </summary>
        public void ApplySonarModifiers(ref int capability, ref int signature, SeaMission order, int idx)
        {
            int maneuver = SonarModifierManeuver(idx,order.Maneuver);
            ApplyModifier(maneuver,ref capability,ref signature);
            int ops = SonarModifierOperations(idx,order.Operations);
            ApplyModifier(ops,ref capability,ref signature);
        }

        /// <summary>
        /// The radar counterpart of ApplySonarModifiers, with the same additive effect.
        /// </summary>
        public void ApplyRadarModifiers(ref int capability, ref int signature, SeaMission order, int idx)
        {
            int maneuver = RadarModifierManeuver(idx,order.Maneuver);
            ApplyModifier(maneuver,ref capability,ref signature);
            int ops = RadarModifierOperations(idx,order.Operations);
            ApplyModifier(ops,ref capability,ref signature);
        }

        /// <summary>
        /// Restarts, asserts the engagement context and reads the effectiveness matrix; in Read,
        /// GetFuel runs next in this same context.
        /// </summary>
        private void GetEngagement()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Engagement)");
            GetEffectiveness();
        }

        /// <summary>
        /// Uses the same three-field, 9-by-9, row-major format as the detection tables; a
        /// mismatched shape leaves the matrix zeroed by ClearEngagements.
        /// </summary>
        private void GetEffectiveness()
        {
            Expert.Assert(_rules, "(Effectiveness)");
            Fact effectiveness = _rules.Reason();
            if (effectiveness != null && effectiveness.Length() == 3)
            { 
                int cap = (int)effectiveness[0].NumericValue();
                int sig = (int)effectiveness[1].NumericValue();
                if (cap == Rules.CapabilityValue && sig == Rules.CapabilityValue && effectiveness[2].Type() == FieldType.FactType)
                {
                    Fact efficiencies = (Fact)effectiveness[2];
                    for (int i = 0; i < Rules.CapabilityValue; i++)
                    {
                        for (int j = 0; j < Rules.CapabilityValue; j++)
                        {
                            _effectiveness[i,j] = efficiencies[i*Rules.CapabilityValue+j].NumericValue();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from Clear, so an effectiveness table missing from the next rule base reads as
        /// all zero.
        /// </summary>
        private void ClearEngagements()
        {
            for (int i = 0; i < Rules.CapabilityValue; i++)
            {
                for (int j = 0; j < Rules.CapabilityValue; j++)
                {
                    _effectiveness[i,j] = 0.0;
                }
            }
        }

        /// <summary>
        /// Clamps to 1..9 and reads [capability-1, signature-1]; capability 9 and signature 1 read
        /// cell [8,0].
        /// </summary>
        public double EngagementEffectiveness(int capability, int signature)
        {
            if (capability < 1) capability = 1;
            if (capability > Rules.CapabilityValue) capability = Rules.CapabilityValue;
            if (signature < 1) signature = 1;
            if (signature > Rules.CapabilityValue) signature = Rules.CapabilityValue;
            return _effectiveness[capability-1,signature-1];
        }

        /// <summary>
        /// Restarts, asserts the damage context and reads the damage and mission tables, both sized
        /// by the rule base.
        /// </summary>
        private void GetDamage()
        {
            _rules.Restart();
            Expert.Assert(_rules, "(Data Damage)");
            GetDamageTable();
            GetMissionTable();
        }

        /// <summary>
        /// Unlike the fixed 9x9 tables, this one takes its size from fields 0 and 1, so a 3-by-4
        /// answer builds a 3x4 table filled from position i*4+j. If field 2 is not a nested Fact,
        /// the table keeps that size but stays zero. If the fact is absent or does not have three
        /// fields, a 0x0 table replaces the old one, so DamageRows returns 0.
        /// </summary>
        private void GetDamageTable()
        {
            Expert.Assert(_rules, "(DamageTable)");
            Fact damage = _rules.Reason();
            if (damage != null && damage.Length() == 3)
            { 
                int rows = (int)damage[0].NumericValue();
                int cols = (int)damage[1].NumericValue();
                _damage_table = new double[rows,cols];
                if (damage[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)damage[2];
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            _damage_table[i,j] = values[i*cols+j].NumericValue();
                        }
                    }
                }
            }
            else
            {
                _damage_table = new double[0,0];
            }
        }

        /// <summary>
        /// Uses the same sizing and layout rules as GetDamageTable, for the mission table.
        /// </summary>
        private void GetMissionTable()
        {
            Expert.Assert(_rules, "(MissionTable)");
            Fact mission = _rules.Reason();
            if (mission != null && mission.Length() == 3)
            { 
                int rows = (int)mission[0].NumericValue();
                int cols = (int)mission[1].NumericValue();
                _mission_table = new double[rows,cols];
                if (mission[2].Type() == FieldType.FactType)
                {
                    Fact values = (Fact)mission[2];
                    for (int i = 0; i < rows; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            _mission_table[i,j] = values[i*cols+j].NumericValue();
                        }
                    }
                }
            }
            else
            {
                _mission_table = new double[0,0];
            }
        }

        /// <summary>
        /// Empties the vpoints dictionary itself, since Clear does not. Aircraft entries are added
        /// before hull entries, so a hull sharing a name with an aircraft type is dropped by the
        /// duplicate-key catch.
        /// </summary>
        private void GetVPoints()
        {
            _vpoints.Clear();
            _rules.Restart();
            Expert.Assert(_rules, "(Rule VPoints)");
            GetAirPoints();
            GetSeaPoints();
        }

        /// <summary>
        /// Lists the aircraft types, then queries each one by name for its point values.
        /// </summary>
        private void GetAirPoints()
        {
            Expert.Assert(_rules, "(Aircraft Type)");
            Fact types = _rules.Reason();
            if (types != null)
            {
                for (int i = 0; i < types.Length(); i++)
                {
                    string name = types[i].StringValue();
                    GetAirPoints(name);
                }
            }
        }

        /// <summary>
        /// Stores every field of the answer as the type's points array; a type seen twice keeps its
        /// first array, because the Add exception is discarded.
        /// </summary>
        private void GetAirPoints(string type)
        {
            Expert.Assert(_rules, "(Type \"" + type + "\")");
            Fact types = _rules.Reason();
            if (types != null)
            {
                List<double> points = new List<double>();
                for (int i = 0; i < types.Length(); i++)
                {
                    points.Add(types[i].NumericValue());
                }
                try
                {
                    _vpoints.Add(type,points.ToArray());
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Lists the hull names, then queries each one for its point values.
        /// </summary>
        private void GetSeaPoints()
        {
            Expert.Assert(_rules, "(Seacraft Hull)");
            Fact types = _rules.Reason();
            if (types != null)
            {
                for (int i = 0; i < types.Length(); i++)
                {
                    string hull = types[i].StringValue();
                    GetSeaPoints(hull);
                }
            }
        }

        /// <summary>
        /// Stores the hull's points the same way; an entry already present under that name is kept.
        /// </summary>
        private void GetSeaPoints(string hull)
        {
            Expert.Assert(_rules, "(Hull \"" + hull + "\")");
            Fact types = _rules.Reason();
            if (types != null)
            {
                List<double> points = new List<double>();
                for (int i = 0; i < types.Length(); i++)
                {
                    points.Add(types[i].NumericValue());
                }
                try
                {
                    _vpoints.Add(hull,points.ToArray());
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Returns the loaded damage table's row count, or 0 when the rule base had none; call it
        /// only after Read has assigned the table.
        /// </summary>
        public int DamageRows()
        {
            return _damage_table.GetLength(0);
        }

        public int DamageCols()
        {
            return _damage_table.GetLength(1);
        }

        /// <summary>
        /// Returns 0.0 for any out-of-range row or column instead of throwing.
        /// </summary>
        public double DamageTable(int row, int col)
        {
            try
            {
                return _damage_table[row,col];
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns the mission table's row count, with the same rule as DamageRows.
        /// </summary>
        public int MissionRows()
        {
            return _mission_table.GetLength(0);
        }

        public int MissionCols()
        {
            return _mission_table.GetLength(1);
        }

        /// <summary>
        /// Returns 0.0 for any out-of-range cell, as DamageTable does.
        /// </summary>
        public double MissionTable(int row, int col)
        {
            try
            {
                return _mission_table[row,col];
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Side length of the square capability-by-signature tables: the loaders reject a matrix
        /// whose declared size differs, and the lookups clamp to 1..this value.
        /// </summary>
        public const int CapabilityValue = 9;

        /// <summary>
        /// Uses capability directly as a zero-based index, unlike the clamped tables, so capability
        /// 3 reads the fourth value. An unknown name, or a capability outside the array, falls back
        /// to the capability itself: with no entry, capability 4 yields 4.0.
        /// </summary>
        public double VPoints(string name, int capability)
        {
            try
            {
                return _vpoints[name][capability];
            }
            catch
            {
                return capability;
            }
        }
    }
}
