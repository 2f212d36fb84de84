/*
 * Runs a forward-chaining rule engine: facts live in memory, rules in knowledge, and each rule has
 * a partial-match Attempt and an exclude list at the same index. Assert stores a new fact, drops
 * agenda entries it contradicts and offers it to every rule's attempt; when an attempt can bind,
 * activations are queued by priority and their bindings recorded in exclude so they are not queued
 * again. Retract undoes this for a fact, and Reason or Step pops the top activation and fires it.
 * A debug flag and a TextWriter control trace output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;

namespace Reason {


    /// <summary>
    /// is an "expert system", holds a set of rules and facts (memory)
    /// </summary>
    public class Expert {
        /// <summary>
        /// Facts that halt a Step: set only during Step, and Assert records a matching one in
        /// _halt.
        /// </summary>
        private List<Fact> _watch;
        private Fact _halt;

        private List<Fact> _memory = new List<Fact>();
        private List<Rule> _knowledge = new List<Rule>();
        /// <summary>
        /// _partials and _exclude run parallel to _knowledge; the i-th entry of each belongs to the
        /// i-th rule, which is why the loops below are bounded by all three counts.
        /// </summary>
        private List<Attempt> _partials = new List<Attempt>();
        private List<List<BindingList>> _exclude = new List<List<BindingList>>();
        private ActivationList _agenda = new ActivationList();
        /// <summary>
        /// Next priority handed out by Learn, so earlier-learned rules get smaller numbers and sit
        /// nearer the agenda front.
        /// </summary>
        private int _priority;
        private bool _debug;
        private TextWriter _output = Console.Out;
        private static StringBuilder _builder = new StringBuilder();


        /// <summary>
        /// A new engine starts with the (initial_fact) fact already in memory.
        /// </summary>
        public Expert() {
            _priority = 0;
            _debug = false;
            Initialize();
        }        

        public List<Fact> Memory { get { return _memory; } }

        public List<Rule> Knowledge { get { return _knowledge; } }

        public ActivationList Agenda { get { return _agenda; } }


        public void SetDebug(bool debug) {
            _debug = debug;
        }

        /// <summary>
        /// Clears memory and agenda and rebuilds an empty attempt and exclude list per rule,
        /// keeping the rules and their priorities, then re-asserts (initial_fact) so matching
        /// starts over.
        /// </summary>
        public void Restart() {
            this.Forget();
            _agenda.Init();
            _partials.Clear();
            _exclude.Clear();
            foreach (Rule r in _knowledge) {
                _partials.Add(FirstAttempt(r));
                _exclude.Add(new List<BindingList>());
            }

            Initialize();
        }

        private void Initialize() {
            this.Assert(new Fact("(initial_fact)"));
        }

        private void Unlearn() {
            UnlearnKnowledge();
            UnlearnPartials();
            UnlearnExclude();
            _priority = 0;
        }

        private void UnlearnKnowledge() {
            _knowledge.Clear();
        }

        private void UnlearnPartials() {
            _partials.Clear();
        }

        private void UnlearnExclude() {
            _exclude.Clear();
        }

        /// <summary>
        /// Clears only memory; agenda and rule state are left alone, so callers reset those
        /// separately as Restart does.
        /// </summary>
        private void Forget() {
            _memory.Clear();
        }
        private void Debug(string message, Fact fact) {
            if (_debug) {
                _output.Write(message);
                fact.Write(_output);
                _output.WriteLine();
            }
        }

        private void Debug(string message, Rule rule) {
            if (_debug) {
                _output.Write(message);
                rule.Write(_output);
                _output.WriteLine();
            }
        }

        /// <summary>
        /// Priority is assigned before storing, so index and priority both follow learning order.
        /// Facts already in memory are replayed into the new attempt, and activations are checked
        /// once after the loop, only if some fact matched.
        /// </summary>
        public void Learn(Rule new_rule) {
            new_rule.SetPriority(_priority++);
            _knowledge.Add(new_rule);
            Attempt attempt = FirstAttempt(new_rule);
            _partials.Add(attempt);
            List<BindingList> exclude = new List<BindingList>();
            _exclude.Add(exclude);

            bool can_activate = false;
            foreach (Fact fact in _memory) {
                if (attempt.Include(new_rule.MatchAll(fact)))
                    can_activate = true;
            }

            if (can_activate)
                CheckActivation(new_rule, attempt, exclude, false);
        }


        // assert a new fact into expert system memory; returns true if successful
        public bool Assert(Fact new_fact) {
            // Runs before the redundancy test, so even a duplicate (_debug) fact turns debugging
            // on.
            CheckDebug(new_fact);

            // check if redundant
            foreach (Fact fact in _memory) {
                if (new_fact.EqualTo(fact)) {
                    Debug("redundant ", new_fact);
                    return false; // fact is not asserted
                }
            }
            Debug("assert ", new_fact);

            // check if watch
            if (_watch != null) {
                foreach (Fact fact in _watch) {
                    if (fact.EqualTo(new_fact)) {
                        Debug("watch ", fact);
                        _halt = fact;
                    }
                }
            }

            // The fact joins memory before agenda entries it contradicts are removed and before
            // each rule's attempt is offered it.
            _memory.Add(new_fact);
            TakeFromAgenda(new_fact, true);
            AddToRules(new_fact);
            return true;
        }

        private void AddToRules(Fact fact) {
            // Stops at the shortest of the three parallel lists, so a rule lacking its attempt or
            // exclude entry is skipped.
            for (int i = 0; i < _knowledge.Count && i < _partials.Count && i < _exclude.Count; i++) {
                Rule rule = _knowledge[i];
                Attempt attempt = _partials[i];
                List<BindingList> exclude = _exclude[i];
                if (attempt.Include(rule.MatchAll(fact))) {
                    CheckActivation(rule, attempt, exclude, false);
                }
            }
        }

        private void TakeFromExclude(Fact fact) {
            for (int i = 0; i < _knowledge.Count && i < _exclude.Count; i++) {
                Rule rule = _knowledge[i];
                List<BindingList> exclude = _exclude[i];

                TakeFromExclude(fact, rule, exclude);
            }
        }

        private void TakeFromExclude(Fact fact, Rule rule, List<BindingList> exclude) {
            // The index advances only when nothing was removed, so RemoveAt does not skip the
            // entry that shifts into place.
            for (int i = 0; i < exclude.Count; ) {
                BindingList bindings = exclude[i];
                if ( rule.IsContradiction(bindings, fact, false)) {
                    exclude.RemoveAt(i);
                }
                else
                    i++;
            }
        }

        // check agenda items against the new fact or negated fact
        // and take off items that are contradicted
        private void TakeFromAgenda(Fact fact, bool is_assert) {
            // is_assert tells Rule.IsContradiction whether the fact is being added or withdrawn.
            for (int i = 0; i < _agenda.Count; ) {
                Activation activation = _agenda[i];
                Rule rule = activation.ActiveRule();
                BindingList bindings = activation.ActiveBindings();
                if (rule.IsContradiction(bindings, fact, is_assert)) {
                    _agenda.RemoveAt(i);
                    Debug("DELETE ", rule);
                }
                else
                    i++;
            }
        }

        /// <summary>
        /// Lets each attempt drop matches on the retracted fact; when Exclude reports true,
        /// activations are rechecked with no_equal set so an identical one already queued is not
        /// added twice.
        /// </summary>
        private void TakeFromRules(Fact fact) {
            for (int i = 0; i < _knowledge.Count && i < _partials.Count && i < _exclude.Count; i++) {
                Rule rule = _knowledge[i];
                Attempt attempt = _partials[i];
                List<BindingList> exclude = _exclude[i];
                if (attempt.Exclude(fact)) {
                    CheckActivation(rule, attempt, exclude, true);
                }
            }
        }

        /// <summary>
        /// Asks the rule for a bindable attempt, then queues each non-null binding set not in
        /// exclude; only sets actually added to the agenda go into exclude, so a refused set can be
        /// offered again later.
        /// </summary>
        private void CheckActivation(Rule rule, Attempt attempt, List<BindingList> exclude, bool no_equal) {
            Attempt ret = rule.ShouldCheck(attempt);
            if (ret != null) {
                foreach (BindingList list in ret.Bind()) {
                    if (list != null && !list.Included(exclude)) {
                        if (_agenda.AddByPriority(new Activation(rule, list), no_equal)) {
                            Debug("PUSH ", rule);
                            exclude.Add(list);
                        }
                    }
                }
            }
        }

        // literal fact inquiry, but not the function call
        private bool LiteralInquire(Fact fact) {
            foreach (Fact f in _memory) {
                if (fact.EqualTo(f))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one empty MatchList per pattern element, e.g. a rule with three patterns gets
        /// three.
        /// </summary>
        private Attempt FirstAttempt(Rule rule) {
            Attempt attempt = new Attempt();
            int i = rule.Pattern().Count;
            while (i-- > 0) {
                attempt.Add(new MatchList());
            }
            return attempt;
        }

        private void CheckDebug(Fact fact) {
            // A one-field fact whose first field is named _debug switches tracing on; nothing here
            // switches it off.
            if (fact.Length() == 1 && fact.Element(0).Name() == "_debug") {
                _debug = true;
            }
        }

        // retract a fact from memory, updating the rules and the agenda
        public void Retract(Fact new_fact) {
            // Rule state is updated before the fact leaves memory, and only the first equal fact
            // in memory is removed.
            Debug("retract ", new_fact);
            TakeFromExclude(new_fact);
            TakeFromAgenda(new_fact, false);
            TakeFromRules(new_fact);

            for (int i = 0; i < _memory.Count; i++) {
                if (new_fact.EqualTo(_memory[i])) {
                    _memory.RemoveAt(i);
                    break;
                }
            }
        }

        // assert a fact after forgetting the facts that differ from it only in the last field
        public bool Assign(Fact new_fact) {
            Debug("assign ", new_fact);
            // With two or more fields, the last is replaced by variable x in a copy, so (speed car
            // 5) first forgets every (speed car ...) fact and is then asserted; a one-field fact
            // forgets only itself.
            int n = new_fact.Length();
            if (n >= 2) {
                Fact pattern = new_fact.Copy() as Fact;
                pattern.SetElement(n - 1, new VariableAtom("x"));
                this.Forget(pattern);
            }
            else {
                this.Forget(new_fact);
            }

            return this.Assert(new_fact);
        }

        /// <summary>
        /// The static helpers format with the invariant culture, so numbers use '.' whatever the
        /// locale, and all share one builder.
        /// </summary>
        public static void Assign(Expert expert, string format, params object[] args) {
            _builder.Clear();
            _builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
            expert.Assign(new Fact(_builder.ToString()));
        }

        public static void Assert(Expert expert, string format, params object[] args) {
            _builder.Clear();
            _builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
            expert.Assert(new Fact(_builder.ToString()));
        }

        public static void Forget(Expert expert, string format, params object[] args) {
            _builder.Clear();
            _builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
            expert.Forget(new Fact(_builder.ToString()));
        }

        public void Forget(Fact old_fact) {
            Debug("forget ", old_fact);
            // Re-binds after each retraction, removing one matching fact per pass until no fact in
            // memory matches the pattern.
            for (BindingList bindings = Bind(old_fact); bindings != null; bindings = Bind(old_fact))
            {
                Retract(old_fact.Substitute(bindings));
            }
        }

        // execute the top rule to reason
        public Fact Reason() {
            _watch = null;

            Fact fact = null;

            // Keeps popping while activations return null, so a rule yielding no fact does not end
            // the run; returns the first non-null fact, or null once the agenda is empty.
            while (fact == null && _agenda.Count != 0) { // agenda is not empty
                Activation activation = _agenda[0];
                Rule rule = activation.ActiveRule();
                BindingList bindings = activation.ActiveBindings();
                _agenda.RemoveAt(0);
                Debug("POP ", rule);
                fact = rule.Activate(bindings);
            }
            return fact;
        }

        // execute the top rule to reason
        // if watch is set and a new fact matches one of watchatom, then halt and return the fact
        public Fact Step(List<Fact> watch, out Fact halt, out string messages) {
            // Fires at most one activation with output redirected to a StringWriter, so debug text
            // comes back in messages; the previous writer is restored afterwards.
            _halt = null;
            _watch = watch;
            TextWriter output = _output;
            _output = new StringWriter();

            Fact fact = null;

            if (_agenda.Count != 0) { // agenda is not empty
                Activation activation = _agenda[0];
                Rule rule = activation.ActiveRule();
                BindingList bindings = activation.ActiveBindings();
                _agenda.RemoveAt(0);
                Debug("POP ", rule);
                fact = rule.Activate(bindings);
            }
            halt = _halt;
            _watch = null;
            _output.Close();
            messages = _output.ToString();
            _output = output;
            return fact;
        }

        // inquire if the fact is true or not in the expert system
        public bool Inquire(Fact fact) {
            // Function facts are evaluated and their BooleanValue returned rather than looked up
            // in memory.
            if (fact.IsFunction()) {
                Field value = fact.Evaluate();
                return value.BooleanValue();
            }

            // literal inquiry
            return LiteralInquire(fact);
        }


        /// <summary>
        /// Returns the bindings from the first fact in memory order that the pattern matches, or
        /// null if none does.
        /// </summary>
        public BindingList Bind(Fact fact) {
            foreach (Fact object_atom in _memory) {
                BindingList bindings = fact.Match(object_atom, false);
                if (bindings != null)
                    return bindings;
            }
            return null;
        }

        public TextWriter Output {
            get { return _output; }
            set { _output = value; }
        }
    }
}
