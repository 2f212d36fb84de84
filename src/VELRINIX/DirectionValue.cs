/*
 * Six directions plus NoDir, each a separate power of two, so they can be combined into a bit
 * mask.
 */
namespace VELRINIX {
  public enum DirectionValue { UpDir = 1, UpRightDir = 2, DownRightDir = 4, DownDir = 8,
	                       DownLeftDir = 16, UpLeftDir = 32, NoDir = 64};
}
