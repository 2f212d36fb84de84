/*
 * Six altitude bands, ordered from lowest, VLow (0), to highest, VHigh (5).
 */
namespace VELRINIX {
  public enum AltitudeValue { VLow, Low, LMed, HMed, High, VHigh };
}
