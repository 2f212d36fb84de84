/*
 * Pairs a target counter with a hex coordinate as public fields.
 */
using Classic;

namespace VELRINIX
{
  public class Candidate
  {
    public Counter Target;
    public HexCoor Where;
  }
}
