/*
 * Craft kinds counted from 0, with XNoCraft = -1 meaning no craft.
 */
namespace VELRINIX {
  public enum CraftValue { XNoCraft = -1,
                           XSeacraft, XAircraft, XSpacecraft, XGroundcraft, XCybercraft};
}
