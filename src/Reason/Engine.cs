namespace Reason {
  // what answers a query asserted into a rule base: VELRINIX.Rules
  public interface Engine { Fact Reason(); }
}
