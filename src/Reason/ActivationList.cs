/*
 * Keeps the agenda ordered by ascending rule priority, so index 0 is always the next activation to
 * fire.
 */
using System.Collections.Generic;

namespace Reason {
    //// ////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// agenda consists of a list of possible activations
    /// </summary>
    public class ActivationList : List<Activation> {
        public ActivationList() {
        }

        public void Init() {
            Clear();
        }

        // true if added, false otherwise
        public bool AddByPriority(Activation activation, bool no_equal) {
            for (int i = 0; i < this.Count; i++) {
                Activation pos = this[i];
                if (activation.Priority() < pos.Priority()) {
                    this.Insert(i, activation);
                    return true;
                }
                else if (activation.IsEqual(pos)) {
                    if (no_equal)
                        return false;
                }
            }
            this.Add(activation);
            return true;
        }
    }
}
