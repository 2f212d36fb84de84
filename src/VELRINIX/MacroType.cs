namespace VELRINIX {
  /// <summary>
  /// Three macro kinds: SubMacro (0), SurfMacro (1) and AirMacro (2).
  /// </summary>
  public enum MacroType { SubMacro, SurfMacro, AirMacro };
}
