namespace VELRINIX {
  /// <summary>
  /// Engagement outcomes: None (0), followed by sinking and three kinds of kill.
  /// </summary>
  public enum EngagementValue { None, Sinking, MobilityKill, FirepowerKill, BothKill };
}
