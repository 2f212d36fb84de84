/*
 * Resolves detection checks and air interception on a hex board. Encounter builders roll random
 * detection checks (sonar, visual, radar) between opposing counters and record each result with
 * AddEncounter. MakePath builds hex lists between two coordinates, either along a straight row,
 * column or diagonal, or by walking along a line equation. On ticks that fall on
 * _logic.AirInterval, Intercept gathers candidate intercepts across the board, asserts them as
 * facts to _logic, reads back one order per candidate and rewrites the air counter's mission list;
 * Engage then resolves combat and applies the accumulated NewLosses. The scratch fields
 * _intercepts, _ibuilder, _phex, _ihex0, _ihex1 and _ehex are reused by successive calls.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace VELRINIX
{
	public partial class Scenario : Chart
	{
		/// <summary>
		/// Air-versus-sea radar check in which the aircraft's Capability is tested against the
		/// ship's Signature. A radius above 3 applies a -1 modifier and a radius below 3 applies
		/// +1, so exactly 3 leaves both values unchanged. Only the ship's first order adds radar
		/// modifiers, passed with side index 1. A failed roll is still recorded, as
		/// EncounterValue.None.
		/// </summary>
		void BuildSurfaceEncounter(SeaCounter sea_counter, HexCoor hex, AirCounter air_counter, 
				HexCoor from, int radius)
		{
			BaseItem be_sea = sea_counter.Base;
			Seacraft ss = (Seacraft) be_sea.Base;
			BaseItem be_air = air_counter.Base;
			Aircraft ac = (Aircraft) be_air.Base;
			int sensitive = ac.Capability;
			int signature = ss.Signature;
			if (radius > 3) _logic.ApplyModifier(-1, ref sensitive, ref signature);
			else if (radius < 3) _logic.ApplyModifier( 1, ref sensitive, ref signature);
			if (sea_counter.Orders.Count > 0)
			{
				SeaMission order = sea_counter.Orders[0];
				_logic.ApplyRadarModifiers(ref sensitive, ref signature, order, 1);
			}
			// prob is a percentage: with prob 40, a NextRandom()*100 value below 40 counts as a
			// detection.
			double prob = _logic.EncounterSeaSeaRadar(sensitive, signature);
			if (NextRandom()*100 < prob)
			{
				AddEncounter(air_counter, from, sea_counter, hex, prob, EncounterValue.Radar);
				Log("Successful Radar detect prob {0}% against {1} {2}", (int)prob,
					_oob.Setting.NameOf[be_sea.Force], be_sea.Name); 
			}
			else AddEncounter(air_counter, from, sea_counter, hex, prob, EncounterValue.None);
		}
		/// <summary>
		/// Checks every counter in the from hex against sea_counter. Only enemy sea units that can
		/// fire are considered. The from-hex counter is passed as the detector (sea_counter0) and
		/// sea_counter as the one detected (sea_counter1), so argument order decides whose
		/// Capability and whose Signature are used.
		/// </summary>
		void BuildEncounters(SeaCounter sea_counter, HexCoor hex, HexCoor from)
		{
			SideValue side = SideOf(sea_counter);
			foreach (Counter counter in Counters(from))
			{
				BaseItem be2 = counter.Base;
				if (SideOf(counter) != side &&
					be2.IsSeaUnit() && counter.CanFire())
				{
					SeaCounter sea_counter1 = (SeaCounter) counter;
					if (Overlapping(sea_counter, sea_counter1, hex, from))
					{
						// Sonar is used when either side is submerged. Otherwise the surface check
						// runs, which tries visual detection first and then radar.
						if (Counter.IsSubmerged(sea_counter) ||
							Counter.IsSubmerged(sea_counter1))
							BuildSonarEncounter(sea_counter, hex, sea_counter1, from);
						else BuildSurfaceEncounter(sea_counter, hex, sea_counter1, from);
					}
				}
			}
		}

		/// <summary>
		/// Sonar check in which the detector (sea_counter0, in from) uses Capability against the
		/// target's Signature. Each side's first order adds sonar modifiers, with index 0 for the
		/// detector and 1 for the target. Whether sonar is active comes from the detector's
		/// flagship emission setting.
		/// </summary>
		void BuildSonarEncounter(SeaCounter sea_counter1, HexCoor hex,
				SeaCounter sea_counter0, HexCoor from)
		{
			BaseItem be1 = sea_counter1.Base;
			Craft cs1 = be1.Base;
			BaseItem be0 = sea_counter0.Base;
			Craft cs0 = be0.Base;
			bool is_active = IsActiveSonar(sea_counter0, from);
			// The cast throws if the area at hex is not a SeaHex. Depth then selects the shallow
			// tables (Depth up to 1) or the deep tables.
			SeaHex sea = (SeaHex) Area(hex);

			int sensitive = cs0.Capability;
			int signature = cs1.Signature;
			if (sea_counter0.Orders.Count > 0)
			{
				SeaMission order0 = sea_counter0.Orders[0];
				_logic.ApplySonarModifiers(ref sensitive, ref signature, order0, 0);
			}
			if (sea_counter1.Orders.Count > 0)
			{
				SeaMission order1 = sea_counter1.Orders[0];
				_logic.ApplySonarModifiers(ref sensitive, ref signature, order1, 1);
			}
			double prob = 0.0;
			if (sea.Depth <= 1)
				prob = (is_active) ? _logic.EncounterActiveShallow(sensitive, signature) :
										    _logic.EncounterPassiveShallow(sensitive, signature);
			else prob = (is_active) ? _logic.EncounterActiveDeep(sensitive, signature) :
										_logic.EncounterPassiveDeep(sensitive, signature);
			if (NextRandom()*100 < prob)
			{
				AddEncounter(sea_counter0, from, sea_counter1, hex, prob, EncounterValue.Sonar);
				Log("Successful Sonar detect prob {0}% against {1} {2}", (int)prob,
					_oob.Setting.NameOf[be1.Force], be1.Name); 
			}
			else AddEncounter(sea_counter0, from, sea_counter1, hex, prob, EncounterValue.None);
		}
		/// <summary>
		/// Visual detection is tried first, using the two ships' Size values. On success the
		/// encounter is recorded and the method returns, so radar is only tried after a failed
		/// visual roll. Radar is tried only if either flagship emits radar. When neither does, a
		/// failed visual roll leaves no encounter record at all.
		/// </summary>
		void BuildSurfaceEncounter(SeaCounter sea_counter1, HexCoor hex,
				SeaCounter sea_counter0, HexCoor from)
		{
			BaseItem be1 = sea_counter1.Base;
			Seacraft ss1 = (Seacraft) be1.Base;
			BaseItem be0 = sea_counter0.Base;
			Seacraft ss0 = (Seacraft) be0.Base;
			double prob = _logic.EncounterSeaSeaVisual(ss0.Size, ss1.Size);
			if (NextRandom()*100 < prob)
			{
				AddEncounter(sea_counter0, from, sea_counter1, hex, prob, EncounterValue.Visual);
				Log("Successful Visual detect prob {0}% against {1} {2}", (int)prob,
					_oob.Setting.NameOf[be1.Force], be1.Name); 
				return;
			}
			// The target's radar use is checked at hex and the detector's at from, matching where
			// each counter sits.
			if (IsUsingRadar(sea_counter0, from) || IsUsingRadar(sea_counter1, hex))
			{
				int sensitive = ss0.Capability;
				int signature = ss1.Signature;
				if (sea_counter0.Orders.Count > 0)
				{
					SeaMission order0 = sea_counter0.Orders[0];
					_logic.ApplyRadarModifiers(ref sensitive, ref signature, order0, 0);
				}
				if (sea_counter1.Orders.Count > 0)
				{
					SeaMission order1 = sea_counter1.Orders[0];
					_logic.ApplyRadarModifiers(ref sensitive, ref signature, order1, 1);
				}
				prob = _logic.EncounterSeaSeaRadar(sensitive, signature);
				if (NextRandom()*100 < prob)
				{
					AddEncounter(sea_counter0, from, sea_counter1, hex, prob, EncounterValue.Radar);
					Log("Successful Radar detect prob {0}% against {1} {2}", (int)prob,
						_oob.Setting.NameOf[be1.Force], be1.Name); 
				}
				else AddEncounter(sea_counter0, from, sea_counter1, hex, prob, EncounterValue.None);
			}
		}
		/// <summary>
		/// Looks up the emission code of the flagship's first order in _logic.SeaEmissions and
		/// returns the Active flag of the first entry that matches. No orders or no matching code
		/// gives false.
		/// </summary>
		bool IsActiveSonar(SeaCounter sea_counter, HexCoor hex)
		{
			SeaCounter ship = FlagshipOf(sea_counter, hex);
			if (ship.Orders.Count > 0)
			{
				SeaMission sm = ship.Orders[0];
				for (int i = 0; i < _logic.SeaEmissions.Count; i++)
					if (_logic.SeaEmissions[i].Code == sm.Emission)
						return _logic.SeaEmissions[i].Active;
			}
			return false;
		}
		/// <summary>
		/// Same lookup as IsActiveSonar, but returns the matching entry's Radar flag.
		/// </summary>
		bool IsUsingRadar(SeaCounter sea_counter, HexCoor hex)
		{
			SeaCounter ship = FlagshipOf(sea_counter, hex);
			if (ship.Orders.Count > 0)
			{
				SeaMission sm = ship.Orders[0];
				for (int i = 0; i < _logic.SeaEmissions.Count; i++)
					if (_logic.SeaEmissions[i].Code == sm.Emission)
						return _logic.SeaEmissions[i].Radar;
			}
			return false;
		}
		/// <summary>
		/// Counters in the same hex always overlap, and counters more than one hex apart never do.
		/// Adjacent counters overlap only when either flagship's first order has a one-hex path.
		/// MakePath yields exactly one hex when from equals to, so such a ship is holding its
		/// position.
		/// </summary>
		bool Overlapping(SeaCounter sea_counter0, SeaCounter sea_counter1, HexCoor hex, HexCoor from)
		{
			int range = HexCoor.Range(hex, from);
			if (range == 0) return true;
			if (range > 1) return false;

			SeaCounter ship0 = FlagshipOf(sea_counter0, hex);
			if (ship0.Orders.Count > 0 && ship0.Orders[0].Path.Count == 1) return true;
			SeaCounter ship1 = FlagshipOf(sea_counter1, from);
			if (ship1.Orders.Count > 0 && ship1.Orders[0].Path.Count == 1) return true;
			return false;
		}
		/// <summary>
		/// Range 0 or 1 gives true and anything farther gives false. The flight's orders are not
		/// consulted.
		/// </summary>
		bool Overlapping(AirCounter air_counter, SeaCounter sea_counter, HexCoor hex, HexCoor from)
		{
			int range = HexCoor.Range(hex, from);
			if (range == 0) return true;
			if (range > 1) return false;
			return true;
		}
		/// <summary>
		/// The four straight helpers include both ends. For example, (2,1) to (2,4) adds (2,1),
		/// (2,2), (2,3) and (2,4).
		/// </summary>
		bool DownPath(int xfrom, int yfrom, int yto, List<HexCoor> path)
		{
			for (int y = yfrom; y <= yto; y++)
			{
				HexCoor hex = new HexCoor(xfrom, y);
				path.Add(hex);
			}
			return true;
		}
		bool UpPath(int xfrom, int yfrom, int yto, List<HexCoor> path)
		{
			for (int y = yfrom; y >= yto; y--)
			{
				HexCoor hex = new HexCoor(xfrom, y);
				path.Add(hex);
			}
			return true;
		}
		bool LeftPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x >= xto; x--)
			{
				HexCoor hex = new HexCoor(x, yfrom);
				path.Add(hex);
			}
			return true;
		}
		bool RightPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x <= xto; x++)
			{
				HexCoor hex = new HexCoor(x, yfrom);
				path.Add(hex);
			}
			return true;
		}
		/// <summary>
		/// Diagonal helpers add one column at a time, with y offset by Direction.UpDelta or
		/// DownDelta from the start column. After the first column, an extra hex one row back
		/// toward the start row is added before the column's main hex, so the path has no gaps. The
		/// Height and y &gt; 0 checks keep that extra hex on the board.
		/// </summary>
		bool UpRightPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x <= xto; x++)
			{
				int y = yfrom - Direction.UpDelta(xfrom, x);
				if (x != xfrom && y + 1 < Height)
				{
					HexCoor extra = new HexCoor(x, y + 1);
					path.Add(extra);
				}
				HexCoor hex = new HexCoor(x, y);
				path.Add(hex);
			}
			return true;
		}
		bool DownRightPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x <= xto; x++)
			{
				int y = yfrom + Direction.DownDelta(xfrom, x);
				if (x != xfrom && y > 0)
				{
					HexCoor extra = new HexCoor(x, y - 1);
					path.Add(extra);
				}
				HexCoor hex = new HexCoor(x, y);
				path.Add(hex);
			}
			return true;
		}
		bool UpLeftPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x >= xto; x--)
			{
				int y = yfrom - Direction.UpDelta(xfrom, x);
				if (x != xfrom && y + 1 < Height)
				{
					HexCoor extra = new HexCoor(x, y + 1);
					path.Add(extra);
				}
				HexCoor hex = new HexCoor(x, y);
				path.Add(hex);
			}
			return true;
		}
		bool DownLeftPath(int xfrom, int yfrom, int xto, List<HexCoor> path)
		{
			for (int x = xfrom; x >= xto; x--)
			{
				int y = yfrom + Direction.DownDelta(xfrom, x);
				if (x != xfrom && y > 0)
				{
					HexCoor extra = new HexCoor(x, y - 1);
					path.Add(extra);
				}
				HexCoor hex = new HexCoor(x, y);
				path.Add(hex);
			}
			return true;
		}
		/// <summary>
		/// Walks from from toward to along the line y = m*x + b. At each hex it steps to the
		/// neighbour in dir1, or else the clockwise or counterclockwise direction, whose side the
		/// line crosses. A neighbour is appended only if it is closer to to, but the walk moves
		/// onto it either way. Returning false leaves a partial path, and _phex holds the walker's
		/// position.
		/// </summary>
		bool GeneralPath(DirectionValue dir1, HexCoor from, HexCoor to, List<HexCoor> path)
		{
			Direction dir = new Direction(dir1);
			DirectionValue clockwise = dir.Clockwise();
			DirectionValue counterclock = dir.Counterclock();

			double m, b;
			HexCoor.LineEquation(from, to, out m, out b);

			_phex.Set(from);
			DirectionValue next_dir = DirectionValue.NoDir;
			path.Add(new HexCoor(from));
			while(!_phex.Equals(to))
			{
				if (Direction.Intersects(dir1, _phex, m, b))
					next_dir = dir1;
				else if (Direction.Intersects(clockwise, _phex, m, b))
						next_dir = clockwise;
				else if (Direction.Intersects(counterclock, _phex, m, b))
						next_dir = counterclock;
				else return false; // failed to travel in the right direction(s)
				HexCoor ihex = new HexCoor(-1, -1);
				if (!IsHex(next_dir, _phex, ref ihex)) return false; // have reached the edge of board
				if (HexCoor.Range(ihex, to) < HexCoor.Range(_phex, to)) path.Add(ihex);
				_phex.Set(ihex);
			}
			return true;
		}
		/// <summary>
		/// Always clears path first, so callers pass a mission's Path to be overwritten. A shared
		/// column goes straight up or down. Otherwise Direction.FromTo gives a pair of directions,
		/// and six of those pairs map to a straight row or diagonal helper. Every other pair uses
		/// the line walk in GeneralPath.
		/// </summary>
		public bool MakePath(HexCoor from, HexCoor to, List<HexCoor> path)
		{
			path.Clear();
			int xfrom = from.X;
			int yfrom = from.Y;
			int xto = to.X;
			int yto = to.Y;
			if (xfrom == xto)
			{
				if (yfrom < yto) return DownPath(xfrom, yfrom, yto, path);
				return UpPath(xfrom, yfrom, yto, path);
			}
			DirectionValue dir1, dir2;
			Direction.FromTo(from, to, out dir1, out dir2);
			if (dir1 == DirectionValue.UpRightDir &&
				dir2 == DirectionValue.DownRightDir) return RightPath(xfrom, yfrom, xto, path);
			if (dir1 == DirectionValue.DownLeftDir &&
				dir2 == DirectionValue.UpLeftDir) return LeftPath(xfrom, yfrom, xto, path);
			if (dir1 == DirectionValue.UpDir &&
				dir2 == DirectionValue.UpRightDir) return UpRightPath(xfrom, yfrom, xto, path);
			if (dir1 == DirectionValue.DownRightDir &&
				dir2 == DirectionValue.DownDir) return DownRightPath(xfrom, yfrom, xto, path);
			if (dir1 == DirectionValue.UpLeftDir &&
				dir2 == DirectionValue.UpDir) return UpLeftPath(xfrom, yfrom, xto, path);
			if (dir1 == DirectionValue.DownDir &&
				dir2 == DirectionValue.DownLeftDir) return DownLeftPath(xfrom, yfrom, xto, path);
			return GeneralPath(dir1, from, to, path);
		}
		/// <summary>
		/// Runs only on interval ticks. For example, with AirInterval 15, total 45 runs and total
		/// 50 is skipped. The rule engine is restarted and reseeded with the interception rule
		/// before facts are asserted, so facts from earlier ticks do not carry over.
		/// </summary>
		void Intercept(List<HexCoor> changed_hex)
		{
			int total = CurrentTime.Total();
			if ((total % _logic.AirInterval) == 0)
			{
				_intercepts.Clear();
				BuildIntercepts(changed_hex);
				if (_intercepts.Count > 0)
				{
					_logic.Restart();
					_logic.Assert("(Rule Interception)");
					AssertIntercepts();
					ProcessIntercepts(changed_hex);
				}
			}
		}
		/// <summary>
		/// Each reasoned fact of length 2 carries an order name and the _intercepts index that
		/// AssertIntercepts gave the candidate. Reading stops at the first null or differently
		/// sized fact. Candidates that receive no order keep their Order value, and
		/// InvokeIntercepts ignores values it does not recognize.
		/// </summary>
		void ProcessIntercepts(List<HexCoor> changed_hex)
		{
			Reason.Fact order = _logic.Reason();
			while (order != null && order.Length() == 2)
			{
				int idx = (int) order[1].NumericValue();
				_intercepts[idx].Order = order[0].Name();
				order = _logic.Reason();
			}
			// Duplicates are removed only after orders are assigned, because the indexes in the
			// facts refer to positions before any removal.
			RemoveDuplicates();
			InvokeIntercepts(changed_hex);
		}
		/// <summary>
		/// Leaves one intercept per Target. idx advances only when the entry at idx survives its
		/// comparisons.
		/// </summary>
		void RemoveDuplicates()
		{
			int idx = 0;
			while (idx < _intercepts.Count)
				RemoveDuplicates(ref idx);
		}
		/// <summary>
		/// A later entry with the same target and a shorter range evicts the entry at idx, and idx
		/// is not advanced so the entry shifted into that slot is checked next. Equal or longer
		/// entries are removed. For ranges [3,2,2] on one target: 3 is dropped, then the second 2
		/// is dropped, leaving the first 2.
		/// </summary>
		void RemoveDuplicates(ref int idx)
		{
			Intercept i0 = _intercepts[idx];
			int range0 = HexCoor.Range(i0.From, i0.To);
			int j = idx + 1;
			while (j < _intercepts.Count)
			{
				Intercept it = _intercepts[j];
				if (i0.Target == it.Target)
				{
					int range = HexCoor.Range(it.From, it.To);
					if (range < range0) {_intercepts.RemoveAt(idx); return;} 
					else _intercepts.RemoveAt(j);
				}
				else j++;
			}
			idx++;
		}
		void InvokeIntercepts(List<HexCoor> changed_hex)
		{
			foreach (Intercept intercept in _intercepts)
			{
				if (intercept.Order == "Avoid")
					ProcessAvoid(intercept, changed_hex);
				else if (intercept.Order == "Intercept")
					ProcessIntercept(intercept, changed_hex);
				else if (intercept.Order == "Return")
					ProcessReturn(intercept, changed_hex);
				else if (intercept.Order == "Resume")
					ProcessResume(intercept, changed_hex);
			}
		}
		/// <summary>
		/// Pushes an avoid mission toward AvoidHex(From, To, 6) on top of the current mission,
		/// which stays at index 1 so MakeResume can later restore it. Altitude is set to the first
		/// entry of _logic.Altitudes.
		/// </summary>
		void ProcessAvoid(Intercept intercept, List<HexCoor> changed_hex)
		{
			AirCounter counter = intercept.Source;
			HexCoor hex = intercept.From;
			List<AirMission> missions = counter.Orders[0];
			AirMission mission = missions[0];
			AirMission avoid = new AirMission();
			avoid.Flight = _logic.AvoidCode;
			avoid.Tasking = mission.Tasking;
			avoid.Number = mission.Number;
			avoid.Altitude = _logic.Altitudes[0].Code;
			avoid.Speed = mission.Speed;
			avoid.Interception = mission.Interception;
			avoid.From = new HexCoor(hex);
			avoid.To = AvoidHex(intercept.From,  intercept.To, 6);
			avoid.Target = intercept.Target;
			avoid.Thex = new HexCoor(intercept.To);
			// Tidx records where the target sits in the counter list of its hex.
			avoid.Tidx = Counters(intercept.To).IndexOf(intercept.Target);
			avoid.Starting = new Time(CurrentTime);
			avoid.CurrentLoc(counter.XLoc, counter.YLoc);
			MakePath(avoid.From, avoid.To, avoid.Path);
			missions.Insert(0, avoid);
			changed_hex.Add(new HexCoor(hex));
		}
		/// <summary>
		/// A flight already on an intercept or avoid order is left alone, so dynamic orders never
		/// stack. Marking the target XIntercepted makes ValidInterception reject it for other
		/// flights. MakeResume and RemoveLosses clear that flag.
		/// </summary>
		void ProcessIntercept(Intercept intercept, List<HexCoor> changed_hex)
		{
			AirCounter counter = intercept.Source;
			HexCoor hex = intercept.From;
			List<AirMission> missions = counter.Orders[0];
			AirMission mission = missions[0];
			if (IsDynamicOrder(mission)) return;
			AirMission intercept_order = new AirMission();
			intercept_order.Flight = _logic.InterceptCode;
			intercept_order.Tasking = mission.Tasking;
			intercept_order.Number = mission.Number;
			intercept_order.Altitude = _logic.Altitudes[0].Code; // assumes normal
			intercept_order.Speed = mission.Speed;
			intercept_order.Interception = mission.Interception;
			intercept_order.From = new HexCoor(hex);
			intercept_order.To = new HexCoor(intercept.To);
			intercept_order.Target = intercept.Target;
			intercept_order.Target.AddFlag(Counter.XIntercepted);
			intercept_order.Thex = new HexCoor(intercept.To);
			intercept_order.Tidx = Counters(intercept.To).IndexOf(intercept.Target);
			intercept_order.Starting = new Time(CurrentTime);
			intercept_order.CurrentLoc(counter.XLoc, counter.YLoc);
			MakePath(intercept_order.From, intercept_order.To, intercept_order.Path);
			missions.Insert(0, intercept_order);
			changed_hex.Add(new HexCoor(hex));
		}
		/// <summary>
		/// The first mission is read before the list is cleared because DetermineRTB needs it.
		/// </summary>
		void ProcessReturn(Intercept intercept, List<HexCoor> changed_hex)
		{
			AirCounter counter = intercept.Source;
			HexCoor hex = intercept.From;
			List<AirMission> missions = counter.Orders[0];
			AirMission mission = missions[0];
			missions.Clear();
			DetermineRTB(counter, mission, hex);
			changed_hex.Add(new HexCoor(hex));
		}
		void ProcessResume(Intercept intercept, List<HexCoor> changed_hex)
		{
			AirCounter counter = intercept.Source;
			HexCoor hex = intercept.From;
			MakeResume(counter, hex, changed_hex);
		}
		/// <summary>
		/// Needs at least two missions: the dynamic one at index 0 and the one it interrupted at 1.
		/// A patrol is resumed by flying back to the patrol's From hex, and the patrol stays
		/// underneath. Any other flight is copied into the new mission and the original is dropped.
		/// RemoveAt(1) runs before RemoveAt(0), so index 1 still names the interrupted mission.
		/// </summary>
		void MakeResume(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
		{
			List<AirMission> missions = counter.Orders[0];
			AirMission mission0 = missions[0];
			if (mission0.Target != null) mission0.Target.DelFlag(Counter.XIntercepted);
			AirMission mission1 = missions[1];
			AirMission mission = new AirMission();
			mission.Tasking = mission1.Tasking;
			mission.Number = mission1.Number;
			mission.Altitude = _logic.Altitudes[0].Code; // assumes normal
			mission.Speed = mission1.Speed;
			mission.Interception = mission1.Interception;
			mission.From = new HexCoor(hex);
			if (mission1.Flight == _logic.PatrolCode)
			{// set resume to return to patrol station
				mission.Flight = _logic.FlyToCode;
				mission.To = new HexCoor(mission1.From);
			}
			else 
			{// resume must be to target
				mission.Flight = mission1.Flight;
				mission.To = new HexCoor(mission1.To);
				missions.RemoveAt(1); // must destroy Mission when copying Mission0
			}
			mission.CurrentLoc(counter.XLoc, counter.YLoc);
			// The start time is set on the counter here, while the avoid and intercept orders set
			// it on the mission.
			counter.Starting = new Time(CurrentTime);
			MakePath(mission.From, mission.To, mission.Path);
			missions.RemoveAt(0);
			missions.Insert(0, mission);
			changed_hex.Add(new HexCoor(hex));
		}
		/// <summary>
		/// The position i in _intercepts becomes the numeric index in every fact, and
		/// ProcessIntercepts reads it back. Flights already on a dynamic order get the richer fact
		/// set from AssertDynamic; the rest get only a Nearest fact.
		/// </summary>
		void AssertIntercepts()
		{
			for (int i = 0; i < _intercepts.Count; i++)
			{
				Intercept intercept = _intercepts[i];
				AirCounter counter = intercept.Source;
				AirMission order = counter.Orders[0][0];
				_ibuilder.Clear();
				_ibuilder.AppendFormat("(Interception \"{0}\" {1})", order.Interception, i);
				_logic.Assert(_ibuilder.ToString());
				if (IsDynamicOrder(order)) AssertDynamic(i);
				else AssertIntercept(i);
			}
		}
		/// <summary>
		/// Asserts range to the target, loss ratio, average long-range anti-air load and distance
		/// travelled since the mission's From hex. For example, Losses 2 with Number 8 gives 0.25,
		/// and InvariantCulture keeps the decimal point as '.' in the fact text. Average BVR uses
		/// integer division, so 7 weapons across 4 aircraft gives 1.
		/// </summary>
		void AssertDynamic(int idx)
		{
			Intercept intercept = _intercepts[idx];
			AirCounter counter = intercept.Source;
			AirMission mission = counter.Orders[0][0];
			
			int range = HexCoor.Range(intercept.From, intercept.To);
			_ibuilder.Clear();
			_ibuilder.AppendFormat("(Enemy \"{0}\" {1})", idx, range);
			_logic.Assert(_ibuilder.ToString());

			double losses = (double) counter.Losses / (double) counter.Number;
			_ibuilder.Clear();
			_ibuilder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "(Losses \"{0}\" {1})", idx, losses);
			_logic.Assert(_ibuilder.ToString());

			int avgbvr = TotalBVR(counter) / counter.Number;
			_ibuilder.Clear();
			_ibuilder.AppendFormat("(BVR \"{0}\" {1})", idx, avgbvr);
			_logic.Assert(_ibuilder.ToString());

			int travel = HexCoor.Range(mission.From, intercept.From);
			_ibuilder.Clear();
			_ibuilder.AppendFormat("(Travel \"{0}\" {1})", idx, travel);
			_logic.Assert(_ibuilder.ToString());
		}
		void AssertIntercept(int idx)
		{
			Intercept intercept = _intercepts[idx];
			int range = HexCoor.Range(intercept.From, intercept.To);
			_ibuilder.Clear();
			_ibuilder.AppendFormat("(Nearest {0} {1})", idx, range);
			_logic.Assert(_ibuilder.ToString());
		}
		/// <summary>
		/// Scans every hex on the board into the shared _ihex0 and adds candidates to _intercepts.
		/// </summary>
		void BuildIntercepts(List<HexCoor> changed_hex)
		{
			for (int x = 0; x < Width; x++)
				for (int y = 0; y < Height; y++)
				{
					_ihex0.Set(x, y);
					BuildIntercepts(_ihex0, changed_hex);
 				}
		}
		void BuildIntercepts(HexCoor hex, List<HexCoor> changed_hex)
		{
			foreach (Counter counter in Counters(hex))
			{
				BaseItem be = counter.Base;
				// Skips air counters for which HasFlag(Counter.Detected | Counter.Moved) holds.
				if (be.IsAirUnit() && !counter.HasFlag(Counter.Detected | Counter.Moved))
					BuildIntercepts((AirCounter) counter, hex, changed_hex);
			}
		}
		/// <summary>
		/// Flights on a dynamic order are re-registered against their existing target. Flights
		/// ordered to land do not search. Every other flight with a current mission looks for the
		/// nearest valid target.
		/// </summary>
		void BuildIntercepts(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
		{
			if (counter.Orders.Count > 0 && counter.Orders[0].Count > 0)
			{
				AirMission order = counter.Orders[0][0];
				if (IsDynamicOrder(order)) {AddIntercept(counter, hex, changed_hex); return;}
				if (order.Flight != _logic.LandCode) FindIntercept(counter, hex);
			}
		}
		/// <summary>
		/// Searches the box that MakeBox builds around hex with XIntRange. A hex is examined only
		/// when it is strictly closer than the best range so far, so the nearest hex holding a
		/// valid target wins. Among equally near hexes, the first in x-then-y scan order is kept.
		/// </summary>
		void FindIntercept(AirCounter counter, HexCoor hex)
		{
			int min_range = int.MaxValue; // arbitrary but large
			Counter target = null;
			HexCoor target_to = new HexCoor(-1, -1);
			int xmin, xmax, ymin, ymax;
MakeBox(hex, XIntRange, out xmin, out xmax, out ymin, out ymax);
			for (int ix = xmin; ix <= xmax; ix++)
				for (int jy = ymin; jy <= ymax; jy++)
				{
					_ihex1.Set(ix, jy);
					if (HexCoor.Range(hex, _ihex1) < min_range)
						FindIntercept(counter, hex, _ihex1, ref min_range, ref target, ref target_to);
				}
			if (target != null) AddIntercept(counter, hex, target, target_to);
		}
		/// <summary>
		/// Rejects targets with zero Detection, targets already intercepted or sunk, and targets on
		/// the flight's own side. An airborne air target needs an AntiAir load and a surfaced sea
		/// target needs an AntiShip load. Every other case, including submerged ships, returns
		/// false.
		/// </summary>
		bool ValidInterception(AirCounter air_counter, Counter target)
		{
			BaseItem be = target.Base;
			if (target.Detection == 0 || target.HasFlag(Counter.XIntercepted | Counter.XIsSunk) || 
					SideOf(target) == SideOf(air_counter)) return false;
			if (be.IsAirUnit() && !target.HasFlag(Counter.XOnSurface))
				return air_counter.HasLoad(Load.AntiAir);
			if (be.IsSeaUnit() && !Counter.IsSubmerged(target))
				return air_counter.HasLoad(Load.AntiShip);
			return false;
		}
		void FindIntercept(AirCounter air_counter, HexCoor hex, HexCoor to,
			ref int min_range, ref Counter target, ref HexCoor target_to)
		{
			// _select decides which valid counter in this hex is kept. Each accepted counter
			// overwrites target, min_range and target_to.
			_select.Reset(1);
			foreach(Counter it in Counters(to))
				if (ValidInterception(air_counter, it) && _select.Select())
				{
					target = it;
					min_range = HexCoor.Range(hex, to);
					target_to.Set(to);
				}
		}
		/// <summary>
		/// A dynamic order with no target adds nothing. If the target is flagged XTurnAround, the
		/// flight resumes its interrupted mission instead of re-entering interception. Otherwise it
		/// is re-registered toward the order's To hex.
		/// </summary>
		void AddIntercept(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
		{// note that the counter and hex are already valid as targets in the interception
			AirMission dynamic = counter.Orders[0][0];
			if (dynamic.Target == null) return;
			if (dynamic.Target.HasFlag(Counter.XTurnAround))
				{MakeResume(counter, hex, changed_hex); return;}
			Intercept intercept = new Intercept ();
			intercept.Source = counter;
			intercept.From = new HexCoor(hex);
			intercept.Target = dynamic.Target;
			intercept.To = new HexCoor(dynamic.To);
			_intercepts.Add(intercept);
		}
		void AddIntercept(AirCounter counter, HexCoor hex, Counter target, HexCoor to)
		{
			Intercept intercept = new Intercept ();
			intercept.Source = counter;
			intercept.From = new HexCoor(hex);
			intercept.Target = target;
			intercept.To = new HexCoor(to);
			_intercepts.Add(intercept);
		}
		/// <summary>
		/// Counts anti-air weapons in the active loadout whose Range exceeds half a hex, summing
		/// Count per load slot. TotalWVR counts the complementary range of half a hex or less.
		/// </summary>
		int TotalBVR(AirCounter counter)
		{
			BaseItem be = counter.Base;
			Aircraft ac = (Aircraft) be.Base;
			double range = _logic.HexSize/2;
			int num = 0;
			int active = counter.Active;
			for (int j = 0; j < counter.Count.Length; j++)
			{
				Load load = ac.LoadOuts[active][j].Loaded;
				if (load.HasFlag(Load.AntiAir) && load.Range > range) 
					num += counter.Count[j];
			}
			return num;
		}
		int TotalWVR(AirCounter counter)
		{
			BaseItem be = counter.Base;
			Aircraft ac = (Aircraft) be.Base;
			double range = _logic.HexSize/2;
			int num = 0;
			int active = counter.Active;
			for (int j = 0; j < counter.Count.Length; j++)
			{
				Load load = ac.LoadOuts[active][j].Loaded;
				if (load.HasFlag(Load.AntiAir) && load.Range <= range) 
					num += counter.Count[j];
			}
			return num;
		}
		public bool IsDynamicOrder(AirMission order)
		{
			return (order.Flight == _logic.InterceptCode) || (order.Flight == _logic.AvoidCode);
		}
		/// <summary>
		/// Combat and per-hex losses are applied only on interval ticks. Losses on flights held in
		/// air operations are applied on every call.
		/// </summary>
		void Engage(List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
		{
			int total = CurrentTime.Total();
			if ((total % _logic.AirInterval) == 0)
			{
				ApplyEngage(changed_hex, hits, shots);
				ApplyLosses(changed_hex);
			}
			ApplyOperationLosses();
		}
		void ApplyOperationLosses()
		{
			foreach (AirOperation operation in AirOperations)
				ApplyOperationLosses(operation);
		}
		void ApplyOperationLosses(AirOperation operation)
		{
			foreach (Package package in operation.Packages)
				ApplyOperationLosses(package.Flight);
		}
		void ApplyOperationLosses(AirCounter counter)
		{
			if (counter != null && counter.NewLosses != 0)
			{
				// NewLosses is capped at Number, so Number cannot go negative.
				if (counter.NewLosses > counter.Number) counter.NewLosses = counter.Number;
				// RemoveLoads must run before Number is reduced, because it divides by the
				// pre-loss Number.
				RemoveLoads(counter);
				counter.Number -= counter.NewLosses;
				counter.Losses += counter.NewLosses;
				ApplyPointLoss(counter, counter.NewLosses);
				counter.NewLosses = 0;
			}
		}
		void ApplyLosses(List<HexCoor> changed_hex)
		{
			for (int x = 0; x < Width; x++)
				for (int y = 0; y < Height; y++)
				{
					_ehex.Set(x, y);
					ApplyLosses(_ehex, changed_hex);
 				}
		}
		/// <summary>
		/// Uses an index instead of foreach because a counter can leave the hex list while the loop
		/// runs. When ApplyLosses returns true, i is not advanced, so the counter that shifts into
		/// slot i is not skipped.
		/// </summary>
		void ApplyLosses(HexCoor hex, List<HexCoor> changed_hex)
		{
			int i = 0;
			while(i < Counters(hex).Count)
			{
				Counter counter = Counters(hex)[i];
				BaseItem be = counter.Base;
				if (be.IsAirUnit() && !counter.HasFlag(Counter.Aborted))
				{
					if (!ApplyLosses((AirCounter) counter, hex, changed_hex)) i++;
				}
				else i++;
			}
		}
		/// <summary>
		/// Same loss bookkeeping as the operation version, plus recording the hex as changed. A
		/// counter reduced to zero is handed to RemoveLosses and reported as removed.
		/// </summary>
		bool ApplyLosses(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex)
		{
			if (counter.NewLosses != 0)
			{
				if (counter.NewLosses > counter.Number) counter.NewLosses = counter.Number;
				RemoveLoads(counter);
				counter.Number -= counter.NewLosses;
				counter.Losses += counter.NewLosses;
				counter.NewLosses = 0;
				changed_hex.Add(new HexCoor(hex));
				if (counter.Number == 0)
				{
					RemoveLosses(counter, hex);
					return true; //remove counter
				}
			}
			return false; //not removed
		}
		/// <summary>
		/// Removes loads in proportion to the aircraft lost, truncating toward zero. For example,
		/// Count 6 with NewLosses 2 and Number 4 removes 6*2/4 = 3.
		/// </summary>
		void RemoveLoads(AirCounter counter)
		{
			int newlosses = counter.NewLosses;
			int number = counter.Number;
			if (number == 0) return; // shouldn't happen
			for (int i = 0; i < counter.Count.Length; i++)
			{
				int load_loss = (counter.Count[i] * newlosses)/number;
				counter.Count[i] -= load_loss;
			}
		}
		/// <summary>
		/// Clears XIntercepted from an intercepting flight's target, so other flights can pick that
		/// target again, before the counter goes to ToSunk.
		/// </summary>
		void RemoveLosses(AirCounter counter, HexCoor hex)
		{
			if (counter.Orders.Count > 0 && counter.Orders[0].Count > 0)
			{
				AirMission mission = counter.Orders[0][0];
				Counter target = mission.Target;
				if (mission.Flight == _logic.InterceptCode && target != null)
					target.DelFlag(Counter.XIntercepted);
			}
			ToSunk(counter, hex);
		}
		void ApplyEngage(List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
		{
			for (int x = 0; x < Width; x++)
				for (int y = 0; y < Height; y++)
				{
					_ehex.Set(x, y);
					ApplyEngage(_ehex, changed_hex, hits, shots);
				}
		}
		void ApplyEngage(HexCoor hex, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
		{
			foreach (Counter counter in Counters(hex))
			{
				BaseItem be = counter.Base;
				if (be.IsAirUnit() && !counter.HasFlag(Counter.Aborted))
					ApplyEngage((AirCounter) counter, hex, changed_hex, hits, shots);
			}
		}
		/// <summary>
		/// Counters without a current mission do nothing. An attack mission with no target is
		/// treated as a land attack. An intercept mission engages an air target, or a sea target
		/// only while it is surfaced. Other flight codes produce no engagement here.
		/// </summary>
		void ApplyEngage(AirCounter counter, HexCoor hex, List<HexCoor> changed_hex,
				List<Hit> hits, List<Shot> shots)
		{
			if (counter.Orders.Count == 0 || counter.Orders[0].Count == 0) return;
			AirMission mission = counter.Orders[0][0];
			Counter target = mission.Target;
			if (target == null && mission.Flight == _logic.AttackCode) // land attack
			{
				ApplyLandEngage(counter, hex, mission, changed_hex, shots); return;
			}
			if (mission.Flight == _logic.InterceptCode)
			{
				BaseItem be = target.Base;
				if (be.IsAirUnit()) ApplyAirEngage(counter, hex, mission, changed_hex, hits);
				if (be.IsSeaUnit() && !Counter.IsSubmerged(target))
					ApplySeaEngage(counter, hex, mission, changed_hex, shots);

			}
		}
	}
}
