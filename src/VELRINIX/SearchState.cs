namespace VELRINIX {
  /// <summary>
  /// Three search states, from NotSearched (0) to DoneSearched (2).
  /// </summary>
  public enum SearchState { NotSearched, IsSearched, DoneSearched };
}
