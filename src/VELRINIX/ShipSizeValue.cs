namespace VELRINIX {
  /// <summary>
  /// Ship sizes ordered from VeryLarge (0) down to Periscope (5).
  /// </summary>
  public enum ShipSizeValue { VeryLarge, Large, Medium, Small, VerySmall, Periscope };
}
