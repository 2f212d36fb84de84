namespace VELRINIX {
  /// <summary>
  /// Encounter kinds: None (0), followed by Visual, Radar and Sonar.
  /// </summary>
  public enum EncounterValue { None, Visual, Radar, Sonar};
}
