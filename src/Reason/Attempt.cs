/*
 * For each condition of a rule's pattern, keeps the list of facts that matched it, and enumerates
 * every combination whose bindings agree. Bind repeatedly calls BindAttempt, a depth-first search
 * that keeps its position in each list in jdx. After each full combination, Increment advances jdx
 * like an odometer, so the next call resumes at the following combination.
 */
using System;
using System.IO;

using System.Collections.Generic;

namespace Reason
{
  public class Attempt : List<MatchList>
  {
    /// <summary>
    /// Tries each match at pos against a copy of the bindings and recurses. It returns the full
    /// bindings once pos passes the last list, or resets jdx[pos] to 0 and returns null when
    /// nothing fits.
    /// </summary>
    private BindingList BindAttempt(int pos, BindingList bindings, int[] jdx)
    {
      if(pos < Count)
      {
        MatchList match = this[pos];
        while(jdx[pos] < match.Count)
        {
          Match m = match[jdx[pos]];
          BindingList tmp = new BindingList();
          bindings.Join(tmp);
          BindingList m_bindings = m.MatchBindings();
          Fact rule = m.RuleFact();
          // A negated condition passes when its bindings meet the current ones; a function
          // condition passes when its substituted evaluation is true.
          if(rule.IsNegation() == true)
          {
            if(m_bindings.Meet(tmp) == true)
              if((tmp = BindAttempt(pos+1, tmp, jdx)) != null)
                return tmp;
          }
          else if(rule.IsFunction() == true)
          {
            Fact fnct = rule.Substitute(tmp);
            Field value = fnct.Evaluate();
            if(value.BooleanValue() == true)
              if((tmp = BindAttempt(pos+1, tmp, jdx)) != null)
                return tmp;
          }
          else if(m_bindings.Join(tmp) == true)
            if((tmp = BindAttempt(pos+1, tmp, jdx)) != null)
              return tmp;

          jdx[pos]++;
        }
        jdx[pos] = 0;
        return null;
      }

      Increment(Count-1, jdx);
      return bindings;
    }

    private void Increment(int pos, int[] jdx)
    {
      MatchList match = this[pos];
      jdx[pos]++;
      // Example: with list sizes 2 and 3 and jdx {0,2}, position 1 reaches 3, resets to 0 and
      // carries, giving {1,0}. The first list never resets, so at its size BindAttempt returns
      // null and Bind stops.
      if(jdx[pos] == match.Count && pos > 0)
      {
        jdx[pos] = 0;
        Increment(pos-1, jdx);
      }
    }

    #region Public
    public Attempt()
    {
      
    }

    /// <summary>
    /// Adds a copy of each non-null match to the list at the same position; positions beyond either
    /// count are skipped.
    /// </summary>
    public bool Include(MatchList matchlist)
    {
      bool added = false;
      for(int j = 0; j < matchlist.Count && j < Count; ++j)
      {
        Match m = matchlist[j];
        MatchList attempt_match = this[j];
        if(m != null)
        {
          attempt_match.Add(new Match(m));
          added = true;
        }
      }
      return added;
    }

    public bool Exclude(Fact fact)
    {
      bool removed = false;
      foreach(MatchList list in this)
        for(int j = list.Count-1; j >= 0; --j)
          {
            Match m = list[j];
            if(fact.EqualTo(m.MatchFact()) == true)
            {
              list.RemoveAt(j);
              removed = true;
            }
          }
      return removed;
    }

    public List<BindingList> Bind()
    {
      List<BindingList> all = new List<BindingList>();

      int[] jdx = new int[Count];
      for(int j = 0; j < Count; ++j)
        jdx[j] = 0;

      BindingList bindings = new BindingList();
      BindingList binding = BindAttempt(0, bindings, jdx);
      while(binding != null)
      {
        all.Add(binding);
        bindings = new BindingList();
        binding = BindAttempt(0, bindings, jdx);
      }

      return all;
    }

    public bool Write(TextWriter ostr)
    {
      foreach(MatchList match in this)
      {
        ostr.Write("    Match = ");
        match.Write(ostr);
        ostr.WriteLine();
      }
      return true;
    }
    #endregion
  }
}
