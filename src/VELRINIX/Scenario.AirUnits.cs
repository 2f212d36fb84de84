/*
 * Runs the scenario clock one step at a time and moves air and sea counters across the hex map.
 * Advance is the per-step entry: it handles air operations, damage control, replenishment, unit
 * movement, interception and shots, then moves the clock, and at a turn boundary also runs
 * turnaround, SAM and operation resolution. Squadrons hold lists of AirMission orders; MakeFlights
 * splits a flight off a squadron when its takeoff time arrives. Flights follow mission paths timed
 * by FutureHex, finish missions in TrimOrders and get landing orders from DetermineRTB. After
 * landing they wait TurnDelta hours and then rejoin their squadron in TurnAround. Every hex whose
 * counters change is appended to changed_hex, and the scratch hexes _thex, _ahex and _fhex are
 * reused by the map-wide loops.
 */
using System;
using System.Collections.Generic;

namespace VELRINIX
  {
  public partial class Scenario : Chart
    {
    /*******************************************************
    handle noninterceptable AIR Stations
    *******************************************************/
    private bool FindStation(AirCounter counter, HexCoor hex, out HexCoor move)
      {
      // short circuit on failure normalizes state
      // for smooth operation advancing units
      AirMission first = counter.Orders[0][0];
      first.Tidx = -1;

      int x1, x2, y1, y2;
      // Only hexes inside the box that MakeBox builds around hex with XIntRange are searched,
      // rather than the whole map.
      MakeBox(hex, XIntRange, out x1, out x2, out y1, out y2);
      HexCoor thex = new HexCoor(-1, -1); // temporary hex
      for (int x = x1; x <= x2; x++)
        for (int y = y1; y <= y2; y++)
          {
          thex.Set(x, y);
          // The target is matched by reference, and Tidx keeps its position in that hex's counter
          // list.
          int i = Counters(thex).IndexOf(first.Target);
          if (i != -1)
            {
            first.Tidx = i;
            // dx and dy are how far the target has moved since Thex was recorded, and the flight
            // is shifted by the same offset.
            int dx = thex.X - first.Thex.X;
            int dy = thex.Y - first.Thex.Y;
            // When the move crosses columns, dy is nudged by the parity of the target's old
            // column, and only if the result stays on the map. Example: target recorded at odd
            // column 3 and now found one column right at the same row gives dx=1 and dy=0, which
            // becomes -1 when hex.Y > 0.
            if (((first.Thex.X % 2) == 1) && (dx != 0) && ((hex.Y + dy) > 0)) dy--;
            if (((first.Thex.X % 2) == 0) && (dx != 0) && ((hex.Y + dy) < (Height - 1))) dy++;
            first.Thex = new HexCoor(thex);
            // The flight leaves its old hex and goes to the front of the destination's list.
            int idx = Counters(hex).IndexOf(counter);
            Counters(hex).RemoveAt(idx);
            move = new HexCoor(hex.X + dx, hex.Y + dy);
            Counters(move).Insert(0, counter);
            // The first mission becomes a fixed station at the new hex, with From and To equal and
            // its path rebuilt.
            first.From = new HexCoor(move);
            first.To = new HexCoor(move);
            first.CurrentLoc(-1, -1);
            MakePath(first.From, first.To, first.Path);
            return true;
            }
          }
      // On failure the flight stays put and Tidx keeps the -1 set above.
      move = new HexCoor(hex);
      return false;
      }

    /// <summary>
    /// Copies the mission settings from order into a fresh mission that runs from hex to `to`, with
    /// Thex set to the destination and timing starting now. Loiter, Takeoff and mission flags keep
    /// whatever a new AirMission starts with.
    /// </summary>
    private AirMission MakeNewOrder(Counter counter, AirMission order, HexCoor hex, HexCoor to)
      {
      AirMission new_order = new AirMission();
      new_order.Flight = order.Flight;
      new_order.Tasking = order.Tasking;
      new_order.Number = order.Number;
      new_order.Altitude = order.Altitude;
      new_order.Speed = order.Speed;
      new_order.Interception = order.Interception;
      new_order.From = new HexCoor(hex);
      new_order.To = new HexCoor(to);
      new_order.Target = order.Target;
      new_order.Thex = new HexCoor(to);
      new_order.Starting = new Time(CurrentTime);
      new_order.CurrentLoc(counter.XLoc, counter.YLoc);
      MakePath(new_order.From, new_order.To, new_order.Path);
      return new_order;
      }

    /// <summary>
    /// Applies only to sea-based flights whose final order is a landing. If the ship is no longer
    /// in the landing hex, that landing is replaced by a new return-to-base order toward wherever
    /// BaseHex now finds the ship. Orders[0] must hold at least one mission here.
    /// </summary>
    private bool FixUpMovingBase(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
      {
      if (counter.SeaBase == null) return false;
      int count = counter.Orders[0].Count;
      AirMission last = counter.Orders[0][count - 1];
      if (last.Flight != _logic.LandCode) return false;
      if (MissingBase(counter, last.To))
        {
        // The new order starts from the old landing order's From hex, not from the flight's
        // current hex.
        HexCoor from = last.From;
        counter.Orders[0].RemoveAt(count - 1);
        DetermineRTB(counter, last, from);
        // When the landing was the only mission, the replacement is now the first one, so the
        // counter's Starting is reset so that FutureHex and EndOfMission time it from now.
        if (count == 1) counter.Starting = new Time(CurrentTime);
        changed_hex.Add(new HexCoor(hex));
        return true;
        }
      return false;
      }

    private bool MissingBase(AirCounter counter, HexCoor to)
      {
      // The landing is still valid only if the exact base counter is in the target hex.
      foreach (Counter harbor in Counters(to))
        if (harbor == counter.SeaBase) return false;
      return true;
      }

    /// <summary>
    /// Aborts the current mission list and sends the flight home when its first weapon count is
    /// spent or its remaining range barely covers the way back. A flight that is already landing is
    /// left alone. Returns true only when orders were replaced.
    /// </summary>
    private bool BingoWinchesterRTB(AirCounter counter, HexCoor hex)
      {
      if (counter.Orders.Count == 0) return false;
      if (counter.Orders[0].Count == 0) return false;
      List<AirMission> orders = counter.Orders[0];
      if (orders.Count == 0) return false;
      AirMission first = orders[0];
      if (first.Flight == _logic.LandCode) return false;

      if (!IsMissionWinchester(counter) && !IsBingo(counter, hex)) return false;
      
      // All pending missions are dropped, and the new landing order starts from the current hex.
      counter.Orders[0].Clear();
      DetermineRTB(counter, first, hex);
      counter.Starting = new Time(CurrentTime);
      return true;
      }

    private bool IsMissionWinchester(AirCounter counter)
      {
      // Only the first entry of Count is checked, and an empty Count never counts as spent.
      if (counter.Count.Length == 0) return false;
      return counter.Count[0] == 0;
      }

    /// <summary>
    /// Bingo holds when the distance home plus one extra hex, in HexSize units, is at least the
    /// range left. Example: 5 hexes home with HexSize 10 gives 60; with Range 500 and RangeUsed 450
    /// only 50 is left, so the flight turns back.
    /// </summary>
    private bool IsBingo(AirCounter counter, HexCoor hex)
      {
      BaseItem true_base = counter.Base;
      Aircraft aircraft = (Aircraft) true_base.Base;
      double range_left = (aircraft.Range - counter.RangeUsed);
      // With estimate set, a sea base's cached hex is used instead of scanning the whole map. With
      // no known base the flight is never bingo.
      HexCoor tbase = BaseHex(counter, true); // estimate base location
      if (tbase == null) return false;
      double range_home = (HexCoor.Range(hex, tbase) + 1) * _logic.HexSize;
      return range_home >= range_left;
      }

    /// <summary>
    /// Runs the per-step checks for one flight in a fixed order: base fix, abort check, target and
    /// station fixes, then movement. Counters(hex)[idx] must be this counter. Returns true when the
    /// flight changed hex or was moved to its station.
    /// </summary>
    private bool AdvanceAirUnit(AirCounter counter, HexCoor hex, int idx, List<HexCoor> changed_hex, List<Hit> hits)
      {
      bool moved_base = FixUpMovingBase(counter, hex, changed_hex);
      // An aborted flight does not move this step.
      if (BingoWinchesterRTB(counter, hex))
        {
        changed_hex.Add(new HexCoor(hex));
        return false;
        }
      FixUpMovingTarget(counter, hex, changed_hex);
      if (FixUpMovingStation(counter, hex, changed_hex)) return true;
      // FutureHex gives the hex the flight should occupy at the current time. If that differs from
      // hex, the flight is moved there, and MoveAirUnits trims its orders at the new hex.
      HexCoor ahex = FutureHex(counter, hex, CurrentTime.Total());
      if (!ahex.Equals(hex))
        {
        MoveAirUnits(idx, hex, ahex, changed_hex, hits);
        changed_hex.Add(new HexCoor(hex));
        changed_hex.Add(new HexCoor(ahex));
        return true;
        }
      // The base fix is marked only here, because a moving flight already marked both hexes.
      if (moved_base) changed_hex.Add(new HexCoor(hex));
      CheckOneHexPatrol(counter);
      TrimOrders(counter, hex, changed_hex, hits);
      return false;
      }

    /// <summary>
    /// A patrol with From equal to To never changes hex, so MoveAirUnits never charges it range.
    /// Instead, one HexSize is charged while the time is within AirInterval of the start of each
    /// hex-length slot of loiter time. Example: Speed 400 and LoiterSpeed 0.5 give 200; with
    /// HexSize 10 a slot is 180 s, so at total 1000 the slot starts at 900 and with AirInterval 60
    /// the charge applies from 900 to 959.
    /// </summary>
    private void CheckOneHexPatrol(AirCounter counter)
      {
      if (counter.Orders.Count == 0) return;
      List<AirMission> orders = counter.Orders[0];
      if (orders.Count == 0) return;
      AirMission first = orders[0];
      if (!first.From.Equals(first.To)) return;
      int total = CurrentTime.Total();
      int speed = (int) (first.Speed * _logic.LoiterSpeed); // juice patrol speed down
      int move = 3600 * _logic.HexSize / speed; // seconds per hex
      int v1 = total / move * move; // beginning of last or current hex
      int check_interval = _logic.AirInterval; // only within a minute or two (i.e. one interval)
      if (total < (v1 + check_interval))
        counter.RangeUsed += _logic.HexSize;
      }

    private void MoveAirUnits(int idx, HexCoor hex, HexCoor to, List<HexCoor> changed_hex, List<Hit> hits)
      {
      AirCounter counter = (AirCounter)Counters(hex)[idx];
      // Range used grows by the hex distance covered times HexSize.
      counter.RangeUsed += HexCoor.Range(hex, to) * _logic.HexSize;
      Counters(hex).RemoveAt(idx);
      Counters(to).Insert(0, counter);
      TrimOrders(counter, to, changed_hex, hits);
      }

    /// <summary>
    /// Only the first mission of the first order list is examined, despite the name last_order.
    /// </summary>
    private void TrimOrders(AirCounter counter, HexCoor to, List<HexCoor> changed_hex, List<Hit> hits)
      {
      if (counter.Orders.Count == 0) return;
      if (counter.Orders[0].Count == 0) return;
      List<AirMission> orders = counter.Orders[0];

      if (orders.Count == 0) return;
      AirMission last_order = orders[0];
      if (IsDynamicOrder(last_order))
        TrimDynamicOrder(counter, last_order, to, changed_hex);
      else
        TrimRegularOrder(counter, last_order, to, changed_hex, hits);
      }

    private void TrimDynamicOrder(AirCounter counter, AirMission last_order, HexCoor to, List<HexCoor> changed_hex)
      {
      // Dynamic orders are not removed when their time runs out. An avoid order hands over to
      // MakeResume. Any other dynamic order collapses into a stationary one at its destination,
      // with timing restarted from now. The From-To check makes this happen only once.
      if (EndOfMission(counter, last_order, to))
        {
        if (last_order.Flight == _logic.AvoidCode)
          {
          MakeResume(counter, to, changed_hex);
          }
        else
          {
          if (!last_order.From.Equals(last_order.To))
            {
            last_order.From.Set(last_order.To);
            last_order.Path.Clear();
            last_order.Path.Add(new HexCoor(last_order.From));
            last_order.Path.Add(new HexCoor(last_order.To));
            last_order.Starting = new Time(CurrentTime);
            last_order.CurrentLoc(counter.XLoc, counter.YLoc);
            changed_hex.Add(new HexCoor(to));
            }
          }
        }
      }

    private void TrimRegularOrder(AirCounter counter, AirMission last_order, HexCoor to, List<HexCoor> changed_hex, List<Hit> hits)
      {
      // A finished regular mission makes its attack at `to` and is then removed from the list.
      if (EndOfMission(counter, last_order, to))
        {
        Attack(counter, last_order, to, hits);

        counter.Orders[0].RemoveAt(0);
        // Starting is reset because the next regular mission is timed from counter.Starting in
        // EndOfMission and FutureHex, so each mission's clock begins when the previous one ends.
        counter.Starting = new Time(CurrentTime);
        if (!Landing(counter, last_order, to, changed_hex))
          {
          // A flight left with no missions after a non-landing mission gets a return-to-base
          // order.
          bool empty = counter.Orders.Count == 0
                    || counter.Orders[0].Count == 0;
          if (empty) DetermineRTB(counter, last_order, to);
          }
        // Altitude follows whichever mission is now first. After a landing, Orders was cleared, so
        // this is skipped.
        if ((counter.Orders.Count != 0) && (counter.Orders[0].Count != 0))
          counter.Altitude = AltitudeOf(counter, counter.Orders[0][0]);
        changed_hex.Add(new HexCoor(to));
        }
      }

    private bool Landing(AirCounter counter, AirMission last_order, HexCoor hex, List<HexCoor> changed_hex)
      {
      if (last_order.Flight != _logic.LandCode) return false;
      // A landed flight is marked for turnaround and as on the surface. It loses every pending
      // order list, and its range is restored. Its Starting time is what TurnAround waits on.
      counter.AddFlag(Counter.XTurnAround | Counter.XOnSurface);
      counter.Orders.Clear();
      counter.Starting = new Time(CurrentTime);
      counter.RangeUsed = 0;
      PositionWithSquadron(counter, hex);
      changed_hex.Add(new HexCoor(hex));
      return true;
      }
    
    /// <summary>
    /// Moves cur to just after the last other counter in the hex that is its sea base or shares its
    /// Base. The insert comes first, so if the match lies before cur's old index, that index has
    /// shifted up by one. Example: [S, A, F] with F at index 2 and S matching gives [S, F, A, F],
    /// and index 3 is removed, leaving [S, F, A]. With no match, the list is unchanged.
    /// </summary>
    private void PositionWithSquadron(AirCounter cur, HexCoor hex)
      {
      int idx = Counters(hex).IndexOf(cur);
      for (int n = Counters(hex).Count - 1; n >= 0; n--)
          {
          Counter dst = Counters(hex)[n];
          if ((dst != cur) && ((dst == cur.SeaBase) || (dst.Base == cur.Base)))
            {
            Counters(hex).Insert(n + 1, cur);
            Counters(hex).RemoveAt(n < idx ? idx + 1 : idx);
            break;
            }
          }
      }

    /// <summary>
    /// Does nothing when no base hex can be found.
    /// </summary>
    private void DetermineRTB(AirCounter counter, AirMission last_order, HexCoor hex)
      {
      HexCoor to = BaseHex(counter);
      if (to != null) DetermineRTB(counter, last_order, hex, to);
      }

    /// <summary>
    /// An airfield marker takes priority over a sea base. For a sea base, a full map scan refreshes
    /// the cached Bhex unless estimate allows the cached value to be used.
    /// </summary>
    private HexCoor BaseHex(AirCounter counter, bool estimate=false)
      { // may return null if sea base can't be found
      Marker a = counter.AirBase;
      SeaCounter s = counter.SeaBase;
      if (a != null) return a.Coor;
      if (s != null)
        {
        if (estimate && counter.Bhex.IsValid()) return counter.Bhex;
        HexCoor b = FindCounter(s);
        if ((b != null) && !b.Equals(counter.Bhex)) counter.Bhex = new HexCoor(b);
        return b;
        }
      return null;
      }

    /// <summary>
    /// Scans the whole map column by column and returns the first hex holding this exact counter,
    /// or null if none does.
    /// </summary>
    private HexCoor FindCounter(Counter find_counter)
      { // could be static
      HexCoor thex = new HexCoor(-1, -1); // temporary hex
      for (int x = 0; x < Width; x++)
        for (int y = 0; y < Height; y++)
          {
          thex.Set(x, y);
          foreach (Counter counter in Counters(thex))
            if (counter == find_counter) return thex;
          }
      return null;
      }

    /// <summary>
    /// Builds a landing mission from hex to the base, keeping tasking, number and speed from
    /// last_order. It uses the first altitude code, which AltitudeOf maps to High (LMed for
    /// helicopters), and the first interception code. It is appended to the first order list, which
    /// is created if missing.
    /// </summary>
    private void DetermineRTB(AirCounter counter, AirMission last_order, HexCoor hex, HexCoor to)
      {
      AirMission new_order = new AirMission();
      new_order.Flight = _logic.LandCode;
      new_order.Tasking = last_order.Tasking;
      new_order.Number = last_order.Number;
      new_order.Altitude = _logic.Altitudes[0].Code;
      new_order.Speed = last_order.Speed;
      new_order.Interception = _logic.AirInterceptions[0].Code;
      new_order.From = new HexCoor(hex);
      new_order.To = new HexCoor(to);
      new_order.CurrentLoc(counter.XLoc, counter.YLoc);
      MakePath(new_order.From, new_order.To, new_order.Path);
      if (counter.Orders.Count == 0) counter.Orders.Add(new List<AirMission>());
      counter.Orders[0].Add(new_order);
      }

    // total time that planes will loiter is the maximum of all mission durations
    private bool EndOfMission(AirCounter flight, AirMission order, HexCoor to)
      {
      // A dynamic order is timed from its own Starting, and a regular one from the counter's
      // Starting. Example: Speed 300 and HexSize 10 give 120 s per hex, so a 4-hex leg ends 480 s
      // after that start.
      if (IsDynamicOrder(order))
        return (CurrentTime.Total() >= order.Starting.Total()
            + OrderDuration(flight, order));
      return (CurrentTime.Total() >= (flight.Starting.Total()
            + OrderDuration(flight, order)));
      }

    private void TurnAround()
      {
      for (int x = 0; x < Width; x++)
        for (int y = 0; y < Height; y++)
          {
          _thex.Set(x, y);
          TurnAround(_thex);
          }
      }

    private void TurnAround(HexCoor hex)
      {
      // The index is not advanced after a removal, because the next counter has shifted into the
      // same slot.
      int n = 0;
      while (n < Counters(hex).Count)
        {
        if (TurnAround(n, hex))
          {
          // counter was removed so retry index
          }
        else n++; // increment index
        }
      }

    private bool TurnAround(int idx, HexCoor hex)
      {
      Counter counter = Counters(hex)[idx];
      BaseItem counter_base = counter.Base;
      if (!counter_base.IsAirUnit()) return false;
      if (!counter.HasFlag(Counter.XTurnAround)) return false;
      // Example: with TurnDelta 2, a flight that landed at 3600 s can rejoin from 10800 s.
      if (CurrentTime.Total() < (counter.Starting.Total() + _logic.TurnDelta * 3600))
        return false;

      return CombineWithSquadron(idx, hex);
      }

    /// <summary>
    /// Only counters before idx are searched for a squadron with the same Base that is not itself a
    /// flight. On a match, the flight's aircraft are added to it and the flight is removed. With no
    /// match, the flight loses its flight and turnaround flags, has its counts reset, and stays as
    /// a squadron of its own.
    /// </summary>
    private bool CombineWithSquadron(int idx, HexCoor hex)
      {
      AirCounter flight = (AirCounter)Counters(hex)[idx];
      BaseItem flight_base = flight.Base;
      for (int n = 0; n < idx; n++)
        {
        Counter squadron = Counters(hex)[n];
        if ((squadron.Base == flight_base) && !squadron.HasFlag(Counter.XIsFlight))
          {
          (squadron as AirCounter).Number += flight.Number;
          Counters(hex).RemoveAt(idx);
          return true;
          }
        }
      flight.DelFlag(Counter.XTurnAround | Counter.XIsFlight);
      flight.InitCounts();
      return false;
      }

    private void SetStarting(HexCoor hex)
      {
      foreach (Counter counter in Counters(hex))
        {
        BaseItem std_base = counter.Base;
        // A sea unit with no orders has its start time moved to now.
        if (std_base.IsSeaUnit())
          {
          if ((counter as SeaCounter).Orders.Count == 0)
            counter.Starting = new Time(CurrentTime);
          }
        if (std_base.IsAirUnit() && !counter.HasFlag(Counter.XIsFlight))
          SetStarting((AirCounter)counter);
        }
      }

    /// <summary>
    /// Takeoff delays count from counter.Starting, so when Starting moves to now, each first
    /// mission's delay is cut by the elapsed time to keep its absolute takeoff moment, never going
    /// below zero. Example: Starting 3600, now 10800 and Takeoff 9000 give Takeoff 1800, still
    /// launching at 12600.
    /// </summary>
    private void SetStarting(AirCounter counter)
      {
      int total = CurrentTime.Total() - counter.Starting.Total();
      counter.Starting = new Time(CurrentTime);
      foreach (List<AirMission> orders in counter.Orders)
        {
        if (orders.Count == 0) continue;
        AirMission order = orders[0];
        if (order.Takeoff == 0) continue;
        order.Takeoff -= total;
        if (order.Takeoff < 0) order.Takeoff = 0;
        }
      }

    private void MakePaths()
      {
      for (int x = 0; x < Width; x++)
        for (int y = 0; y < Height; y++)
          {
          _ahex.Set(x, y);
          MakePaths(_ahex);
          }
      }

    private void MakePaths(HexCoor hex)
      {
      foreach (Counter counter in Counters(hex))
        {
        BaseItem std_base = counter.Base;
        if (std_base.IsAirUnit())
          {
          MakePath((AirCounter)counter);
          }
        }
      }

    private void MakePath(AirCounter counter)
      {
      foreach (List<AirMission> orders in counter.Orders)
        foreach (AirMission order in orders)
          {
          MakePath(order.From, order.To, order.Path);
          }
      }

    private void CheckPersistence(AirCounter air_counter, List<AirMission> orders)
      {
      if (orders.Count == 0) return;
      AirMission order = orders[0];
      // A perpetual order list is copied with AirMission's copy constructor, delayed by one turn
      // of TurnDelta hours, and appended so it launches again. The caller then removes the
      // original list.
      if (order.HasFlag(Mission.XPerpetual))
        {
        List<AirMission> repeat = orders.ConvertAll(mission => new AirMission(mission));
        repeat[0].Takeoff += 3600 * _logic.TurnDelta;
        air_counter.Orders.Add(repeat);
        }
      }

    private void MakeFlights(HexCoor hex, List<AirCounter> new_flights, List<HexCoor> changed_hex)
      {
      foreach (Counter counter in Counters(hex))
        {
        BaseItem std_base = counter.Base;
        if (std_base.IsAirUnit() && !counter.HasFlag(Counter.XIsFlight))
          {
          AirCounter air_counter = (AirCounter)counter;
          int n = 0;
          // n is not advanced when a list launches, because its removal shifts the next list into
          // place.
          while (n < air_counter.Orders.Count)
            {
            List<AirMission> orders = air_counter.Orders[n];
            if (MakeFlights(air_counter, hex, orders, new_flights))
              {
              CheckPersistence(air_counter, orders);
              air_counter.Orders.RemoveAt(n);
              }
            else n++;
            }
          }
        }
      // New flights are inserted at the front of the hex only after the foreach ends, because
      // changing Counters(hex) while enumerating it would throw. The shared buffer is cleared for
      // the next hex.
      if (new_flights.Count != 0)
        {
        for (int n = 0; n < new_flights.Count; n++)
          {
          Counters(hex).Insert(n, new_flights[n]);
          }
        changed_hex.Add(new HexCoor(hex));
        new_flights.Clear();
        }
      }

    private bool MakeFlights(AirCounter air_counter, HexCoor hex, List<AirMission> orders, List<AirCounter> new_flights)
      {
      if (orders.Count == 0) return false;
      AirMission order = orders[0];
      int number = order.Number;
      // The flight size is capped by what the squadron still has, and nothing launches from an
      // empty squadron.
      if (number > air_counter.Number) number = air_counter.Number;
      if (number == 0) return false;
      // Takeoff is an offset in seconds from the squadron's Starting.
      if (order.Takeoff != 0)
        {
        Time stamp = new Time(air_counter.Starting);
        stamp.Advance(order.Takeoff);
        if (CurrentTime.Total() < stamp.Total()) return false;
        }
      // The start hex is updated when the squadron, for example aboard a ship, has moved since the
      // order was made.
      if (!order.From.Equals(hex)) // if this aircraft moved, revise takeoff location
        {
        order.From = new HexCoor(hex);
        order.Path.Clear();
        MakePath(order.From, order.To, order.Path);
        }
      AirCounter flight = new AirCounter(air_counter.Base);
      flight.Flags = air_counter.Flags;
      flight.AddFlag(Counter.XIsFlight);
      flight.DelFlag(Counter.XOnSurface);
      flight.Friction = air_counter.Friction;
      flight.Detection = air_counter.Detection;
      flight.Number = number;
      flight.Altitude = AltitudeOf(flight, order);
      flight.AirBase = air_counter.AirBase;
      flight.SeaBase = air_counter.SeaBase;
      // The flight takes the same order list object, and the caller removes it from the squadron,
      // so ownership passes to the flight.
      flight.Orders = new List<List<AirMission>>(new List<AirMission>[] { orders });
      flight.Starting = new Time(CurrentTime);

      AirTasking tasking = _logic.ToAirTasking(order.Tasking);
      if (tasking == null) flight.SetActive(air_counter.Active);
      else
        {
        // When the tasking's load is not available, an anti-radiation tasking falls back to a land
        // attack load.
        if (!flight.SelectActive(tasking.Load))
          if (tasking.Load == Load.AntiRadiation)
            flight.SelectActive(Load.LandAttack);
        }
      new_flights.Add(flight);
      air_counter.Number -= number;
      CheckStation(flight, hex);
      return true;
      }

    void CheckStation(AirCounter counter, HexCoor hex)
      {
      foreach (AirMission order in counter.Orders[0])
        CheckStation(counter, hex, order);
      }

    /// <summary>
    /// A sea-based stationary patrol close to its ship is tied to that ship, through the Target and
    /// Thex that FindStation reads. Its distance must be at most MaxStation, and for any altitude
    /// other than the first code it must also be within one hex.
    /// </summary>
    void CheckStation(AirCounter counter, HexCoor hex, AirMission order)
      {
      if (counter.SeaBase == null) return;
      if (order.Flight != _logic.PatrolCode) return;
      if (!order.From.Equals(order.To)) return;
      int hex_dist = HexCoor.Range(order.From, hex);
      if ((hex_dist * _logic.HexSize) > _logic.MaxStation) return;
      if (order.Altitude != _logic.Altitudes[0].Code)
        if (hex_dist > 1) return;

      order.Target = counter.SeaBase;
      order.Thex = new HexCoor(hex);
      }

    private AltitudeValue AltitudeOf(AirCounter counter, AirMission order)
      {
      BaseItem std_base = counter.Base;
      Aircraft aircraft = (Aircraft)std_base.Base;
      // The first altitude code counts as normal: High for aircraft, LMed for helicopters.
      // Anything else is Low or VLow.
      bool normal = order.Altitude == _logic.Altitudes[0].Code;
      if (aircraft.IsHelicopter())
        return normal ? AltitudeValue.LMed : AltitudeValue.VLow;
      return normal ? AltitudeValue.High : AltitudeValue.Low;
      }

    // do not round up so that a two hex move stays in the same hex
    private HexCoor AvoidHex(HexCoor from, HexCoor to, int avoid_dist)
      {
      // Returns the point avoid_dist hexes from `from`, directly away from `to`, clamped to the
      // map. Example: from (4,4) to (4,7) with a Range of 3 and avoid_dist 2 gives y = 4 - 6/3 =
      // 2, so (4,2).
      int hex_dist = HexCoor.Range(from, to);
      int dx = to.X - from.X;
      int dy = to.Y - from.Y;
      int x = from.X - ((avoid_dist * dx) / hex_dist);
      int y = from.Y - ((avoid_dist * dy) / hex_dist);
      HexCoor avoid = new HexCoor(x, y);
      if (avoid.X < 0) avoid.X = 0;
      if (avoid.Y < 0) avoid.Y = 0;
      if (avoid.X >= Width) avoid.X = Width - 1;
      if (avoid.Y >= Height) avoid.Y = Height - 1;
      return avoid;
      }

    private void Replenishment(List<HexCoor> changed_hex)
      {
      int total = CurrentTime.Total();
      // Replenishment runs only on steps where the clock is an exact multiple of SeaInterval.
      if ((total % _logic.SeaInterval) == 0)
        {
        for (int x = 0; x < Width; x++)
          for (int y = 0; y < Height; y++)
            {
            _ahex.Set(x, y);
            Replenishment(_ahex, changed_hex);
            }
        }
      }

    private void Replenishment(HexCoor hex, List<HexCoor> changed_hex)
      {
      foreach (Counter counter in Counters(hex))
        {
        BaseItem std_base = counter.Base;
        if (std_base.IsSeaUnit()) // this includes Convoys
          Replenishment((SeaCounter)counter, hex, changed_hex);
        }
      }

    private void Replenishment(SeaCounter counter, HexCoor hex, List<HexCoor> changed_hex)
      {
      // too fast or unsuitable for tanker etc.
      if (counter.FuelUsed == 0) return;
      if (!CanTanker(counter, hex)) return;
      // Each replenishment removes Replenish.Fuel of used fuel, floored at zero.
      counter.FuelUsed -= _logic.Replenish.Fuel;
      if (counter.FuelUsed < 0) counter.FuelUsed = 0;
      changed_hex.Add(new HexCoor(hex));
      }

    private bool CanTanker(SeaCounter counter, HexCoor hex)
      {
      BaseItem std_base = counter.Base;
      Craft craft = std_base.Base;
      if (counter.Orders.Count != 0)
        {
        SeaMission order = counter.Orders[0];
        // A ship ordered faster than the replenishment speed cannot refuel, and neither can a
        // submerged undersea craft.
        if (order.Speed > _logic.Replenish.Speed) return false;
        }
      if (craft.IsUndersea() && !counter.HasFlag(Counter.XOnSurface)) return false;
      return MovingWithTanker(counter, hex);
      }

    private bool MovingWithTanker(SeaCounter counter, HexCoor hex)
      {
      SeaCounter flagship = FlagshipOf(counter, hex);
      if (flagship == null) return false;
      // A flagship with orders must be on a replenishment operation. Then any qualifying sea
      // counter in the hex counts as the tanker when it is sailing with the group: both idle, both
      // with one-hex paths, or both heading to the same next hex.
      if ((flagship.Orders.Count != 0) && (flagship.Orders[0].Operations != _logic.ReplenishCode)) return false;
      foreach (Counter col in Counters(hex))
        {
        BaseItem std_base = col.Base;
        if (!std_base.IsSeaUnit()) continue;
        if (!CanTanker((SeaCounter)col)) continue;
        if ((flagship.Orders.Count == 0) && ((col as SeaCounter).Orders.Count == 0)) return true;
        if ((flagship.Orders.Count != 0) && ((col as SeaCounter).Orders.Count != 0))
          {
          List<HexCoor> path = flagship.Orders[0].Path;
          List<HexCoor> routing = (col as SeaCounter).Orders[0].Path;
          if ((path.Count == 1) && (routing.Count == 1)) return true;
          if ((path.Count == 1) || (routing.Count == 1)) return false;
          if(path[1].Equals(routing[1])) return true;
          }
        }
      return false;
      }

    private void ResolveOperations(List<HexCoor> changed_hex, List<Hit> hits)
      {
      int n = 0;
      while (n < _air_operations.Count)
        {
        AirOperation operation = _air_operations[n];
        // Called only at turn boundaries, so Takeoff counts down in turns.
        if (operation.Takeoff == 0)
          ResolveOperation(n, changed_hex, hits); // will remove the operation from the list
        else
          {
          operation.Takeoff -= 1;
          n++;
          }
        }
      }

    private void AdvanceOperations(List<HexCoor> changed_hex, List<Hit> hits)
      {
      // BeginningOfTurn is checked before the clock moves, so operation flights are made on the
      // first step of a turn, after ResolveOperations ran at the end of the previous step.
      if (BeginningOfTurn())
        foreach (AirOperation operation in _air_operations)
          if (operation.Takeoff == 0)
            MakeFlights(operation, changed_hex);
      AirEngagements(hits);
      }

    void MakeFlights(AirOperation operation, List<HexCoor> changed_hex)
      {
      // Each package stores its own flight, which is null when the parent squadron is empty. These
      // flights are not placed in any hex list here.
      foreach (Package package in operation.Packages)
        {
        package.Flight = MakeFlight(FindParent(operation, package), operation, package);
        }
      changed_hex.Add(operation.From);
      }

    private AirCounter MakeFlight(AirCounter air_counter, AirOperation operation, Package package)
      {
      int number = package.Number;
      if (number > air_counter.Number) number = air_counter.Number;
      if (number == 0) return null;
      AirCounter flight = new AirCounter(air_counter.Base);
      flight.Flags = air_counter.Flags;
      flight.AddFlag(Counter.XIsFlight);
      flight.DelFlag(Counter.XOnSurface);
      flight.Friction = air_counter.Friction;
      flight.Detection = air_counter.Detection;
      flight.Number = number;
      flight.AirBase = air_counter.AirBase;
      flight.SeaBase = air_counter.SeaBase;

      // The package's operation selects the load from AirOperation.Load, with the same
      // anti-radiation fallback as MakeFlights.
      uint load = AirOperation.Load[package.Operation];
      if (!flight.SelectActive(load))
        if (load == Load.AntiRadiation)
          flight.SelectActive(Load.LandAttack);
      air_counter.Number -= number;
      return flight;
      }

    private bool BeginningOfTurn()
      {
      // True only at exactly hh:00:00 with the hour a multiple of TurnDelta. Example: with
      // TurnDelta 4 that is 00:00, 04:00, 08:00 and so on.
      return (_current_time.Second == 0)
          && (_current_time.Minute == 0)
          && ((_current_time.Hour % _logic.TurnDelta) == 0);
      }

    private void FixUpAirOperations()
      {
      foreach (AirOperation operation in _air_operations)
        FixUpAirOperation(operation);
      }

    private void FixUpAirOperation(AirOperation operation)
      {
      // Only the first package is checked. If its unit has left From, the adjacent hexes are tried
      // in direction order, and From moves to the first one holding it. Otherwise From is left
      // unchanged.
      HexCoor from = operation.From;
      Package package = operation.Packages[0];
      if (FoundUnits(package.Index, from) == null)
        for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction))
          {
          if (!IsHex(direction, from, ref _fhex)) continue;
          if (FoundUnits(package.Index, _fhex) == null) continue;
          operation.From = new HexCoor(_fhex);
          break;
          }
      }

    private Counter FoundUnits(int index, HexCoor hex)
      {
      foreach (Counter counter in Counters(hex))
        {
        BaseItem base_item = counter.Base;
        if (base_item.Index == index) return counter;
        }
      return null;
      }

    /// <summary>
    /// Returns true for a step inside a turn, and false when the step reached a turn boundary and
    /// the end-of-turn work ran.
    /// </summary>
    public bool Advance(List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots, int seconds=1)
      {
      AdvanceOperations(changed_hex, hits);
      DamageControl(changed_hex);
      Replenishment(changed_hex);
      AdvanceUnits(changed_hex, hits, shots);
      Intercept(changed_hex);
      AdvanceShots(changed_hex, hits);
      Engage(changed_hex, hits, shots);
      _current_time.Advance(seconds);
      if (!BeginningOfTurn()) return true;

      TurnAround();
      ResolveSAM(hits);
      ResolveOperations(changed_hex, hits);
      AdvanceTurn();
      return false;
      }

    public bool EndOfScenario()
      {
      return (CurrentTurn > MaximumTurn) || IsEarlyTermination();
      }

    public void AdvanceTurn()
      {
      CurrentTurn++;
      SetStarting();
      }

    public int OrderDuration(SeaCounter counter, SeaMission order)
      {
      BaseItem std_base = counter.Base;
      Craft craft = std_base.Base;
      SeaGroup group = _logic.ToSeaGroup(craft.Notation);
      if (group == null) return 0;
      // A fixed duration is given in hours. Otherwise the path steps, excluding the start hex, are
      // timed at speed divided by maneuver cost and rounded up to a whole SeaInterval. Example:
      // speed 20, cost 1 and HexSize 10 give 1800 s per hex; a 4-hex path gives 5400 s, which
      // becomes 6000 s with a SeaInterval of 1000.
      if (order.Duration != 0) return 3600 * order.Duration;
      SeaManeuver maneuver = group.ToManeuver(order.Maneuver);
      int real_speed = (int)((order.Speed / maneuver.Cost) + 0.5);
      int travel_time = (3600 * _logic.HexSize) / real_speed; // seconds to each hex
      int travel = (order.Path.Count - 1) * travel_time;
      int interval = _logic.SeaInterval;
      if ((travel % interval) != 0) travel += (interval - (travel % interval)); // ceiling to another sea turn
      return travel;
      }

    public int OrderDuration(AirCounter counter, AirMission order)
      {
      // Loiter is given in minutes. Example: Speed 300 and HexSize 10 over 5 hexes give 600 s.
      if (order.Loiter != 0) return 60 * order.Loiter;
      int travel_time = (3600 * _logic.HexSize) / order.Speed; // seconds to each hex
      return HexCoor.Range(order.From, order.To) * travel_time;
      }

    /// <summary>
    /// Replays the orders from counter.Starting and returns the path hex the unit should show at
    /// time total. A fixed-duration order holds the current hex. A hex is returned once its arrival
    /// time is more than half a hex beyond total. Example: path A, B, C at 100 s per hex from 0
    /// shows A up to total 50, B after 50 and up to 150, and so on.
    /// </summary>
    public HexCoor FutureHex(SeaCounter counter, HexCoor hex, int total)
      {
      BaseItem std_base = counter.Base;
      Craft craft = std_base.Base;
      SeaGroup group = _logic.ToSeaGroup(craft.Notation);
      if (group == null) return hex;
      int duration = counter.Starting.Total();
      HexCoor to = new HexCoor(hex);
      foreach (SeaMission order in counter.Orders)
        {
        if (order.Duration != 0)
          {
          duration += (3600 * order.Duration);
          if (duration > total) return to;
          continue;
          }
        double v1 = duration;
        SeaManeuver maneuver = group.ToManeuver(order.Maneuver);
        int real_speed = (int)((order.Speed / maneuver.Cost) + 0.5);
        int travel_time = (3600 * _logic.HexSize) / real_speed; // seconds to each hex
        foreach (HexCoor mhex in order.Path)
          {
          v1 += travel_time;
          if (v1 > (total + travel_time / 2)) return mhex;
          to.Set(mhex);
          }
        duration += OrderDuration(counter, order);
        }
      return to;
      }

    public HexCoor FutureHex(AirCounter counter, HexCoor hex, int total)
      {
      if (counter.Orders.Count == 0) return hex;
      List<AirMission> orders = counter.Orders[0];
      int duration = counter.Starting.Total();
      HexCoor to = new HexCoor(hex);
      foreach (AirMission order in orders)
        {
        // A dynamic order is timed from its own Starting, and the replay stops after it.
        if (IsDynamicOrder(order)) duration = order.Starting.Total();
        if (order.Loiter > 0)
          {
          // A loitering flight runs its path forward, then backward without the end hexes (A B C B
          // A B C for a three-hex path), at loiter speed until the loiter minutes pass.
          int loiter_speed = (int)(order.Speed * _logic.LoiterSpeed);
          int travel_time = (3600 * _logic.HexSize) / loiter_speed; // seconds to each hex
          double v2 = duration + 60 * order.Loiter;
          while (duration < v2)
            {
            foreach (HexCoor mhex in order.Path)
              {
              duration += travel_time;
              if (duration > (total + travel_time / 2))
                return mhex;
              to.Set(mhex);
              }
            for (int n = order.Path.Count - 2; n > 0; n--)
              {
              HexCoor chex = order.Path[n];
              duration += travel_time;
              if (duration > (total + travel_time / 2))
                return chex;
              to.Set(chex);
              }
            }
          }
        else
          {
          int dspeed = order.Speed;
          int travel_time = (3600 * _logic.HexSize) / dspeed; // seconds to each hex
          foreach (HexCoor mhex in order.Path)
            {
            duration += travel_time;
            if (duration > (total + travel_time / 2))
              return mhex;
            to.Set(mhex);
            }
          }
        if (IsDynamicOrder(order)) break;
        }
      return to;
      }

    public HexCoor FutureTakeoff(AirCounter counter, HexCoor from, int takeoff)
      {
      // For a sea-based flight with a delay, the ship's hex is predicted takeoff times TurnDelta
      // hours ahead.
      if ((counter.SeaBase == null) || (takeoff == 0)) return from;
      int effective = 3600 * takeoff * _logic.TurnDelta;
      return FutureHex(counter.SeaBase, from, CurrentTime.Total() + effective);
      }

    public void MakeFlights(List<HexCoor> changed_hex)
      {
      List<AirCounter> new_flights = new List<AirCounter>();
      for (int x = 0; x < Width; x++)
        for (int y = 0; y < Height; y++)
          {
          _thex.Set(x, y);
          MakeFlights(_thex, new_flights, changed_hex);
          }
      }

    public void TrimShots()
      {
      // A shot is dropped once its missile, at Speed per hour, has had time to cover the full
      // range. Example: 3 hexes at HexSize 10 is 30, and at speed 600 that takes 0.05 h, or 180 s.
      int cutoff = CurrentTime.Total();
      int n = 0;
      while (n < Shots.Count)
        {
        Shot shot = Shots[n];
        double range = HexCoor.Range(shot.From, shot.To) * _logic.HexSize;
        double delta_hours = (cutoff - shot.Started) / 3600.0;
        if ((delta_hours * shot.Missile.Speed) >= range)
          Shots.RemoveAt(n);
        else n++;
        }
      }
    }
  }
