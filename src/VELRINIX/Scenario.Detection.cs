/*
 * Runs the scenario's periodic detection and engagement step. When the total current time is a
 * multiple of the sea interval, it gathers sea encounters and asks the rule engine in _logic which
 * of them detect and which may engage. It then reports both lists to subscribers and applies the
 * engagements. When the time is a multiple of the air interval, it builds air-detection
 * candidates, asserts them as text facts, and writes the engine's Detect answers back onto
 * counters. Facts carry list indices, so each index asserted must match a position in _candidates
 * or _encounters when the answers are read. The scratch fields _dbuilder, _dhex0 and _dhex1 are
 * reused across calls.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace VELRINIX
{
	public partial class Scenario : Chart
	{
		/// <summary>
		/// True only for a patrol flight whose leg starts and ends in the same hex, has a target,
		/// and has a valid Thex; IsHoverPatrol checks the first two conditions alone.
		/// </summary>
		public bool IsStationKeeping (AirMission order)
		{
			return order.Flight == _logic.PatrolCode &&
			       order.From.Equals (order.To) &&
				   order.Target != null && order.Thex.IsValid ();
		}

		/// <summary>
		/// Returns the first counter in the operation's origin hex that is an air unit with the
		/// package's Index, or null when no counter there matches.
		/// </summary>
		public AirCounter FindParent (AirOperation operation, Package package)
		{
			foreach (Counter counter in Counters (operation.From))
			{
				BaseItem item = counter.Base;
				if (item.IsAirUnit () && item.Index == package.Index) return (AirCounter) counter;
			}
			return null;
		}

		/// <summary>
		/// Subscribes and unsubscribes without a lock: each pass reads the current delegate, builds
		/// the combined or reduced one, and stores it only if the field still holds the value that
		/// was read.
		/// </summary>
		public event Action <List <Encounter>> OnEncounter
		{
			add 
			{
				Action<List <Encounter>> compare, was;
				do
				{
					was = _encounter_report;
					compare = (Action<List <Encounter>>) Delegate.Combine (was, value);
				} while (was != Interlocked.CompareExchange (ref _encounter_report, compare, was));
			}
			remove
			{
				Action<List <Encounter>> compare, was;
				do
				{
					was = _encounter_report;
					compare = (Action<List <Encounter>>) Delegate.Remove (was, value);
				} while (was != Interlocked.CompareExchange (ref _encounter_report, compare, was));
			}
		}

		/// <summary>
		/// Uses the same compare-and-swap loop as OnEncounter, here for the engagement report
		/// delegate.
		/// </summary>
		public event Action <List <Engagement>> OnEngagement
		{
			add 
			{
				Action<List <Engagement>> compare, was;
				do
				{
					was = _engagement_report;
					compare = (Action<List <Engagement>>) Delegate.Combine (was, value);
				} while (was != Interlocked.CompareExchange (ref _engagement_report, compare, was));
			}
			remove
			{
				Action<List <Engagement>> compare, was;
				do
				{
					was = _engagement_report;
					compare = (Action<List <Engagement>>) Delegate.Remove (was, value);
				} while (was != Interlocked.CompareExchange (ref _engagement_report, compare, was));
			}
		}

		/// <summary>
		/// Example: with SeaInterval 900 and AirInterval 300, a total of 900 runs the sea block and
		/// then the air block, while a total of 600 runs only the air block.
		/// </summary>
		void DetectAndEncounter (List <HexCoor> changed_hex, List <Hit> hits)
		{
			int total;

			total = CurrentTime.Total ();
			if ((total % _logic.SeaInterval) == 0)
			{
				_encounters.Clear ();
				// Encounters are built before sea detections are cleared, so the builders still
				// see the previous Detection values; ClearSeaDetections then saves them into
				// OldDetection.
				BuildEncounters ();
				ClearSeaDetections ();
				// The engine is restarted and given the detection rule set before SetEncounters
				// asserts one fact per encounter index.
				_logic.Restart ();
				_logic.Assert ("(Rule Detection)");
				SetEncounters ();
				if (_encounter_report != null && _encounters.Count != 0)
				{
					// CleanupEncounters runs only inside this branch, so the list merges flagships
					// and duplicates only when a handler is subscribed.
					CleanupEncounters ();
					_encounter_report (_encounters);
				}
				// Target detection is raised from encounter results before CheckEngagements can
				// zero any encounter, so a vetoed engagement still leaves the target detected.
				SetEncounterDetect ();
				CheckEngagements ();
				BuildEngagements ();
				if (_engagement_report != null && _engagements.Count != 0)
				{
					_engagement_report (_engagements);
				}
				ApplyEngagements (changed_hex, hits);
			}
			// ClearAirDetections must run before SetDetections, because detection levels only ever
			// rise. FindDetectionChanges then compares each counter's Detection with the
			// OldDetection saved at clearing.
			if ((total % _logic.AirInterval) == 0)
			{
				_candidates.Clear ();
				ClearAirDetections ();
				_logic.Restart ();
				_logic.Assert ("(Rule Detection)");
				BuildCandidates ();
				SetDetections ();
				DetectIntercepts ();
				FindDetectionChanges (changed_hex);
			}
		}

		/// <summary>
		/// Restarts the engine with the engagement rule set and asserts a Mission fact for each
		/// sea-sourced encounter, keyed by its list index and carrying its first order's
		/// operations. Encounters with an air source get no Mission fact.
		/// </summary>
		void CheckEngagements ()
		{
			_logic.Restart ();
			_logic.Assert ("(Rule Engagement)");

			for (int i = 0; i < _encounters.Count; i++)
			{
				Encounter encounter = _encounters [i];
				Counter source = encounter.Source;
				BaseItem item = source.Base;
				if (item.IsSeaUnit ())
				{
					SeaCounter sea = (SeaCounter) source;
					if (sea.Orders.Count != 0)
					{
						SeaMission mission = sea.Orders [0];
						_dbuilder.Clear ();
						_dbuilder.AppendFormat ("(Mission {0} \"{1}\")", i, mission.Operations);
						_logic.Assert (_dbuilder.ToString ());
					}
				}
			}

			Reason.Engine engine = _logic;

			Reason.Fact fact = engine.Reason ();

			// Reads Engage facts of the form (Engage index bool). A false answer zeroes that
			// encounter's Detection, so BuildEngagements skips it. Reading stops at the first null
			// fact or the first fact of any other shape.
			while (fact != null && fact.Length () == 3 && fact [0].Name () == "Engage")
			{
				int idx = (int) fact [1].NumericValue ();
				bool can = fact [2].BooleanValue ();
				if (!can) _encounters [idx].Detection = 0;
				fact = engine.Reason ();
			}
		}

		/// <summary>
		/// Turns every encounter with nonzero Detection into an engagement. When the target is a
		/// flagship that can fire, the target may be swapped for a sea unit from that flagship's
		/// group.
		/// </summary>
		void BuildEngagements ()
		{
			_engagements.Clear ();
			foreach (Encounter encounter in _encounters)
			{
				if (encounter.Detection != 0)
				{
					SeaCounter target = encounter.Target;
					HexCoor to = encounter.To;

					if (target.HasFlag (Counter.XFlagship) && target.CanFire ())
					{
						Classic.Selection selection = new Classic.Selection ();
						// A group runs from the flagship's position in the hex's counter list up
						// to the next flagship. Each sea unit for which selection.Select() returns
						// true replaces the target, so the last such unit wins; if none do, the
						// flagship remains.
						int start = Counters (to).IndexOf (target);
						for (int e = start; e < Counters (to).Count; e++)
						{
							Counter counter = Counters (to) [e];
							BaseItem item = counter.Base;
							// The test e > start stops the scan at the next flagship without
							// stopping on the starting flagship itself.
							if (counter.HasFlag (Counter.XFlagship) && e > start) break;
							if (item.IsSeaUnit () && selection.Select ())
							{
								target = (SeaCounter) counter;
							}
						}
					}
					BuildEngagements (encounter.Source, encounter.From, target, to);
				}
			}
		}

		/// <summary>
		/// Creates an engagement with zero damage, no result and an empty detail, lets
		/// BuildEngagement fill it by source type, and then appends it.
		/// </summary>
		void BuildEngagements (Counter source, HexCoor from, SeaCounter target, HexCoor to)
		{
			Engagement engagement;

			engagement = new Engagement ();
			engagement.Source = source;
			engagement.From = from;
			engagement.Target = target;
			engagement.To = to;
			engagement.Damage = 0;
			engagement.Engage = EngagementValue.None;
			engagement.Detail = "";
			BuildEngagement (engagement);
			_engagements.Add (engagement);
		}

		/// <summary>
		/// Dispatches on the source's type. A source that is neither a sea nor an air unit leaves
		/// the engagement as initialised, and it is still added to the list.
		/// </summary>
		private void BuildEngagement (Engagement engagement)
		{
			Counter counter = engagement.Source;
			BaseItem item = counter.Base;
			if (item.IsSeaUnit ())
			{
				BuildSeaEngagement (engagement);
				return;
			}
			if (item.IsAirUnit ())
			{
				BuildAirEngagement (engagement);
				return;
			}
		}

		/// <summary>
		/// Fires each load slot that still has rounds and suits the target: AntiSub against a
		/// submerged target, AntiShip otherwise. Slot i of Count is paired with slot i of
		/// sea.Loads. Example: with Count {2,0,5}, slot 0 an AntiShip missile and slot 2 an
		/// AntiShip XGun, a surface target makes both fire and leaves {1,0,5}, because gun slots
		/// are not decremented.
		/// </summary>
		void BuildSeaEngagement (Engagement engagement)
		{
			Counter counter = engagement.Source;
			BaseItem item = counter.Base;
			Seacraft sea = (Seacraft) item.Base;
			SeaCounter target = engagement.Target;
			bool submerged = Counter.IsSubmerged (target);

			for (int i = 0; i < counter.Count.Length; i++)
			{
				Carried carried = sea.Loads [i];
				Load load = carried.Loaded;
				if (counter.Count [i] > 0)
				{
					if ((submerged && load.HasFlag (Load.AntiSub)) ||
					    (!submerged && load.HasFlag (Load.AntiShip)))
					{
						BuildSeaEngagement (engagement, i);
						if (load.Type != LoadValue.XGun) counter.Count [i]--;
					}
				}
			}
		}

		/// <summary>
		/// Works like the sea version, but the loads come from the aircraft's loadout selected by
		/// counter.Active, and every slot that fires is decremented, guns included.
		/// </summary>
		void BuildAirEngagement (Engagement engagement)
		{
			AirCounter counter = (AirCounter) engagement.Source;
			BaseItem item = counter.Base;
			Aircraft air = (Aircraft) item.Base;
			Counter target = engagement.Target;

			for (int i = 0; i < counter.Count.Length; i++)
			{
				Carried carried = air.LoadOuts [counter.Active] [i];
				Load load = carried.Loaded;
				if (counter.Count [i] > 0)
				{
					if ((Counter.IsSubmerged (target) && load.HasFlag (Load.AntiSub)) ||
					    (!Counter.IsSubmerged (target) && load.HasFlag (Load.AntiShip)))
					{
						BuildAirEngagement (engagement, i);
						counter.Count [i]--;
					}
				}
			}
		}

		/// <summary>
		/// Flagships are resolved first so that two encounters between ships of the same groups
		/// collapse to one source and target pair, which CleanupDuplicates can then merge.
		/// </summary>
		void CleanupEncounters ()
		{
			CleanupFlagships ();
			CleanupDuplicates ();
		}

		void CleanupFlagships ()
		{
			foreach (Encounter encounter in _encounters)
			{
				Counter source = encounter.Source;
				BaseItem item = source.Base;
				if (item.IsSeaUnit ())
				{
					// Only sea sources are replaced by their flagship; air sources keep their own
					// counter. Every target is replaced by the flagship of its hex group.
					encounter.Source = FlagshipOf ((SeaCounter) source, encounter.From);
				}
				encounter.Target = FlagshipOf (encounter.Target, encounter.To);
			}
		}

		/// <summary>
		/// Keeps the first encounter for each source and target pair and removes the later ones,
		/// taking over Type and Detection from any later duplicate with a higher Detection.
		/// Example: A (Detection 1) followed by B on the same pair (Detection 3) leaves A with
		/// Detection 3 and B's Type, and B removed. A's Percentage, From and To stay unchanged.
		/// </summary>
		void CleanupDuplicates ()
		{
			for (int i = 0; i < _encounters.Count; i++)
			{
				Encounter encounter = _encounters [i];
				for (int n = i + 1; n < _encounters.Count;)
				{
					Encounter found = _encounters [n];
					if (encounter.Source == found.Source &&
					    encounter.Target == found.Target)
					{
						if (found.Detection > encounter.Detection)
						{
							encounter.Type = found.Type;
							encounter.Detection = found.Detection;
						}
						// n is not advanced after RemoveAt, because removal shifts the next
						// element into slot n.
						_encounters.RemoveAt (n);
					}
					else n++;
				}
			}
		}

		/// <summary>
		/// The index written into the fact is _candidates.Count before DetectAssert appends, so it
		/// equals the new candidate's position. Invariant culture keeps '.' as the decimal
		/// separator. Example: with 4 candidates already stored, the fact reads (Radar Air Air 4
		/// 12.5 40) and the candidate lands at index 4.
		/// </summary>
		void AddCandidate (string prefix, Counter counter, HexCoor hex, double distance, double range)
		{
			_dbuilder.Clear ();
			_dbuilder.AppendFormat (System.Globalization.CultureInfo.InvariantCulture, "({0} {1} {2} {3})", prefix, _candidates.Count, distance, range);
			DetectAssert (_dbuilder.ToString (), counter, hex);
		}

		/// <summary>
		/// Same as the shorter overload, but it also asserts the detecting ship's emission and
		/// operations as quoted strings.
		/// </summary>
		void AddCandidate (string prefix, Counter counter, HexCoor hex, double distance, double radar, string emission, string operations)
		{
			_dbuilder.Clear ();
			_dbuilder.AppendFormat (System.Globalization.CultureInfo.InvariantCulture, "({0} {1} {2} {3} \"{4}\" \"{5}\")", prefix, _candidates.Count, distance, radar, emission, operations);
			DetectAssert (_dbuilder.ToString (), counter, hex);
		}

		/// <summary>
		/// The hex is copied so the stored candidate does not share the caller's HexCoor instance.
		/// </summary>
		void DetectAssert (string fact, Counter counter, HexCoor hex)
		{
			_logic.Assert (fact);

			Candidate candidate = new Candidate ();
			candidate.Target = counter;
			candidate.Where = new HexCoor (hex);
			_candidates.Add (candidate);
		}

		/// <summary>
		/// Applies each (Detect index level) answer to the candidate at that index; the engine is
		/// not queried when there are no candidates.
		/// </summary>
		void SetDetections ()
		{
			if (_candidates.Count != 0)
			{
				Reason.Engine engine = _logic;
				Reason.Fact fact = engine.Reason ();
				while (fact != null && fact.Length () == 3 && fact [0].Name () == "Detect")
				{
					SetDetection (fact);
					fact = engine.Reason ();
				}
			}
		}

		/// <summary>
		/// Both values are truncated to int. The index addresses _candidates, and the level goes to
		/// SetDetection, which only raises detection.
		/// </summary>
		void SetDetection (Reason.Fact fact)
		{
			int index = (int) fact [1].NumericValue ();
			int detect = (int) fact [2].NumericValue ();
			Candidate candidate = _candidates [index];
			Counter source = candidate.Target;
			HexCoor hex = candidate.Where;
			SetDetection (source, hex, detect);
		}

		/// <summary>
		/// Visits every hex on the chart and gives each airborne air counter a chance to reveal its
		/// intercept target.
		/// </summary>
		void DetectIntercepts ()
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex1.Set (x, y);
					DetectIntercepts (_dhex1);
				}
			}
		}

		void DetectIntercepts (HexCoor hex)
		{
			foreach (Counter counter in Counters (hex))
			{
				BaseItem item = counter.Base;
				if (item.IsAirUnit () && !counter.HasFlag (Counter.XOnSurface))
				{
					DetectIntercepts ((AirCounter) counter, hex);
				}
			}
		}

		/// <summary>
		/// When the first leg of the first order is an intercept and the counter is within one hex
		/// of Thex, an undetected target gets level 1. A target that is already detected keeps its
		/// level.
		/// </summary>
		void DetectIntercepts (AirCounter counter, HexCoor hex)
		{
			if (counter.Orders.Count != 0 && counter.Orders [0].Count != 0)
			{
				AirMission air = counter.Orders [0] [0];
				Counter target = air.Target;
				if (air.Flight == _logic.InterceptCode &&
				    HexCoor.Range (hex, air.Thex) <= 1 &&
				    target != null && target.Detection == 0)
				{
					target.Detection = target.TSDetection = 1;
				}
			}
		}

		/// <summary>
		/// Raises each target's Detection and TSDetection to its encounter's level when that level
		/// is higher; it never lowers them.
		/// </summary>
		void SetEncounterDetect ()
		{
			foreach (Encounter encounter in _encounters)
			{
				SeaCounter target = encounter.Target;
				int detection = encounter.Detection;
				if (detection > target.Detection)
				{
					target.Detection = target.TSDetection = detection;
				}
			}
		}

		/// <summary>
		/// Asserts one fact per encounter and then writes each (Detect index level) answer onto the
		/// encounter at that index. Reading stops at the first fact of another shape.
		/// </summary>
		void SetEncounters ()
		{
			if (_encounters.Count != 0)
			{
				int i;
				for (i = 0; i < _encounters.Count; i++)
				{
					SetEncounter (i);
				}

				Reason.Engine engine = _logic;

				Reason.Fact fact = engine.Reason ();

				while (fact != null && fact.Length () == 3 && fact [0].Name () == "Detect")
				{
					SetEncounter (fact);
					fact = engine.Reason ();
				}
			}
		}

		/// <summary>
		/// Dispatches on the source's type; sources of any other type assert nothing.
		/// </summary>
		void SetEncounter (int idx)
		{
			Encounter encounter = _encounters [idx];
			Counter counter = encounter.Source;
			BaseItem item = counter.Base;
			if (item.IsSeaUnit ()) { SetSeaEncounter (idx); return; }
			if (item.IsAirUnit ()) { SetAirEncounter (idx); return; }
		}

		/// <summary>
		/// A ship without orders is treated as emission "N". A None type returns before anything is
		/// asserted, so an encounter whose roll failed contributes no fact.
		/// </summary>
		void SetSeaEncounter (int idx)
		{
			Encounter encounter = _encounters [idx];
			SeaCounter sea = (SeaCounter) encounter.Source;
			string emission = (sea.Orders.Count != 0 ? sea.Orders [0].Emission : "N");
			HexCoor sea_from = encounter.From;
			SeaCounter target = encounter.Target;
			string target_emission = (target.Orders.Count != 0 ? target.Orders [0].Emission : "N");
			HexCoor target_from = encounter.To;

			_dbuilder.Clear ();
			switch (encounter.Type)
			{
			case EncounterValue.None: return;
			case EncounterValue.Visual:
				_dbuilder.AppendFormat ("(Visual Sea Sea {0})", idx);
				break;
			case EncounterValue.Radar:
				_dbuilder.AppendFormat ("(Radar Sea Sea {0} \"{1}\" \"{2}\")",
				                        idx, emission, target_emission);
				break;
			case EncounterValue.Sonar:
				// Sonar facts state for each side whether it is active or passive, as reported by
				// IsActiveSonar for that ship in its hex.
				_dbuilder.AppendFormat ("(Sonar {0} {1} {2})", idx,
				                        (IsActiveSonar (sea, sea_from) ? "Active" : "Passive"),
				                        (IsActiveSonar (target, target_from) ? "Active" : "Passive"));
				break;
			}
			_logic.Assert (_dbuilder.ToString ());
		}

		/// <summary>
		/// An air source is asserted under the same Radar Sea Sea label, with "U" as its emission,
		/// and on sonar it always counts as active. There is no Visual case for air sources.
		/// </summary>
		void SetAirEncounter (int idx)
		{
			Encounter encounter = _encounters [idx];
			SeaCounter target = encounter.Target;
			string target_emission = (target.Orders.Count != 0 ? target.Orders [0].Emission : "N");
			HexCoor target_from = encounter.To;

			_dbuilder.Clear ();
			switch (encounter.Type)
			{
			case EncounterValue.None: return;
			case EncounterValue.Radar:
				_dbuilder.AppendFormat ("(Radar Sea Sea {0} \"U\" \"{1}\")",
				                        idx, target_emission);
				break;
			case EncounterValue.Sonar:
				_dbuilder.AppendFormat ("(Sonar {0} {1} {2})", idx,
				                        "Active",
				                        (IsActiveSonar (target, target_from) ? "Active" : "Passive"));
				break;
			}
			_logic.Assert (_dbuilder.ToString ());
		}

		/// <summary>
		/// Stores the engine's level, truncated to int, on the encounter at the fact's index.
		/// </summary>
		void SetEncounter (Reason.Fact fact)
		{
			int idx, detect;

			idx = (int) fact [1].NumericValue ();
			detect = (int) fact [2].NumericValue ();
			Encounter encounter = _encounters [idx];
			encounter.Detection = detect;
		}

		/// <summary>
		/// An air counter is set directly. For a sea counter the level spreads to its whole group.
		/// Example: in the hex stack [F1, S1, S2, F2, S3], detecting S2 walks back to F1 and sets
		/// F1, S1 and S2, then stops at F2.
		/// </summary>
		void SetDetection (Counter counter, HexCoor hex, int detect)
		{
			BaseItem item = counter.Base;
			if (item.IsAirUnit ())
			{
				SetDetection (counter, detect);
				return;
			}
			if (item.IsSeaUnit ())
			{
				int block = Counters (hex).IndexOf (counter);
				if (block != -1) 
				{
					while (block > 0 && !Counters (hex) [block].HasFlag (Counter.XFlagship)) block--;
					SetDetection (Counters (hex) [block++], detect);
					for (; block < Counters (hex).Count; block++)
					{
						Counter follow = Counters (hex) [block];
						if (follow.HasFlag (Counter.XFlagship)) break;
						BaseItem next_item = follow.Base;
						if (next_item.IsSeaUnit ()) SetDetection (follow, detect);
					}
				}
			}
		}

		/// <summary>
		/// Raises only: a lower or equal level leaves Detection and TSDetection unchanged.
		/// </summary>
		private void SetDetection (Counter counter, int detect)
		{
			if (counter.Detection < detect)
			{
				counter.Detection = counter.TSDetection = detect;
			}
		}

		/// <summary>
		/// Adds each hex in which any counter's Detection differs from its OldDetection, and syncs
		/// TSDetection to Detection on every counter of every hex.
		/// </summary>
		void FindDetectionChanges (List <HexCoor> changed_hex)
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex0.Set (x, y);
					FindDetectionChanges (_dhex0, changed_hex);
				}
			}
		}

		void FindDetectionChanges (HexCoor hex, List <HexCoor> changed_hex)
		{
			bool found;

			found = false;
			foreach (Counter counter in Counters (hex))
			{
				if (counter.OldDetection != counter.Detection) found = true;
				counter.TSDetection = counter.Detection;
			}
			// The hex is copied because _dhex0 is overwritten on the next iteration.
			if (found) changed_hex.Add (new HexCoor (hex));
		}

		/// <summary>
		/// Converts hex range to distance units. Example: with HexSize 10, a range of 3 gives 30.
		/// In the same hex the distance is NextRandom() times half a hex instead of zero.
		/// </summary>
		double DetectRange (HexCoor from, HexCoor to)
		{
			double distance;

			distance = HexCoor.Range (from, to) * _logic.HexSize;
			if (distance == 0) distance = NextRandom () * _logic.HexSize / 2d;
			return distance;
		}

		/// <summary>
		/// radar is set to 0 first, so it holds 0 whenever this returns false before a specific
		/// overload runs.
		/// </summary>
		bool CanRadar (Counter counter, HexCoor from, AirCounter air_counter, HexCoor hex, double distance, out double radar)
		{
			BaseItem item = counter.Base;

			radar = 0;

			if (!counter.HasRadar ()) return false;

			if (item.IsAirUnit ()) return CanRadar ((AirCounter) counter, from, air_counter, hex, distance, out radar);

			if (item.IsSeaUnit ()) return CanRadar ((SeaCounter) counter, from, air_counter, hex, distance, out radar);

			return false;
		}

		/// <summary>
		/// Only missile-site markers without the NoRadar flag can see aircraft, and their reach is
		/// the missile's Range.
		/// </summary>
		bool CanRadar (Marker marker, AirCounter air_counter, HexCoor hex, double distance, out double radar)
		{
			radar = 0;

			if (marker.Type != MarkerType.XMissileSiteMarker ||
			    marker.HasFlag (Marker.NoRadar)) return false;

			MissileSite missile_site = (MissileSite) marker;
			Load load = missile_site.Missile;
			radar = load.Range;
			return distance <= radar;
		}

		/// <summary>
		/// An AEW aircraft sees in every direction. Other aircraft must have the target within
		/// range and inside a 120-degree forward cone. The &gt;= 5π/3 test covers wrap-around:
		/// facing 0.1 and chord 6.2 differ by 6.1, which is past 5.236, so the target counts as
		/// ahead.
		/// </summary>
		bool CanRadar (AirCounter counter, HexCoor from, AirCounter air_counter, HexCoor hex, double distance, out double radar)
		{
			BaseItem item = counter.Base;
			Craft craft = item.Base;
			int capability = craft.Capability;

			BaseItem air_item = air_counter.Base;
			Craft air_craft = air_item.Base;
			int air_signature = air_craft.Signature;

			if (craft.Notation == "AEW")
			{
				radar = _logic.DetectionAEWAirRange (capability, air_signature);
				return distance <= radar;
			}

			radar = _logic.DetectionAirAirRange (capability, air_signature);
			if (radar < distance) return false;

			// A target in the detector's own hex is seen without a facing check.
			if (hex.Equals (from)) return true;

			double chord, facing;

			chord = HexCoor.AngleFromTo (from, hex);
			// Without a facing (no orders, or a leg that starts and ends in the same hex) a
			// non-AEW aircraft cannot detect.
			if (!Facing (counter, out facing)) return false;

			return Math.Abs (chord - facing) <= Math.PI / 3 || Math.Abs (chord - facing) >= 5 * Math.PI / 3;
		}

		/// <summary>
		/// A ship's radar uses the AEW range table against aircraft and has no facing limit.
		/// </summary>
		bool CanRadar (SeaCounter counter, HexCoor from, AirCounter air_counter, HexCoor hex, double distance, out double radar)
		{
			BaseItem item = counter.Base;
			Craft craft = item.Base;
			int capability = craft.Capability;

			BaseItem air_item = air_counter.Base;
			Craft air_craft = air_item.Base;
			int air_signature = air_craft.Signature;

			radar = _logic.DetectionAEWAirRange (capability, air_signature);
			return distance <= radar;
		}

		/// <summary>
		/// Same rules as air against air, but with the ship's signature in place of the aircraft's.
		/// </summary>
		bool CanRadar (AirCounter counter, HexCoor from, SeaCounter sea_counter, HexCoor hex, double distance, out double radar)
		{
			BaseItem item = counter.Base;
			Craft craft = item.Base;
			int capability = craft.Capability;

			BaseItem sea_item = sea_counter.Base;
			Craft sea_craft = sea_item.Base;
			int sea_signature = sea_craft.Signature;

			if (craft.Notation == "AEW")
			{
				radar = _logic.DetectionAEWAirRange (capability, sea_signature);
				return distance <= radar;
			}

			radar = _logic.DetectionAirAirRange (capability, sea_signature);
			if (radar < distance) return false;

			if (hex.Equals (from)) return true;

			double chord, facing;

			chord = HexCoor.AngleFromTo (from, hex);
			if (!Facing (counter, out facing)) return false;

			return Math.Abs (chord - facing) <= Math.PI / 3 || Math.Abs (chord - facing) >= 5 * Math.PI / 3;
		}

		/// <summary>
		/// Non-air units can always act as detectors; air units only when CanFire is true.
		/// </summary>
		bool CanDetect (Counter counter)
		{
			BaseItem item = counter.Base;
			return !item.IsAirUnit () || counter.CanFire ();
		}

		/// <summary>
		/// From and To are copied because callers pass reused scratch hexes such as _dhex1.
		/// </summary>
		void AddEncounter (Counter source, HexCoor from, SeaCounter target, HexCoor to, double percentage, EncounterValue type)
		{
			Encounter encounter;

			encounter = new Encounter ();
			encounter.Source = source;
			encounter.From = new HexCoor (from);
			encounter.Target = target;
			encounter.To = new HexCoor (to);
			encounter.Percentage = percentage;
			encounter.Type = type;
			_encounters.Add (encounter);
		}

		/// <summary>
		/// Combines two results by severity. None yields the other result, Sinking outranks
		/// everything else, and BothKill comes next. A MobilityKill joined with a FirepowerKill, in
		/// either order, becomes BothKill; any other pair returns value0. Example: FirepowerKill
		/// with FirepowerKill stays FirepowerKill.
		/// </summary>
		EngagementValue EngageJoin (EngagementValue value0, EngagementValue value1)
		{
			if (value0 == EngagementValue.None) return value1;
			if (value1 == EngagementValue.None) return value0;
			if (value0 == EngagementValue.Sinking) return value0;
			if (value1 == EngagementValue.Sinking) return value1;
			if (value0 == EngagementValue.BothKill) return value0;
			if (value1 == EngagementValue.BothKill) return value1;
			if (value0 == EngagementValue.MobilityKill && value1 == EngagementValue.FirepowerKill) return EngagementValue.BothKill;
			if (value0 == EngagementValue.FirepowerKill && value1 == EngagementValue.MobilityKill) return EngagementValue.BothKill;
			return value0;
		}

		/// <summary>
		/// Heading is the angle of the first leg. A loitering flight goes back and forth along the
		/// leg, flipping direction after each odd number of completed lengths. Example: with
		/// HexSize 10 and range 3 the leg is 30 long; at speed 100, 2700 elapsed gives 75 traveled,
		/// iter 2, no flip, while 1200 gives 33.3, iter 1, reversed heading.
		/// </summary>
		public bool Facing (AirCounter counter, out double facing)
		{
			facing = 0;
			if (counter.Orders.Count == 0 ||
			    counter.Orders [0].Count == 0) return false;

			AirMission order = counter.Orders [0] [0];
			if (order.From.Equals (order.To)) return false;
			facing = HexCoor.AngleFromTo (order.From, order.To);
			if (order.Loiter == 0) return true;

			// The loiter speed is truncated to int before use.
			int speed = (int) (order.Speed * _logic.LoiterSpeed);
			double distance = _logic.HexSize * HexCoor.Range (order.From, order.To);
			if (distance != 0)
			{
				double time = (CurrentTime.Total () - counter.Starting.Total ()) / 3600d;
				double traveled = speed * time;

				int iter = (int) (traveled / distance);
				if ((iter % 2) == 1)
				{
					if (facing > 0) facing -= Math.PI;
					else facing += Math.PI;
				}
			}
			return true;
		}

		/// <summary>
		/// Only airborne air counters are reset, and each saves its old level first; counters on
		/// the surface keep their Detection.
		/// </summary>
		void ClearAirDetections ()
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex0.Set (x, y);
					ClearAirDetections (_dhex0);
				}
			}
		}

		void ClearAirDetections (HexCoor hex)
		{
			foreach (Counter counter in Counters (hex))
			{
				BaseItem item = counter.Base;
				if (item.IsAirUnit () && !counter.HasFlag (Counter.XOnSurface))
				{
					counter.OldDetection = counter.Detection;
					counter.Detection = 0;
				}
			}
		}

		/// <summary>
		/// Occupied hexes are collected first, so the pairwise scan that follows visits only hexes
		/// that have counters. Entries are copies because _dhex0 is reused.
		/// </summary>
		void BuildCandidates ()
		{
			_has_counter.Clear ();
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex0.Set (x, y);
					if (Counters (_dhex0).Count != 0)
					{
						_has_counter.Add (new HexCoor (_dhex0));
					}
				}
			}
			foreach (HexCoor hex in _has_counter)
			{
				BuildCandidates (hex);
			}
		}

		/// <summary>
		/// Air counters that cannot fire, are on the surface, or are submerged undersea craft are
		/// not treated as targets. Undersea craft count only when surfaced.
		/// </summary>
		void BuildCandidates (HexCoor hex)
		{
			foreach (Counter counter in Counters (hex))
			{
				BaseItem item = counter.Base;
				Craft craft = item.Base;
				if (counter.CanFire ())
				{
					if (counter is AirCounter && !counter.HasFlag (Counter.XOnSurface))
					{
						BuildCandidates ((AirCounter) counter, hex);
						continue;
					}
					if (counter is SeaCounter &&
						(!craft.IsUndersea () || counter.HasFlag (Counter.XOnSurface)))
					{
						BuildCandidates ((SeaCounter) counter, hex);
						continue;
					}
				}
			}
		}

		void BuildCandidates (AirCounter air_counter, HexCoor hex)
		{
			BuildCounterCandidates (air_counter, hex);
			BuildMarkerCandidates (air_counter, hex);
		}

		/// <summary>
		/// Every marker of another side whose missile radar reaches the aircraft's hex adds a Radar
		/// Land Air candidate.
		/// </summary>
		void BuildMarkerCandidates (AirCounter air_counter, HexCoor hex)
		{
			SideValue air_side = SideOf (air_counter);
			foreach (Marker marker in Markers)
			{
				double distance, radar;
				distance = DetectRange (marker.Coor, hex);
				SideValue marker_side = OrderOfBattle.Setting.SideOf [marker.Force];
				if (marker_side != air_side)
				{
					if (CanRadar (marker, air_counter, hex, distance, out radar))
					{
						AddCandidate ("Radar Land Air", air_counter, hex, distance, radar);
					}
				}
			}
		}

		void BuildCounterCandidates (AirCounter air_counter, HexCoor hex)
		{
			foreach (HexCoor from in _has_counter)
			{
				BuildCandidates (air_counter, hex, from);
			}
		}

		/// <summary>
		/// The distance is computed once per pair of hexes, so within one hex all detectors share
		/// the same random distance.
		/// </summary>
		void BuildCandidates (AirCounter air_counter, HexCoor hex, HexCoor from)
		{
			SideValue air_side = SideOf (air_counter);
			double distance = DetectRange (from, hex);

			foreach (Counter counter in Counters (from))
			{
				if (SideOf (counter) != air_side && CanDetect (counter))
				{
					BuildDetectCandidate (counter, air_counter, hex, from, distance);
				}
			}
		}

		/// <summary>
		/// A detecting ship without orders reports the first entry of SeaEmissions and the
		/// operations "X".
		/// </summary>
		void BuildDetectCandidate (Counter counter, AirCounter air_counter, HexCoor hex, HexCoor from, double distance)
		{
			double radar;

			if (CanRadar (counter, from, air_counter, hex, distance, out radar))
			{
				if (counter is AirCounter)
				{
					AddCandidate ("Radar Air Air", air_counter, hex, distance, radar);
					return;
				}

				if (counter is SeaCounter)
				{
					SeaCounter sea_counter = (SeaCounter) counter;
					string emission = "X";
					string operations = "X";
					if (sea_counter.Orders.Count != 0)
					{
						SeaMission order = sea_counter.Orders [0];
						emission = order.Emission;
						operations = order.Operations;
					}
					else
					{
						emission = _logic.SeaEmissions [0].Code;
					}
					AddCandidate ("Radar Sea Air", air_counter, hex, distance, radar, emission, operations);
					return;
				}
			}
		}

		void BuildCandidates (SeaCounter sea_counter, HexCoor hex)
		{
			foreach (HexCoor from in _has_counter)
			{
				BuildCandidates (sea_counter, hex, from);
			}
		}

		void BuildCandidates (SeaCounter sea_counter, HexCoor hex, HexCoor from)
		{
			SideValue sea_side = SideOf (sea_counter);
			double distance = DetectRange (from, hex);

			foreach (Counter counter in Counters (from))
			{
				if (SideOf (counter) != sea_side && CanDetect (counter))
				{
					BuildDetectCandidate (counter, sea_counter, hex, from, distance);
				}
			}
		}

		/// <summary>
		/// Only aircraft detect sea targets here. A target within one hex size is seen visually,
		/// and radar may add a second candidate for the same target.
		/// </summary>
		void BuildDetectCandidate (Counter counter, SeaCounter sea_counter, HexCoor hex, HexCoor from, double distance)
		{
			if (counter is AirCounter)
			{
				if (distance <= _logic.HexSize)
				{
					AddCandidate ("Visual Air Sea", sea_counter, hex, distance, _logic.HexSize);
				}
				AirCounter air_counter = (AirCounter) counter;
				double radar;
				if (CanRadar (air_counter, from, sea_counter, hex, distance, out radar))
				{
					AddCandidate ("Radar Air Sea", sea_counter, hex, distance, radar);
				}
			}
		}

		/// <summary>
		/// Resets every sea unit, including undersea craft, after saving its level into
		/// OldDetection.
		/// </summary>
		void ClearSeaDetections ()
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex0.Set (x, y);
					ClearSeaDetections (_dhex0);
				}
			}
		}

		void ClearSeaDetections (HexCoor hex)
		{
			foreach (Counter counter in Counters (hex))
			{
				BaseItem item = counter.Base;
				if (item.IsSeaUnit ())
				{
					counter.OldDetection = counter.Detection;
					counter.Detection = 0;
				}
			}
		}

		/// <summary>
		/// Chart encounters come first, so their indices precede those from air operations.
		/// </summary>
		void BuildEncounters ()
		{
			ChartEncounters ();
			OperationEncounters ();
		}

		void ChartEncounters ()
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					_dhex0.Set (x, y);
					BuildEncounters (_dhex0);
				}
			}
		}

		/// <summary>
		/// Each package searches around its operation's destination hex, using the operation's
		/// radius.
		/// </summary>
		void OperationEncounters ()
		{
			foreach (AirOperation operation in AirOperations)
			{
				foreach (Package package in operation.Packages)
				{
					BuildEncounters (package, operation.To, operation.Radius);
				}
			}
		}

		/// <summary>
		/// A package without a flight produces no encounters.
		/// </summary>
		void BuildEncounters (Package package, HexCoor hex, int radius)
		{
			AirCounter air_counter = package.Flight;
			if (air_counter != null)
			{
				BuildEncounters (air_counter, (AirOperationValue) package.Operation, hex, radius);
			}
		}

		void BuildEncounters (HexCoor hex)
		{
			foreach (Counter counter in Counters (hex))
			{
				BaseItem item = counter.Base;
				if (counter.CanFire () && item.IsSeaUnit ())
				{
					BuildEncounters ((SeaCounter) counter, hex);
				}
			}
		}

		/// <summary>
		/// True for an airborne counter with an order leg whose aircraft has an AntiSub load, flies
		/// at the last altitude in _logic.Altitudes, and is on hover patrol. Altitudes must not be
		/// empty.
		/// </summary>
		bool CanEncounter (AirCounter counter)
		{
			BaseItem item = counter.Base;
			Aircraft air = (Aircraft) item.Base;

			if (counter.HasFlag (Counter.XOnSurface) || counter.Orders.Count == 0 ||
				counter.Orders [0].Count == 0) return false;

			AirMission order = counter.Orders [0] [0];
			int count = _logic.Altitudes.Count;
			Altitude high = _logic.Altitudes [count - 1];
			return air.HasLoad (Load.AntiSub) && order.Altitude == high.Code && IsHoverPatrol (order);
		}

		/// <summary>
		/// Same as IsStationKeeping but without the target and Thex checks.
		/// </summary>
		public bool IsHoverPatrol (AirMission order)
		{
			return order.Flight == _logic.PatrolCode &&
				   order.From.Equals (order.To);
		}

		void BuildEncounters (AirCounter air_counter, AirOperationValue operation, HexCoor hex, int radius)
		{
			int min_x, max_x, min_y, max_y;
		
			// MakeBox gives a bounding rectangle; the exact range test then drops corner hexes
			// outside the radius.
			MakeBox (hex, radius, out min_x, out max_x, out min_y, out max_y);
			for (int x = min_x; x <= max_x; x++)
			{
				for (int y = min_y; y <= max_y; y++)
				{
					_dhex1.Set (x, y);
					if (HexCoor.Range (_dhex1, hex) <= radius)
					{
						// _dhex1 is passed on as the target hex, so any callee that keeps it must
						// copy it, as AddEncounter does.
						BuildEncounters (air_counter, operation, hex, _dhex1, radius);
					}
				}
			}
		}

		void BuildEncounters (SeaCounter sea_counter, HexCoor hex)
		{
			// Sea units always search a fixed radius of 3 hexes around themselves.
			int radius = 3;
			int min_x, max_x, min_y, max_y;
		
			MakeBox (hex, radius, out min_x, out max_x, out min_y, out max_y);
			for (int x = min_x; x <= max_x; x++)
			{
				for (int y = min_y; y <= max_y; y++)
				{
					_dhex1.Set (x, y);
					if (HexCoor.Range (_dhex1, hex) <= radius)
					{
						BuildEncounters (sea_counter, hex, _dhex1);
					}
				}
			}
		}

		void BuildEncounters (AirCounter air_counter, AirOperationValue operation, HexCoor hex, HexCoor to, int radius)
		{
			SideValue side = SideOf (air_counter);

			foreach (Counter counter in Counters (to))
			{
				BaseItem item = counter.Base;
				// Only enemy sea units that can fire are considered. Operations other than ASW and
				// ASuW add nothing.
				if (SideOf (counter) != side && 
			    	item.IsSeaUnit () && counter.CanFire ())
			    {
					SeaCounter sea_counter = (SeaCounter) counter;
					switch (operation)
					{
					case AirOperationValue.ASW: 
						// In an ASW search, continue skips a target that is not submerged or does
						// not overlap the aircraft.
						if (!Counter.IsSubmerged (sea_counter) ||
						    !Overlapping (air_counter, sea_counter, hex, to)) continue;
						BuildSonarEncounter (sea_counter, to, air_counter, hex, radius);
						break;
					case AirOperationValue.ASuW: 
						BuildSurfaceEncounter (sea_counter, to, air_counter, hex, radius);
						break;
					}
				}
			}
		}

		void BuildSonarEncounter (SeaCounter sea_counter, HexCoor to, AirCounter air_counter, HexCoor hex, int radius)
		{
			BaseItem sea_item = sea_counter.Base;
			Craft sea_craft = sea_item.Base;

			BaseItem air_item = air_counter.Base;
			Craft air_craft = air_item.Base;

			SeaHex water = (SeaHex) Area (to);

			int capability = air_craft.Capability;
			int signature = sea_craft.Signature;
			// A radius above 3 applies a -1 modifier and one below 3 applies +1; exactly 3 leaves
			// capability and signature unchanged.
			if (radius > 3) _logic.ApplyModifier (-1, ref capability, ref signature);
			else if (radius < 3) _logic.ApplyModifier (+1, ref capability, ref signature);
			if (sea_counter.Orders.Count != 0)
			{
				SeaMission order = sea_counter.Orders [0];
				_logic.ApplySonarModifiers (ref capability, ref signature, order, +1);
			}

			// Water depth of 1 or less uses the shallow table, anything deeper uses the deep
			// table.
			double percentage = (water.Depth <= 1 ? 
									_logic.EncounterActiveShallow (capability, signature) :
									_logic.EncounterActiveDeep (capability, signature));
			// Example: with a percentage of 35, a roll of 0.2 gives 20 and succeeds, while 0.5
			// gives 50 and fails.
			if (NextRandom () * 100 < percentage)
			{
				AddEncounter (air_counter, hex, sea_counter, to, percentage, 
				              EncounterValue.Sonar);
				Log ("Successful Sonar detect prob {0}% against {1} {2}",
				     (int) percentage, _oob.Setting.NameOf [sea_item.Force], sea_item.Name);
			}
			else
			{
				// A failed roll still records an encounter, with type None, which SetAirEncounter
				// later skips.
				AddEncounter (air_counter, hex, sea_counter, to, percentage, 
				              EncounterValue.None);
			}
		}
	}
}
