/*
 * Wraps a delegate as an Action, so a rule's consequence can be plain code: Invoke passes the
 * bindings to it and returns its fact.
 */
using System;
using System.IO;

namespace Reason
{
  #region ClassAction
  public class ClassAction : Action
  {
    private Func<BindingList,Fact> _function;
    public ClassAction(Func<BindingList,Fact> function)
    {
      _function = function;
    }

    public override Fact Invoke(BindingList bindings)
    {
      return _function(bindings);
    }

    public override bool Write(TextWriter ostr)
    {
      ostr.Write("classaction ");
      ostr.Write(_function);
      return true;
    }
  }
  #endregion
}
