using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace Reason
{

public class Fact
    : Atom
{

public Fact()
{
    _is_valid = true;
}

/// <summary>
/// When the text does not parse, IsValid is false and any fields read before the failure remain.
/// </summary>
public Fact(string description)
{
    Convert(description);
}

public void Clear() { _value.Clear(); }

public bool IsValid() { return _is_valid; }

public override bool IsVariable()
{
    foreach (var field in _value)
    {
        if (field.IsVariable())
        {
            return true;
        }
    }
    return false;
}

public bool IsFunction()
{
    if (Length() < 1)
    {
        return false;
    }

    var field = Element(0);
    if (field == null || field.Type() != FieldType.SymbolType )
    {
        return false;
    }

    var name = field.Name();

    for (var i = 0; i < Field.number_functions; ++i)
    {
        if (name == Field.function_map[i].name)
        {
            return true;
        }
    }

    return false;
}

public bool IsNegation()
{
    if (Length() != 2)
    {
        return false;
    }

    var field = Element(0);
    if (field == null || field.Type() != FieldType.SymbolType)
    {
        return false;
    }

    var name = field.Name();

    return name == "!";
}

public override FieldType Type() { return FieldType.FactType; }

public int Length() { return _value.Count; }

/// <summary>
/// A function fact compares its evaluated value, so it can equal a non-fact. Otherwise the lengths
/// must match and every element must be equal.
/// </summary>
public override bool EqualTo(Field field)
{
    if (IsFunction())
    {
        return Evaluate().EqualTo(field);
    }

    if (field.Type() != FieldType.FactType)
    {
        return false;
    }

    var fact = field as Fact;

    if (Length() != fact.Length())
    {
        return false;
    }

    for (var i = 0; i < Length(); ++i)
    {
        var x = _value[i];
        var y = fact._value[i];

        if (!x.EqualTo(y))
        {
            return false;
        }
    }

    return true;
}

/// <summary>
/// Compares element by element, so (1 2) is less than (1 3). Facts of different length are neither
/// less nor greater.
/// </summary>
public override bool LessThan(Field field)
{
    if (IsFunction())
    {
        return Evaluate().LessThan(field);
    }

    if (field.Type() != FieldType.FactType)
    {
        return false;
    }

    var fact = field as Fact;

    if (Length() != fact.Length())
    {
        return false;
    }

    for (var i = 0; i < Length(); ++i)
    {
        var x = _value[i];
        var y = fact._value[i];

        if (x.LessThan(y))
        {
            return true;
        }

        if (!x.EqualTo(y))
        {
            return false;
        }
    }

    return false;
}

public override bool GreaterThan(Field field)
{
    if (IsFunction())
    {
        return Evaluate().GreaterThan(field);
    }

    if (field.Type() != FieldType.FactType)
    {
        return false;
    }

    var fact = field as Fact;

    if (Length() != fact.Length())
    {
        return false;
    }

    for (var i = 0; i < Length(); ++i)
    {
        var x = _value[i];
        var y = fact._value[i];

        if (x.GreaterThan(y))
        {
            return true;
        }

        if (!x.EqualTo(y))
        {
            return false;
        }
    }

    return false;
}


/// <summary>
/// Unbound variables are kept as they are. A nested fact whose head names a function is replaced by
/// its evaluated result, but this fact itself is never evaluated.
/// </summary>
public Fact Substitute(BindingList list)
{
    var result = new Fact();

    foreach (var field in _value)
    {
        switch (field.Type())
        {
        case FieldType.VariableType:
            var value = list.Value(field.Name());
            if (value != null)
            {
                result.Append(value.Copy());
            }
            else
            {
                result.Append(field.Copy());
            }
            break;
        case FieldType.FactType:
            var subst = (field as Fact).Substitute(list);
            if (subst.IsFunction())
            {
                result.Append(subst.Evaluate());
            }
            else
            {
                result.Append(subst);
            }
            break;
        default:
            result.Append(field.Copy());
            break;
        }
    }

    return result;
}

/// <summary>
/// A negation matches exactly like its inner fact; this method does not invert the result.
/// </summary>
public BindingList Match(Field field, bool has_matched)
{
    if (IsNegation())
    {
        return NegationMatch(field, has_matched);
    }
    
    if (IsFunction())
    {
        return FunctionMatch(field, has_matched);
    }

    return LiteralMatch(field, has_matched);
}


public override Field Copy()
{
    var fact = new Fact();

    foreach (var field in _value)
    {
        fact.Append(field.Copy());
    }

    return fact;
}

public Field Element(int idx) { return _value[idx]; }

public void SetElement(int idx, Field field) { _value[idx] = field; }

public override Field this[int idx] { get { return Element(idx); } }

public void Append(Field field) { _value.Add(field); }

/// <summary>
/// Facts whose head names no known function evaluate to false.
/// </summary>
public Field Evaluate()
{
    if (Length() < 1)
    {
        return new BooleanAtom(false);
    }

    var field = _value[0];
    if (field == null || field.Type() != FieldType.SymbolType)
    {
        return new BooleanAtom(false);
    }

    var name = field.Name();

    for (var i = 0; i < Field.number_functions; ++i)
    {
        if (name == Field.function_map[i].name)
        {
            return Field.function_map[i].function(this);
        }
    }

    return new BooleanAtom(false);
}

public override double NumericValue()
{
    return Evaluate().NumericValue();
}

/// <summary>
/// True only for the single-symbol fact (initial_fact).
/// </summary>
public override bool IsInitialFact()
{
    if (_value.Count != 1)
    {
        return false;
    }

    var field = _value[0];
    if (field.Type() != FieldType.SymbolType)
    {
        return false;
    }

    return field.Name() == "initial_fact";
}

public override bool Read(TextReader istr)
{
    Clear();

    var ch = istr.Peek();

    while (ch != -1 && char.IsWhiteSpace((char)ch))
    {
        istr.Read(); ch = istr.Peek();
    }

    if (ch == -1)
    {
        return false;
    }

    // A leading '!' wraps the next fact as the two fields (! fact), which is the form IsNegation
    // checks.
    if (ch == '!')
    {
        ch = istr.Read();

        var fact = new Fact();
        if (fact.Read(istr))
        {
            _value.Add(new SymbolAtom("!"));
            _value.Add(fact);
            return true;
        }

        return false;
    }

    if (ch != '(')
    {
        return false;
    }

    istr.Read();

    ch = istr.Peek();

    while (ch != -1 && ch != ')')
    {
        if (ch == '"')
        {
            var str = new StringAtom("");
            if (!str.Read(istr))
            {
                return false;
            }
            _value.Add(str);
        }
        else if (ch == '#')
        {
            var var = new VariableAtom("");
            if (!var.Read(istr))
            {
                return false;
            }
            _value.Add(var);
        }
        else if (ch == '(')
        {
            var fct = new Fact();
            if (!fct.Read(istr))
            {
                return false;
            }
            _value.Add(fct);
        }
        else
        {
            var id = Field.ReadSymbol(istr);
            var ch1 = id[0];
            if (id == "true")
            {
                _value.Add(new BooleanAtom(true));
            }
            else if (id == "false")
            {
                _value.Add(new BooleanAtom(false));
            }
            else if (id == "+")
            {
                _value.Add(new SymbolAtom(id));
            }
            else if (id == "-")
            {
                _value.Add(new SymbolAtom(id));
            }
            else if ((char.IsDigit(ch1) || ch1 == '+' || ch1 == '-') && double.TryParse(id, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                _value.Add(new NumericAtom(number));
            }
            else
            {
                _value.Add(new SymbolAtom(id));
            }
        }

        ch = istr.Peek();
        while (ch != -1 && char.IsWhiteSpace((char)ch))
        {
            istr.Read(); ch = istr.Peek();
        }
    }

    // Input ending before ')' makes the read fail, and the fields read so far stay in _value.
    if (ch != ')')
    {
        return false;
    }

    istr.Read();

    return true;
}

public override bool Write(TextWriter ostr)
{
    ostr.Write('(');

    var first = true;

    foreach (var field in _value)
    {
        if (!first)
        {
            ostr.Write(' ');
        }
        first = false;
        field.Write(ostr);
    }

    ostr.Write(')');

    return true;
}

////////////////////////////////////////////////////////////////////////////////

public void Convert(string description)
{
    using (TextReader stream = new StringReader(description))
    {
        _is_valid = Read(stream);
    }
}

BindingList NegationMatch(Field field, bool has_matched)
{
    if (Length() != 2)
    {
        return null;
    }

    var e1 = Element(1);
    if (e1.Type() != FieldType.FactType)
    {
        return null;
    }

    return (e1 as Fact).Match(field, has_matched);
}


BindingList FunctionMatch(Field field, bool has_matched)
{
    // functions match anything (well, almost).  unless we've already
    // used a fact (in which case this match would become false, so
    // we shortcut it to true)....
    if (has_matched)
    {
        return new BindingList();
    }

    // a variable argument to a function may not appear, so we have
    // to reject it here...

    if (IsVariable())
    {
        return null;
    }
    
    // if the proposed field is the initial fact, then we accept the
    // initial fact as a match -- this allows us to get the functional
    // field triggered first in a chain of functional field
    // evaluations...

    if (field.IsInitialFact())
    {
        return new BindingList();
    }

    // the functional field will fail to match due to our caller
    // having prevented any bound variables from being substituted
    // in our field...

    return null;
}


/// <summary>
/// Lengths must match. A repeated variable must bind equal values, so (#x #x) matches (a a) but not
/// (a b).
/// </summary>
BindingList LiteralMatch(Field field, bool has_matched)
{
    if (field.Type() != FieldType.FactType)
    {
        return null;
    }

    var fact = field as Fact;

    if (Length() != fact.Length())
    {
        return null;
    }

    var list = new BindingList();

    for (var i = 0; i < Length(); ++i)
    {
        var x = _value[i];
        var y = fact._value[i];

        switch (x.Type())
        {
        case FieldType.VariableType:
            // binding fails if the variable is already bound in list...
            if (!list.Add(new Binding(x.Name(), y)))
            {
                return null;
            }
            break;
        case FieldType.FactType:
            var matches = (x as Fact).Match(y, has_matched);
            // Nested bindings are merged into list; one that conflicts with a binding already in
            // list rejects the whole match.
            if (matches == null || !matches.Join(list))
            {
                return null;
            }
            break;
        default:
            if (!x.EqualTo(y))
            {
                return null;
            }
            break;
        }
    }

    return list;
}


List<Field> _value = new List<Field>();

bool _is_valid;

} // class Fact

} // namespace Reason
