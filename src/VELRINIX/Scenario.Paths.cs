/*
 * Carries out naval and air orders on the hex map: charging fuel, moving sea groups, trimming
 * orders, firing land-attack shots, checking macros and paths, finding hex paths, resolving ship
 * damage, and finding where air operations meet. Each hex keeps an ordered counter list in which a
 * counter flagged XFlagship leads the counters after it, up to the next flagship. Most group walks
 * here start at a flagship index and stop at the next flagship. Pathfinding shares the _from, _to,
 * _counter, _tree, _xhex, _pick and _searched fields, so InitPath must run first and searches
 * cannot overlap. Path checks go through the _logic rule engine: Restart, Assert facts, then read
 * results with Reason.
 */
using System;
using System.Collections.Generic;

namespace VELRINIX
{
    public partial class Scenario : Chart
    {
        /// <summary>
        /// Upper bound on loop steps in BuildSlowTree; each slow retry also counts against it.
        /// </summary>
        private const  int         max_search = 500;
        /// <summary>
        /// Most NextSlowHex retries allowed after one fast step finds no neighbour.
        /// </summary>
        private const  int         max_delta  = 50;

        /// <summary>
        /// Charges fuel for a flagship and its group, all at the flagship's first order speed.
        /// Throws if the flagship has no orders.
        /// </summary>
        private void PayFuel (int idx, HexCoor hex)
        {
            // The post-increment keeps the flagship at the original index and starts the group
            // walk on the next counter.
            SeaCounter counter = (SeaCounter)Counters (hex) [idx++];
            SeaMission order   = counter.Orders [0];

            PayFuel (counter, order);

            // Counters that are not sea units, such as air counters, are skipped without ending
            // the walk.
            while (idx < Counters (hex).Count)
            {
                Counter  aux  = Counters (hex) [idx++];
                BaseItem b    = aux.Base;

                if (aux.HasFlag (Counter.XFlagship))
                {
                    return;
                }
                if (b.IsSeaUnit ())
                {
                    PayFuel ((SeaCounter)aux, order);
                }
            }
        }

        /// <summary>
        /// Adds the _logic fuel cost for this craft type at the given speed, then clamps to
        /// capacity. Example: MaxFuel 100, FuelUsed 95, cost 10 gives 105, which is stored as 100.
        /// </summary>
        private void PayFuel (SeaCounter counter, SeaMission order)
        {
            BaseItem item    = counter.Base;
            Seacraft seacraft = (Seacraft)item.Base;

            counter.FuelUsed += _logic.FuelUsed (seacraft.Notation, order.Speed);

            if (counter.FuelUsed > seacraft.MaxFuel)
            {
                counter.FuelUsed = seacraft.MaxFuel;
            }
        }

        /// <summary>
        /// Moves the flagship at idx and the movable counters of its group from hex to to, and
        /// records both hexes as changed. Fuel is paid before HasFuel is checked, so the check sees
        /// this step's usage.
        /// </summary>
        private void MoveSeaUnits
            (
            int               idx, 
            HexCoor           hex, 
            HexCoor           to,
            List<HexCoor>     changed_hex
            )
        {
            SeaCounter counter = (SeaCounter)Counters (hex) [idx];

            PayFuel (idx, hex);

            if (!HasFuel (counter, hex))
            {
                // When out of fuel, the orders are cut so that `to` becomes the end of the voyage.
                TruncateOrders (idx, hex, to);
            }

            // Runs before the move, so the hex recorded for a finished order is the one being
            // left.
            TrimOrders (counter, hex, changed_hex);

            // The flagship is appended to the destination list first, so the followers appended
            // after it stay in its group there.
            Counters (hex) .RemoveAt (idx);
            Counters (to)  .Add      (counter);
            SetPort (counter, to);

            // idx is not advanced after a removal, because the next counter shifts into the same
            // slot.
            while (idx < Counters (hex).Count)
            {
                Counter  aux  = Counters (hex) [idx];
                BaseItem b    = aux.Base;

                // Counters that cannot move are stepped over and stay behind in the old hex.
                if (!aux.CanMove ())
                {
                    ++idx;
                    continue;
                }
                if (aux.HasFlag (Counter.XFlagship))
                {
                    break;
                }

                Counters (hex) .RemoveAt (idx);
                Counters (to)  .Add      (aux);

                // Only sea units get a port update; other followers are just moved.
                if (b.IsSeaUnit ())
                {
                    SetPort ((SeaCounter)aux, to);
                }
            }

            // Copies are added, so later changes to the caller's coordinate objects do not alter
            // the list. A hex may appear twice if TrimOrders already added it.
            changed_hex.Add (new HexCoor (hex));
            changed_hex.Add (new HexCoor (to));
        }

        /// <summary>
        /// Keeps the first order's path only up to and including `to`, and drops every queued order
        /// after the first. Example: path [A,B,C,D] with to = B stops at i = 1, the increment makes
        /// it 2, and C and D are removed.
        /// </summary>
        private void TruncateOrders (int idx, HexCoor hex, HexCoor to)
        {
            SeaCounter counter = (SeaCounter)Counters (hex) [idx];

            if (counter.Orders.Count == 0)
            {
                return;
            }

            SeaMission order = counter.Orders[0];
            int i;

            // If `to` is not on the path, i ends at Count and then Count + 1, so the path is left
            // whole. The later orders are still dropped.
            for (i = 0; i < order.Path.Count; ++i)
            {
                HexCoor target = order.Path [i];

                if (target.Equals (to))
                {
                    break;
                }
            }

            ++i;
            while (i < order.Path.Count)
            {
                order.Path.RemoveAt (i);
            }

            while (counter.Orders.Count > 1)
            {
                counter.Orders.RemoveAt (1);
            }
        }

        private void TrimOrders (SeaCounter flagship, HexCoor hex, List<HexCoor> changed_hex)
        {
            if (flagship.Orders.Count == 0)
            {
                return;
            }

            SeaMission order = flagship.Orders [0];
            // The order is due at its start time plus its duration, both as totals from
            // Time.Total.
            long due = flagship.Starting.Total () + OrderDuration (flagship, order);

            // A finished order is removed and the next order's clock restarts at the current time.
            // At most one order is retired per call.
            if (due <= CurrentTime.Total ())
            {
                flagship.Orders.RemoveAt (0);
                flagship.Starting = new Time (CurrentTime);
                changed_hex.Add (new HexCoor (hex));
            }
        }

        /// <summary>
        /// Tries a land-attack shot for the group led by the counter at idx. It returns false if
        /// the flagship has no orders, its first order is not the land-attack operation, or no
        /// target is found.
        /// </summary>
        private bool CheckLandAttack (int idx, HexCoor hex, List<Shot> shots)
        {
            SeaCounter counter = (SeaCounter)Counters (hex) [idx];

            if (counter.Orders.Count == 0)
            {
                return false;
            }

            SeaMission order   = counter.Orders [0];

            if (order.Operations != _logic.LandAttackCode)
            {
                return false;
            }

            SideValue side = SideOf (counter);
            HexCoor   to   = GetLandTarget (side);

            if (to == null)
            {
                return false;
            }
            return CheckLandAttack (idx, hex, to, shots);
        }

        /// <summary>
        /// Each unit fires at most one round, and all units are held to the first load that fires
        /// through the shared ref. num counts the firing units. Example: flagship fires load L, one
        /// escort carries L and one does not, so num is 2.
        /// </summary>
        private bool CheckLandAttack (int idx, HexCoor hex, HexCoor to, List<Shot> shots)
        {
            // Hex range times hex size gives a distance on the same scale as Load.Range.
            double range = HexCoor.Range (hex, to) * _logic.HexSize;
            Load   load  = null;
            int    num   = 0;

            // The flagship is tried first; idx++ moves the walk to its first follower.
            if (CheckLandAttack (idx++, hex, range, ref load))
            {
                ++num;
            }
            while (idx < Counters (hex).Count)
            {
                Counter  aux  = Counters (hex) [idx];
                BaseItem b    = aux.Base;

                if (aux.HasFlag (Counter.XFlagship))
                {
                    break;
                }
                if (b.IsSeaUnit ())
                {
                    if (CheckLandAttack (idx, hex, range, ref load))
                    {
                        ++num;
                    }
                }
                ++idx;
            }

            if ((num != 0) && (load != null))
            {
                // One shot is built for the whole group. It is added to the scenario list and also
                // returned through the caller's list.
                Shot shot = new Shot (num, load, new HexCoor(hex), new HexCoor(to), CurrentTime.Total());
                Shots.Add (shot);
                shots.Add (shot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first slot with rounds left whose load can land-attack, reaches `range`, and
        /// matches any load already chosen. Counts and seacraft.Loads are read with the same index
        /// i.
        /// </summary>
        private bool CheckLandAttack (int idx, HexCoor hex, double range, ref Load load)
        {
            SeaCounter counter   = (SeaCounter)Counters (hex) [idx];
            BaseItem   item      = counter.Base;
            Seacraft   seacraft  = (Seacraft)item.Base;

            for (int i = 0; i < counter.Count.Length; ++i)
            {
                Load  l = seacraft.Loads [i].Loaded;

                if (counter.Count[i] <= 0)
                {
                    continue;
                }
                if (!l.HasFlag (Load.LandAttack))
                {
                    continue;
                }
                if (l.Range < range)
                {
                    continue;
                }
                if ((load != null) && (l != load))
                {
                    continue;
                }
                // Gun loads are not used up; any other load spends one unit from its slot.
                if (l.Type != LoadValue.XGun)
                {
                    counter.Count [i] -= 1;
                }
                load = l;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the first valid marker on this side's target list, and falls back to a randomly
        /// chosen enemy marker. Returns null when neither finds one.
        /// </summary>
        private HexCoor GetLandTarget (SideValue side)
        {
            HexCoor target = GetTargetList (side);

            if (target != null)
            {
                return target;
            }
            return GetRandomTarget (side);
        }

        private HexCoor GetTargetList (SideValue side)
        {
            foreach (Marker mark in TargetList [(int)side])
            {
                if (mark.IsValid ())
                {
                    return mark.Coor;
                }
            }
            return null;
        }

        /// <summary>
        /// Every valid marker not on `side` is offered to sel.Select, and each accepted one
        /// replaces the previous choice. The last accepted marker wins, and null is returned if
        /// none is accepted.
        /// </summary>
        private HexCoor GetRandomTarget (SideValue side)
        {
            Classic.Selection sel  = new Classic.Selection ();
            HexCoor           to   = null;

            foreach (Marker mark in Markers)
            {
                if (!mark.IsValid ())
                {
                    continue;
                }
                if (SideOf (mark) == side)
                {
                    continue;
                }
                if (sel.Select ())
                {
                    to = mark.Coor;
                }
            }
            return to;
        }

        /// <summary>
        /// Asserts one Seacraft fact for every pair of selected unit and path step. Example: 2
        /// units and 3 hexes give 6 facts.
        /// </summary>
        private void PathAssert (List<SeaCounter> selected, List<HexCoor> path)
        {
            for (int i = 0; i < selected.Count; ++i)
            {
                for (int j = 0; j < path.Count; ++j)
                {
                    _mbuilder.Clear ();
                    _mbuilder.AppendFormat ("(Seacraft {0} {1})", i, j);
                    _logic.Assert (_mbuilder.ToString ());
                }
            }
        }

        /// <summary>
        /// Describes each path step to the rule engine by its index: depth and clutter for water,
        /// terrain and elevation for land. A land hex with a port marker also gets a Port fact. A
        /// hex that is neither water nor land adds nothing.
        /// </summary>
        private void HexAssert (List<HexCoor> path)
        {
            for (int i = 0; i < path.Count; ++i)
            {
                HexCoor hex  = path [i];
                Hex     hexx = Area (hex);

                if (hexx.IsWater)
                {
                    SeaHex sea = (SeaHex)hexx;
                    _mbuilder.Clear ();
                    _mbuilder.AppendFormat ("(Sea {0} {1} {2})", i, sea.Depth, sea.Clutter);
                    _logic.Assert (_mbuilder.ToString ());
                }
                else if (hexx.IsLand)
                {
                    LandHex land = (LandHex)hexx;
                    _mbuilder.Clear ();
                    _mbuilder.AppendFormat ("(Land {0} {1} {2})", i, land.Terrain, land.Elevation);
                    _logic.Assert (_mbuilder.ToString ());

                    if (MarkerAt (hex, MarkerType.XPortMarker) != null)
                    {
                        _mbuilder.Clear ();
                        _mbuilder.AppendFormat ("(Port {0})", i);
                        _logic.Assert (_mbuilder.ToString ());
                    }
                }
            }
        }

        /// <summary>
        /// Group facts use the index into `selected`. Units with no sea group are skipped, so the
        /// indices keep matching those the error facts refer back to.
        /// </summary>
        private void CounterAssert (List<SeaCounter> selected)
        {
            for (int i = 0; i < selected.Count; ++i)
            {
                Counter  counter = selected [i];
                BaseItem item    = counter.Base;
                Craft    craft   = item.Base;
                SeaGroup group   = _logic.ToSeaGroup (craft.Notation);

                if (group == null)
                {
                    continue;
                }
                _mbuilder.Clear ();
                _mbuilder.AppendFormat ("(Group {0} \"{1}\")", i, group.Name);
                _logic.Assert (_mbuilder.ToString ());
            }
        }

        /// <summary>
        /// Reads a two-part result fact: a numeric index into `selected` and a message. Formats
        /// them as craft notation, unit name and message.
        /// </summary>
        private string PathError (Reason.Fact fact, List<SeaCounter> selected)
        {
            int    idx       = (int)fact [0].NumericValue ();
            string msg       = fact [1].StringValue ();
            Counter  counter = selected [idx];
            BaseItem item    = counter.Base;
            Craft    craft   = item.Base;

            _mbuilder.Clear ();
            _mbuilder.AppendFormat ("{0} {1}: {2}", craft.Notation, item.Name, msg);
            return _mbuilder.ToString ();
        }

        /// <summary>
        /// Returns the error messages joined by newlines, or an empty string when the engine
        /// reports none. Facts are asserted after Restart, so nothing from an earlier check carries
        /// over.
        /// </summary>
        public string IsValidPath (List<SeaCounter> selected, List<HexCoor> path)
        {
            string res = "";

            _logic.Restart ();
            _logic.Assert ("(Rule Movement)");
            PathAssert (selected, path);
            HexAssert (path);
            CounterAssert (selected);

            Reason.Fact fact = _logic.Reason ();

            // Reading stops at the first null fact or the first fact that does not have exactly
            // two parts.
            while ((fact != null) && (fact.Length () == 2))
            {
                if (res != "")
                {
                    res += "\n";
                }
                res += PathError (fact, selected);
                fact = _logic.Reason ();
            }

            return res;
        }

        /// <summary>
        /// FastPath returns 0 only when it reached the target. Any other value means the greedy
        /// search got stuck, so the slower widening search is run, and it clears the path first.
        /// </summary>
        private List<HexCoor> MinPath (SeaCounter counter, HexCoor hex, HexCoor to)
        {
            List<HexCoor> path = new List<HexCoor>();

            if (FastPath (hex, to, counter, path) != 0)
            {
                SlowPath (hex, to, counter, path);
            }
            return path;
        }

        /// <summary>
        /// Appends a copy of the macro's first sea order. Its path starts where the last queued
        /// order ends, so consecutive commands chain.
        /// </summary>
        private void SeaCommand (SeaCounter counter, HexCoor hex, HexCoor to, Macro macro)
        {
            SeaMission order = (SeaMission)macro.Orders [0];
            SeaMission newer = new SeaMission (order);
            HexCoor    last  = FinalHex (counter, hex);

            // If the unit already ends at the target, the order is a single-hex stay in place.
            if (last.Equals (to))
            {
                newer.Path = new List<HexCoor>() { last };
            }
            else
            {
                newer.Path = MinPath (counter, last, to);
            }
            counter.Orders.Add (newer);
        }

        /// <summary>
        /// Returns a copy of the last hex of the last queued order, or the given hex if nothing is
        /// queued. Expects the last order's path to be non-empty.
        /// </summary>
        private HexCoor FinalHex (SeaCounter counter, HexCoor hex)
        {
            int idx = counter.Orders.Count;

            if (idx == 0)
            {
                return hex;
            }

            SeaMission  last = counter.Orders [--idx];
            int         num  = last.Path.Count;

            return new HexCoor (last.Path[--num]);
        }

        /// <summary>
        /// Rotates the template leg's From-to-To displacement by `angle`, adds it to hex's map
        /// position, and converts back to grid coordinates.
        /// </summary>
        private HexCoor OrderTo (AirMission order, HexCoor hex, double angle)
        {
            double xto   = HexCoor.Xcoor (order.To)   - HexCoor.Xcoor (order.From);
            double yto   = HexCoor.Ycoor (order.To)   - HexCoor.Ycoor (order.From);
            double xhex  = HexCoor.Xcoor (hex);
            double yhex  = HexCoor.Ycoor (hex);

            xhex += (xto * Math.Cos (angle)) - (yto * Math.Sin (angle));
            yhex += (xto * Math.Sin (angle)) + (yto * Math.Cos (angle));

            // X is divided by SIN_60 before it is rounded to a column.
            xhex /= Direction.SIN_60;

            int x = (int)(xhex + 0.5);

            // Odd columns are offset half a row, so yhex is shifted before rounding. Example: x =
            // 3 and yhex 4.2 give 3.7, which rounds to y = 4.
            if (x % 2 == 1)
            {
                yhex -= 0.5;
            }

            int y = (int)(yhex + 0.5);

            return new HexCoor (x, y);
        }

        /// <summary>
        /// Builds one series of air missions and adds it as a single entry to the counter's orders.
        /// The first leg flies hex to `to`, and its bearing rotates every later template leg, each
        /// anchored at the previous leg's end.
        /// </summary>
        private void AirCommand(AirCounter counter, HexCoor hex, HexCoor to, Macro macro)
        {
            List<AirMission> series = new List<AirMission> ();
            double angle = 0;

            counter.Orders.Add(series);

            for (int i = 0; i < macro.Orders.Count; ++i)
            {
                AirMission order = (AirMission)macro.Orders [i];

                if (i == 0)
                {
                    angle = HexCoor.AngleFromTo (hex, to);
                }
                else
                {
                    to = OrderTo (order, hex, angle);
                }

                AirMission newer = new AirMission (order);
                newer.From = hex;
                newer.To   = to;
                MakePath(hex, to, newer.Path);
                series.Add(newer);
                // Copied so the next leg's From is a separate object from this leg's To.
                hex = new HexCoor (to);
            }
        }

        /// <summary>
        /// An air macro is valid only for an air unit, when every attack leg can strike `to`, and
        /// when every leg's tasking suits the aircraft.
        /// </summary>
        private bool IsValidAirMacro (Counter counter, Macro macro, HexCoor from, HexCoor to)
        {
            BaseItem item = counter.Base;

            if (!item.IsAirUnit())
            {
                return false;
            }
            if (macro.Type != MacroType.AirMacro)
            {
                return false;
            }
            if (!IsValidAirFlight (counter, macro, to))
            {
                return false;
            }
            if (!IsValidAirOperation(counter, macro))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sea macros must match the craft (SurfMacro excludes undersea craft, SubMacro requires
        /// them), and every operation must belong to its sea group.
        /// </summary>
        private bool IsValidSeaMacro (Counter counter, Macro macro, HexCoor from, HexCoor to)
        {
            BaseItem item = counter.Base;
            Craft    craft = item.Base;

            if (!item.IsSeaUnit ())
            {
                return false;
            }
            if ((macro.Type == MacroType.SurfMacro) && craft.IsUndersea ())
            {
                return false;
            }
            if ((macro.Type == MacroType.SubMacro) && !craft.IsUndersea())
            {
                return false;
            }
            if (!IsValidSeaOperation(counter, macro))
            {
                return false;
            }
            // A single-hex first order is only allowed when from equals to, and a moving order
            // only when they differ.
            bool same_hexes = from.Equals (to);
            bool one_hex    = ((SeaMission)macro.Orders[0]).Path.Count == 1;

            if (one_hex != same_hexes)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A craft with no sea group accepts no sea operation. Otherwise every order's operation
        /// code must be in the group's list.
        /// </summary>
        private bool IsValidSeaOperation(Counter counter, Macro macro)
        {
            BaseItem item  = counter.Base;
            Craft    craft = item.Base;
            SeaGroup group = _logic.ToSeaGroup(craft.Notation);

            if (group == null)
            {
                return false;
            }
            foreach (SeaMission order in macro.Orders)
            {
                if (!IsValidSeaOperation(group, order))
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsValidSeaOperation(SeaGroup group, SeaMission order)
        {
            foreach (SeaOperations operations in group.Operations)
            {
                if (operations.Code == order.Operations)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsValidAirOperation(Counter counter, Macro macro)
        {
            foreach (AirMission order in macro.Orders)
            {
                if (!IsValidAirOperation (counter, order))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first tasking whose code matches the order decides. The aircraft type must have the
        /// capability and carry the needed load. An unknown tasking code makes the order invalid.
        /// </summary>
        private bool IsValidAirOperation (Counter counter, AirMission order)
        {
            BaseItem item     = counter.Base;
            Aircraft aircraft = (Aircraft)item.Base;

            foreach (AirTasking task in _logic.AirTaskings)
            {
                if (order.Tasking != task.Code)
                {
                    continue;
                }

                uint load = task.Load;

                // Anti-radiation taskings also set the land-attack bit in the mask passed to
                // HasLoad.
                if (load == Load.AntiRadiation)
                {
                    load |= Load.LandAttack;
                }
                return (task.HasCapability(aircraft.Notation) && aircraft.HasLoad(load));
            }
            return false;
        }

        /// <summary>
        /// Only legs flown with the attack code are checked, each against the same target hex.
        /// </summary>
        private bool IsValidAirFlight (Counter counter, Macro macro, HexCoor hex)
        {
            foreach (AirMission order in macro.Orders)
            {
                if (order.Flight != _logic.AttackCode)
                {
                    continue;
                }
                if (!CanAttack ((AirCounter)counter, hex))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sea and air units are routed to their command builders; any other counter is ignored.
        /// </summary>
        public void Command(Counter counter, HexCoor hex, HexCoor to, Macro macro)
        {
            BaseItem item = counter.Base;

            if (item.IsSeaUnit())
            {
                SeaCommand((SeaCounter)counter, hex, to, macro);
                return;
            }
            if (item.IsAirUnit())
            {
                AirCommand((AirCounter)counter, hex, to, macro);
                return;
            }
        }

        /// <summary>
        /// Any macro type other than AirMacro is checked as a sea macro, and that check rejects
        /// counters that are not sea units.
        /// </summary>
        public bool IsValidMacro (Counter counter, Macro macro, HexCoor from, HexCoor to)
        {
            if (macro.Type == MacroType.AirMacro)
            {
                return IsValidAirMacro(counter, macro, from, to);
            }
            return IsValidSeaMacro(counter, macro, from, to);
        }

        /// <summary>
        /// Sizes the search grid to the current map. It must run before any path search, since
        /// ClearSearched and Searched index into this array.
        /// </summary>
        private void InitPath ()
        {
            _searched = new SearchState[ Width, Height ];
            ClearSearched ();
        }

        private void ClearSearched ()
        {
            for (int x = 0; x < Width; ++x)
            {
                for (int y = 0; y < Height; ++y)
                {
                    _searched[ x, y ] = SearchState.NotSearched;
                }
            }
        }

        private SearchState Searched (HexCoor hex)
        {
            return _searched[ hex.X, hex.Y ];
        }

        private void SetSearched (HexCoor hex, SearchState state)
        {
            _searched[ hex.X, hex.Y ] = state;
        }

        /// <summary>
        /// Greedy search from _from that only steps to hexes no farther from _to than the best
        /// range reached so far. Returns that best range, which is 0 exactly when _to was reached,
        /// including when _from equals _to.
        /// </summary>
        private int BuildFastTree (List<PathHex> tree)
        {
            int     range  = HexCoor.Range (_from, _to);
            PathHex hex    = new PathHex ();

            hex.Set (_from);

            while (hex.IsValid() && (hex != _to))
            {
                AddToTree (tree, hex);
                hex = NextFastHex (tree, ref range);
            }
            // The final hex is kept even when it is _to itself.
            if (hex.IsValid())
            {
                AddToTree (tree, hex);
            }

            return range;
        }

        /// <summary>
        /// Like BuildFastTree, but when a fast step fails it retries with NextSlowHex, which may
        /// step away from _to, for up to max_delta tries. Returns the range from the last step
        /// rather than the best one.
        /// </summary>
        private int BuildSlowTree (List<PathHex> tree)
        {
            int     range  = HexCoor.Range (_from, _to);
            PathHex hex    = new PathHex();
            int     count  = max_search;

            hex.Set (_from);

            for (int i = 0; hex.IsValid() && (hex != _to) && (i < count); ++i)
            {
                AddToTree (tree, hex);
                hex = NextFastHex (tree, ref range);

                if (hex.IsValid())
                {
                    continue;
                }
                for (int j = 0; (j < max_delta) && (!hex.IsValid ()); ++j)
                {
                    hex = NextSlowHex (tree, ref range);
                    // Slow retries also count toward max_search, so the whole search stays
                    // bounded.
                    ++i;
                }
            }
            if (hex.IsValid())
            {
                AddToTree (tree, hex);
            }
            return range;
        }

        /// <summary>
        /// Once marked, the hex is skipped when neighbours are scanned.
        /// </summary>
        private void AddToTree (List<PathHex> tree, PathHex hex)
        {
            tree.Add (hex);
            SetSearched (hex, SearchState.IsSearched);
        }

        /// <summary>
        /// Scans the neighbours of tree hexes not yet marked DoneSearched. It picks the on-map,
        /// unsearched neighbour with the lowest path length, skipping any farther from _to than
        /// `range` or with zero move cost. Returns an invalid PathHex when there is none.
        /// </summary>
        private PathHex NextFastHex (List<PathHex> tree, ref int range)
        {
            int     next_dist  = int.MaxValue;
            PathHex next       = new PathHex ();
            int     next_range = int.MaxValue;

            foreach (PathHex hex in tree)
            {
                if (Searched (hex) == SearchState.DoneSearched)
                {
                    continue;
                }
                SetSearched (hex, SearchState.DoneSearched);
                _pick.Reset (1);

                for (DirectionValue dx = DirectionValue.UpDir; dx != DirectionValue.NoDir; dx = Direction.Next (dx))
                {
                    if (!IsHex (dx, hex, ref _xhex))
                    {
                        continue;
                    }
                    if (Searched (_xhex) != SearchState.NotSearched)
                    {
                        continue;
                    }
                    SetSearched (hex, SearchState.IsSearched);

                    int hex_range = HexCoor.Range (_xhex, _to);

                    if (hex_range > range)
                    {
                        continue;
                    }

                    // MinMoveCost is only 0 or 1, so Distance counts hops and cost 0 means the hex
                    // cannot be entered.
                    int cost = MinMoveCost (_counter, hex, _xhex);
                    int diff = hex.Distance + cost;

                    if (cost == 0)
                    {
                        continue;
                    }
                    // Equal lengths are broken by _pick.Select; after a new best length, Reset(2)
                    // restarts the tie counting.
                    if ((diff < next_dist) || ((diff == next_dist) && _pick.Select ()))
                    {
                        if (diff < next_dist)
                        {
                            next_dist = diff;
                            _pick.Reset (2);
                        }
                        next = new PathHex (_xhex, diff, hex);
                        next_range = hex_range;
                    }
                }
            }
            // Range only ever shrinks here, so the fast search never moves away from the target.
            if (next_range < range)
            {
                range = next_range;
            }
            return next;
        }

        /// <summary>
        /// Same scan as NextFastHex, but allows neighbours one hex farther than `range`. Range is
        /// set to the chosen hex's range, even if that raises it. If nothing qualifies, range grows
        /// by one to widen the next try. Example: range 5 with no neighbour within 6 becomes 6, and
        /// the next call accepts up to 7.
        /// </summary>
        private PathHex NextSlowHex (List<PathHex> tree, ref int range)
        {
            int     next_dist  = int.MaxValue;
            PathHex next       = new PathHex ();
            int     next_range = int.MaxValue;

            foreach (PathHex hex in tree)
            {
                if (Searched (hex) == SearchState.DoneSearched)
                {
                    continue;
                }
                SetSearched (hex, SearchState.DoneSearched);
                _pick.Reset (1);

                for (DirectionValue dx = DirectionValue.UpDir; dx != DirectionValue.NoDir; dx = Direction.Next (dx))
                {
                    if (!IsHex (dx, hex, ref _xhex))
                    {
                        continue;
                    }
                    if (Searched (_xhex) != SearchState.NotSearched)
                    {
                        continue;
                    }
                    SetSearched (hex, SearchState.IsSearched);

                    int hex_range = HexCoor.Range (_xhex, _to);

                    if (hex_range > (range + 1))
                    {
                        continue;
                    }

                    int cost = MinMoveCost (_counter, hex, _xhex);
                    int diff = hex.Distance + cost;

                    if (cost == 0)
                    {
                        continue;
                    }
                    if ((diff < next_dist) || ((diff == next_dist) && _pick.Select ()))
                    {
                        if (diff < next_dist)
                        {
                            next_dist = diff;
                            _pick.Reset (2);
                        }
                        next = new PathHex (_xhex, diff, hex);
                        next_range = hex_range;
                    }
                }
            }
            if (next_range != int.MaxValue)
            {
                range = next_range;
            }
            else
            {
                range += 1;
            }
            return next;
        }

        /// <summary>
        /// Ends the path at the last tree hex if that is the target, otherwise at the tree hex
        /// nearest to it. It then follows the Previous links back to the start, inserting at the
        /// front so the path runs start to end. Expects a non-empty tree.
        /// </summary>
        private void BuildPath (List<HexCoor> path, List<PathHex> tree, HexCoor to)
        {
            int     last  = tree.Count;
            PathHex hex   = tree [--last];
            int     range = HexCoor.Range (hex, to);

            if (range != 0)
            {
                hex = NearestHex (tree, to);
            }

            while (hex != null)
            {
                path.Insert (0, new HexCoor (hex));
                hex = hex.Previous;
            }
        }

        /// <summary>
        /// Chooses the smallest range to `to`, then the shortest Distance. Exact ties go to
        /// _pick.Select. Returns null only for an empty tree.
        /// </summary>
        private PathHex NearestHex (List<PathHex> tree, HexCoor to)
        {
            _pick.Reset (1);
            PathHex closest  = null;
            int     range    = int.MaxValue;
            int     dist     = int.MaxValue;

            foreach (PathHex hex in tree)
            {
                int hex_range = HexCoor.Range (hex, to);
                int hex_dist  = hex.Distance;

                if ((hex_range > range) || ((hex_range == range) && (hex_dist > dist)))
                {
                    continue;
                }
                if ((hex_range == range) && (hex_dist == dist) && (!_pick.Select ()))
                {
                    continue;
                }
                if (hex_range < range)
                {
                    range = hex_range;
                    dist = hex_dist;
                    _pick.Reset (2);
                }
                if (hex_dist < dist)
                {
                    dist = hex_dist;
                    _pick.Reset (2);
                }
                closest = hex;
            }
            return closest;
        }

        /// <summary>
        /// Fills the path from the first tree entry equal to `to` back to `from`. The path is left
        /// empty if `to` is not in the tree or the Previous chain never reaches `from`.
        /// </summary>
        private void BuildPath (List<HexCoor> path, List<PathHex> tree, HexCoor from, HexCoor to)
        {
            int     i     = 0;
            path.Clear();

            while (i < tree.Count)
            {
                PathHex  hex = tree [i];
                if (hex == to)
                {
                    break;
                }
                ++i;
            }
            if (i < tree.Count)
            {
                PathHex hex = tree[i];
                while (hex != null)
                {
                    path.Insert(0, new HexCoor(hex));
                    if (hex == from)
                    {
                        return;
                    }
                    hex = hex.Previous;
                }
                path.Clear();
            }
        }

        /// <summary>
        /// Returns 0 for a hex the counter cannot enter. A sea unit cannot enter land without a
        /// port, and a submerged unit cannot enter land or water of depth 1 or less. Everything
        /// else costs 1, including any hex for air units.
        /// </summary>
        private int MinMoveCost (Counter counter, HexCoor from, HexCoor to)
        {
            BaseItem item  = counter.Base;
            Hex      hex   = Area (to);

            if (item.IsSeaUnit ())
            {
                if (!hex.IsWater && (MarkerAt (to, MarkerType.XPortMarker) == null))
                {
                    return 0;
                }
                if (Counter.IsSubmerged (counter) && (!hex.IsWater || ((SeaHex)hex).Depth <= 1))
                {
                    return 0;
                }
            }
            return 1;
        }

        /// <summary>
        /// Resets all shared search state before building, so one search's marks and tree never
        /// leak into the next. The path is cleared, then filled from start to end. Returns 0 when
        /// the target was reached.
        /// </summary>
        public int FastPath (HexCoor from, HexCoor to, Counter counter, List<HexCoor> path)
        {
            int min_range;

            _from.Set (from);
            _to .Set (to);
            path.Clear();
            ClearSearched ();
            _counter = counter;
            _tree.Clear ();
            min_range = BuildFastTree (_tree);
            BuildPath (path, _tree, to);

            return min_range;
        }
        
        /// <summary>
        /// Same reset and output as FastPath, but uses the widening search, which can work around
        /// obstacles within the search limits.
        /// </summary>
        public int SlowPath (HexCoor from, HexCoor to, Counter counter, List<HexCoor> path)
        {
            int     min_range;

            _from.Set (from);
            _to .Set (to);
            path.Clear();
            ClearSearched ();
            _counter = counter;
            _tree.Clear ();
            min_range = BuildSlowTree (_tree);
            BuildPath (path, _tree, to);

            return min_range;
        }

        /// <summary>
        /// Converts damage into a fraction of base_value and returns the first column whose
        /// PercentRow threshold, read as a percentage, is not exceeded. Example: damage 30 and base
        /// 100 give 0.30; thresholds 10, 25, 50 pick column 2. Values over every threshold, or a
        /// base of 0 or less, map to the last column, and a table with no columns gives -1.
        /// </summary>
        private int DamageTableIdx (double damage, double base_value)
        {
            int cols = _logic.DamageCols ();

            if (base_value <= 0)
            {
                return cols - 1;
            }

            double damage_percent = damage / base_value;

            for (int i = 0; i < cols; ++i)
            {
                double percent = _logic.DamageTable(PercentRow, i);

                if (damage_percent <= (percent / 100d))
                {
                    return i;
                }
            }
            return cols - 1;
        }

        /// <summary>
        /// When a flagship leaves command, the first sea unit in its group takes the flag and the
        /// orders. If the next flagship comes before any sea unit, nobody inherits.
        /// </summary>
        private void DetachFlag (Counter counter, HexCoor hex)
        {
            if (!counter.HasFlag (Counter.XFlagship))
            {
                return;
            }

            for (int idx = Counters (hex).IndexOf (counter) + 1; idx < Counters (hex).Count; ++idx)
            {
                Counter  aux  = Counters (hex) [idx];
                BaseItem b    = aux.Base;

                if (!b.IsSeaUnit ())
                {
                    continue;
                }
                if (aux.HasFlag (Counter.XFlagship))
                {
                    break;
                }
                aux.AddFlag (Counter.XFlagship);
                ((SeaCounter)aux).Orders = ((SeaCounter)counter).Orders;
                break;
            }
        }

        /// <summary>
        /// Removes the air counters directly after a sea unit in the hex list, stopping at the
        /// first counter that is not air. Does nothing for other counters.
        /// </summary>
        private void RemoveAir (Counter counter, HexCoor hex)
        {
            BaseItem item = counter.Base;

            if (!item.IsSeaUnit ())
            {
                return;
            }

            int idx = Counters (hex).IndexOf (counter) + 1;

            while (idx < Counters (hex).Count)
            {
                Counter  aux  = Counters (hex) [idx];
                BaseItem b    = aux.Base;

                if (!b.IsAirUnit ())
                {
                    break;
                }
                Counters (hex).RemoveAt (idx);
            }
        }

        /// <summary>
        /// Flagging the counter and moving it to the end of the list puts it in a group of its own,
        /// so it leads no one.
        /// </summary>
        private void MoveToEnd (Counter counter, HexCoor hex)
        {
            counter.AddFlag (Counter.XFlagship);
            int idx = Counters (hex).IndexOf (counter);

            if ((idx + 1) >= Counters (hex).Count)
            {
                return;
            }
            Counters (hex).RemoveAt (idx);
            Counters (hex).Add (counter);
        }

        /// <summary>
        /// DetachFlag and RemoveAir need the counter's original position to find its followers, so
        /// both must run before MoveToEnd moves it.
        /// </summary>
        private void ToSunk(Counter counter, HexCoor hex)
        {
            DetachFlag(counter, hex);
            RemoveAir(counter, hex);
            MoveToEnd(counter, hex);
            counter.ToSunk();
        }

        private void ToSinking(Counter counter, HexCoor hex)
        {
            DetachFlag (counter, hex);
            MoveToEnd (counter, hex);
            counter.ToSinking ();
        }

        private void ToKill (Counter counter, uint flag, HexCoor hex)
        {
            DetachFlag (counter, hex);
            MoveToEnd (counter, hex);
            counter.AddFlag (flag);
        }

        /// <summary>
        /// Rolls an engagement result from damage as a fraction of `remaining`. It returns None for
        /// counters already sinking or when the table has no columns. The first roll against
        /// SinkRow gives Sinking; failing the second roll against KillRow gives None.
        /// </summary>
        private EngagementValue EngageFlag (SeaCounter counter, int row, double damage, double remaining)
        {
            if (counter.HasFlag (Counter.XSinking))
            {
                return EngagementValue.None;
            }

            int i = DamageTableIdx (damage, remaining);

            if (i == -1)
            {
                return EngagementValue.None;
            }

            double chance = _logic.DamageTable(SinkRow, i) / 100d;
            double rand_value = NextRandom ();

            if (rand_value < chance)
            {
                return EngagementValue.Sinking;
            }

            chance = _logic.DamageTable(KillRow, i) / 100d;
            rand_value = NextRandom ();

            if (rand_value >= chance)
            {
                return EngagementValue.None;
            }

            bool submerged = Counter.IsSubmerged (counter);
            // Mission table values are compared with the rolls directly, while damage table values
            // are divided by 100 first.
            double mobility_kill = _logic.MissionTable(row, 0);

            rand_value = NextRandom ();

            // The third roll is split by the row's two cumulative bands. Example: bands 0.3 and
            // 0.4 make 0.2 a mobility kill, 0.5 a firepower kill and 0.8 both. A submerged unit
            // sinks instead of taking a mobility-only or combined kill.
            if (rand_value < mobility_kill)
            {
                if (!submerged)
                {
                    return EngagementValue.MobilityKill;
                }
                return EngagementValue.Sinking;
            }

            mobility_kill += _logic.MissionTable(row, 1);

            if (rand_value < mobility_kill)
            {
                return EngagementValue.FirepowerKill;
            }

            if (!submerged)
            {
                return EngagementValue.BothKill;
            }
            return EngagementValue.Sinking;
        }

        /// <summary>
        /// Damage is clamped so the running total never passes staying power, and the point loss
        /// uses the clamped amount. Example: staying power 10, damage so far 7, new hit 5 is cut to
        /// 3, so the total reaches 10 and the ship is sunk.
        /// </summary>
        private void ApplySeaDamage(SeaCounter counter, HexCoor hex, double damage, EngagementValue engage)
        {
            BaseItem item = counter.Base;
            Seacraft seacraft = (Seacraft)item.Base;
            double remaining = seacraft.StayingPower;

            if ((counter.Damage + damage) > remaining)
            {
                damage = remaining - counter.Damage;
            }
            counter.Damage += damage;

            ApplyPointLoss (counter, damage);

            // Reaching full staying power sinks the ship whatever the engagement result. Otherwise
            // the result is applied, and None changes nothing.
            if (counter.Damage == remaining)
            {
                ToSunk(counter, hex);
                return;
            }
            switch (engage)
            {
                case EngagementValue.Sinking:
                    ToSinking(counter, hex);
                    break;
                case EngagementValue.MobilityKill:
                    ToKill(counter, Counter.XMobilityKill, hex);
                    break;
                case EngagementValue.FirepowerKill:
                    ToKill(counter, Counter.XFirepowerKill, hex);
                    break;
                case EngagementValue.BothKill:
                    ToKill(counter, Counter.XMobilityKill | Counter.XFirepowerKill, hex);
                    break;
            }
        }

        /// <summary>
        /// Rolls damage control for every map hex, reusing the _dhex coordinate object for each
        /// one.
        /// </summary>
        private void DamageControl (List<HexCoor> changed_hex)
        {
            for (int x = 0; x < Width; ++x)
            {
                for (int y = 0; y < Height; ++y)
                {
                    _dhex.Set (x, y);
                    DamageControl (_dhex, changed_hex);
                }
            }
        }

        /// <summary>
        /// Only counters flagged as sinking are rolled. The hex is reported once if any of them
        /// recovered or sank.
        /// </summary>
        private void DamageControl (HexCoor hex, List<HexCoor> changed_hex)
        {
            bool something_happened = false;

            foreach (Counter aux in Counters (hex))
            {
                if (!aux.HasFlag (Counter.XSinking))
                {
                    continue;
                }
                if (DamageControl (aux))
                {
                    something_happened = true;
                }
            }
            if (something_happened)
            {
                changed_hex.Add (new HexCoor (hex));
            }
        }

        /// <summary>
        /// Rolls at the column for current damage against staying power. The first roll against
        /// RestoreRow clears sinking; failing that, a roll against SinkRow sinks it. Non-sea
        /// counters never change.
        /// </summary>
        private bool DamageControl (Counter counter)
        {
            BaseItem item = counter.Base;

            if (!item.IsSeaUnit ())
            {
                return false;
            }

        SeaCounter sd   = (SeaCounter)counter;
        Seacraft   sc   = (Seacraft)item.Base;
        double     dmg  = sd.Damage;
        double     max  = sc.StayingPower;
        int        i    = DamageTableIdx (dmg, max);
        double     pct  = _logic.DamageTable (RestoreRow, i) / 100d;
        double     rnd  = NextRandom ();

        if (rnd < pct)
        {
            counter.FromSinking ();
            return true;
        }

        pct = _logic.DamageTable (SinkRow, i) / 100d;
        rnd = NextRandom ();

        if (rnd < pct)
        {
            // This is the counter's own ToSunk, not the Scenario overload, so no air units are
            // removed here.
            counter.ToSunk ();
            return true;
        }
            return false;
        }

        /// <summary>
        /// The intercept pass runs before the wider pass, and AirRisk runs after both.
        /// </summary>
        private void AirEngagements (List<Hit> hits)
        {
            AirEngagements (hits, true);
            AirEngagements (hits, false);
            AirRisk ();
        }

        /// <summary>
        /// Only operations for which HasAirSuperiority returns a value, and which are not returning
        /// to base, start engagements.
        /// </summary>
        private void AirEngagements (List<Hit> hits, bool is_intercept)
        {
            foreach (AirOperation operation in AirOperations)
            {
                if (operation.HasAirSuperiority () != null)
                {
                    if (!operation.HasFlag (AirOperation.ReturnToBase))
                    {
                        AirEngagements (operation, hits, is_intercept);
                    }
                }
            }
        }

        /// <summary>
        /// Each opposing-side operation is tested. A pair in which both qualify is resolved once
        /// from each side.
        /// </summary>
        private void AirEngagements (AirOperation operation, List<Hit> hits, bool is_intercept)
        {
            foreach (AirOperation vs in AirOperations)
            {
                if (operation.Side != vs.Side)
                {
                    if (!operation.HasFlag (AirOperation.ReturnToBase))
                    {
                        AirEngagement (operation, vs, hits, is_intercept);
                    }
                }
            }
        }

        private void AirEngagement (AirOperation operation, AirOperation operation0, List<Hit> hits, bool is_intercept)
        {
            if (AirIntersects (operation, operation0, is_intercept))
            {
                ResolveAirSuperiority (operation, operation0, hits);
            }
        }

        /// <summary>
        /// Crossing flight paths or a point meeting in either direction count in both passes. The
        /// intercept pass stops there, while the later pass also counts overlapping circles and
        /// endpoints inside the other's circle.
        /// </summary>
        private bool AirIntersects (AirOperation operation, AirOperation operation0, bool is_intercept)
        {
            if (SegmentIntersects (operation, operation0))
            {
                return true;
            }
            if (PointIntersects (operation, operation0) || PointIntersects (operation0, operation))
            {
                return true;
            }
            if (is_intercept)
            {
                return false;
            }
            if (CircleIntersects (operation, operation0))
            {
                return true;
            }
            if (InsideCircle (operation, operation0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if any of the four endpoints lies in the other operation's circle around its
        /// destination.
        /// </summary>
        private bool InsideCircle (AirOperation operation, AirOperation operation0)
        {
            if (InsideCircle (operation.From, operation0))
            {
                return true;
            }
            if (InsideCircle (operation.To, operation0))
            {
                return true;
            }
            if (InsideCircle (operation0.From, operation))
            {
                return true;
            }
            if (InsideCircle (operation0.To, operation))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The circle is centred on operation.To with its Radius, in map coordinates, and the edge
        /// counts. Example: centre (0,0) and hex (3,4) are 5 apart, so radius 5 includes it.
        /// </summary>
        private bool InsideCircle (HexCoor hex, AirOperation operation)
        {
            double xa = HexCoor.Xcoor (operation.To);
            double ya = HexCoor.Ycoor (operation.To);
            double xh = HexCoor.Xcoor (hex);
            double yh = HexCoor.Ycoor (hex);

            double dx = xa - xh;
            double dy = ya - yh;
            double dd = Math.Sqrt ((dx*dx) + (dy*dy));

            bool res = dd <= operation.Radius;

            return res;
        }

        /// <summary>
        /// Circles around the two destinations meet when their centres are no farther apart than
        /// the sum of the radii. Example: radii 2 and 3 with centres 5 apart touch and count.
        /// </summary>
        private bool CircleIntersects (AirOperation operation, AirOperation operation0)
        {
            double xa = HexCoor.Xcoor (operation.To);
            double ya = HexCoor.Ycoor (operation.To);
            double xb = HexCoor.Xcoor (operation0.To);
            double yb = HexCoor.Ycoor (operation0.To);

            double dx = xa - xb;
            double dy = ya - yb;
            double dd = Math.Sqrt ((dx*dx) + (dy*dy));

            return dd <= (operation.Radius + operation0.Radius);
        }

        /// <summary>
        /// Tests the two From-to-To legs as straight segments in map coordinates.
        /// </summary>
        private bool SegmentIntersects (AirOperation operation, AirOperation operation0)
        {
            double xa = HexCoor.Xcoor (operation.From);
            double ya = HexCoor.Ycoor (operation.From);
            double xb = HexCoor.Xcoor (operation.To);
            double yb = HexCoor.Ycoor (operation.To);
            double xc = HexCoor.Xcoor (operation0.From);
            double yc = HexCoor.Ycoor (operation0.From);
            double xd = HexCoor.Xcoor (operation0.To);
            double yd = HexCoor.Ycoor (operation0.To);

            return Direction.SegmentIntersects (xa, ya, xb, yb, xc, yc, xd, yd);
        }
    }
}
