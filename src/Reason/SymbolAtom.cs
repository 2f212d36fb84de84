using System;
using System.IO;

namespace Reason
{
/// <summary>
/// A symbol is equal to or ordered against only symbols and strings, by their text, so symbol abc
/// equals string "abc". Against any other type all three comparisons are false.
/// </summary>
public class SymbolAtom
    : Atom
{

public SymbolAtom(string name)
{
    _name = name;
}

public override FieldType Type() { return FieldType.SymbolType; }

public override string Name() { return _name; }

public override string StringValue() { return _name; }

public override bool EqualTo(Field field) { return IsText(field) && StringValue() == field.StringValue(); }

/// <summary>
/// Ordinal comparison goes by character code and does not depend on the current culture.
/// </summary>
public override bool LessThan(Field field) { return IsText(field) && string.CompareOrdinal(StringValue(), field.StringValue()) < 0; }

public override bool GreaterThan(Field field) { return IsText(field) && string.CompareOrdinal(StringValue(), field.StringValue()) > 0; }

public override Field Copy() { return new SymbolAtom(_name); }

public override bool Write(TextWriter ostr)
{
    ostr.Write(_name);
    return true;
}

// symbols and strings compare by their text
protected static bool IsText(Field field)
{
    return field.Type() == FieldType.SymbolType || field.Type() == FieldType.StringType;
}

protected string _name;

} // class SymbolAtom

public class StringAtom
    : SymbolAtom
{

public StringAtom(string value) : base(value)
{
}

public override FieldType Type() { return FieldType.StringType; }

/// <summary>
/// A string keeps its text in _name but reports no name. The text is reached through StringValue.
/// </summary>
public override string Name() { return ""; }

public override Field Copy() { return new StringAtom(_name); }

// "text" from the opening quote to the closing one
public override bool Read(TextReader istr)
{
    // There are no escape sequences: the text ends at the first double quote. End of input before
    // that quote fails and leaves _name unchanged.
    if (istr.Read() != '"')
        return false;
    var b = new System.Text.StringBuilder();
    for (var ch = istr.Read(); ch != '"'; ch = istr.Read())
    {
        if (ch == -1)
            return false;
        b.Append((char)ch);
    }
    _name = b.ToString();
    return true;
}

public override bool Write(TextWriter ostr)
{
    ostr.Write("\"{0}\"", _name);
    return true;
}

} // class StringAtom

public class VariableAtom
    : Atom
{

public VariableAtom(string name)
{
    _name = name;
}

public override FieldType Type() { return FieldType.VariableType; }

public override bool IsVariable() { return true; }

public override string Name() { return _name; }

public override Field Copy() { return new VariableAtom(_name); }

// #name
public override bool Read(TextReader istr)
{
    if (istr.Read() != '#')
        return false;
    // A '#' not followed by a token, as in "#(", fails.
    _name = Field.ReadSymbol(istr);
    return _name != "";
}

public override bool Write(TextWriter ostr)
{
    ostr.Write("#{0}", _name);
    return true;
}

string _name;

} // class VariableAtom

} // namespace Reason
