/*
 * Defines the literal (non-variable) atoms a fact can hold: booleans, doubles and unsigned 32-bit
 * integers. Each atom can compare itself with another Field, copy itself, and read or write its
 * text form through StreamIO. The boolean and data atoms answer false to any comparison with a
 * field of a different type. The numeric atom compares through NumericValue on whatever field it
 * is given. FunctionMap pairs a name with a function that computes a Field from a Fact.
 */
using System;
using System.IO;
using Classic;

namespace Reason
{
public class LiteralAtom
    : Atom
{

/// <summary>
/// Overridden once here so that every literal subclass below reports false without repeating it.
/// </summary>
public override bool IsVariable() { return false; }

} // class LiteralAtom

public class BooleanAtom
    : LiteralAtom
{

public BooleanAtom(bool value = false)
{
    _value = value;
}

public override FieldType Type() { return FieldType.BooleanType; }

public override bool BooleanValue() { return _value; }

public override bool EqualTo(Field field)
{
    if (field.Type() != FieldType.BooleanType)
    {
        return false;
    }
    return BooleanValue() == field.BooleanValue();
}

public override bool LessThan(Field field)
{
    if (field.Type() != FieldType.BooleanType)
    {
        return false;
    }
    // Orders false before true: the result is true only when this is false and the other is true,
    // and equal values give false both here and in GreaterThan.
    return !BooleanValue() && field.BooleanValue();
}

public override bool GreaterThan(Field field)
{
    if (field.Type() != FieldType.BooleanType)
    {
        return false;
    }
    return BooleanValue() && !field.BooleanValue();
}

public override Field Copy() { return new BooleanAtom(_value); }

public override bool Read(TextReader istr)
{
    string value;

    if (!StreamIO.Read(istr, out value))
    {
        return false;
    }

    // Any token other than the exact text "true" reads as false, so "True" or "1" both give false,
    // and the read still reports success.
    _value = value == "true";

    return true;
}

public override bool Write(TextWriter ostr)
{
    ostr.Write(_value ? "true" : "false");

    return true;
}

bool _value;

} // class BooleanAtom

public class NumericAtom
    : LiteralAtom
{

public NumericAtom(double value = 0.0)
{
    _value = value;
}

public override FieldType Type() { return FieldType.NumericType; }

public override double NumericValue() { return _value; }

/// <summary>
/// Unlike the boolean and data atoms, there is no type check here; the comparison uses
/// field.NumericValue() of whatever field is passed.
/// </summary>
public override bool EqualTo(Field field) { return NumericValue() == field.NumericValue(); }

public override bool LessThan(Field field) { return NumericValue() < field.NumericValue(); }

public override bool GreaterThan(Field field) { return NumericValue() > field.NumericValue(); }

public override Field Copy() { return new NumericAtom(_value); }

public override bool Read(TextReader istr)
{
    return StreamIO.Read(istr, out _value);
}

public override bool Write(TextWriter ostr)
{
    ostr.Write(_value);
    
    return true;
}

double _value;

} // class NumericAtom


public class DataAtom
    : LiteralAtom
{

public DataAtom(uint value = 0)
{
    _value = value;
}

public override FieldType Type() { return FieldType.DataType; }

public override uint DataValue() { return _value; }

public override bool EqualTo(Field field)
{
    if (field.Type() != FieldType.DataType)
    {
        return false;
    }
    // Values compare as unsigned 32-bit integers; a field of any other type is neither equal, less
    // nor greater.
    return DataValue() == field.DataValue();
}

public override bool LessThan(Field field)
{
    if (field.Type() != FieldType.DataType)
    {
        return false;
    }
    return DataValue() < field.DataValue();
}

public override bool GreaterThan(Field field)
{
    if (field.Type() != FieldType.DataType)
    {
        return false;
    }
    return DataValue() > field.DataValue();
}

public override Field Copy() { return new DataAtom(_value); }

public override bool Read(TextReader istr)
{
    return StreamIO.Read(istr, out _value);
}

public override bool Write(TextWriter ostr)
{
    ostr.Write(_value);
    
    return true;
}

UInt32 _value;

} // class DataAtom


public class FunctionMap
{

public string name;

/// <summary>
/// Computes a Field from a Fact; the delegate is stored as given, with no check for null.
/// </summary>
public Func<Fact, Field> function;

public FunctionMap(string name, Func<Fact, Field> function)
{
    this.name = name;
    this.function = function;
}

} // class FunctionMap

} // namespace Reason
