namespace VELRINIX {
  /// <summary>
  /// Load kinds (gun, missile, torpedo, bomb) counted from 0, with XNoLoad = -1 for none.
  /// </summary>
  public enum LoadValue { XNoLoad = -1,
                          XGun, XMissile, XTorpedo, XBomb};
}
