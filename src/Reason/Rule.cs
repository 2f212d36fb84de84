/*
 * Pairs a pattern of condition facts with an action. MatchAll tests one fact against every
 * condition and returns a list aligned with the pattern, with null where a condition fails.
 * ShouldCheck turns an attempt into a new one, or returns null when a positive condition has no
 * matches or a negated condition has a match with empty bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Reason
{
  public class Rule
  {
    private List<Fact> _pattern;
    private Action _action;
    private int _priority;

    /// <summary>
    /// With no matches, the negation holds and gets a placeholder match with no fact and empty
    /// bindings. A match with empty bindings fails the whole check. Other matches are copied with
    /// their bindings for BindAttempt to test with Meet.
    /// </summary>
    private MatchList NegationCheck(Fact fact, MatchList matchlist)
    {
      MatchList list = new MatchList();
      if(matchlist.Count == 0)
        list.Add(new Match(null, fact, new BindingList()));
      else
      {
        foreach(Match m in matchlist)
        {
          BindingList negation = m.MatchBindings();
          if(negation.IsEmpty() == true)
            return null;

          Match n = new Match(m.MatchFact(), m.RuleFact(), new BindingList(negation));
          list.Add(n);
        }
      }
      return list;
    }

    private MatchList ShouldCheck(Fact fact, MatchList match)
    {
      if(fact.IsNegation() == true)
        return NegationCheck(fact, match);

      if(match.Count == 0)
        return null;

      return new MatchList(match);
    }
    #region Public

    // rule construction and invocation
    public Rule(List<Fact> pattern, Action action)
    {
      _pattern = pattern;
      _action = action;
      _priority = 0;
    }

    // query
    public List<Fact> Pattern()
    { return _pattern; }

    public int Priority()
    { return _priority; }

    public void SetPriority(int priority)
    { _priority = priority; }

    // attempts
    public MatchList MatchAll(Fact fact)
    {
      // Calls up to the first successful match pass false; later calls pass true.
      bool first = false;
      MatchList matchlist = new MatchList();

      foreach(Fact condition in _pattern)
      {
        BindingList bindings = condition.Match(fact, first);
        if(bindings != null)
        {
          matchlist.Add(new Match(fact, condition, bindings));
          first = true;
        }
        else
          matchlist.Add(null);
      }

      return matchlist;
    }

    public Fact Activate(BindingList bindings)
    {
      return _action.Invoke(bindings);
    }

    public Attempt ShouldCheck(Attempt attempt)
    {
      Attempt clone = new Attempt();
      for(int j = 0; j < _pattern.Count && j < attempt.Count; ++j)
      {
        Fact fact = _pattern[j];
        MatchList matchlist = attempt[j];
        MatchList check = ShouldCheck(fact, matchlist);
        if(check == null)
          return null;
        clone.Add(check);
      }
      return clone;
    }

    /// <summary>
    /// When asserting, checks the negated conditions; otherwise it checks the positive ones. Each
    /// is substituted with the bindings and matched against the fact.
    /// </summary>
    public bool IsContradiction(BindingList bindings, Fact fact, bool is_assert)
    {
      foreach(Fact f in _pattern)
        if(f.IsNegation() == is_assert)
        {
          Fact none = f.Substitute(bindings);
          BindingList attempt_bindings = none.Match(fact, false);
          if(attempt_bindings != null)
            return true;
        }

      return false;
    }

    #endregion

    #region Write
    public bool Write(TextWriter ostr)
    {
      int cnt = 0;
      foreach(Fact condition in _pattern)
      {
        if(cnt++ > 0)
          ostr.Write(' ');
        condition.Write(ostr);
      }

      ostr.Write(" => ");
      return _action.Write(ostr);
    }
    #endregion
  }
}
