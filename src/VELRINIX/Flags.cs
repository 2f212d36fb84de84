namespace VELRINIX
{
	// Other names under which the partials of Scenario and Info use the flags of Counter, Load, Objective and Marker.
	// Bits with no twin there: Marker 2 Retired.

	public static class LoadFlag
	{
		public const uint AntiAir = Load.AntiAir;
		public const uint AntiShip = Load.AntiShip;
		public const uint LandAttack = Load.LandAttack;
		public const uint AntiLand = Load.LandAttack;
	}

	public enum MissileTypeValue : uint { XSurface = Load.AntiAir, XAshm = Load.AntiShip, XCruise = Load.LandAttack }

	public enum ObjectiveFlags : uint { Early = Objective.EarlyTermination }

	public enum MarkerFlags : uint { Retired = 2 }
}
