namespace VELRINIX {
  /// <summary>
  /// Sides, with XNoSide = -1 for none and sides A and B as 0 and 1.
  /// </summary>
  public enum SideValue { XNoSide = -1, XSideA = 0, XSideB=1 };
}
