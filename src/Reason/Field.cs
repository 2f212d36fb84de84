/*
 * Serves as the base for the values inside facts: its virtual members give neutral defaults such
 * as false, 0, an empty string or null, which subclasses override. Its static table maps operator
 * names to functions that take a whole Fact, read arguments from element 1 onward and return a new
 * atom. ReadSymbol pulls one token from a text reader.
 */
using System;
using System.Globalization;
using System.IO;

namespace Reason {
    //// ////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// represent a field of a fact
    /// </summary>
    public class Field {
        /// <summary>
        /// One generator shared by ? and ??, created once for the class.
        /// </summary>
        static System.Random _rand = new System.Random();
        /// <summary>
        /// Each entry pairs an operator name with the static function that evaluates it.
        /// </summary>
        public static FunctionMap[] function_map = {
            new FunctionMap(">", new Func<Fact, Field>(GreaterThan)),
            new FunctionMap(">=", new Func<Fact, Field>(GreaterThanEqual)),
            new FunctionMap("<", new Func<Fact,Field>(LessThan)),
            new FunctionMap("<=", new Func<Fact,Field>(LessThanEqual)),
            new FunctionMap("==", new Func<Fact, Field>(IsEqualTo)),
            new FunctionMap("!=", new Func<Fact, Field>(NotEqualTo)),
            new FunctionMap("+", new Func<Fact, Field>(Add)),
            new FunctionMap("-", new Func<Fact, Field>(Subtract)),
            new FunctionMap("*", new Func<Fact, Field>(Multiply)),
            new FunctionMap("/", new Func<Fact, Field>(Divide)),
            new FunctionMap("?", new Func<Fact, Field>(Random)),
            new FunctionMap("??", new Func<Fact, Field>(RandomInt)),
            new FunctionMap("||", new Func<Fact, Field>(Or)),
            new FunctionMap("&&", new Func<Fact, Field>(And)),
            new FunctionMap("%", new Func<Fact, Field>(Mod)),
            new FunctionMap("_max", new Func<Fact, Field>(Max)),
            new FunctionMap("_min", new Func<Fact, Field>(Min)),
            new FunctionMap("_ceil", new Func<Fact, Field>(Ceil)),
            new FunctionMap("_floor", new Func<Fact, Field>(Floor))
        };
        /// <summary>
        /// Count of table entries, fixed when the class initialises.
        /// </summary>
        public static int number_functions = function_map.Length;

        public virtual FieldType Type() { return FieldType.SymbolType; }
        // atom methods
        public virtual bool IsVariable() { return false;}
        // non-atom methods
        public virtual string         Name() { return ""; }
        public virtual bool           BooleanValue() { return false; }
        public virtual double         NumericValue() { return 0.0; }
        public virtual string         StringValue(){ return ""; }
        public virtual uint           DataValue() { return 0; }
        /// <summary>
        /// Default EqualTo is false even against itself, so redundancy checks, bindings and == all
        /// rely on subclasses overriding it.
        /// </summary>
        public virtual bool           EqualTo(Field field) { return false; }
        public virtual bool           LessThan(Field field) { return false;}
        public virtual bool           GreaterThan(Field field) { return false;}
        public virtual Field          Copy() { return null; }
        public virtual Field          this[int idx] { get { return null; } set { } }
        public virtual bool           IsInitialFact() { return false; }
        public virtual bool           Read(TextReader istr) { return true; }
        public virtual bool           Write(TextWriter ostr) { return true; }

        // Read - methods

        // read a symbol or a number until space or parentheses is found
        public static string ReadSymbol(TextReader istr) {
            System.Text.StringBuilder b = Classic.StreamIO._builder;
            b.Clear();
            int ch = istr.Peek();
            while (ch != -1 && Char.IsWhiteSpace((char)ch)) {// get rid of leading space
                istr.Read();
                ch = istr.Peek();
            }
            while (ch != -1 && !Char.IsWhiteSpace((char)ch) && ch != '(' && ch != ')') {
                ch = istr.Read();
                b.Append((char)ch);
                ch = istr.Peek();
            }
            return b.ToString();
        }

        #region FUNCTIONS OF FIELDS --------------------

        /// <summary>
        /// Or and And stop at the first deciding argument; with no arguments Or gives false and And
        /// gives true.
        /// </summary>
        public static Field Or(Fact fact) {
            for (int i = 1; i < fact.Length(); i++) {
                if (fact[i].BooleanValue())
                    return new BooleanAtom(true);
            }
            return new BooleanAtom(false);
        }

        public static Field And(Fact fact) {
            for (int i = 1; i < fact.Length(); i++) {
                if (!fact[i].BooleanValue())
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        /// <summary>
        /// Comparisons check each adjacent pair, so (&gt; 5 3 1) is true and (&gt; 5 3 4) false;
        /// fewer than two arguments yields true.
        /// </summary>
        public static Field GreaterThan(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (!f1.GreaterThan(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        /// <summary>
        /// &gt;= is computed as not-LessThan per pair, so fields whose LessThan is false, the base
        /// default, always satisfy it.
        /// </summary>
        public static Field GreaterThanEqual(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (f1.LessThan(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        public static Field LessThan(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (!f1.LessThan(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        /// <summary>
        /// &lt;= likewise fails only when some pair's GreaterThan is true.
        /// </summary>
        public static Field LessThanEqual(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (f1.GreaterThan(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        public static Field IsEqualTo(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (!f1.EqualTo(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        /// <summary>
        /// Like == this checks only adjacent pairs, so (!= 1 2 1) is true although the first and
        /// last match.
        /// </summary>
        public static Field NotEqualTo(Fact fact) {
            for (int i = 1; i + 1 < fact.Length(); i++) {
                Field f1 = fact[i];
                Field f2 = fact[i + 1];
                if (f1.EqualTo(f2))
                    return new BooleanAtom(false);
            }
            return new BooleanAtom(true);
        }

        /// <summary>
        /// Sums numbers until the first string argument; from then on everything is concatenated,
        /// with the running sum converted first. E.g. (+ 1 2 "a" 3) gives "3a3" and (+ "a" 1) gives
        /// "a1".
        /// </summary>
        public static Field Add(Fact fact) {
            double numeric = 0.0;
            string value = "";
            bool isString = false;
            for (int i = 1; i < fact.Length(); i++) {
                Field f = fact[i];
                if (isString || f.Type() == FieldType.StringType) {
                    // The i > 1 test keeps a leading string from being prefixed with "0".
                    if (!isString && i > 1)
                        value = numeric.ToString(CultureInfo.InvariantCulture);
                    value += f.Type() == FieldType.NumericType ? f.NumericValue().ToString(CultureInfo.InvariantCulture) : f.StringValue();
                    isString = true;
                }
                else {
                    numeric += f.NumericValue();
                }
            }
            if (!isString)
                return new NumericAtom(numeric);
            else
                return new StringAtom(value);
        }

        /// <summary>
        /// The first argument is the start and the rest are subtracted: (- 10 3 2) is 5; one
        /// argument returns itself and none returns 0.
        /// </summary>
        public static Field Subtract(Fact fact) {
            double num = 0.0;
            for (int i = 1; i < fact.Length(); i++) {
                double d = fact[i].NumericValue();
                if (i == 1)
                    num = d;
                else
                    num -= d;
            }
            return new NumericAtom(num);
        }

        /// <summary>
        /// Product of all arguments; with none it is 1.
        /// </summary>
        public static Field Multiply(Fact fact) {
            double num = 1.0;
            for (int i = 1; i < fact.Length(); i++) {
                num *= fact[i].NumericValue();
            }
            return new NumericAtom(num);
        }

        /// <summary>
        /// Divides the first argument by each later one, skipping zero divisors, e.g. (/ 12 0 3) is
        /// 4.
        /// </summary>
        public static Field Divide(Fact fact) {
            double num = 0.0;
            for (int i = 1; i < fact.Length(); i++) {
                double d = fact[i].NumericValue();
                if (i == 1)
                    num = d;
                else if (d != 0.0)
                    num /= d;
            }
            return new NumericAtom(num);
        }

        /// <summary>
        /// Uniform double: no argument gives [0,1), one gives [0,n), and two or more give [a,b)
        /// from the first two.
        /// </summary>
        public static Field Random(Fact fact) {
            switch (fact.Length()) {
                case 1:
                    return new NumericAtom(_rand.NextDouble());
                case 2:
                    Field f1 = fact[1];
                    double d1 = f1.NumericValue();
                    return new NumericAtom(_rand.NextDouble() * d1);
                default:
                    Field f2 = fact[1];
                    Field f3 = fact[2];
                    double d2 = f2.NumericValue();
                    double d3 = f3.NumericValue();
                    return new NumericAtom(_rand.NextDouble() * (d3 - d2) + d2);
            }
        }

        /// <summary>
        /// Integer version via Random.Next: one argument is an exclusive upper bound and two give
        /// [a,b); arguments are truncated to int, so 5.9 becomes 5.
        /// </summary>
        public static Field RandomInt(Fact fact) {
            switch (fact.Length()) {
                case 1:
                    return new NumericAtom(_rand.Next());
                case 2:
                    Field f1 = fact[1];
                    int d1 = (int)f1.NumericValue();
                    return new NumericAtom(_rand.Next(d1));
                default:
                    Field f2 = fact[1];
                    Field f3 = fact[2];
                    int d2 = (int)f2.NumericValue();
                    int d3 = (int)f3.NumericValue();
                    return new NumericAtom(_rand.Next(d2, d3));
            }
        }

        /// <summary>
        /// Applies % left to right with the C# double remainder, which keeps the dividend's sign:
        /// (% -7 3) is -1. fact[1] is read directly, so at least one argument is needed.
        /// </summary>
        public static Field Mod(Fact fact) {
            double num = fact[1].NumericValue();
            for (int i = 2; i < fact.Length(); i++) {
                num %= fact[i].NumericValue();
            }
            return new NumericAtom(num);
        }

        /// <summary>
        /// Largest argument via Math.Max; as with Min, fact[1] is read directly, so at least one
        /// argument is required.
        /// </summary>
        public static Field Max(Fact fact) {
            double num = fact[1].NumericValue();
            for (int i = 2; i < fact.Length(); i++) {
                num = Math.Max(num, fact[i].NumericValue());
            }
            return new NumericAtom(num);
        }

        public static Field Min(Fact fact) {
            double num = fact[1].NumericValue();
            for (int i = 2; i < fact.Length(); i++) {
                num = Math.Min(num, fact[i].NumericValue());
            }
            return new NumericAtom(num);
        }

        /// <summary>
        /// Returns the largest of the arguments' ceilings, e.g. (_ceil 1.2 3.1) is 4; with no
        /// arguments it returns double.MinValue.
        /// </summary>
        public static Field Ceil(Fact fact) {
            double val = double.MinValue;
            for (int i = 1; i < fact.Length(); i++) {
                double d = Math.Ceiling(fact[i].NumericValue());
                if (d > val)
                    val = d;
            }
            return new NumericAtom(val);
        }

        /// <summary>
        /// Mirror of _ceil, giving the smallest floor, e.g. (_floor 1.8 -0.5) is -1; with no
        /// arguments it returns double.MaxValue.
        /// </summary>
        public static Field Floor(Fact fact) {
            double val = double.MaxValue;
            for (int i = 1; i < fact.Length(); i++) {
                double d = Math.Floor(fact[i].NumericValue());
                if (d < val)
                    val = d;
            }
            return new NumericAtom(val);
        }

        #endregion
        
    }
}
