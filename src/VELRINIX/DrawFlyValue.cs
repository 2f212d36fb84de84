/*
 * Four fly actions, FlyTo (0), Attack, Patrol and Land (3).
 */
namespace VELRINIX {
  public enum DrawFlyValue { FlyTo, Attack, Patrol, Land };
}
