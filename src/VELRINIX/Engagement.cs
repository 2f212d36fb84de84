/*
 * Plain record of an engagement and its damage, from a source counter to a sea counter.
 */
using Classic;

namespace VELRINIX
{
  public class Engagement
  {
    public Counter Source;
    public HexCoor From;
    public SeaCounter Target;
    public HexCoor To;
    public double Damage;
    public EngagementValue Engage;
    public string Detail;
  }
}
