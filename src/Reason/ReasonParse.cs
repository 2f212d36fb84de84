/*
 * A recursive-descent parser that turns tokens from ReasonScan into Rule objects and passes each
 * one to Expert.Learn. Parse reads the first token, then calls ParseRule until the scanner returns
 * -1. Every parse method takes the current token by ref and leaves the next unconsumed token in
 * it. A pattern ending in '...' is pushed onto a prefix stack instead of becoming a rule; later
 * rules get the stacked facts placed in front of their own until a bare '...' pops the stack. A
 * rule that starts with an action keyword gets (initial_fact) as its only pattern fact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Reason
{
public class ReasonParse
{

//////////////////////////////////////////////////
//  constructor 

public ReasonParse(Expert expert)
{
    _expert_system = expert;
}


//  The basic grammar here is a simplified prefix notation with
//  infix if-then rules.

//  rule     :=  pattern '=>' action
//             | pattern '...'
//             | '...'
//             | action

//  pattern  :=  fact
//             | pattern ',' fact
//             | pattern ',' '...'

//  fact     :=  '(' field_list ')'
//             | '!' fact

//  field_list  :=  nil
//                | field_list field

//  field   :=  IDENTIFIER
//            | STRING
//            | '#' IDENTIFIER
//            | NUMBER
//            | TRUE
//            | FALSE
//            | fact

//  action  :=  statement
//            | action ',' statement

//  statement :=  ASSERT fact
//              | CONCLUDE fact
//              | ASSIGN fact
//              | RETRACT fact
//              | FORGET fact

public bool Parse(ReasonScan scanner)
{
    // ch always holds the lookahead token; parsing stops at the first rule that fails and returns
    // false.
    var ch = scanner.Lex();

    while (ch != -1)
    {
        if (!ParseRule(scanner, ref ch))
        {
            return false;
        }
    }

    return true;
}

////////////////////////////////////////////////////////////////////////

List<Fact> Prefix(List<Fact> pattern)
{
    // Inserts the Copy() of every prefix fact in stack order, oldest level first, ahead of the
    // rule's own facts. For example, prefixes [(a)] then [(b),(c)] with pattern [(d)] give
    // (a),(b),(c),(d).
    var idx = 0;    
    foreach(var fl in _prefix)
    {
        foreach (var fact in fl)
        {
            pattern.Insert(idx++, fact.Copy() as Fact);
        }
    }
    return pattern;
}

void Push(List<Fact> pattern)
{
    _prefix.Add(pattern);
}

void Pop()
{
    // A '...' with nothing pushed is ignored rather than reported.
    if (_prefix.Count != 0)
    {
        _prefix.RemoveAt(_prefix.Count - 1);
    }
}

bool ParseQuick(ReasonScan scanner, ref int ch)
{
    var pattern = new List<Fact>();

    // A quick rule has no pattern of its own, so (initial_fact) is its only fact before Prefix
    // adds any active prefix facts.
    pattern.Add(new Fact("(initial_fact)"));

    var action = ParseAction(scanner, ref ch);
    if (action == null)
    {
        return false;
    }

    _expert_system.Learn(new Rule(Prefix(pattern), action));

    return true;
}

bool ParseFull(ReasonScan scanner, ref int ch)
{
    var pattern = ParsePattern(scanner, ref ch);
    if (pattern == null)
    {
        return false;
    }

    // 'pattern ...' opens a context: the pattern is stacked for later rules and no rule is learned
    // here.
    if (ch == ReasonScan.XETC)
    {
        Push(pattern);

        ch = scanner.Lex();
        return true;
    }

    if (ch != ReasonScan.XIMPLIES)
    {
        scanner.Error("syntax error: unexpected token '{0}'", scanner.Text());
        return false;
    }

    ch = scanner.Lex();

    var action = ParseAction(scanner, ref ch);
    if (action == null)
    {
        return false;
    }

    _expert_system.Learn(new Rule(Prefix(pattern), action));

    return true;
}

bool ParseRule(ReasonScan scanner, ref int ch)
{
    if (ch == ReasonScan.XETC)
    {
        Pop();
        ch = scanner.Lex();
        return true;
    }

    // Any action keyword at the start of a rule means a rule without a pattern.
    if (ch == ReasonScan.XASSERT || ch == ReasonScan.XCONCLUDE || ch == ReasonScan.XRETRACT || ch == ReasonScan.XFORGET || ch == ReasonScan.XASSIGN)
    {
        return ParseQuick(scanner, ref ch);
    }

    return ParseFull(scanner, ref ch);
}


List<Fact> ParsePattern(ReasonScan scanner, ref int ch)
{
    var fact = ParseFact(scanner, ref ch);
    if (fact == null)
    {
        return null;
    }
    
    var pattern = new List<Fact>();
    
    pattern.Add(fact);

    while (ch == ',')
    {
        ch = scanner.Lex();
        // A trailing ', ...' ends the pattern and leaves ch on XETC, so ParseFull pushes the
        // pattern as a prefix.
        if (ch == ReasonScan.XETC)
        {
            return pattern;
        }
        fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }
        pattern.Add(fact);
    }
    
    return pattern;
}

Fact ParseFact(ReasonScan scanner, ref int ch)
{
    // '!' wraps the next fact in a two-field fact holding the symbol ! and then the nested fact,
    // so !(a b) becomes (! (a b)).
    if (ch == '!')
    {
        var fact = new Fact();
        
        fact.Append(new SymbolAtom("!"));

        ch = scanner.Lex();

        var f2 = ParseFact(scanner, ref ch);

        if (f2 == null)
        {
            return null;
        }

        fact.Append(f2);

        return fact;

    }
    
    if (ch == '(')
    {
        ch = scanner.Lex();

        var fieldlist = ParseFieldList(scanner, ref ch);
        if (fieldlist == null)
        {
            return null;
        }

        if (ch != ')')
        {
            scanner.Error("syntax error: unexpected token '{0}'", scanner.Text());
            return null;
        }

        ch = scanner.Lex();

        return fieldlist;
    }
    
    scanner.Error("syntax error: unexpected token '{0}'", scanner.Text());

    return null;
}

Fact ParseFieldList(ReasonScan scanner, ref int ch)
{
    var fact = new Fact();

    // Loops until ')', so () gives an empty fact; end of input is not ')' and reaches ParseFact's
    // error branch, which ends the loop with null.
    while (ch != ')')
    {
        var field = ParseField(scanner, ref ch);
        if (field == null)
        {
            return null;
        }
        fact.Append(field);
    }

    return fact;
}

Field ParseField(ReasonScan scanner, ref int ch)
{
    if (ch == ReasonScan.XNUMBER)
    {
        // The invariant culture keeps '.' as the decimal point regardless of locale, so "-2.5e3"
        // becomes -2500.
        var value = new NumericAtom(Convert.ToDouble(scanner.Text(), CultureInfo.InvariantCulture));
        ch = scanner.Lex();

        return value;
    }
    
    if (ch == ReasonScan.XTRUE)
    {
        var value = new BooleanAtom(true);
        ch = scanner.Lex();
        return value;
    }
    

    if (ch == ReasonScan.XFALSE)
    {
        var value = new BooleanAtom(false);
        ch = scanner.Lex();
        return value;
    }
    
    if (ch == ReasonScan.XIDENTIFIER)
    {
        var value = new SymbolAtom(scanner.Text());
        ch = scanner.Lex();
        return value;
    }
    
    if (ch == ReasonScan.XSTRING)
    {
        var value = new StringAtom(scanner.Text());
        ch = scanner.Lex();
        return value;
    }
    
    // '#name' makes a variable; '#' followed by anything else is an error.
    if (ch == '#')
    {
        ch = scanner.Lex();
        
        if (ch == ReasonScan.XIDENTIFIER)
        {
            var value = new VariableAtom(scanner.Text());
            ch = scanner.Lex();
            return value;
        }
        
        scanner.Error("syntax error: unexpected token '{0}'", scanner.Text());

        return null;
    }
    
    // Anything else must be a nested fact, or ParseFact reports the error.
    return ParseFact(scanner, ref ch);
}

Action ParseAction(ReasonScan scanner, ref int ch)
{
    var list = new ListAction();

    while (true)
    {
        var action = ParseStatement(scanner, ref ch);
        if (action == null)
        {
            return null;
        }

        list.Append(action);

        // Statements are separated by commas; the first token that is not ',' ends the action and
        // is left in ch for the caller.
        if (ch != ',')
        {
            break;
        }

        ch = scanner.Lex();
    }

    return list;
}

Action ParseStatement(ReasonScan scanner, ref int ch)
{
    if (ch == ReasonScan.XASSERT)
    {

        ch = scanner.Lex();
        
        var fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }

        return new AssertAction(_expert_system, fact);
    }

    if (ch == ReasonScan.XASSIGN)
    {

        ch = scanner.Lex();
        
        var fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }

        return new AssignAction(_expert_system, fact);
    }

    if (ch == ReasonScan.XRETRACT)
    {

        ch = scanner.Lex();
        
        var fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }

        return new RetractAction(_expert_system, fact);
    }

    if (ch == ReasonScan.XCONCLUDE)
    {

        ch = scanner.Lex();
        
        var fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }

        return new ConcludeAction(_expert_system, fact);
    }

    if (ch == ReasonScan.XFORGET)
    {
        ch = scanner.Lex();
        
        var fact = ParseFact(scanner, ref ch);
        if (fact == null)
        {
            return null;
        }

        return new ForgetAction(_expert_system, fact);
    }

    scanner.Error("syntax error: unexpected token '{0}'", scanner.Text());
    
    return null;
}

/// <summary>
/// A stack of pending pattern prefixes: each Push adds one level and each bare '...' removes the
/// newest one.
/// </summary>
List<List<Fact>> _prefix = new List<List<Fact>>();

Expert _expert_system = null;

} // class ReasonParse

} // namespace Reason
