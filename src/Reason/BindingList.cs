/*
 * Holds the variables bound while matching a rule, in insertion order, with at most one entry per
 * name when filled through Add. Add and Join build consistent unions, Sub tests one binding for a
 * conflicting value, and IsEqual with Included lets the engine recognise a binding set it has
 * already queued.
 */
using System;
using System.Collections.Generic;


namespace Reason {
    //// ////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// keeps a list of named variable values
    /// </summary>
    public class BindingList {
        private List<Binding> _bindings = new List<Binding>();

        public BindingList() {
        }

        protected List<Binding> Bindings() {
            return _bindings;
        }

        /// <summary>
        /// Clones every Binding into a new list, so later Adds to either list do not change the
        /// other.
        /// </summary>
        public BindingList(BindingList binding_list) {

            foreach (Binding binding in binding_list.Bindings()) {
                _bindings.Add(new Binding(binding));
            }
        }

        public bool IsEmpty() { return _bindings.Count == 0; }

        // add a new binding if it does not exist or is consistent
        public bool Add(Binding binding) {
            foreach (Binding item in _bindings) {
                if (binding.Name() == item.Name())
                    return binding.Value().EqualTo(item.Value());
            }
            _bindings.Add(binding);
            return true;
        }

        // true if a binding of the same name exists with a different value
        public bool Sub(Binding binding) {
            foreach (Binding item in _bindings) {
                if (binding.Name() == item.Name())
                    return !binding.Value().EqualTo(item.Value());
            }
            return false;
        }

        /// <summary>
        /// Adds each binding of this list into the argument, mutating it; it stops at the first
        /// clash and keeps earlier additions, so a false result can leave list partly merged.
        /// </summary>
        public bool Join(BindingList list) {
            foreach (Binding binding in _bindings) {
                if (!list.Add(new Binding(binding.Name(), binding.Value())))
                    return false;
            }
            return true;
        }

        // assuming this is smaller than list
        public bool Meet(BindingList list) {
            foreach (Binding binding in _bindings) {
                if (!list.Sub(binding))
                    return false;
            }
            return true;
        }

        public Field Value(string name) {

            foreach (Binding item in _bindings) {
                if (name == item.Name())
                    return item.Value();
            }
            return null;
        }

        /// <summary>
        /// Compares position by position, so the same bindings in another order count as different.
        /// </summary>
        public bool IsEqual(BindingList bindings) {
            if (_bindings.Count != bindings.Bindings().Count)
                return false;

            for (int i = 0; i < _bindings.Count; i++) {
                if (!_bindings[i].IsEqual(bindings.Bindings()[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when an equal binding set is already in exclude; Expert uses this to avoid queuing
        /// a rule twice with the same bindings.
        /// </summary>
        public bool Included(List<BindingList> exclude) {
            foreach (BindingList b in exclude) {
                if (this.IsEqual(b))
                    return true;
            }
            return false;
        }

        public bool Write(System.IO.TextWriter ostr) {
            foreach (Binding binding in _bindings) {
                ostr.WriteLine();
                ostr.Write(binding.Name());
                ostr.Write(" = ");
                binding.Value().Write(ostr);
            }

            return true;
        }
    }
}
