namespace VELRINIX {
  /// <summary>
  /// Marker kinds for port, air base, missile site and location, numbered 0 to 3.
  /// </summary>
  public enum MarkerType { XPortMarker, XAirBaseMarker, XMissileSiteMarker, XLocationMarker };
}
