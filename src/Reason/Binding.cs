/*
 * Stores one variable name with the value returned by the field's Copy, taken both at construction
 * and when cloning another binding.
 */
namespace Reason {
    //// ////////////////////////////////////////////////
    /// <summary>
    /// represent a name/value binding from a match attempt
    /// </summary>
    public class Binding {
        private string _name;
        private Field _value;

        public Binding(string name, Field value) {
            _name = name;
            _value = value.Copy(); // copy is necessary
        }

        public Binding(Binding binding) {
            _name = binding.Name();
            _value = binding.Value().Copy();
        }

        public string Name() { return _name; }
        public Field Value() { return _value; }
        /// <summary>
        /// Equal only when the names match exactly and the values agree under Field.EqualTo.
        /// </summary>
        public bool IsEqual(Binding binding) {
            if (_name != binding.Name())
                return false;
            if (!_value.EqualTo(binding.Value()))
                return false;
            return true;
        }
    }
}
