/*
 * Resolves the air phase of a scenario turn: geometry tests for whether a point lies near a flight
 * path, air-to-air fights with detection rolls, surface-to-air sites firing on passing operations,
 * strikes and SEAD against markers, interception-risk aborts, and return to base. Each shot rolls
 * NextRandom against a percentage from _logic divided by 100, optionally scaled by an
 * electronic-defense factor. Aircraft losses accumulate in NewLosses and are reported as
 * CounterHit; marker damage is applied immediately and reported as MarkerHit. The shared _ebuilder
 * and _rbuilder are cleared per resolution and collect the successful shot percentages as hit
 * text.
 */
using System;
using System.Collections.Generic;
namespace VELRINIX
{
	public partial class Scenario : Chart
	{
		/// <summary>
		/// Perpendicular distance from operation.To to the infinite line through other's path, in
		/// hex-coordinate units and compared with Radius without HexSize. Example: path
		/// (0,0)→(10,0) and point (5,2) give a=0, b=−10, c=0, gap 2. Within Radius of the path
		/// start counts at once; otherwise Direction.Between is tested on each axis.
		/// </summary>
		private bool PointIntersects(AirOperation operation, AirOperation other)
		{
			double opera_x = HexCoor.Xcoor(operation.To);
			double opera_y = HexCoor.Ycoor(operation.To);
		
			double other_from_x = HexCoor.Xcoor(other.From);
			double other_from_y = HexCoor.Ycoor(other.From);
			double other_to_x = HexCoor.Xcoor(other.To);
			double other_to_y = HexCoor.Ycoor(other.To);
		
			double opera_a = other_to_y - other_from_y;
			double opera_b = other_from_x - other_to_x;
			double opera_c = -opera_a * other_from_x - opera_b * other_from_y;
			double gap = Math.Abs(opera_a * opera_x + opera_b * opera_y + opera_c) / Math.Sqrt(opera_a * opera_a + opera_b * opera_b);
			if(gap > operation.Radius) 	return false;
		
			double dist_x = opera_x - other_from_x;
			double dist_y = opera_y - other_from_y;
			double dist2 = Math.Sqrt(dist_x * dist_x + dist_y * dist_y);
			if(dist2 < operation.Radius) return true;

			return Direction.Between(other_from_x, opera_x, other_to_x) || Direction.Between(other_from_y, opera_y, other_to_y);
		}
		
		/// <summary>
		/// The operation's air-superiority package fights the other's, or the other's first package
		/// if it has none. Each side's shots are scaled by EDefense of the opposing jammer against
		/// the shooter's own aircraft. Marking the other as attacked triggers the no-risk abort in
		/// AirRisk.
		/// </summary>
		private void ResolveAirSuperiority(AirOperation operation, AirOperation other, List<Hit> hits)
		{
			Package op_package = operation.HasAirSuperiority();
			Package oth_package = other.HasAirSuperiority();
			if(oth_package == null)	
				oth_package = other.Packages[0];
			double edefense = EDefense(other.HasElectronicAttack(), op_package);
			double other_edefense = EDefense(operation.HasElectronicAttack(), oth_package);
			ResolveAirAttack(op_package, operation.Radius, operation.To, oth_package, other.To, edefense, other_edefense, hits);
			other.AddFlag(AirOperation.HasBeenAttacked);
		}
		
		private void ResolveAirAttack(Package package, int radius, HexCoor to, Package other_package, HexCoor other_to, double edefense, double other_edefense, List<Hit> hits)
		{	
			AirCounter counter = package.Flight;
			if(counter == null)
				return;
			if(counter.Number == 0)
				return;
			BaseItem op_base = counter.Base;
			Aircraft op_aircraft = (Aircraft) op_base.Base;
			int op_capability = op_aircraft.Capability;
			int op_signature = op_aircraft.Signature;
			// Radius above 3 applies −1 and below 3 applies +1 to the attacker's capability and
			// signature; exactly 3 leaves them unchanged.
			if(radius > 3)
				_logic.ApplyModifier(-1, ref op_capability, ref op_signature);
			else
			if(radius < 3)
				_logic.ApplyModifier(1, ref op_capability, ref op_signature);
			
			AirCounter other_counter = other_package.Flight;
			if(other_counter == null)
				return;
			if(other_counter.Number == 0)
				return;

			BaseItem other_base = other_counter.Base;
			Aircraft other_aircraft = (Aircraft) other_base.Base;
			int other_capability = other_aircraft.Capability;
			int other_signature = other_aircraft.Signature;
			
			double op_detects = _logic.EncounterSeaSeaRadar(op_capability, other_signature);
			// The attacker fires only after detecting by roll or AEW, and the defender returns
			// fire only inside that branch, after the attacker's shots and only if it detects in
			// turn.
			if(NextRandom() * 100 < op_detects  || IsAEWDetect(SideOf(counter), other_counter, other_to))
			{
				ResolveAirAttack(counter, other_counter, other_to, edefense, hits);
				double other_detects = _logic.EncounterSeaSeaRadar(other_capability, op_signature);
				if(NextRandom() * 100 < other_detects  || IsAEWDetect(SideOf(other_counter), counter, to))
				{
					ResolveAirAttack(other_counter, counter, to, other_edefense, hits);
				}
			}
		
		}
		
		/// <summary>
		/// True if any AEW operation of the given side has a range, from its first package's
		/// aircraft capability against the flight's signature, reaching the hex distance to `to`
		/// times HexSize.
		/// </summary>
		private bool IsAEWDetect(SideValue side, AirCounter flight, HexCoor to)
		{
			foreach(AirOperation operation in AirOperations)
			{
				if((AirOperationValue) operation.Operation == AirOperationValue.AEW && operation.Side == side)
				{
					AirCounter counter = operation.Packages[0].Flight;
					if(counter == null)
						continue;
					BaseItem base1 = counter.Base;
					Aircraft aircraft1 = (Aircraft) base1.Base;
					int capability1 = aircraft1.Capability;
					
					BaseItem base2 = flight.Base;
					Aircraft aircraft2 = (Aircraft) base2.Base;
					int signature2 = aircraft2.Signature;
					double range = _logic.DetectionAEWAirRange(capability1, signature2);
					if(HexCoor.Range(operation.To, to) * _logic.HexSize <= range)
						return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Shots = fewest of aircraft, missiles and target aircraft. Example: effectiveness 60 and
		/// edefense 0.75 give 0.45, logged as 45%; the hit text lists each success, such as "Shot
		/// prob 45%, 30%".
		/// </summary>
		private void ResolveAirAttack(AirCounter counter, AirCounter target, HexCoor to, double edefense, List<Hit> hits)
		{
			BaseItem base1 = target.Base;
			Aircraft target_aircraft = (Aircraft) base1.Base;
			int bvr = TotalBVR(counter);
			int wvr = TotalWVR(counter);			
			int missiles = bvr + wvr;
			if(missiles == 0)
				return;

			int ops = counter.Number;
			if(ops > missiles)	ops = missiles;
			if(ops > target.Number) ops = target.Number;
			
			int target_signature = target_aircraft.Signature;
			_ebuilder.Clear();
			int losses = 0;
			while(ops-- > 0)
			{
				int capability = ShotCapability(counter, ref bvr);
				
				double prob = _logic.EngagementEffectiveness(capability, target_signature) / 100.0;
				prob *= edefense;
				if(NextRandom() < prob)	
				{
					target.NewLosses++;
					losses++;
					Log("Successful shot prob {0}% against {1} {2} {3}", (int) (prob * 100), _oob.Setting.NameOf[base1.Force], target_aircraft.Notation, base1.Name);
					if(_ebuilder.Length == 0)
					{
						_ebuilder.Append("Shot prob ");
					}
					else
					{
						_ebuilder.Append(", ");
					}
					_ebuilder.AppendFormat("{0}%", (int) (prob * 100)) ;
				}
			}
			if(losses > target.Number)
				losses = target.Number;
			if(losses != 0)
			{
				hits.Add(new CounterHit(target, new HexCoor(to), losses, _ebuilder.ToString()));
			}
		}
		
		/// <summary>
		/// Only Strike and SEAD attack; every type then records both hexes, applies losses, returns
		/// to base and is removed, so later indices shift down by one.
		/// </summary>
		private void ResolveOperation(int idx, List<HexCoor> changed_hex, List<Hit> hits)
		{
			AirOperation operation = _air_operations[idx];
			switch((AirOperationValue) operation.Operation)
			{
				case AirOperationValue.Strike:
					ResolveStrike(operation, hits);
					break;
				case AirOperationValue.SEAD:
					ResolveSEAD(operation, hits);
					break;
			}	
			changed_hex.Add(operation.From);
			changed_hex.Add(operation.To);
			ApplyOperationLosses(operation);
			ReturnToBase(operation);
			_air_operations.RemoveAt(idx);
		}
		
		/// <summary>
		/// Surviving flights are flagged and inserted at the front of the origin hex's counter
		/// list, then positioned with their squadron.
		/// </summary>
		private void ReturnToBase(AirOperation operation)
		{
			foreach(Package package in operation.Packages)
			{
				AirCounter counter = package.Flight;
				if(counter == null)
					continue;
				if(counter.Number == 0)
					continue;
				counter.AddFlag(Counter.XTurnAround | Counter.XOnSurface);
				Counters(operation.From).Insert(0,counter);
				PositionWithSquadron(counter, operation.From);
			}
		}
		
		private void ResolveStrike(AirOperation operation, List<Hit> hits)
		{
			// Operations flagged by AirRisk as intercepted deliver nothing; SEAD below differs
			// only in also allowing anti-radiation loads.
			if(operation.HasFlag(AirOperation.XWasIntercepted))
				return;	
			Marker target_at_to = MarkerAt(operation.To);
			if(target_at_to != null)
			{
				ResolveMarker(target_at_to, operation, Load.LandAttack, hits);
			}
		}
		
		private void ResolveSEAD(AirOperation operation, List<Hit> hits)
		{
			if(operation.HasFlag(AirOperation.XWasIntercepted))
				return;			
			Marker target_at_to = MarkerAt(operation.To);
			if(target_at_to != null)
			{
				ResolveMarker(target_at_to, operation, Load.LandAttack | Load.AntiRadiation, hits);
			}
		}
		
		private void ResolveMarker(Marker marker, AirOperation operation, uint load_flags, List<Hit> hits)
		{
			foreach(Package package in operation.Packages)
			{
				// Only packages flying the operation's own mission fire, so escorts and support
				// packages do not attack the marker.
				if(package.Operation == operation.Operation)
				{
					AirCounter counter = package.Flight;
					if(counter != null)
					{
						ResolveMarker(marker, counter, load_flags, hits);
					}
				}
			}
		}
		
		private void ResolveMarker(Marker marker, AirCounter counter, uint load_flags, List<Hit> hits)
		{
			// Integer division: bigger markers get a lower signature, floored at 1. Loads are
			// fired until ShotLoad returns null, and total damage is capped so Damage never
			// exceeds Size.
			int signature = 9 - marker.Size / XIntRange;
			if(signature < 1)	signature = 1;
			_rbuilder.Clear();
			double sum = 0;
			for(;;)
			{
				Load load = ShotLoad(counter, load_flags);
				if(load == null)
					break;
				int capability = load.Capability;
				
				double prob = _logic.EngagementEffectiveness(capability, signature) / 100.0;
				if(NextRandom() < prob)
				{
					sum += load.Damage;
					Log("Load damage {0} prob {1} against {2} {3}", load.Damage, (int) (prob * 100), _oob.Setting.NameOf[marker.Force], Marker.Description(marker));
					if(_rbuilder.Length == 0)
					{
						_rbuilder.Append("Shot prob ");
					}
					else
					{
						_rbuilder.Append(", ");
					}
					_rbuilder.AppendFormat("{0}%", (int) (prob * 100)) ;
				}
			}
			if(marker.Damage + sum > marker.Size)
				sum = marker.Size - marker.Damage;
			marker.ApplyHit(sum);
			if(sum != 0)
				hits.Add(new MarkerHit(marker, sum, _rbuilder.ToString()));
		}
		
		/// <summary>
		/// Flags each operation whose risk test fails as intercepted, which makes ResolveStrike and
		/// ResolveSEAD skip it.
		/// </summary>
		private void AirRisk()
		{
			foreach(AirOperation operation in AirOperations)
			{
				if(AirRisk(operation))
				{
					operation.AddFlag(AirOperation.XWasIntercepted);
				}
			}
		}
		
		/// <summary>
		/// Loss fraction is (Losses + NewLosses) / Number for the air-superiority flight. XNoRisk
		/// aborts if attacked at all; XSomeRisk if the escort has no BVR missiles or lost half;
		/// XMostRisk if no missiles or three quarters lost. Without that package only XNoRisk can
		/// abort; with a missing or empty flight bvr stays 0, so both other levels abort.
		/// </summary>
		private bool AirRisk(AirOperation operation)
		{
			Package apackage = operation.HasAirSuperiority();
			AirCounter acounter = null;
			int bvr = 0;
			int wvr = 0;
			double losses = 0;
			if(apackage != null)
			{
				acounter = apackage.Flight;
				if(acounter != null && acounter.Number != 0)
				{
					bvr = TotalBVR(acounter);
					wvr = TotalWVR(acounter);
					losses = (acounter.Losses + acounter.NewLosses) / ((double) acounter.Number);
				}
			}
			switch(operation.Risk)
			{
				case AirOperation.XNoRisk:
					if(operation.HasFlag(AirOperation.HasBeenAttacked))
						return true;
					break;
				case AirOperation.XSomeRisk:
					if(apackage != null)
					{
						if(bvr == 0 || losses >= 0.50)
							return true;
					}
					break;
				case AirOperation.XMostRisk:
					if(apackage != null)
					{
						if(bvr + wvr == 0 || losses >= 0.75)
							return true;
					}
					break;
			}	
			return false;
		}
		
		/// <summary>
		/// Multiplier on the shooter's hit chance: 1 minus the jammer's effectiveness against the
		/// aircraft's capability. Example: 40% gives 0.6; a missing package or flight gives 1.
		/// </summary>
		private double EDefense(Package epackage, Package package)
		{
			if(epackage == null || package == null)	return 1;
			AirCounter ecounter = epackage.Flight;
			AirCounter counter = package.Flight;
			if(ecounter == null || counter == null)	return 1;
			BaseItem ebase = ecounter.Base;
			Aircraft ecraft = (Aircraft) ebase.Base;
			int ecapability = ecraft.Capability;
			BaseItem base1 = counter.Base;
			Aircraft aircraft = (Aircraft) base1.Base;
			int capability = aircraft.Capability;
			double prob = _logic.EngagementEffectiveness(ecapability, capability) / 100.0;
			return 1 - prob;
		}
		
		private void ResolveSAM(List<Hit> hits)
		{
			foreach(Marker marker in Markers)
			{
				if(marker.Type == MarkerType.XMissileSiteMarker)	
					ResolveSAM((MissileSite) marker, hits);
			}
		}
	
		/// <summary>
		/// Sites with no missiles or flagged NoRadar skip. An opposing operation whose target lies
		/// in reach, or whose path passes in reach, is fired on first; then its SEAD flight, if
		/// present and non-empty, attacks the site.
		/// </summary>
		private void ResolveSAM(MissileSite marker, List<Hit> hits)
		{
			if(marker.Number == 0)
				return;
			if(marker.HasFlag(Marker.NoRadar))
				return;
			
			foreach(AirOperation operation in AirOperations)
			{
				if(operation.Side != SideOf(marker))
				{
					if(InsideCircle(marker, operation) || PointIntersects(marker, operation))
					{
						ResolveSAM(marker, operation, hits);
						Package package = operation.HasSEAD();
						if(package != null)
						{
							AirCounter counter = package.Flight;
							uint load_flags = Load.LandAttack | Load.AntiRadiation;								
							if(counter != null && counter.Number != 0)
								ResolveMarker(marker, counter, load_flags, hits);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Up to three missiles are fired and deducted from the site before any roll. The target is
		/// the SEAD flight, or the first package's flight when there is none.
		/// </summary>
		private void ResolveSAM(MissileSite marker, AirOperation operation, List<Hit> hits)
		{
			Load mload = marker.Missile;
			if(mload == null)
				return;
			int mcapability = mload.Capability;
			Package package = operation.HasSEAD();
			if(package == null || package.Flight == null)
				package = operation.Packages[0];

			AirCounter counter = package.Flight;
			BaseItem base1 = counter.Base;
			Aircraft op_aircraft = (Aircraft) base1.Base;
			int op_signature = op_aircraft.Signature;
			double edefense = EDefense(operation.HasElectronicAttack(), package);

			HexCoor coor = operation.To;
			int losses = 0;
			int ops = 3;
			if(ops > marker.Number)	ops = marker.Number;
			marker.Number -= ops;
			operation.AddFlag(AirOperation.HasBeenAttacked);
			_ebuilder.Clear();
			
			while(ops-- > 0)
			{
				double prob = _logic.EngagementEffectiveness(mcapability, op_signature) / 100.0;
				prob *= edefense;
				if(NextRandom() < prob)	
				{
					counter.NewLosses++;
					losses++;
					Log("Successful shot prob {0}% against {1} {2} {3}", (int) (prob * 100), _oob.Setting.NameOf[base1.Force], op_aircraft.Notation, base1.Name);
					if(_ebuilder.Length == 0)
					{
						_ebuilder.Append("Shot prob ");
					}
					else
					{
						_ebuilder.Append(", ");
					}
					_ebuilder.AppendFormat("{0}%", (int) (prob * 100)) ;
				}
			}
			if(losses > counter.Number)
				losses = counter.Number;
			if(losses != 0)
			{
				hits.Add(new CounterHit(counter, new HexCoor(coor), losses, _ebuilder.ToString()));
			}
		}
		
		/// <summary>
		/// Target hex distance from the site, times HexSize, must be within both the detection
		/// range against the first package's aircraft and the missile's range.
		/// </summary>
		private bool InsideCircle(MissileSite marker, AirOperation operation)
		{
			Load mload = marker.Missile;
			if(mload == null)	return false;
			HexCoor coor = marker.Coor;
			
			double cx = HexCoor.Xcoor(operation.To) - HexCoor.Xcoor(coor);
			double cy = HexCoor.Ycoor(operation.To) - HexCoor.Ycoor(coor);
			double dist = Math.Sqrt(cx * cx + cy * cy) * _logic.HexSize;
			
			AirCounter counter = operation.Packages[0].Flight;
			if(counter == null)	return false;
			BaseItem base1 = counter.Base;
			Aircraft aircraft = (Aircraft) base1.Base;
			int op_signature = aircraft.Signature;
		
			int m_capability = mload.Capability;
			double range = _logic.DetectionAirAirRange(m_capability, op_signature);
			return (dist <= range && dist <= mload.Range);
		}
		
		/// <summary>
		/// Same line-distance test as the other overload, scaled by HexSize and checked against
		/// both missile and detection ranges; the near-start shortcut checks only missile range.
		/// </summary>
		private bool PointIntersects(MissileSite marker, AirOperation operation)
		{		
			Load mload = marker.Missile;
			if(mload == null)	return false;
			
			double cx = HexCoor.Xcoor(marker.Coor);
			double cy = HexCoor.Ycoor(marker.Coor);
			double from_x = HexCoor.Xcoor(operation.From);
			double from_y = HexCoor.Ycoor(operation.From);
			double to_x = HexCoor.Xcoor(operation.To);
			double to_y = HexCoor.Ycoor(operation.To);
		
			double opera_a = to_y - from_y;
			double opera_b = from_x - to_x;
			double opera_c = -opera_a * from_x - opera_b * from_y;
			double gap = Math.Abs(opera_a * cx + opera_b * cy + opera_c) / Math.Sqrt(opera_a * opera_a + opera_b * opera_b);
			if(gap * _logic.HexSize > mload.Range) 	return false;
			
			AirCounter counter = operation.Packages[0].Flight;
			if(counter == null)	return false;
			BaseItem base1 = counter.Base;
			Aircraft aircraft = (Aircraft) base1.Base;
			int op_signature = aircraft.Signature;
			
			int m_capability = mload.Capability;
			double range = _logic.DetectionAirAirRange(m_capability, op_signature);
			if(gap * _logic.HexSize > range)	
				return false;
			
			double dist_x = cx - from_x;
			double dist_y = cy - from_y;
			double dist2 = Math.Sqrt(dist_x * dist_x + dist_y * dist_y);
			if(dist2 * _logic.HexSize < mload.Range) return true;

			return Direction.Between(from_x, cx, to_x) || Direction.Between(from_y, cy, to_y);
		}
	}
}
