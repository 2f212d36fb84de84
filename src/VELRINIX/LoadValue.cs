namespace VELRINIX {
  public enum LoadValue { XNoCraft = -1,
                          XGun, XMissile, XTorpedo, XBomb};
}
