namespace VELRINIX
{
	// Other names under which the partials of Scenario and Info use the flags of Counter, Load, Objective and Marker.
	// Bits with no twin there: Counter 0x0800 AirAlert, 0x1000 Guarding, 0x2000 Embarked, 0x4000 AwaitsReplacement,
	// 0x8000 Stacked; Marker 2 Retired.
	public enum CounterFlags : uint { Flag = Counter.XFlagship, Based = Counter.XOnSurface, AtPort = Counter.XInPort,
		Controlled = Counter.XOtherControl, Flight = Counter.XIsFlight, Embarked = 0x2000, AwaitsReplacement = 0x4000 }

	public static class CounterValue
	{
		public const uint Flagship = Counter.XFlagship;
		public const uint Sunk = Counter.XIsSunk;
	}

	public static class CounterFlag
	{
		public const uint Landed = Counter.XOnSurface;
		public const uint Destroyed = Counter.XIsSunk;
		public const uint Stacked = 0x8000;
	}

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
