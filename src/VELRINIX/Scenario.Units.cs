/*
 * Answers per-counter queries for a scenario and drives its time steps. The queries cover
 * fog-of-war visibility against a clamped detection level, building and describing sea and air
 * orders, air-operation eligibility and victory-point tallies. Shots and hits are read and written
 * as text that stores counters as indices into their hex's counter list. AdvanceUnits moves sea
 * groups before flights, fixes up air operations, and on air-interval boundaries rebuilds the
 * per-side air target hexes that ship and missile-site SAM launches read; AdvanceShots resolves
 * each Shot once its travel time covers the distance. Ships form groups as a flagship followed in
 * the hex list by members up to the next flagship, a layout HasFuel and the ship SAM code walk.
 * _builder, _thex and _ahex are scratch objects reused across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
    public partial class Scenario : Chart
    {
        public bool ShowCounter(Counter counter)
        {
            BaseItem base_item = counter.Base;
            SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];

            // TSDetection selects a detection level; values past the end are clamped to the last
            // level so the lookups below stay in range. With 4 levels, an index of 6 becomes 3.
            int idx = counter.TSDetection;
            if (idx >= _logic.Detections.Count)
                idx = _logic.Detections.Count - 1;

            // Embarked counters are reported visible before any fog-of-war test.
            if (counter.HasFlag(Counter.Embarked))
                return true;

            if (counter is AirCounter)
            {
                // An air counter flagged as on a surface is hidden here even when fog of war is
                // off, unlike in ShowUnit.
                if (counter.HasFlag(Counter.XOnSurface))
                    return false;

                if (IsFOW(side) && !_logic.Detections[idx].ShowUnit)
                    return false;
            }
            else if (counter is SeaCounter)
            {
                // Only a group's flagship is drawn as a sea counter; the ships following it in the
                // hex list never pass this test.
                if (!counter.HasFlag(Counter.XFlagship))
                    return false;

                if (IsFOW(side) && !_logic.Detections[idx].ShowUnit)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same clamp and embarked rule as ShowCounter, but without fog of war every counter
        /// passes, including air counters on a surface and non-flagship ships.
        /// </summary>
        public bool ShowUnit(Counter counter)
        {
            BaseItem base_item = counter.Base;
            SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];

            int idx = counter.TSDetection;
            if (idx >= _logic.Detections.Count)
                idx = _logic.Detections.Count - 1;

            if (counter.HasFlag(Counter.Embarked))
                return true;

            if (counter is AirCounter)
            {
                // The else binds to the inner if: under fog of war an air counter on a surface is
                // hidden, otherwise it needs the detection level's ShowUnit; with no fog of war
                // nothing here hides it.
                if (IsFOW(side))
                    if (counter.HasFlag(Counter.XOnSurface))
                        return false;
                    else if (!_logic.Detections[idx].ShowUnit)
                        return false;
            }
            else if (counter is SeaCounter)
            {
                if (IsFOW(side) && !_logic.Detections[idx].ShowUnit)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same clamp and embarked rule as above; under fog of war any counter type, not only air
        /// and sea, needs ShowSide from its detection level.
        /// </summary>
        public bool ShowSide(Counter counter)
        {
            BaseItem base_item = counter.Base;
            SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];

            int idx = counter.TSDetection;
            if (idx >= _logic.Detections.Count)
                idx = _logic.Detections.Count - 1;

            if (counter.HasFlag(Counter.Embarked))
                return true;

            if (IsFOW(side) && !_logic.Detections[idx].ShowSide)
                return false;

            return true;
        }
        /// <summary>
        /// Follows ShowSide exactly, reading the level's ShowGroup flag instead.
        /// </summary>
        public bool ShowGroup(Counter counter)
        {
            BaseItem base_item = counter.Base;
            SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];

            int idx = counter.TSDetection;
            if (idx >= _logic.Detections.Count)
                idx = _logic.Detections.Count - 1;

            if (counter.HasFlag(Counter.Embarked))
                return true;

            if (IsFOW(side) && !_logic.Detections[idx].ShowGroup)
                return false;

            return true;
        }

        /// <summary>
        /// Rounds the seacraft's top speed to the nearest multiple of the minimum speed step,
        /// halves rounding up. With a step of 5, 28 gives (28+2)/5*5 = 30 and 27 gives (27+2)/5*5 =
        /// 25. The step must be non-zero for the integer division.
        /// </summary>
        public int MaxSpeed(SeaCounter counter)
        {
            BaseItem base_item = counter.Base;
            Seacraft seacraft = (Seacraft)base_item.Base;

            int delta = _logic.MinSpeed();
            return ((seacraft.MaxSpeed + delta / 2) / delta) * delta;
        }
        /// <summary>
        /// A sea formation is limited to its slowest member's rounded speed; an empty list yields
        /// int.MaxValue.
        /// </summary>
        public int MaxSpeed(List<SeaCounter> counters)
        {
            int max = int.MaxValue;
            foreach (SeaCounter counter in counters)
            {
                int tmp = MaxSpeed(counter);
                if (tmp < max)
                    max = tmp;
            }
            return max;
        }
        /// <summary>
        /// Flights are limited by the lowest cruise speed among their aircraft, taken unrounded; an
        /// empty list yields int.MaxValue.
        /// </summary>
        public int MaxSpeed(List<AirCounter> counters)
        {
            int max = int.MaxValue;
            foreach (AirCounter counter in counters)
            {
                BaseItem base_item = counter.Base;
                Aircraft aircraft = (Aircraft)base_item.Base;
                if (aircraft.Cruise < max)
                    max = aircraft.Cruise;
            }
            return max;
        }

        /// <summary>
        /// Turns zero-based menu selections into a SeaMission appended to the counter's orders.
        /// Numeric choices are stored one-based: speed index 2 with a step of 5 and a maneuver cost
        /// of 1.0 gives 15, duration index 0 gives one TurnDelta, and risk index 0 is stored as 1.
        /// </summary>
        public void MakeOrder(SeaCounter counter,
                              int maneuver,
                              int operations,
                              int speed,
                              int duration,
                              int risk,
                              int emissions,
                              List<HexCoor> path)
        {
            BaseItem base_item = counter.Base;
            Craft craft = base_item.Base;
            // Old orders are trimmed against the new path before the group lookup, so they are
            // trimmed even when no new order is added.
            TrimOldOrders(counter, path);

            int delta = _logic.MinSpeed();
            SeaGroup group = _logic.ToSeaGroup(craft.Notation);
            SeaMission order = new SeaMission();
            // A craft whose notation maps to no sea group gets no order.
            if (group != null)
            {
                SeaManeuver maneuver_item = group.Maneuver[maneuver];
                order.Maneuver = maneuver_item.Code;
                order.Operations = group.Operations[operations].Code;
                // Truncated to int after scaling by the maneuver cost, so a cost below 1 lowers
                // the ordered speed.
                order.Speed = (int)((speed + 1) * delta * maneuver_item.Cost);
                order.Duration = (duration + 1) * _logic.TurnDelta;
                order.Risk = risk + 1;
                order.Emission = _logic.SeaEmissions[emissions].Code;
                order.Path = path;

                counter.Orders.Add(order);
            }
        }

        /// <summary>
        /// Builds an AirMission from menu indices and appends it to list; the list is only appended
        /// to, never cleared.
        /// </summary>
        public void MakeOrder(List<AirMission> list,
                              int flight,
                              int tasking,
                              int number,
                              int takeoff,
                              int altitude,
                              int loiter,
                              int interception,
                              int speed,
                              uint flags,
                              HexCoor from,
                              HexCoor to)
        {
            AirMission order = new AirMission();
            order.Flight = _logic.AirFlights[flight].Code;
            order.Tasking = _logic.AirTaskings[tasking].Code;
            // The aircraft count comes in zero-based and is stored one-based; the other selections
            // are stored as codes from the logic tables.
            order.Number = number + 1;
            // The 3600 factor turns turn units into seconds, the unit CurrentTime.Total() is
            // compared in: takeoff index 2 with a TurnDelta of 1 gives 7200.
            order.Takeoff = 3600 * takeoff * _logic.TurnDelta;
            order.Altitude = _logic.Altitudes[altitude].Code;
            // Only a patrol flight gets a loiter value; every other flight stores 0.
            order.Loiter = (order.Flight == _logic.PatrolCode) ?
                            _logic.AirLoiter[loiter] : 0;
            order.Interception = _logic.AirInterceptions[interception].Code;
            order.From.Set(from);
            order.To.Set(to);
            order.Speed = speed;
            order.Flags = flags;
            // The route between the two end hexes is filled into order.Path.
            MakePath(from, to, order.Path);

            list.Add(order);
        }

        public SideValue SideOf(Counter counter)
        {
            return OrderOfBattle.Setting.SideOf[counter.Base.Force];
        }

        /// <summary>
        /// A null marker maps to XNoSide instead of indexing the side table.
        /// </summary>
        public SideValue SideOf(Marker marker)
        {
            if (marker == null)
                return SideValue.XNoSide;
            return OrderOfBattle.Setting.SideOf[marker.Force];
        }

        /// <summary>
        /// Gives an empty string when the craft's group, the order's maneuver or its operations
        /// code cannot be resolved. Otherwise the text is operations, maneuver, then speed in kts
        /// or, only when speed is 0, duration in hrs, then the risk name's first letter and the
        /// emission code in parentheses.
        /// </summary>
        public string OrderDesc(SeaCounter counter, SeaMission order)
        {
            BaseItem base_item = counter.Base;
            Craft craft = base_item.Base;
            SeaGroup group = _logic.ToSeaGroup(craft.Notation);
            if (group == null)
                return "";

            SeaManeuver maneuver_item = group.ToManeuver(order.Maneuver);
            if (maneuver_item == null)
                return "";
            string maneuver_text = maneuver_item.Name;
            SeaOperations operations_item = group.ToOperations(order.Operations);
            if (operations_item == null)
                return "";
            string operations_text = operations_item.Name;
            
            // _builder is scratch space shared with the other formatting methods; each call clears
            // it first and returns a new string from it.
            _builder.Clear();
            _builder.AppendFormat("{0} {1}", operations_text, maneuver_text);
            if (order.Speed != 0)
                _builder.AppendFormat(" {0} kts", order.Speed);
            else if (order.Duration != 0)
                _builder.AppendFormat(" {0} hrs", order.Duration);

            // Risk is stored one-based by MakeOrder, hence the -1 when indexing the risk names.
            char risk = _logic.Risk[order.Risk - 1][0];
            _builder.AppendFormat(" ({0}-{1})", risk, order.Emission);

            return _builder.ToString();
        }

        /// <summary>
        /// Produces tasking then flight, followed in parentheses by the interception code, aircraft
        /// number, altitude code and flag text run together with no separators.
        /// </summary>
        public string OrderDesc(AirCounter counter, AirMission order)
        {
            string flight = FlightName(order);
            string tasking = TaskingName(order);
            
            _builder.Clear();
            _builder.AppendFormat("{0} {1}", tasking, flight);
            _builder.AppendFormat(" ({0}{1}{2}{3})", 
                                  order.Interception, 
                                  order.Number, 
                                  order.Altitude, 
                                  order.FlagDesc());
            return _builder.ToString();
        }

        public double NextRandom()
        {
            return _random.NextDouble();
        }

        /// <summary>
        /// Pads both coordinates to two digits when both are below 100, else to three: (5, 12)
        /// gives 0512 and (105, 7) gives 105007.
        /// </summary>
        public string HexFormat(HexCoor hex)
        {
            _builder.Clear();
            string format = hex.X < 100 && hex.Y < 100 ? "{0:d2}{1:d2}" : "{0:d3}{1:d3}";
            _builder.AppendFormat(format, hex.X, hex.Y);
            return _builder.ToString();
        }

        /// <summary>
        /// Names a counter by its sea group when IsGroup holds for its position in the hex, else by
        /// its craft notation, each followed by the unit name.
        /// </summary>
        public string FullGroupName(Counter counter, HexCoor hex)
        {
            BaseItem base_item = counter.Base;
            Craft craft = base_item.Base;

            // Avoid expensive Counters(hex).IndexOf(counter) query for air units
            if (base_item.IsAirUnit())
                return craft.Notation + ' ' + base_item.Name;

            // IsGroup needs the counter's position in the hex list; a counter absent from hex
            // falls through to the notation form.
            int idx = Counters(hex).IndexOf(counter);
            if (idx != -1)
            {
                if (IsGroup(hex, idx))
                {
                    SeaGroup group = _logic.ToSeaGroup(craft.Notation);
                    if (group != null)
                        return group.Name + ' ' + base_item.Name;
                }
            }
            return craft.Notation + ' ' + base_item.Name;
        }

        public void DeleteOrders(SideValue side)
        {
            DeleteMissions(side);
            DeleteOperations(side);
        }

        /// <summary>
        /// Dispatches on the hit's kind; a hit that is neither a counter nor a marker hit formats
        /// as an empty string.
        /// </summary>
        public string FormatHit(Hit hit)
        {
            if (hit.IsCounterHit)
                return FormatHit((CounterHit)hit);
            else if (hit.IsMarkerHit)
                return FormatHit((MarkerHit)hit);
            return "";
        }

        /// <summary>
        /// Targets are stored as an index into the counter list of the shot's destination hex. If
        /// the target is no longer there, the destination is moved to wherever FindCounter locates
        /// it before the index is taken again, so a moving target is written with its current hex.
        /// </summary>
        public bool WriteShot(TextWriter ostr, Shot shot)
        {
            if (shot.Target != null)
            {
                shot.Tidx = Counters(shot.To).IndexOf(shot.Target);
                if (shot.Tidx == -1)
                {
                    shot.To = FindCounter(shot.Target);
                    shot.Tidx = Counters(shot.To).IndexOf(shot.Target);
                }
            }

            return shot.Write(ostr, _loads);
        }

        /// <summary>
        /// Reverses WriteShot: a Tidx other than -1 is resolved back to the counter at that
        /// position in the To hex, so the hex's counter order must match the one at write time. A
        /// Tidx of -1 leaves Target as read, and a null Target makes ResolveShot apply a land shot.
        /// </summary>
        public bool ReadShot(TextReader istr, Shot shot)
        {
            if (!shot.Read(istr, _loads))
                return false;

            if (shot.Tidx != -1)
                shot.Target = Counters(shot.To)[shot.Tidx];
            return true;
        }
        public List<Marker>[] TargetList
        {
            get { return _target_list; }
            set { _target_list = value; }
        }

        /// <summary>
        /// A hex on land puts the ship in port and on the surface; any other hex clears both flags.
        /// </summary>
        public void SetPort(SeaCounter counter, HexCoor hex)
        {
            if (Area(hex).IsLand)
            {
                counter.AddFlag(Counter.XInPort);
                counter.AddFlag(Counter.XOnSurface);
            }
            else
            {
                counter.DelFlag(Counter.XInPort);
                counter.DelFlag(Counter.XOnSurface);
            }
        }
        /// <summary>
        /// Reads one line in the WriteCounterHit layout: counter index, hex, loss, one separator
        /// character and the detail text to end of line. A failed parse of any number or the hex
        /// returns null.
        /// </summary>
        public CounterHit ReadCounterHit(TextReader istr)
        {
            int idx;

            if (!Classic.StreamIO.Read(istr, out idx))
                return null;

            HexCoor where = new HexCoor(-1, -1);

            if (!where.Read(istr))
                return null;

            double loss;

            if (!Classic.StreamIO.Read(istr, out loss))
                return null;

            istr.Read();    // discard ' '

            string detail = istr.ReadLine();

            // An index that does not address a counter in that hex, or a throwing constructor, is
            // swallowed here and also yields null.
            try
            {
                return new CounterHit(Counters(where)[idx],
                                      where,
                                      loss,
                                      detail);
            }
            catch
            {
            }

            return null;
        }
        /// <summary>
        /// Writes the target's position in its hex instead of the counter itself; ReadCounterHit
        /// resolves it against the same hex.
        /// </summary>
        public bool WriteCounterHit(TextWriter ostr, CounterHit hit)
        {
            ostr.Write(Counters(hit.Where).IndexOf(hit.Target));
            ostr.Write(' ');
            hit.Where.Write(ostr);
            ostr.Write(' ');
            ostr.Write(hit.Loss);
            ostr.Write(' ');
            ostr.WriteLine(hit.Detail);
            return true;
        }

        /// <summary>
        /// Reads a line in the WriteMarkerHit layout and, unlike ReadCounterHit, applies the loss
        /// to the marker while reading, so reading a hit replays its damage.
        /// </summary>
        public MarkerHit ReadMarkerHit(TextReader istr)
        {
            int idx;

            if (!Classic.StreamIO.Read(istr, out idx))
                return null;

            double loss;

            if (!Classic.StreamIO.Read(istr, out loss))
                return null;

            istr.Read();    // discard ' '

            string detail = istr.ReadLine();

            // A bad marker index ends in the catch and yields null without applying any loss.
            try
            {
                Marker marker = Markers[idx];
                marker.ApplyHit(loss);
                return new MarkerHit(marker, loss, detail);
            }
            catch
            {
            }

            return null;
        }
        /// <summary>
        /// Markers are identified by their index in Markers, which must keep its order between
        /// write and read.
        /// </summary>
        public bool WriteMarkerHit(TextWriter ostr, MarkerHit hit)
        {
            ostr.Write(Markers.IndexOf(hit.Target));
            ostr.Write(' ');
            ostr.Write(hit.Loss);
            ostr.Write(' ');
            ostr.WriteLine(hit.Detail);
            return true;
        }

        /// <summary>
        /// A ship can act as a tanker only when its group is the replenishment group. If it has
        /// orders, the first one must also be a replenishment operation at no more than the
        /// replenishment speed; a ship with no orders passes on the group test alone.
        /// </summary>
        public bool CanTanker(SeaCounter counter)
        {
            BaseItem base_item = counter.Base;
            Seacraft seacraft = (Seacraft)base_item.Base;

            if (counter.Orders.Count != 0)
            {
                SeaMission order = counter.Orders[0];
                if (order.Speed > _logic.Replenish.Speed)
                    return false;
                if (order.Operations != _logic.ReplenishCode)
                    return false;
            }

            SeaGroup group = _logic.ToSeaGroup(seacraft.Notation);
            return group != null && group.Name == _logic.Replenish.Group;
        }

        /// <summary>
        /// Every flight code except fly-to and patrol counts as special.
        /// </summary>
        public bool SpecialFlight(string code)
        {
            return code != _logic.FlyToCode && code != _logic.PatrolCode;
        }

        /// <summary>
        /// Only attack and land flights are checked against the hex; any other code is allowed.
        /// </summary>
        public bool CanFlight(AirCounter counter, HexCoor hex, string code)
        {
            if (code == _logic.AttackCode)
                return CanAttack(counter, hex);
            else if (code == _logic.LandCode)
                return CanLand(counter, hex);
            return true;
        }

        /// <summary>
        /// Checks the flagship and then the ships that follow it in the hex list up to the next
        /// flagship, which form its group; one ship without fuel fails the whole group. If the
        /// flagship is not in hex, only its own fuel is checked.
        /// </summary>
        public bool HasFuel(SeaCounter flagship, HexCoor hex)
        {
            if (!flagship.HasFuel())
                return false;

            int idx = Counters(hex).IndexOf(flagship);
            if (idx == -1)
                return true;

            for (++idx; idx < Counters(hex).Count; idx++)
            {
                Counter other = Counters(hex)[idx];
                if (other.HasFlag(Counter.XFlagship))
                    break;

                SeaCounter sea_counter = other as SeaCounter;
                if (sea_counter != null && sea_counter.HasFuel() == false)
                    return false;
            }
            return true;
        }
        public List<Macro> Macros
        {
            get { return _macros; }
            set { _macros = value; }
        }

        /// <summary>
        /// An empty flag set always succeeds; otherwise one ship carrying a matching load is
        /// enough.
        /// </summary>
        public bool HasLoad(List<SeaCounter> counters, uint flags)
        {
            if (flags == 0)
                return true;

            foreach (SeaCounter counter in counters)
            {
                if (HasLoad(counter, flags))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// counter.Count is indexed in parallel with the seacraft's Loads, and only slots with a
        /// non-zero count are checked.
        /// </summary>
        public bool HasLoad(SeaCounter counter, uint flags)
        {
            BaseItem base_item = counter.Base;
            Seacraft seacraft = (Seacraft)base_item.Base;
            for (int idx = 0; idx < counter.Count.Length; idx++)
            {
                if (counter.Count[idx] != 0)
                {
                    Carried carried = seacraft.Loads[idx];
                    Load load = carried.Loaded;
                    if (load.HasFlag(flags))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// An air unit can join an operation only while on a surface, not awaiting replacement, of
        /// an aircraft type listed for the operation, carrying a suitable load, and with the target
        /// within half its range.
        /// </summary>
        public bool CanAirOperation(Counter counter, int operation, HexCoor from, HexCoor to)
        {
            BaseItem base_item = counter.Base;
            Craft craft = base_item.Base;

            if (!base_item.IsAirUnit())
                return false;

            if (!counter.HasFlag(Counter.XOnSurface))
                return false;

            if (counter.HasFlag(Counter.AwaitsReplacement))
                return false;

            if (Array.IndexOf(AirOperation.AircraftType[operation], craft.Notation) == -1)
                return false;

            // An anti-ship operation also accepts the land-attack load by adding its bit to the
            // mask passed to HasLoad.
            uint loads = AirOperation.Load[operation];
            if (loads == Load.AntiShip)
                loads |= Load.LandAttack;
            if (!(craft as Aircraft).HasLoad(loads))
                return false;

            // Range is hex distance times HexSize, compared with half the aircraft's range to
            // allow the way out and back: 30 hexes of size 10 give 300, so Range must be at least
            // 600.
            double range = Logic.HexSize * HexCoor.Range(from, to);
            if (range > (craft as Aircraft).Range / 2)
                return false;

            return true;
        }
        /// <summary>
        /// Checks the target hex, not the aircraft: strikes need a marker of a side GoodTarget
        /// accepts, ASW and ASuW need water, CAS needs land, SEAD needs a missile-site marker
        /// GoodTarget accepts, and airlift needs an air-base marker whose side is not under fog of
        /// war. Other operations accept any hex.
        /// </summary>
        public bool CanAirOperation(int operation, HexCoor hex)
        {
            switch ((AirOperationValue)operation)
            {
                case AirOperationValue.Strike:
                    {
                        Marker marker = MarkerAt(hex);
                        if (marker != null)
                            return GoodTarget(SideOf(marker));
                        return false;
                    }

                case AirOperationValue.ASW:
                case AirOperationValue.ASuW:
                    return Area(hex).IsWater;

                case AirOperationValue.CAS:
                    return Area(hex).IsLand;

                case AirOperationValue.SEAD:
                    {
                        Marker marker = MarkerAt(hex, MarkerType.XMissileSiteMarker);
                        if (marker != null)
                            return GoodTarget(SideOf(marker));
                        return false;
                    }
                case AirOperationValue.Airlift:
                    {
                        Marker marker = MarkerAt(hex, MarkerType.XAirBaseMarker);
                        if (marker != null)
                            return !IsFOW(SideOf(marker));
                        return false;
                    }
                default:
                    break;
            }
            return true;
        }

        public List<AirOperation> AirOperations
        {
            get { return _air_operations; }
        }

        /// <summary>
        /// Sums the aircraft this unit, matched by base index, commits to every operation with
        /// exactly this takeoff time.
        /// </summary>
        public int InAirOperation(AirCounter counter, int takeoff)
        {
            BaseItem base_item = counter.Base;
            int in_operation = 0;
            foreach (AirOperation operation in _air_operations)
            {
                if (operation.Takeoff != takeoff)
                    continue;
                foreach (Package package in operation.Packages)
                {
                    if (package.Index != base_item.Index)
                        continue;

                    in_operation += package.Number;
                }
            }
            return in_operation;
        }

        /// <summary>
        /// True when at least one operation belongs to a side not under fog of war and is not under
        /// other control.
        /// </summary>
        public bool HasVisibleOperations()
        {
            foreach (AirOperation operation in AirOperations)
            {
                if (!IsFOW(operation.Side) && !OtherControl(operation))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks only at the first package and the unit found for it at the operation's origin hex;
        /// the operation needs at least one package.
        /// </summary>
        public bool OtherControl(AirOperation operation)
        {
            HexCoor hex = operation.From;
            Package package = operation.Packages[0];

            Counter counter = FoundUnits(package.Index, hex);
            return counter.HasFlag(Counter.XOtherControl);
        }

        /// <summary>
        /// Removes only the first operation SameAs matches; later matches stay.
        /// </summary>
        public void Delete(AirOperation operation)
        {
            for (int idx = 0; idx < _air_operations.Count; idx++)
            {
                AirOperation other = _air_operations[idx];
                if (!other.SameAs(operation))
                    continue;
                _air_operations.RemoveAt(idx);
                break;
            }
        }

        public int MajorDefeat
        {
            get { return _major_defeat; }
            set { _major_defeat = value; }
        }
        public int MinorDefeat
        {
            get { return _minor_defeat; }
            set { _minor_defeat = value; }
        }
        public int MinorVictory
        {
            get { return _minor_victory; }
            set { _minor_victory = value; }
        }
        public int MajorVictory
        {
            get { return _major_victory; }
            set { _major_victory = value; }
        }
        /// <summary>
        /// Accumulated loss points per side, indexed by the side's integer value and raised by
        /// ApplyPointLoss.
        /// </summary>
        public double Losses(SideValue side)
        {
            return _losses[(int)side];
        }
        public double ObjectivePoints(SideValue side)
        {
            double points = 0;
            foreach (Objective objective_item in _objectives)
            {
                if (objective_item.Side != side)
                    continue;
                points += ObjectivePoints(objective_item);
            }
            return points;
        }
        /// <summary>
        /// Sums per-hex points over every hex within Radius of the center. MakeBox gives the
        /// bounding box and the range test trims its corners to the hex circle; a radius of 0
        /// scores only the center.
        /// </summary>
        public double ObjectivePoints(Objective objective)
        {
            double points = 0;
            HexCoor hex = objective.Center;
            int rad = objective.Radius;
            int min_x;
            int max_x;
            int min_y;
            int max_y;

            MakeBox(hex, rad, out min_x, out max_x, out min_y, out max_y);
            for (int x = min_x; x <= max_x; x++)
            {
                for (int y = min_y; y <= max_y; y++)
                {
                    // _thex is one reused coordinate, set afresh for each hex of the box.
                    _thex.Set(x, y);
                    if (HexCoor.Range(_thex, hex) > rad)
                        continue;

                    points += ObjectivePoints(objective, _thex);
                }
            }
            return points;
        }
        /// <summary>
        /// Positive values favour side A: its objectives and side B's losses add, the reverse
        /// subtract. With A losses 20, B losses 50, A objectives 10 and B objectives 5 the result
        /// is 50 - 20 + 10 - 5 = 35.
        /// </summary>
        public double VictoryPoints()
        {
            return Losses(SideValue.XSideB) - Losses(SideValue.XSideA) + 
                    ObjectivePoints(SideValue.XSideA) - ObjectivePoints(SideValue.XSideB);
        }
        /// <summary>
        /// Scales a fractional loss by the point value _logic gives the craft's id and capability.
        /// </summary>
        public double VPoints(Counter counter, double loss)
        {
            BaseItem base_item = counter.Base;

            Craft craft = base_item.Base;
            return loss * _logic.VPoints(craft.Id, craft.Capability);
        }
        public void ApplyPointLoss(Counter counter, double loss)
        {
            SideValue side = SideOf(counter);
            _losses[(int)side] += VPoints(counter, loss);
        }
        public List<Objective> Objectives
        {
            get { return _objectives; }
            set { _objectives = value; }
        }
        /// <summary>
        /// Matches on the exact center hex; a hex elsewhere inside an objective's radius returns
        /// null.
        /// </summary>
        public Objective ObjectiveAt(HexCoor hex)
        {
            foreach (Objective objective in _objectives)
            {
                if (hex.Equals(objective.Center))
                    return objective;
            }
            return null;
        }
        /// <summary>
        /// True if any objective carries the early-termination flag, whatever its points.
        /// </summary>
        public bool HasEarlyTermination()
        {
            foreach (Objective item in _objectives)
            {
                if (item.HasFlag(Objective.EarlyTermination))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Only at the beginning of a turn can this be true, once any objective flagged for early
        /// termination scores non-zero points.
        /// </summary>
        public bool IsEarlyTermination()
        {
            if (BeginningOfTurn())
            {
                foreach (Objective item in _objectives)
                {
                    if (!item.HasFlag(Objective.EarlyTermination))
                        continue;
                    if (ObjectivePoints(item) != 0)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// One time step: all sea groups move, then all flights, then air operations are fixed up.
        /// On an air-interval boundary the per-side air target list is rebuilt before ships fire
        /// anti-air missiles, since those launches read it. Detection and encounters run last, on
        /// the updated positions.
        /// </summary>
        private void AdvanceUnits(List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
        {
            AdvanceUnits(true, changed_hex, hits, shots);
            AdvanceUnits(false, changed_hex, hits, shots);

            FixUpAirOperations();

            int total = CurrentTime.Total();
            if (total % _logic.AirInterval == 0)
            {
                BuildAirTargetList();
                AdvanceSeaShots(changed_hex, shots);
            }

            DetectAndEncounter(changed_hex, hits);
        }

        /// <summary>
        /// A shot stays in flight while elapsed hours times missile speed is below the
        /// launch-to-aim distance: 4 hexes of size 10 give 40, and at speed 600 after 120 seconds
        /// it has covered 20, so it waits. A resolved shot is removed at idx, which is therefore
        /// not advanced.
        /// </summary>
        private void AdvanceShots(List<HexCoor> changed_hex, List<Hit> hits)
        {
            int total = CurrentTime.Total();
            int idx = 0;
            while (idx < Shots.Count)
            {
                Shot shot = Shots[idx];
                double range = HexCoor.Range(shot.From, shot.To) * _logic.HexSize;
                double duration = (total - shot.Started) / 3600.0;

                if (duration * shot.Missile.Speed < range)
                    ++idx;
                else
                    ResolveShot(idx, changed_hex, hits);
            }
        }

        /// <summary>
        /// A shot with a target is applied as an air or sea hit by the target's kind; one with no
        /// target hits land. The shot is removed afterwards in every case.
        /// </summary>
        private void ResolveShot(int idx, List<HexCoor> changed_hex, List<Hit> hits)
        {
            Shot shot = Shots[idx];
            if (shot.Target != null)
            {
                BaseItem base_item = shot.Target.Base;
                if (base_item.IsAirUnit())
                    ApplyAirShot(shot, changed_hex, hits);
                else if (base_item.IsSeaUnit())
                    ApplySeaShot(shot, changed_hex, hits);
            }
            else
                ApplyLandShot(shot, hits);
            Shots.RemoveAt(idx);
        }

        /// <summary>
        /// Missile sites fire only on air-interval boundaries, and only while they have rounds, are
        /// not retired and have no missile of theirs still in flight.
        /// </summary>
        private void AdvanceSAM(List<Shot> shots)
        {
            int total = CurrentTime.Total();
            if (total % _logic.AirInterval != 0)
                return;

            foreach (Marker marker_item in Markers)
            {
                if (marker_item.Type != MarkerType.XMissileSiteMarker)
                    continue;

                MissileSite missile_site = marker_item as MissileSite;
                if (missile_site.Number <= 0)
                    continue;

                if (marker_item.HasFlag(Marker.Retired))
                    continue;

                if (HasShot(missile_site))
                    continue;

                AdvanceSAM(missile_site, shots);
            }
        }

        private bool HasShot(MissileSite missile_site)
        {
            return HasShot(missile_site.Missile, missile_site.Coor);
        }
        /// <summary>
        /// A missile counts as in flight from hex when any shot uses the same Load and starts
        /// there; this keeps each launcher and load to one shot at a time.
        /// </summary>
        private bool HasShot(Load missile, HexCoor hex)
        {
            foreach (Shot shot in Shots)
            {
                if (shot.Missile == missile && shot.From.Equals(hex))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The round count goes through a local because a property cannot be passed by ref; the
        /// count left after firing is written back.
        /// </summary>
        private void AdvanceSAM(MissileSite missile_site, List<Shot> shots)
        {
            SideValue side = OrderOfBattle.Setting.SideOf[missile_site.Force];
            int number = missile_site.Number;
            AdvanceSAM(missile_site.Missile, missile_site.Coor, ref number, side, shots);
            missile_site.Number = number;
        }
        /// <summary>
        /// Picks the nearest enemy air target among the hexes listed for this side and launches one
        /// missile at where that target is predicted to be. The round count is capped by max_number
        /// and subtracted from it. The shot joins both the scenario's Shots and the caller's shots
        /// list; false means no target was in range.
        /// </summary>
        private bool AdvanceSAM(Load missile, HexCoor hex, ref int max_number, SideValue side, List<Shot> shots)
        {
            AirCounter target = null;
            int min_range = int.MaxValue;
            HexCoor target_to = new HexCoor(-1, -1);

            foreach (HexCoor to in _air_targets[(int)side])
            {
                AdvanceSAM(missile, hex, side, to, ref target, ref min_range, ref target_to);
            }
            if (target != null)
            {
                int number = 1;
                if (number > max_number)
                    number = max_number;
                max_number -= number;

                HexCoor pos = new HexCoor(hex);
                int total = CurrentTime.Total();
                Shot shot = new Shot(number, missile, pos, target_to, total, target);

                Shots.Add(shot);
                shots.Add(shot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// An air counter is a target only while airborne and detected, with Detection non-zero;
        /// the embarked and on-surface flags are tested as one combined mask.
        /// </summary>
        private bool IsValidAirTarget(Counter counter)
        {
            return counter is AirCounter &&
                   !counter.HasFlag(Counter.Embarked | Counter.XOnSurface) &&
                    counter.Detection != 0;
        }

        /// <summary>
        /// Rebuilds, for each of the two sides, the hexes holding air units it can target. A
        /// counter's side is flipped with ^1, so a side-0 aircraft lands in list 1; this relies on
        /// sides numbered 0 and 1. found keeps each hex to one entry per list, however many targets
        /// it holds.
        /// </summary>
        private void BuildAirTargetList()
        {
            _air_targets[0] = new List<HexCoor>();
            _air_targets[1] = new List<HexCoor>();

            bool[] found = new bool[2];
            HexCoor where = new HexCoor(-1, -1);
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    where.Set(x, y);
                    
                    found[0] = found[1] = false;
                    foreach (Counter counter in Counters(where))
                    {
                        int s = (int)SideOf(counter) ^ 1;
                        if (IsValidAirTarget(counter) && !found[s])
                        {
                            _air_targets[s].Add(new HexCoor(where));
                            found[s] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates the best target so far if to is within the missile's reach in hexes and strictly
        /// closer than min_range, so ties keep the earlier hex. The first valid enemy air counter
        /// in to is taken and its position predicted at arrival: 3 hexes of size 10 at speed 1800
        /// arrive 3600*30/1800 = 60 seconds later.
        /// </summary>
        private void AdvanceSAM(Load missile, HexCoor hex, SideValue side, HexCoor to, ref AirCounter target, ref int min_range, ref HexCoor target_to)
        {
            int range = HexCoor.Range(hex, to);
            // Reach in whole hexes, truncated: a missile range of 25 with HexSize 10 reaches 2
            // hexes.
            int max_range = (int)(missile.Range / _logic.HexSize);
            if (range > max_range || range >= min_range)
                return;

            int ft = CurrentTime.Total() + (int)(3600.0 * range * _logic.HexSize / missile.Speed);
            foreach (Counter counter in Counters(to))
            {
                if (IsValidAirTarget(counter) && SideOf(counter) != side)
                {
                    HexCoor ct_to = FutureHex((AirCounter)counter, to, ft);
                    target = (AirCounter)counter;
                    min_range = range;
                    target_to.Set(ct_to);
                    break;
                }
            }
        }
        /// <summary>
        /// Scans every hex; each call gets a fresh HexCoor because _ahex is reused and the callee
        /// may store hex in changed_hex.
        /// </summary>
        private void AdvanceUnits(bool is_sea, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
        {
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    _ahex.Set(x, y);
                    AdvanceUnits(new HexCoor(_ahex), is_sea, changed_hex, hits, shots);
                }
            }
        }

        private void AdvanceSeaShots(List<HexCoor> changed_hex, List<Shot> shots)
        {
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    _ahex.Set(x, y);
                    AdvanceSeaShots(new HexCoor(_ahex), changed_hex, shots);
                }
            }
        }

        /// <summary>
        /// Each flagship in the hex gives its group one chance to fire.
        /// </summary>
        private void AdvanceSeaShots(HexCoor hex, List<HexCoor> changed_hex, List<Shot> shots)
        {
            for (int idx = 0; idx < Counters(hex).Count; idx++)
            {
                Counter counter = Counters(hex)[idx];
                if (counter is SeaCounter && counter.HasFlag(Counter.XFlagship))
                    AdvanceSeaShots(hex, idx, changed_hex, shots);
            }
        }

        /// <summary>
        /// idx advances only when the counter at it did not move; a true result is taken as the
        /// counter having left the list, so the same index is read again.
        /// </summary>
        private void AdvanceUnits(HexCoor hex, bool is_sea, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
        {
            int idx = 0;
            while (idx < Counters(hex).Count)
            {
                if (!AdvanceUnits(hex, idx, is_sea, changed_hex, hits, shots))
                    ++idx;
            }
        }
        /// <summary>
        /// The sea pass moves groups through their flagship on sea-interval boundaries, the air
        /// pass moves flights on air-interval boundaries; any other counter, or an off-interval
        /// time, is left in place.
        /// </summary>
        private bool AdvanceUnits(HexCoor hex, int idx, bool is_sea, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
        {
            Counter counter = Counters(hex)[idx];
            BaseItem base_item = counter.Base;
            int total = CurrentTime.Total();

            int delta = _logic.SeaInterval;
            if(is_sea && base_item.IsSeaUnit() && counter.HasFlag(Counter.XFlagship) && total % delta == 0)
                return AdvanceSeaUnits(hex, idx, changed_hex, hits, shots);

            delta = _logic.AirInterval;
            if (!is_sea && base_item.IsAirUnit() && counter.HasFlag(Counter.XIsFlight) && total % delta == 0)
                return AdvanceAirUnits(hex, idx, changed_hex, hits);

            return false;
        }
        /// <summary>
        /// Tries the flagship first and then its members up to the next flagship; the group fires
        /// at most one missile per call and its hex is recorded as changed when it does.
        /// </summary>
        private void AdvanceSeaShots(HexCoor hex, int idx, List<HexCoor> changed_hex, List<Shot> shots)
        {
            if (AdvanceSeaShots(hex, idx, shots))
            {
                changed_hex.Add(hex);
                return;
            }

            while (++idx < Counters(hex).Count)
            {
                Counter other = Counters(hex)[idx];
                if (other.HasFlag(Counter.XFlagship))
                    return;

                SeaCounter sea_counter = other as SeaCounter;
                if (sea_counter != null && AdvanceSeaShots(hex, idx, shots))
                {
                    changed_hex.Add(hex);
                    return;
                }
            }
        }

        /// <summary>
        /// Tries each load slot in order and fires from the first non-empty anti-air slot with no
        /// shot of that missile already in flight from hex; the decremented count is stored back in
        /// that slot.
        /// </summary>
        private bool AdvanceSeaShots(HexCoor hex, int idx, List<Shot> shots)
        {
            SeaCounter counter = (SeaCounter)Counters(hex)[idx];
            BaseItem base_item = counter.Base;
            Seacraft seacraft = (Seacraft)base_item.Base;

            SideValue side = OrderOfBattle.Setting.SideOf[base_item.Force];

            for (int type = 0; type < counter.Count.Length; type++)
            {
                int number = counter.Count[type];
                if (number == 0)
                    continue;
                Carried carried = seacraft.Loads[type];
                Load missile = carried.Loaded;
                if (HasShot(missile, hex))
                    continue;
                if (!missile.HasFlag(Load.AntiAir))
                    continue;
                if (!AdvanceSAM(missile, hex, ref number, side, shots))
                    continue;
                counter.Count[type] = number;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a flight whose current leg, Orders[0], still holds missions is advanced.
        /// </summary>
        private bool AdvanceAirUnits(HexCoor hex, int idx, List<HexCoor> changed_hex, List<Hit> hits)
        {
            AirCounter counter = (AirCounter)Counters(hex)[idx];
            if (counter.Orders.Count != 0)
            {
                List<AirMission> leg = counter.Orders[0];
                if (leg.Count != 0)
                {
                    return AdvanceAirUnit(counter, hex, idx, changed_hex, hits);
                }
            }
            return false;
        }

        /// <summary>
        /// When the current mission follows a moving target that is gone or no longer
        /// interceptable, the target is searched for nearby; an intercept that finds nothing
        /// resumes through MakeResume.
        /// </summary>
        private void FixUpMovingTarget(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
        {
            AirMission order = counter.Orders[0][0];
            if (IsDynamicOrder(order) && MissingTarget(order))
            {
                if (FindTarget(counter, hex))
                    changed_hex.Add(new HexCoor(hex));
                else if (order.Flight == _logic.InterceptCode)
                    MakeResume(counter, hex, changed_hex);
            }
        }

        /// <summary>
        /// Returns true whenever the station was missing, whether or not FindStation relocated it;
        /// both the unit's hex and the new center are marked changed when it did.
        /// </summary>
        private bool FixUpMovingStation(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
        {
            AirMission order = counter.Orders[0][0];
            if (IsStationKeeping(order) && MissingStation(order))
            {
                HexCoor center;
                if (FindStation(counter, hex, out center))
                {
                    changed_hex.Add(new HexCoor(hex));
                    changed_hex.Add(new HexCoor(center));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Missing means absent from the mission's To hex, or present there but no longer
        /// interceptable.
        /// </summary>
        private bool MissingTarget(AirMission order)
        {
            foreach (Counter counter in Counters(order.To))
            {
                if (counter == order.Target)
                    return !Counter.CanIntercept(counter);
            }
            return true;
        }
        /// <summary>
        /// Searches the square box of XIntRange around hex, with no range trim, for the mission's
        /// target. The first hex holding it decides: a target that can't be intercepted fails at
        /// once, otherwise its index and hex are recorded and an intercept mission is replaced by a
        /// new one aimed at that hex. Tidx stays -1 when the target is not found.
        /// </summary>
        private bool FindTarget(AirCounter counter, HexCoor hex)
        {
            AirMission order = counter.Orders[0][0];
            order.Tidx = -1;

            // Search a box around the original position
            int min_x;
            int max_x;
            int min_y;
            int max_y;

            MakeBox(hex, XIntRange, out min_x, out max_x, out min_y, out max_y);

            HexCoor pos = new HexCoor(-1, -1);
            for (int x = min_x; x <= max_x; x++)
            {
                for (int y = min_y; y <= max_y; y++)
                {
                    pos.Set(x, y);
                    int tidx = Counters(pos).IndexOf(order.Target);
                    if (tidx != -1)
                    {
                        Counter tgt = Counters(pos)[tidx];
                        if (!Counter.CanIntercept(tgt))
                            return false;
                        order.Tidx = tidx;
                        order.Thex = new HexCoor(pos);
                        if (order.Flight == _logic.InterceptCode)
                        {
                            AirMission new_order = MakeNewOrder(counter, order, hex, pos);

                            // Replaces the current mission in place so the rest of the leg keeps
                            // its order.
                            counter.Orders[0].RemoveAt(0);
                            counter.Orders[0].Insert(0, new_order);
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Station keeping looks for the target in the recorded Thex, not To, and any presence
        /// there counts, with no intercept test.
        /// </summary>
        private bool MissingStation(AirMission order)
        {
            foreach (Counter counter in Counters(order.Thex))
            {
                if (counter == order.Target)
                    return false;
            }
            return true;
        }
    }
}
