/*
 * Plain record of one encounter, from a source counter at one hex toward a sea counter at another.
 */
using System;
using Classic;

namespace VELRINIX
{
  public class Encounter
  {
    public Counter Source;
    public HexCoor From;
    public SeaCounter Target;
    public HexCoor To;
    public double Percentage;
    public EncounterValue Type;
    public int Detection;
  }
}
