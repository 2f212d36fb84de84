/*
 * Resolves combat for a scenario turn: air intercepts, shots against aircraft, ships, land markers
 * and missile sites, ship-to-ship engagements, and each turn's advance of sea units with risk
 * reactions, friction and mines. The Engage methods only launch Shot records, adding each to both
 * Shots and the caller's list, and the Apply*Shot methods resolve them later. Hit rolls compare
 * NextRandom() with _logic.EngagementEffectiveness(capability, signature) / 100. Engagement damage
 * builds up on Engagement objects and reaches counters only in ApplyEngagements. The shared
 * _ebuilder is cleared by each resolving method and carries the detail text for CounterHit or
 * MarkerHit, while changed_hex collects hexes to redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELRINIX
{
	public partial class Scenario : Chart
	{
		/// <summary>
		/// Resolves an air intercept of order.Target, firing only at range 0 or 1, where range 1
		/// counts as beyond-visual-range (BVR). Volleys start at the counter's Number and are
		/// capped by the BVR shots (at range 1), by all anti-air shots and by the target's Number.
		/// Example: Number 4, BVR 2, WVR 3, target Number 5, range 1 gives 2 volleys. Each volley
		/// spends one load through ShotCapability, and each hit adds one to target.NewLosses.
		/// </summary>
		void ApplyAirEngage(AirCounter counter, HexCoor hex, AirMission order,
							List<HexCoor> changed_hex, List<Hit> hits)
		{
			// INTERCEPT ONLY: currently AIR uses BVR/WVR and the position is irrelevant

            AirCounter target = (AirCounter)order.Target;
            BaseItem target_item = target.Base;
            Aircraft target_craft = (Aircraft)target_item.Base;

			// Range is counted in hexes, so the target's exact position inside a hex plays no
			// part.
			int range = HexCoor.Range(hex, order.Thex);
			if (range > 1)
				return;
			bool bvr = (range == 1);

			// At range 1 a counter with no BVR load cannot fire at all, so the method returns
			// before anything is logged or marked changed.
			int max_bvr = TotalBVR(counter);
			if (bvr && max_bvr == 0)
				return;

			int max_wvr = TotalWVR(counter);
			int max_total = max_bvr + max_wvr;
			if (max_total == 0)
				return;

			// determine number of volleys
			int volleys = counter.Number;

			// determine BVR/WVR balance
			if (bvr && volleys > max_bvr) {
				volleys = max_bvr; // all remaining shots are WVRs
			}
			if (volleys > max_total) {
				volleys = max_total;
			}
			// The volleys can never outnumber the target aircraft, because one hit removes one
			// aircraft.
			if (volleys > target.Number) {
				volleys = target.Number;
			}

			// max_bvr is reused as the budget of BVR shots passed by ref to ShotCapability: at
			// range 1 every volley may be BVR, and at range 0 the budget is volleys minus the WVR
			// count. Example: 3 volleys with 2 WVR shots allow 1 BVR shot.
			if (bvr) {
				max_bvr = volleys;
			}
			else {
				max_bvr = volleys - max_wvr;
			}

			int signature = target_craft.Signature;

			// Clearing here limits the detail text to this engagement's hits, building text such
			// as "Shot prob 45%, 30%".
			_ebuilder.Clear();
			int damage = 0;
			while (volleys-- > 0) {
				int capability = ShotCapability(counter, ref max_bvr);
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
				// A roll below prob is a hit; the logged and reported percentage is truncated to
				// an integer.
				if (NextRandom() < prob) {
					target.NewLosses++;
					damage++;
					Log("Successful shot prob {0}% against {1} {2} {3}",
					    (int)(prob * 100),
					    _oob.Setting.NameOf[target_item.Force], target_craft.Notation, target_item.Name);

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}

			// This guards the same limit as the volley cap, so damage never exceeds the aircraft
			// still in the target counter.
			if (damage > target.Number) {
				damage = target.Number;
			}
			if (damage != 0) {
				hits.Add(new CounterHit(target, new HexCoor(order.Thex), damage, _ebuilder.ToString()));
			}

			// The firing hex is marked changed even when no shot hit, because ShotCapability has
			// already lowered the counter's load counts.
			changed_hex.Add(new HexCoor(hex));
		}

		/// <summary>
		/// Returns the factor applied to a missile's hit chance in a hex. It takes the highest
		/// Capability among non-sunk air counters there whose aircraft Notation is "EA". With none
		/// the factor is 1.0; otherwise it is 1 minus the effectiveness of that capability against
		/// the missile's capability. Example: an effectiveness of 30 gives 0.7.
		/// </summary>
		double EDefense(HexCoor hex, int capability)
		{
			int ea_capability = 0;

			foreach (Counter counter in Counters(hex)) {
				BaseItem item = counter.Base;
				Craft craft = item.Base;
				if (!item.IsAirUnit() || counter.HasFlag(Counter.XIsSunk))
					continue;
				if (!((Aircraft)craft).Notation.Equals("EA"))
					continue;
				// Only a larger capability replaces the current best, so capabilities of zero or
				// less leave the factor at 1.0.
				if (craft.Capability <= ea_capability)
					continue;
				ea_capability = craft.Capability;
			}

			if (ea_capability == 0)
				return 1.0;

			// see figure 121 notes

			double prob = _logic.EngagementEffectiveness(ea_capability, capability) / 100.0;
			return 1.0 - prob;
		}

		/// <summary>
		/// Resolves a Shot against an air counter. The shot follows the target if it has left
		/// shot.To and is dropped if the target is sunk or on the surface. It rolls shot.Number
		/// times, each chance scaled by EDefense at the target's hex. Example: a base of 60% with
		/// defense 0.5 gives 30% per missile.
		/// </summary>
		void ApplyAirShot(Shot shot, List<HexCoor> changed_hex, List<Hit> hits)
		{
            AirCounter target = (AirCounter)shot.Target;
            BaseItem target_item = target.Base;
            Aircraft target_craft = (Aircraft)target_item.Base;
            HexCoor target_hex = shot.To;

			// If target moved to another hex the missile is sent there
			if (Counters(target_hex).IndexOf(target) == -1)
				target_hex = FindCounter(target);

			// Nothing is recorded, not even a changed hex, when the target cannot be found.
			if (target_hex == null)	// not in the combat area
				return;
            if (target.HasFlag(Counter.XIsSunk | Counter.XOnSurface))
				return;

			// See figure 125
			double defense_prob = EDefense(target_hex, shot.Missile.Capability);

			int capability = shot.Missile.Capability;
			int signature = target_craft.Signature;

			_ebuilder.Clear();
			int damage = 0;

			int number = shot.Number;
			while (number-- > 0) {
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
				prob *= defense_prob;
				if (NextRandom() < prob) {
					target.NewLosses++;
					damage++;
					Log("Successful shot prob {0}% against {1} {2} {3}",
					    (int)(prob * 100),
					    _oob.Setting.NameOf[target_item.Force], target_craft.Notation, target_item.Name);

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}

			// Damage is capped at the aircraft left in the counter, so extra hits in one shot are
			// ignored.
			if (damage > target.Number) {
				damage = target.Number;
			}
			if (damage != 0) {
				hits.Add(new CounterHit(target, new HexCoor(target_hex), damage, _ebuilder.ToString()));
			}

			// This marks the hex where the target was found, which may differ from shot.To.
			changed_hex.Add(new HexCoor(target_hex));
		}

		/// <summary>
		/// Resolves a land-attack Shot against the marker in shot.To; with no marker the shot has
		/// no effect and adds no hit. A missile site is handled only by AttackMissileSite and any
		/// other marker only by AttackMarker, unlike Attack, which calls AttackMarker on every
		/// marker first.
		/// </summary>
		void ApplyLandShot(Shot shot, List<Hit> hits)
		{
			Marker marker = MarkerAt(shot.To);
			// BEWARE: probably because of circular dependency, Marker does not handle
			// by good OO practice the different kinds of Marker. Aircraft does
			// handle the different kind of aircraft
			if (marker != null) {
				if (marker.Type != MarkerType.XMissileSiteMarker)
					AttackMarker(marker, shot, hits);
				else {
					AttackMissileSite((MissileSite)marker, shot, hits);
				}
			}
		}

		/// <summary>
		/// Gives the number of non-gun anti-air attempts a ship makes in MissileDefend before its
		/// single gun attempt, chosen by the ship's Notation.
		/// </summary>
		int AntiAirVolley(SeaCounter target)
		{

			BaseItem item = target.Base;
			Seacraft craft = (Seacraft)item.Base;

			// See figure 164
			switch (craft.Notation) {
				case "COR":
				case "FAC":
				case "LCS":
					return 1;
				case "FF":
				case "FFG":
					return 2;
				case "DD":
				case "DDG":
					return 3;
				case "CG":
					return 4;
				// Any notation not listed gets one attempt, the same as the smallest classes.
				default:
					return 1;
			}
		}

		/// <summary>
		/// Tries up to AntiAirVolley non-gun defenses and stops at the first success, then makes
		/// one gun attempt if all fail. Example: a "DD" makes up to 3 non-gun attempts and then 1
		/// gun attempt. Every attempt that finds a load spends it, so defending runs down the
		/// ship's anti-air stock. Callers pass the incoming load's Capability as signature.
		/// </summary>
		bool MissileDefend(SeaCounter target, int signature)
		{
			int volley = AntiAirVolley(target);
			while (volley-- > 0) {
				if (MissileDefend(target, signature, false))
					return true;
			}
			return MissileDefend(target, signature, true);
		}

		bool MissileDefend(SeaCounter target, int signature, bool use_gun)
		{
			// With no matching load left the attempt fails and nothing is spent.
			Load load = AntiAirLoad(target, use_gun);
			if (load == null)
				return false;

			int capability = load.Capability;
			double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
			return NextRandom() < prob;
		}

		/// <summary>
		/// Scans target.Count from the last index down, pairing each index with craft.Loads, and
		/// takes the first slot that has a positive count, the AntiAir flag and the wanted gun or
		/// non-gun type, lowering its count by one. Higher-index slots are therefore spent first.
		/// craft.Loads must have at least as many entries as target.Count.
		/// </summary>
		Load AntiAirLoad(SeaCounter target, bool use_gun)
		{
			BaseItem item = target.Base;
			Seacraft craft = (Seacraft)item.Base;

			for (int idx = target.Count.Length - 1; idx >= 0; idx--) {
				Carried carried = craft.Loads[idx];
				Load load = carried.Loaded;
				if (target.Count[idx] > 0 && load.HasFlag(Load.AntiAir)) {
					if (UseGun(load, use_gun)) {
						target.Count[idx]--;
						return load;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// With use_gun it accepts only gun loads, and without it only non-gun loads, so the two
		/// phases of MissileDefend never draw from the same slots.
		/// </summary>
		bool UseGun(Load load, bool use_gun)
		{
			if (use_gun)
				return load.Type == LoadValue.XGun;

			return load.Type != LoadValue.XGun;
		}

		/// <summary>
		/// Resolves a Shot against a ship, following the target if it moved and skipping sunk or
		/// surfaced targets. For each missile, a load of type XMissile may first be intercepted by
		/// the target's MissileDefend. Otherwise it is rolled, and each hit is applied at once
		/// through ApplySeaDamage with flags from EngageFlag. count totals the Damage of all hits
		/// for the CounterHit.
		/// </summary>
		void ApplySeaShot(Shot shot, List<HexCoor> changed_hex, List<Hit> hits)
		{
            SeaCounter target = (SeaCounter)shot.Target;
            BaseItem item = target.Base;
            Seacraft craft = (Seacraft)item.Base;
            Load missile = shot.Missile;
            HexCoor target_hex = shot.To;

			// If target moved to another hex the missile is sent there
			if (Counters(target_hex).IndexOf(target) == -1)
				target_hex = FindCounter(target);

			if (target_hex == null)	// not in the combat area
				return;
            if (target.HasFlag(Counter.XIsSunk | Counter.XOnSurface))
				return;

			int capability = missile.Capability;
			int signature = craft.Signature;

			_ebuilder.Clear();
			double count = 0;

			int number = shot.Number;
			while (number-- > 0) {
				// The chance is worked out before the interception check, and an interception only
				// skips the roll without changing the chance.
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
				bool intercepted = false;
				if (missile.Type == LoadValue.XMissile) {
					if (MissileDefend(target, capability)) {
						intercepted = true;
						if (_ebuilder.Length == 0)
							_ebuilder.Append("Shot prob ");
						else
							_ebuilder.Append(", ");
						_ebuilder.Append("intercept");
					}
				}

				if (!intercepted) {
					if (NextRandom() < prob) {
						count += missile.Damage;
						double still;

						// still is the staying power left after this hit. Example: StayingPower
						// 10, target.Damage 3, missile Damage 4 gives still 3.
						still = craft.StayingPower - target.Damage - missile.Damage;
						int anti = missile.Type == LoadValue.XTorpedo ? 0 : 1;	// Torpedo attack

						EngagementValue flags = EngageFlag(target, anti, missile.Damage, still);
						ApplySeaDamage(target, target_hex, missile.Damage, flags);
						Log("Load damage {0} prob {1} against {2} {3} {4}",
						    missile.Damage, (int)(prob * 100),
						    _oob.Setting.NameOf[item.Force], craft.Notation, item.Name);

						if (_ebuilder.Length == 0)
							_ebuilder.Append("Shot prob ");
						else
							_ebuilder.Append(", ");
						_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
					}
				}
			}

			// A hit is reported only when some missile landed; intercepts alone leave their text
			// unused, although the hex is still marked changed.
			if (count != 0) {
				hits.Add(new CounterHit(target, new HexCoor(target_hex), count, _ebuilder.ToString()));
			}

			changed_hex.Add(new HexCoor(target_hex));
		}
		
		/// <summary>
		/// Launches, rather than resolves, an anti-ship shot from the first entry of the active
		/// loadout. The active index must be in range, the loadout non-empty and the load flagged
		/// AntiShip. The target must lie within the load's Range, measured as hex distance times
		/// _logic.HexSize; example: 3 hexes with HexSize 10 gives 30. ApplySeaShot resolves the
		/// resulting Shot later.
		/// </summary>
		void ApplySeaEngage(AirCounter counter, HexCoor hex, AirMission order,
		                    List<HexCoor> changed_hex, List<Shot> shots)
		{
			BaseItem item = counter.Base;
			Aircraft craft = (Aircraft)item.Base;

			if (counter.Active >= craft.LoadOuts.Count || craft.LoadOuts[counter.Active].Count == 0)
				return;

            SeaCounter target = (SeaCounter)order.Target;

			Load missile = craft.LoadOuts[counter.Active][0].Loaded;

			double range = HexCoor.Range(hex, order.Thex) * _logic.HexSize;

			if (range > missile.Range || !missile.HasFlag(Load.AntiShip))
				return;
			// Every unit in slot 0 goes out as one Shot and the slot is emptied; a count of 0
			// still creates a Shot with Number 0.
			int number = counter.Count[0];
			counter.Count[0] = 0;
			HexCoor fhex = new HexCoor(hex);
			int time = CurrentTime.Total();
			Shot shot = new Shot(number, missile, fhex, order.Thex, time, target);
			Shots.Add(shot);
			shots.Add(shot);
			changed_hex.Add(hex);
		}
		
		/// <summary>
		/// Works like ApplySeaEngage but aims at the position order.To, needs the LandAttack flag
		/// and builds a Shot with no target counter, which ApplyLandShot resolves at that hex.
		/// </summary>
		void ApplyLandEngage(AirCounter counter, HexCoor hex, AirMission order,
		                     List<HexCoor> changed_hex, List<Shot> shots)
		{
			// LandAttack only: attack position
			BaseItem item = counter.Base;
			Aircraft craft = (Aircraft)item.Base;

			if (counter.Active >= craft.LoadOuts.Count || craft.LoadOuts[counter.Active].Count == 0)
				return;

			Load missile = craft.LoadOuts[counter.Active][0].Loaded;

			double range = HexCoor.Range(hex, order.To) * _logic.HexSize;

			if (range > missile.Range || !missile.HasFlag(Load.LandAttack))
				return;
			int number = counter.Count[0];
			counter.Count[0] = 0;
			HexCoor fhex = new HexCoor(hex);
			int time = CurrentTime.Total();
			Shot shot = new Shot(number, missile, fhex, order.To, time);
			Shots.Add(shot);
			shots.Add(shot);
			changed_hex.Add(hex);
		}
		
		/// <summary>
		/// Takes one unit from the lowest-index slot of the active loadout that still has a count
		/// and carries the given flag. It returns null when none is left, which ends the firing
		/// loops in the Attack* methods, so they fire every matching unit.
		/// </summary>
		Load ShotLoad(AirCounter counter, uint load)
		{
			BaseItem item = counter.Base;
			Aircraft craft = (Aircraft)item.Base;

			for (int i = 0; i < counter.Count.Length; i++) {
				Load ld = craft.LoadOuts[counter.Active][i].Loaded;
				if (counter.Count[i] > 0 && ld.HasFlag(load)) {
					counter.Count[i]--;
					return ld;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Tries the slots in index order and returns the Capability of the first one that can fire
		/// under the BVR budget, spending one unit. It returns 0 when the counter has no slots or
		/// none can fire, so the loadout's order decides which loads go first.
		/// </summary>
		int ShotCapability(AirCounter counter, ref int bvr)
		{
			BaseItem item = counter.Base;
			Aircraft craft = (Aircraft)item.Base;

			if (counter.Count.Length != 0) {
				List<Carried> list = craft.LoadOuts[counter.Active];

				// BEWARE: play long range first
				for (int i = 0; i < counter.Count.Length; i++) {
					int capability = ShotCapability(counter, list, i, ref bvr);
					if (capability != 0)
						return capability;
				}
			}

			return 0;
		}

		/// <summary>
		/// A slot fires if it is AntiAir and has units left. A load whose Range exceeds half the
		/// hex size counts as BVR and needs bvr &gt; 0, which it lowers by one; shorter loads
		/// always fire. Example: HexSize 10 sets the limit at 5, so a Range 8 load is BVR.
		/// </summary>
		int ShotCapability(AirCounter counter, List<Carried> loadout, int idx, ref int bvr)
		{
			Load load = loadout[idx].Loaded;
			double bvr_wvr = _logic.HexSize / 2;

			if (load.HasFlag(Load.AntiAir) && counter.Count[idx] > 0) {
				// Consider all range BEYOND_VISUAL_RANGE
				if (load.Range > bvr_wvr && bvr > 0) {
					counter.Count[idx]--;
					bvr--;
					return load.Capability;
				}
				else if (load.Range <= bvr_wvr) {
					counter.Count[idx]--;
					return load.Capability;
				}
			}

			return 0;
		}

		/// <summary>
		/// Makes one roll of the aircraft's load at idx against a ship, with signature from the
		/// target's Size plus 2. On a hit, damage is capped so that engagement.Damage plus
		/// target.Damage never passes StayingPower. Example: StayingPower 10, Damage 4, engagement
		/// 3 and load 5 give 3. The damage is stored on the engagement, not applied, and a miss
		/// writes nothing.
		/// </summary>
		void BuildAirEngagement(Engagement engagement, int idx)
		{
            AirCounter counter = (AirCounter)engagement.Source;
            BaseItem item = counter.Base;
            Aircraft craft = (Aircraft)item.Base;

            SeaCounter target = engagement.Target;
            BaseItem target_item = target.Base;
            Seacraft target_craft = (Seacraft)target_item.Base;

			Carried carried = craft.LoadOuts[counter.Active][idx];

			Load load = carried.Loaded;
			int capability = load.Capability;
			// In figure 131 targets 4-6 hex size = 1, targets 7-9 hex size = 2
			// Size - Signalture Modifier: FF-1 DD-2 CG-3
			int signature = (int)target_craft.Size + 2;

			_ebuilder.Clear();

			double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
			if (NextRandom() < prob) {
				double count = load.Damage;
				if (count + engagement.Damage + target.Damage > target_craft.StayingPower) {
					count = target_craft.StayingPower - engagement.Damage - target.Damage;
				}
				engagement.Damage += count;

				double still;
				still = target_craft.StayingPower - target.Damage - engagement.Damage;
				int anti = load.Type == LoadValue.XTorpedo ? 0 : 1;	// Torpedo attack

				EngagementValue flags = EngageFlag(target, anti, count, still);
				// EngageJoin merges this hit's flags with those from earlier rolls in the same
				// engagement.
				engagement.Engage = EngageJoin(engagement.Engage, flags);

				Log("Load damage {0} prob {1} against {2} {3} {4}",
				    load.Damage, (int)(prob * 100),
				    _oob.Setting.NameOf[target_item.Force], target_craft.Notation, target_item.Name);

				_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				// Detail starts with the first hitting load's Name and " prob ", and later hits
				// add only comma-separated percentages.
				if (engagement.Detail.Length == 0)
					engagement.Detail = load.Name + " prob ";
				else
					engagement.Detail += ", ";
				engagement.Detail += _ebuilder.ToString();
			}
		}

		/// <summary>
		/// Makes one roll of the ship's load at idx against another ship, building up capped damage
		/// on the engagement as BuildAirEngagement does. Each call appends an entry such as "Name
		/// (40%) hit (3)", "miss" or "intercept". Missile-type loads first face the target's
		/// MissileDefend, which spends the target's anti-air loads even when the engagement later
		/// does no damage.
		/// </summary>
		void BuildSeaEngagement(Engagement engagement, int idx)
		{
            SeaCounter counter = (SeaCounter)engagement.Source;
            BaseItem item = counter.Base;
            Seacraft craft = (Seacraft)item.Base;

            SeaCounter target = engagement.Target;
            BaseItem target_item = target.Base;
            Seacraft target_craft = (Seacraft)target_item.Base;

			Carried carried = craft.Loads[idx];
			Load load = carried.Loaded;
			
			int capability = load.Capability;
			// In figure 131 targets 4-6 hex size = 1, targets 7-9 hex size = 2
			// Size - Signalture Modifier: FF-1 DD-2 CG-3
			int signature = (int)target_craft.Size + 2;

			double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;

			_ebuilder.Clear();
			// The separator is added only after an earlier entry, so Detail reads as a
			// comma-separated list of rolls.
			if (engagement.Detail.Length != 0)
				_ebuilder.Append(", ");
			_ebuilder.AppendFormat("{0} ({1}%)", load.Name, (int)(prob * 100));

			if (load.Type == LoadValue.XMissile) {
				if (MissileDefend(target, capability)) {
					_ebuilder.Append(" intercept");
				}
				else if (NextRandom() < prob) {
					double count = load.Damage;
					if (count + engagement.Damage + target.Damage > target_craft.StayingPower) {
						count = target_craft.StayingPower - engagement.Damage - target.Damage;
					}
					engagement.Damage += count;

					double still;

					still = target_craft.StayingPower - target.Damage - engagement.Damage;
					int anti = load.Type == LoadValue.XTorpedo ? 0 : 1;	// Torpedo attack

					EngagementValue flags = EngageFlag(target, anti, count, still);
					engagement.Engage = EngageJoin(engagement.Engage, flags);

					Log("Load damage {0} prob {1} against {2} {3} {4}",
					    load.Damage, (int)(prob * 100),
					    _oob.Setting.NameOf[target_item.Force], target_craft.Notation, target_item.Name);

					_ebuilder.AppendFormat(" hit ({0})", count);
				}
				else {
					_ebuilder.AppendFormat(" miss");
				}
			}
			else {
				// Loads other than missiles, torpedoes among them, cannot be intercepted and go
				// straight to the roll.
				if (NextRandom() < prob) {
					double count = load.Damage;
					if (count + engagement.Damage + target.Damage > target_craft.StayingPower) {
						count = target_craft.StayingPower - engagement.Damage - target.Damage;
					}
					engagement.Damage += count;

					double still;

					still = target_craft.StayingPower - target.Damage - engagement.Damage;
					int anti = load.Type == LoadValue.XTorpedo ? 0 : 1;	// Torpedo attack

					EngagementValue flags = EngageFlag(target, anti, count, still);
					engagement.Engage = EngageJoin(engagement.Engage, flags);

					Log("Load damage {0} prob {1} against {2} {3} {4}",
					    load.Damage, (int)(prob * 100),
					    _oob.Setting.NameOf[target_item.Force], target_craft.Notation, target_item.Name);

					_ebuilder.AppendFormat(" hit ({0})", count);
				}
				else {
					_ebuilder.AppendFormat(" miss");
				}
			}
			engagement.Detail += _ebuilder.ToString();
		}

		/// <summary>
		/// Applies the damage stored in every engagement built this turn. Engagements with zero
		/// total damage add no hit and no changed hex.
		/// </summary>
		void ApplyEngagements(List<HexCoor> changed_hex, List<Hit> hits)
		{
			foreach (Engagement engagement in _engagements) {
                SeaCounter target = engagement.Target;
				HexCoor target_hex = engagement.To;
				double count = engagement.Damage;

				// BEWARE: target counter has not been updated: use total at applying time

				if (count != 0) {
					ApplySeaDamage(target, target_hex, count, engagement.Engage);
                    hits.Add(new CounterHit(target, new HexCoor(target_hex), count, engagement.Detail));
					changed_hex.Add(new HexCoor(target_hex));
				}
			}
		}

		/// <summary>
		/// Acts only for missions whose Flight is _logic.AttackCode. AttackMarker runs for any
		/// marker at the hex, and a missile site then also goes through AttackMissileSite, with
		/// both drawing on the counter's LandAttack loads through ShotLoad.
		/// </summary>
		void Attack(AirCounter counter, AirMission last_order, HexCoor to, List<Hit> hits)
		{
			if (last_order.Flight != _logic.AttackCode)
				return;
			
			// BEWARE: probably because of circular dependency, Marker does not handle
			// by good OO practice the different kinds of Marker. Aircraft does
			// handle the different kind of aircraft
			Marker marker = MarkerAt(to);
			if (marker != null) {
				AttackMarker(marker, counter, hits);
				if (marker.Type == MarkerType.XMissileSiteMarker) {
					AttackMissileSite((MissileSite)marker, counter, hits);
				}
			}
		}

		/// <summary>
		/// Fires every LandAttack unit the counter carries at a missile site, using a fixed
		/// signature of 5, and sums the Damage of the hits. The total is capped at Size minus the
		/// current Damage; example: Size 10, Damage 8 and a total of 4 give 2. ApplyHit is called
		/// even with zero damage, but a MarkerHit is added only when it is non-zero.
		/// </summary>
		void AttackMissileSite(MissileSite missile_site, AirCounter counter, List<Hit> hits)
		{
			// In figure 130 targets 10-18 hex size = 3 (assume VBigMarker?)
			// Size - Signalture Modifier:Land = 5
			int signature = 5;

			_ebuilder.Clear();
			double damage= 0;

			for (;;) {
				Load load = ShotLoad(counter, Load.LandAttack);
				if (load == null)
					break;

				int capability = load.Capability;
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;

				if (NextRandom() < prob) {
					damage += load.Damage;
					Log("Load damage {0} prob {1} against {2} missile site", load.Damage,
					    (int)(prob * 100), _oob.Setting.NameOf[missile_site.Force]);

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}

			if (missile_site.Damage + damage > missile_site.Size) {
				damage = missile_site.Size - missile_site.Damage;
			}

			missile_site.ApplyHit(damage);
			if (damage  != 0)
				hits.Add(new MarkerHit(missile_site, damage, _ebuilder.ToString()));
		}

		/// <summary>
		/// Same rules as the counter version, but it rolls shot.Number times with shot.Missile
		/// instead of drawing loads from an aircraft.
		/// </summary>
		void AttackMissileSite(MissileSite missile_site, Shot shot, List<Hit> hits)
		{
			// In figure 130 targets 10-18 hex size = 3 (assume VBigMarker?)
			// Size - Signalture Modifier:Land = 5
			int signature = 5;

			_ebuilder.Clear();
			double damage= 0;

			Load load = shot.Missile;
			int number = shot.Number;
			while (number-- > 0) {
				int capability = load.Capability;
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;

				if (NextRandom() < prob) {
					damage += load.Damage;
					Log("Load damage {0} prob {1} against {2} missile site", load.Damage,
					    (int)(prob * 100), _oob.Setting.NameOf[missile_site.Force]);

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}

			if (missile_site.Damage + damage > missile_site.Size) {
				damage = missile_site.Size - missile_site.Damage;
			}

			missile_site.ApplyHit(damage);
			if (damage  != 0)
				hits.Add(new MarkerHit(missile_site, damage, _ebuilder.ToString()));
		}

		/// <summary>
		/// Fires every LandAttack unit at a general marker, with a signature that falls as the
		/// marker grows. Size is divided by XIntRange in whole numbers, so a Size of 3×XIntRange
		/// gives 6, and 8×XIntRange or more is floored at 1. Damage is capped at the marker's
		/// remaining Size before ApplyHit.
		/// </summary>
		void AttackMarker(Marker marker, AirCounter counter, List<Hit> hits)
		{
			// Size - Signature Modifier: 1,2-9 3-19 4-28 5-38 6-49 7-63 8-80 9-99
			int signature = 9 - marker.Size / XIntRange;
			if (signature < 1)
				signature = 1;

			_ebuilder.Clear();
			double damage = 0;

			for (;;) {
				Load load = ShotLoad(counter, Load.LandAttack);
				if (load == null)
					break;

				int capability = load.Capability;
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;

				if (NextRandom() < prob) {
					damage += load.Damage;
					Log("Load damage {0} prob {1} against {2} {3}", load.Damage,
					    (int)(prob * 100), _oob.Setting.NameOf[marker.Force], Marker.Description(marker));

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}
			if (marker.Damage + damage > marker.Size) {
				damage = marker.Size - marker.Damage;
			}
			marker.ApplyHit(damage);
			if (damage != 0)
				hits.Add(new MarkerHit(marker, damage, _ebuilder.ToString()));
		}

		/// <summary>
		/// Same signature and capping as the counter version, but it rolls shot.Number times with
		/// shot.Missile.
		/// </summary>
		void AttackMarker(Marker marker, Shot shot, List<Hit> hits)
		{
			// Size - Signature Modifier: 1,2-9 3-19 4-28 5-38 6-49 7-63 8-80 9-99
			int signature = 9 - marker.Size / XIntRange;
			if (signature < 1)
				signature = 1;

			_ebuilder.Clear();
			double damage = 0;

			Load load = shot.Missile;
			int number = shot.Number;
			while (number-- > 0) {
				int capability = load.Capability;
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;

				if (NextRandom() < prob) {
					damage += load.Damage;
					Log("Load damage {0} prob {1} against {2} {3}", load.Damage,
					    (int)(prob * 100), _oob.Setting.NameOf[marker.Force], Marker.Description(marker));

					if (_ebuilder.Length == 0)
						_ebuilder.Append("Shot prob ");
					else
						_ebuilder.Append(", ");
					_ebuilder.AppendFormat("{0}%", (int)(prob * 100));
				}
			}
			if (marker.Damage + damage > marker.Size) {
				damage = marker.Size - marker.Damage;
			}
			marker.ApplyHit(damage);
			if (damage != 0)
				hits.Add(new MarkerHit(marker, damage, _ebuilder.ToString()));
		}

		/// <summary>
		/// Advances the sea counter at index idx in hex for one turn; with no orders it only lowers
		/// friction by 3 and returns false. Otherwise CheckRisk and CheckFriction run first, and
		/// Orders[0] is read after them because CheckRisk may insert a new transit at the front. It
		/// returns true when the counter moved or an expired patrol order was removed.
		/// </summary>
		bool AdvanceSeaUnits(HexCoor hex, int idx, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			if (counter.Orders.Count == 0) {
				AddFriction(hex, idx, -3, changed_hex);
				return false;
			}

			CheckRisk(hex, idx, changed_hex);
			CheckFriction(hex, idx, changed_hex);

			// if duration left do one round else advance all
			SeaMission order = counter.Orders[0];
			if (order.Duration > 0)
				return AdvanceSeaPatrol(hex, idx, changed_hex, shots);
			
			return AdvanceSeaTransit(hex, idx, changed_hex, hits, shots);
		}

		/// <summary>
		/// Asks the rule engine how the counter should react to the nearest detected enemy sea unit
		/// within 20 hexes. It returns early when the Notation has no sea group or no such unit is
		/// found. After Restart it asserts the rule, a Risk fact with the mission's Risk and a
		/// Group fact with the group name, distance and location. A three-element reason named
		/// "Avoid" or "Intercept" sends control to RiskAvoid or RiskIntercept.
		/// </summary>
		void CheckRisk(HexCoor hex, int idx, List<HexCoor> changed_hex)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			BaseItem item = counter.Base;
			Seacraft craft = (Seacraft)item.Base;
			SeaGroup seagroup = _logic.ToSeaGroup(craft.Notation);
			if (seagroup == null)
				return;

			SeaMission mission = counter.Orders[0];

			// look distance 20 for a combat hex
			// most of the information will be missing: neither type nor notation

			// Assert (not (Extended X Y Z)) if position is not known
			String EXTENDED = "0";

			_logic.Restart();
			_logic.Assert("(Rule Risk)");
			string risk = "(Risk " + EXTENDED + " " + mission.Risk.ToString() + ")";
			_logic.Assert(risk);

			HexCoor location = new HexCoor(-1, -1);
			int range = RiskDistance(SideOf(counter), hex, ref location);
			// RiskDistance leaves location at (-1, -1) when nothing is found, and that invalid
			// value is the signal to stop here.
			if (!location.IsValid())
				return;

			string group = "(Group " + EXTENDED + " \"" + seagroup.Name + "\" "
				+ range.ToString() + " (" + location.X.ToString()
				+ " " + location.Y.ToString() + "))";
			_logic.Assert(group);

			Reason.Fact reason = _logic.Reason();
			if (reason != null && reason.Length() == 3) {
				if (reason[0].Name() == "Avoid") {
					RiskAvoid(idx, hex, location, changed_hex);
					return;
				}

				if (reason[0].Name() == "Intercept") {
					RiskIntercept(idx, hex, location, changed_hex);
				}
			}
		}

		/// <summary>
		/// A mission with Duration 0 is a transit and any other is a patrol, and each kind has its
		/// own avoid reaction.
		/// </summary>
		void RiskAvoid(int idx, HexCoor hex, HexCoor location, List<HexCoor> changed_hex)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			SeaMission mission = counter.Orders[0];
			
			if (mission.Duration == 0) {
				RiskAvoidTransit(idx, hex, location, changed_hex);
				return;
			}
			
			RiskAvoidPatrol(idx, hex, location, changed_hex);
		}

		/// <summary>
		/// Checks only whether the hex the counter would reach now is nearer the threat. If so, it
		/// resets counter.Starting to the current time and marks the hex changed; otherwise nothing
		/// changes.
		/// </summary>
		void RiskAvoidTransit(int idx, HexCoor hex, HexCoor location, List<HexCoor> changed_hex)
		{
			SeaCounter counter = (SeaCounter)Counters(hex) [idx];

			HexCoor f_hex = FutureHex(counter, hex, CurrentTime.Total());
			if (!f_hex.Equals(hex) &&
			    HexCoor.Range(f_hex, location) < HexCoor.Range(hex, location)) {

				counter.Starting = new Time(CurrentTime);
				changed_hex.Add(hex);
			}
		}

		/// <summary>
		/// Keeps only the current patrol order and puts a max-speed transit in front of it from hex
		/// to AvoidHex(hex, location, 1). It then rebuilds the patrol's path through
		/// MakePath(avoid, avoid, ...) and restarts Starting. The counter will therefore move away
		/// first and then run the patrol from the new hex.
		/// </summary>
		void RiskAvoidPatrol(int idx, HexCoor hex, HexCoor location, List<HexCoor> changed_hex)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			BaseItem item = counter.Base;
			Seacraft craft = (Seacraft)item.Base;
			
			SeaMission mission = counter.Orders[0];

			// Clear Orders, make a new order, keep a reference
			if (counter.Orders.Count > 1) {
				counter.Orders.RemoveRange(1, counter.Orders.Count - 1);
			}

			HexCoor avoid = AvoidHex(hex, location, 1);

			// insert the move as a transit
			SeaMission avoid_order = new SeaMission();
			avoid_order.Maneuver = _logic.SeaTransitCode;
			avoid_order.Operations = mission.Operations;
			avoid_order.Risk = mission.Risk;
			avoid_order.Emission = mission.Emission;
			avoid_order.Speed = craft.MaxSpeed;
			avoid_order.Duration = 0;
			avoid_order.Path.Add(new HexCoor(hex));
			avoid_order.Path.Add(new HexCoor(avoid));
			counter.Orders.Insert(0, avoid_order);

			// make new plane to insert the previous mission
			MakePath(avoid, avoid, mission.Path);

			// restart time counting
			counter.Starting = new Time(CurrentTime);
		}

		/// <summary>
		/// Does nothing when the counter already sits on the threat's hex. Otherwise it puts a
		/// max-speed transit along MakePath(hex, location) at the front. A transit mission loses
		/// all its orders, while a patrol keeps only itself, with its path rebuilt at location.
		/// Starting is restarted so the new transit is timed from now.
		/// </summary>
		void RiskIntercept(int idx, HexCoor hex, HexCoor location, List<HexCoor> changed_hex)
		{
			if (hex.Equals(location))
				return;
			
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			BaseItem item = counter.Base;
			Seacraft craft = (Seacraft)item.Base;
			
			SeaMission mission = counter.Orders[0];

			// Clear Orders, make a new order, keep a reference
			SeaMission intercept_order = new SeaMission();
			intercept_order.Maneuver = _logic.SeaTransitCode;
			intercept_order.Operations = mission.Operations;
			intercept_order.Risk = mission.Risk;
			intercept_order.Emission = mission.Emission;
			intercept_order.Speed = craft.MaxSpeed;
			intercept_order.Duration = 0;

			// insert the move as a transit
			MakePath(hex, location, intercept_order.Path);

			if (mission.Duration == 0) {
				counter.Orders.Clear();
			}
			else {
				// keep setup mission
				if (counter.Orders.Count > 1) {
					counter.Orders.RemoveRange(1, counter.Orders.Count - 1);
				}
		
				// make new plane to insert the previous mission
				MakePath(location, location, mission.Path);
			}

			counter.Orders.Insert(0, intercept_order);

			// restart time counting
			counter.Starting = new Time(CurrentTime);
			changed_hex.Add(hex);
		}

		/// <summary>
		/// Scans the square from MakeBox(hex, 20) for hexes where HasRisk holds and returns the
		/// smallest hex range, setting location to that hex. Ties keep the first found in x-then-y
		/// order. With no such hex it returns int.MaxValue and leaves location as given. The shared
		/// _rhex is reused for every cell, so location.Set stores its coordinates before the next
		/// cell overwrites it.
		/// </summary>
		int RiskDistance(SideValue side, HexCoor hex, ref HexCoor location)
		{
			int min = int.MaxValue;

			int x0, x1, y0, y1;
			MakeBox(hex, 20, out x0, out x1, out y0, out y1);

			for (int x = x0; x <= x1; x++) {
				for (int y = y0; y <= y1; y++) {
					_rhex.Set(x, y);
					if (HasRisk(side, _rhex)) {
						int f = HexCoor.Range(hex, _rhex);
						if (f < min) {
							min = f;
							location.Set(_rhex);
						}
					}
				}
			}

			return min;
		}

		/// <summary>
		/// True as soon as the hex holds a sea unit with non-zero Detection whose side differs from
		/// side.
		/// </summary>
		bool HasRisk(SideValue side, HexCoor hex)
		{
			foreach (Counter counter in Counters(hex)) {
				BaseItem item = counter.Base;
				if (item.IsSeaUnit() && counter.Detection != 0 && SideOf(counter) != side)
					return true;
			}
			return false;
		}

		/// <summary>
		/// A mission with Operations other than _logic.NoCode raises friction by 1 each turn, and
		/// any other lowers it by 3.
		/// </summary>
		void CheckFriction(HexCoor hex, int idx, List<HexCoor> changed_hex)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];
			SeaMission mission = counter.Orders[0];

			if (mission.Operations != _logic.NoCode) {
				AddFriction(hex, idx, 1, changed_hex);
				return;
			}

			AddFriction(hex, idx, -3, changed_hex);
		}

		/// <summary>
		/// Adds friction to the counter at idx and to every following counter up to the first
		/// Stacked one. Friction never drops below 0; example: 2 with -3 becomes 0. The hex is
		/// redrawn when friction rises or when a positive friction is lowered. The first counter is
		/// changed without the IsSeaUnit or Stacked checks.
		/// </summary>
		void AddFriction(HexCoor hex, int idx, int friction, List<HexCoor> changed_hex)
		{
			// redraw changed as friction decreases
			bool redraw = friction > 0;

			// The post-increment makes the loop below start with the counter right after idx.
			Counter counter = Counters(hex) [idx++];
			if (counter.Friction > 0 && friction < 0)
				redraw = true;
			counter.Friction += friction;
			if (counter.Friction < 0)
				counter.Friction = 0;

			while (idx < Counters(hex).Count) {
				counter = Counters(hex) [idx];
				BaseItem item = counter.Base;
				// All counters on top are on damage counters
				if (counter.HasFlag(Counter.Stacked)) {
					break;
				}
				if (item.IsSeaUnit() && counter.Friction > 0 && friction < 0)
					redraw = true;
				counter.Friction += friction;
				if (counter.Friction < 0)
					counter.Friction = 0;
				idx++;
			}

			if (redraw)
				changed_hex.Add(hex);
		}

		/// <summary>
		/// Runs any land attack, then ends the patrol once Starting plus 3600 × Duration is at or
		/// past the current total. Example: Duration 2 adds 7200. Starting is advanced by that same
		/// amount rather than set to now, so the next order is timed from the patrol's planned end.
		/// </summary>
		bool AdvanceSeaPatrol(HexCoor hex, int idx, List<HexCoor> changed_hex, List<Shot> shots)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];

			// Attack land marker
			// Attack ship: if aircraft is still on this hex
			// Attack in future LAMPS ?: future hex
			// Since Strike, Operation, Damage etc DB are not loaded
			// add an AirLaunchCode which is removed shortly; only used one
			// when clearing if we got back to work.
			bool redraw = CheckLandAttack(idx, hex, shots);

			// Clear expired patrol orders
			SeaMission order = counter.Orders[0];
			int minutes = 3600 * order.Duration;

			if (counter.Starting.Total() + minutes <= CurrentTime.Total()) {
				counter.Starting.Advance(minutes);

				counter.Orders.RemoveAt(0);
				changed_hex.Add(new HexCoor(hex));
				return true;
			}

			if (redraw)
				changed_hex.Add(new HexCoor(hex));

			return false;
		}
		
		/// <summary>
		/// Runs any land attack, then moves the stack one step when HasFuel allows and FutureHex
		/// gives a different hex, marks both hexes and returns true. When the counter stays put,
		/// TrimOrders may drop a finished transit and it returns false.
		/// </summary>
		bool AdvanceSeaTransit(HexCoor hex, int idx, List<HexCoor> changed_hex, List<Hit> hits, List<Shot> shots)
		{
			SeaCounter counter = (SeaCounter) Counters(hex) [idx];

			// Attack land marker
			// Attack ship if does not move this turn
			// Attack in future LAMPS ?: future hex
			bool redraw = CheckLandAttack(idx, hex, shots);

			if (HasFuel(counter, hex)) {
				HexCoor next = FutureHex(counter, hex, CurrentTime.Total());
				
				if (!next.Equals(hex)) {
					// Mines are checked before MoveSeaUnits because CheckMines and ApplyMine find
					// the stack by its indices in the hex it is leaving.
					CheckMines(idx, hex, next, hits);
					// NO RANGE lost in START HEX

					// Move to next hex; attack destination hex beforehand
					MoveSeaUnits(idx, hex, next, changed_hex);
					
					changed_hex.Add(new HexCoor(hex));
					changed_hex.Add(new HexCoor(next));
					return true;
				}
			}
			else if (redraw) {
				changed_hex.Add(new HexCoor(hex));
			}

			// Remove a transit if sitting at destination (may go down one level avoiding risk)
			TrimOrders(counter, hex, changed_hex);

			return false;
		}

		/// <summary>
		/// Checks the six direction entries of _mines at the destination and handles each non-zero
		/// value. For each one, Selection.Select is asked about the counter at idx and then about
		/// each later sea unit up to the first Stacked counter, and the last one accepted takes the
		/// mine. A single move can therefore cause at most six mine hits.
		/// </summary>
		void CheckMines(int idx, HexCoor hex, HexCoor to, List<Hit> hits)
		{
			for (int dir = 0; dir < 6; dir++) {
				int mine = _mines[to.X, to.Y] [dir];
				if (mine != 0) {
					Classic.Selection selection = new Classic.Selection();
					int cur = idx;
					int sel = -1;
					if (selection.Select())
						sel = cur++;

					while (cur < Counters(hex).Count) {
						Counter counter = Counters(hex) [cur];
						BaseItem item = counter.Base;
						// All counters on top are on damage counters
						if (counter.HasFlag(Counter.Stacked)) {
							break;
						}
						if (item.IsSeaUnit() && selection.Select())
							sel = cur;
						cur++;
					}
					if (sel != -1)
						ApplyMine(sel, hex, to, mine, hits);
				}
			}
		}

		/// <summary>
		/// The mine value is used directly as damage, with anti 0 passed to EngageFlag. Damage is
		/// applied to the counter in hex, while the CounterHit is reported at the destination to.
		/// </summary>
		void ApplyMine(int sel, HexCoor hex, HexCoor to, int mine, List<Hit> hits)
		{
            SeaCounter counter = (SeaCounter)Counters(hex) [sel];
            BaseItem item = counter.Base;
            Seacraft craft = (Seacraft)item.Base;
			double still;
			
			still = craft.StayingPower - counter.Damage - mine;
			
			// MINE not in BALTIC
			EngagementValue flags = EngageFlag(counter, 0, mine, still);
			ApplySeaDamage(counter, hex, mine, flags);
            hits.Add(new CounterHit(counter, new HexCoor(to), mine, "Mine Hit"));
		}
	}
}
