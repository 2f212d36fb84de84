/*
 * Pairs a rule with the bindings it would fire under, letting the agenda sort by rule priority and
 * detect duplicates.
 */
namespace Reason {
    //// ////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// is an "activation" of a rule given a bindings list
    /// </summary>
    public class Activation {
        private Rule _rule;
        private BindingList _bindings;

        public Activation(Rule rule, BindingList bindings) {
            _rule = rule;
            _bindings = bindings;
        }

        public Rule ActiveRule() { return _rule; }
        public BindingList ActiveBindings() { return _bindings; }
        public int Priority() { return _rule.Priority(); }

        /// <summary>
        /// Rules match by reference; bindings match position by position, so equal values in
        /// another order are unequal.
        /// </summary>
        public bool IsEqual(Activation activation) {
            if (_rule != activation.ActiveRule())
                return false;
            if (!_bindings.IsEqual(activation.ActiveBindings()))
                return false;
            return true;
        }
    }
}
