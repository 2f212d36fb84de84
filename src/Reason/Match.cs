/*
 * Records one match as the matched fact, the rule fact it was matched against, and the bindings
 * that go with it. MatchList collects these and writes them out. Copying a Match or a MatchList
 * builds new BindingList objects but keeps the same two Fact references.
 */
using System.Collections.Generic;
using System.IO;

namespace Reason
{
public class Match
{

public Match(Fact match_fact, Fact rule_fact, BindingList match_bindings)
{
    _match_fact = match_fact;
    _rule_fact = rule_fact;
    _match_bindings = match_bindings;
}

/// <summary>
/// The facts are shared by reference, while the bindings are passed to BindingList's constructor,
/// so the copy holds its own list object.
/// </summary>
public Match(Match match)
{
    _match_fact = match._match_fact;
    _rule_fact = match._rule_fact;
    _match_bindings = new BindingList(match._match_bindings);
}

public Fact MatchFact() { return _match_fact; }

public Fact RuleFact() { return _rule_fact; }

public BindingList MatchBindings() { return _match_bindings; }

public bool Write(TextWriter ostr)
{
    ostr.Write("Match Fact = ");
    _match_fact.Write(ostr);
    ostr.Write(", Rule Fact = ");
    _rule_fact.Write(ostr);
    ostr.Write(", Bindings = ");
    _match_bindings.Write(ostr);

    return true;
}

////////////////////////////////////////////////////////////////////////////////

Fact _match_fact;

Fact _rule_fact;

BindingList _match_bindings;

} // class Match


public class MatchList
    : List<Match>
{
public MatchList()
{   
}

public MatchList(MatchList matchlist)
{
    foreach (var match in matchlist)
    {
        Add(new Match(match));
    }
}

/// <summary>
/// Writes each match followed by a space, writes "null" for null entries, and always returns true.
/// </summary>
public bool Write(TextWriter ostr)
{
    foreach (Match m in this)
    {
        if (m != null)
        {
            m.Write(ostr);
        }
        else
        {
            ostr.Write("null");
        }
        ostr.Write(' ');
    }

    return true;
}

} // class MatchList

} // namespace Reason
