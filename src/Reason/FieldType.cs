namespace Reason {
  /// <summary>
  /// Seven field kinds, numbered by default from SymbolType as zero to DataType as six.
  /// </summary>
  public enum FieldType { SymbolType, BooleanType, NumericType, 
                          StringType, VariableType, FactType, DataType };
}
