/*
 * Defines rule actions that an expert runs with a set of variable bindings. Most actions
 * substitute the bindings into their stored fact pattern and hand the result to the Expert they
 * were built with, so one action object serves every match. ListAction runs its actions in order
 * with the same bindings, and Write prints each action as a keyword followed by its fact.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Reason
{
	/// <summary>
	/// The base behaviour does nothing: Invoke returns no fact and Write writes nothing, so
	/// subclasses override only what they need.
	/// </summary>
	public class Action
	{
		// methods
		public virtual Fact Invoke(BindingList bindings)
		{
			return null;
		}
		public virtual bool Write(TextWriter ostr)
		{
			return true;
		}
	}

	public class AssertAction : Action
	{
		// methods
		public AssertAction(Expert expert, Fact fact)
		{
			_expert = expert;
			_fact = fact;
		}
		public override Fact Invoke(BindingList bindings)
		{
			Fact fact = _fact.Substitute(bindings);
			_expert.Assert(fact);
			return null;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("assert ");
			return _fact.Write(ostr);
		}
		// member data
		private Expert _expert;
		private Fact _fact;
	}

	public class AssignAction : Action
	{
		public AssignAction(Expert expert, Fact fact)
		{
			_expert = expert;
			_fact = fact;
		}
		public override Fact Invoke(BindingList bindings)
		{
			Fact fact = _fact.Substitute(bindings);
			_expert.Assign(fact);
			return null;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("assign ");
			return _fact.Write(ostr);
		}
		// member data
		private Expert _expert;
		private Fact _fact;
	}

	public class RetractAction : Action
	{
		// methods
		public RetractAction(Expert expert, Fact fact)
		{
			_expert = expert;
			_fact = fact;
		}
		public override Fact Invoke(BindingList bindings)
		{
			Fact fact = _fact.Substitute(bindings);
			_expert.Retract(fact);
			return null;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("retract ");
			return _fact.Write(ostr);
		}
		// member data
		private Expert _expert;
		private Fact _fact;
	}

	public class ConcludeAction : Action
	{
		// methods
		public ConcludeAction(Expert expert, Fact fact)
		{
			_expert = expert;
			_fact = fact;
		}
		/// <summary>
		/// Returns a fact so a rule can report what it concluded: a copy when Assert reports true,
		/// otherwise the substituted fact itself.
		/// </summary>
		public override Fact Invoke(BindingList bindings)
		{
			Fact fact = _fact.Substitute(bindings);
			if (_expert.Assert(fact))
				return ((Fact)fact.Copy());
			else
				return fact;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("conclude ");
			return _fact.Write(ostr);
		}
		// member data
		private Expert _expert;
		private Fact _fact;
	}

	public class ForgetAction : Action
	{
		// methods
		public ForgetAction(Expert expert, Fact fact)
		{
			_expert = expert;
			_fact = fact;
		}
		/// <summary>
		/// Unlike the other actions, passes the stored fact without substituting bindings, so any
		/// variables in it reach Forget as written.
		/// </summary>
		public override Fact Invoke(BindingList bindings)
		{
			_expert.Forget(_fact);
			return null;
		}
		public override bool Write(TextWriter ostr)
		{
			ostr.Write("forget ");
			return _fact.Write(ostr);
		}
		// member data
		private Expert _expert;
		private Fact _fact;
	}

	public class ListAction : Action
	{
		// methods
		public override Fact Invoke(BindingList bindings)
		{
			// Keeps the last non-null result. For actions returning null, fact A, null, fact B,
			// the list returns fact B; with no actions, or only null results, it returns null.
			Fact result = null;
			foreach (Action action in _action)
				result = action.Invoke(bindings) ?? result;
			return result;
		}
		public void Append(Action action)
		{
			_action.Add(action);
		}
		public override bool Write(TextWriter ostr)
		{
			int count = 0;
			foreach (Action action in _action)
			{
				// The first action gets no separator, so three actions print as a, b, c.
				if (count++ != 0)
					ostr.Write(", ");
				action.Write(ostr);
			}
			return true;
		}
		// member data
		private List<Action> _action = new List<Action>();
	}
}
