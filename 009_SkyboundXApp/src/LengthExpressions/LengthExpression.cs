/*
 * Builds immutable trees of layout lengths (automatic, fixed pixels, percentages, and binary
 * arithmetic or min/max nodes) and evaluates them to a number, given the auto size and the size
 * that 100% stands for. Static factories and overloaded operators on the abstract base assemble
 * the trees, folding away operations with zero where the result is already known. Each subclass
 * supplies value equality, hashing, a text form and Calculate, and BinaryLengthExpression
 * evaluates and prints by recursing into its two operands. The == operator defers to these Equals
 * overrides, so comparisons against Zero match any fixed length of 0, not just the shared
 * instance.
 */
using System;

namespace Skybound.XApp.LengthExpressions
{
    public abstract class LengthExpression {
        /// <summary>
        /// Gets an instance of <see cref="LengthExpression"/> that represents automatic layout.
        /// </summary>
        public static LengthExpression Auto
        {
            get { return _Auto; }
        }

        /// <summary>
        /// Shared instance. AutoLengthExpression.Equals compares by reference, so another
        /// AutoLengthExpression object would not equal this one.
        /// </summary>
        private static readonly LengthExpression _Auto = new AutoLengthExpression();

        /// <summary>
        /// Gets an instance of <see cref="LengthExpression"/> that represents zero fixed length.
        /// </summary>
        public static FixedLengthExpression Zero
        {
            get { return _Zero; }
        }

        /// <summary>
        /// Returned by Fixed(0) and by the implicit int conversion, so zero lengths built through
        /// those paths share this one object.
        /// </summary>
        private static readonly FixedLengthExpression _Zero = new FixedLengthExpression(0);

        /// <summary>
        /// Creates an instance of <see cref="LengthExpression"/> that represents a fixed pixel value.
        /// </summary>
        public static FixedLengthExpression Fixed(int value)
        {
            if (value != 0) return new FixedLengthExpression(value);
            return Zero;
        }

        /// <summary>
        /// Creates an instance of <see cref="LengthExpression"/> that represents a percentage length.
        /// </summary>
        public static PercentageLengthExpression Percentage(double percentage)
        {
            return new PercentageLengthExpression(percentage);
        }

        /// <summary>
        /// A null or zero operand on either side yields the other operand unchanged, so Zero +
        /// Fixed(5) returns that same Fixed(5) object rather than a new node. The zero checks go
        /// through == and therefore use value equality.
        /// </summary>
        public static LengthExpression operator +(LengthExpression a, LengthExpression b)
        {
            if (a == null || a == Zero) return b;
            if (b == null || b == Zero) return a;
            return new BinaryLengthExpression(BinaryLengthOperator.Add, a, b);
        }

        /// <summary>
        /// A null left operand is treated as zero, which builds the node Zero - b (printed "-b").
        /// Only a zero right operand is folded away, because 0 - b is not b.
        /// </summary>
        public static LengthExpression operator -(LengthExpression a, LengthExpression b)
        {
            if (a == null) return Zero - b;
            if (b == null || b == Zero) return a;
            return new BinaryLengthExpression(BinaryLengthOperator.Subtract, a, b);
        }

        /// <summary>
        /// Negation is written as 0 - a, so Calculate yields -a and ToString prints a leading minus
        /// before the operand.
        /// </summary>
        public static LengthExpression operator -(LengthExpression a)
        {
            return Zero - a;
        }

        /// <summary>
        /// Any null or zero operand collapses the product to Zero without building a node.
        /// </summary>
        public static LengthExpression operator *(LengthExpression a, LengthExpression b)
        {
            if (a == null || b == null || a == Zero || b == Zero) return Zero;
            return new BinaryLengthExpression(BinaryLengthOperator.Multiply, a, b);
        }

        /// <summary>
        /// Dividing by a zero or null divisor returns Zero here, matching Calculate, which also
        /// returns 0 when the divisor evaluates to 0. Zero divided by anything is Zero as well.
        /// </summary>
        public static LengthExpression operator /(LengthExpression a, LengthExpression b)
        {
            if (a == null || b == null || a == Zero || b == Zero) return Zero;
            return new BinaryLengthExpression(BinaryLengthOperator.Divide, a, b);
        }

        /// <summary>
        /// Follows the same rule as division: modulus by zero gives Zero, and Zero % b is Zero.
        /// </summary>
        public static LengthExpression operator %(LengthExpression a, LengthExpression b)
        {
            if (a == null || b == null || a == Zero || b == Zero) return Zero;
            return new BinaryLengthExpression(BinaryLengthOperator.Modulus, a, b);
        }

        /// <summary>
        /// Lets integer literals appear directly in expressions such as Auto - 10. The value 0 maps
        /// to the shared Zero instance.
        /// </summary>
        public static implicit operator LengthExpression(int value)
        {
            if (value != 0) return new FixedLengthExpression(value);
            return Zero;
        }

        /// <summary>
        /// Creates an instance of <see cref="LengthExpression"/> that initializes a binary Min expression.
        /// </summary>
        public static BinaryLengthExpression Min(LengthExpression a, LengthExpression b)
        {
            return new BinaryLengthExpression(BinaryLengthOperator.Min, a, b);
        }

        /// <summary>
        /// Creates an instance of <see cref="LengthExpression"/> that initializes a binary Max expression.
        /// </summary>
        public static BinaryLengthExpression Max(LengthExpression a, LengthExpression b)
        {
            return new BinaryLengthExpression(BinaryLengthOperator.Max, a, b);
        }

        /// <summary>
        /// Creates an instance of <see cref="LengthExpression"/> that initializes a value clamped into a range.
        /// </summary>
        public static BinaryLengthExpression MaxMin(LengthExpression value, LengthExpression max, LengthExpression min)
        {
            // Clamps by taking Min first and Max second, so when min exceeds max the result is
            // min. Example: value 150, max 100, min 20 gives min(150, 100) = 100, then max(100,
            // 20) = 100. A value of 5 gives max(5, 20) = 20.
            return LengthExpression.Max(LengthExpression.Min(value, max), min);
        }

        /// <summary>
        /// Casting to object avoids recursing into this operator. A null left side equals only a
        /// null right side; otherwise the subclass Equals decides, and every subclass here returns
        /// false for null.
        /// </summary>
        public static bool operator ==(LengthExpression a, LengthExpression b)
        {
            if ((object)a == null) return (object)b == null;
            return a.Equals(b);
        }

        public static bool operator !=(LengthExpression a, LengthExpression b)
        {
            return !(a == b);
        }

        protected LengthExpression() { }

        /// <summary>
        /// These abstract overrides force each subclass to define its own value equality and hash,
        /// which == and the zero-folding in the operators rely on.
        /// </summary>
        public abstract override bool Equals(object obj);
        public abstract override int GetHashCode();
        public abstract override string ToString();
        /// <summary>
        /// Evaluates the tree. The auto argument is substituted for Auto, and percent100 is the
        /// length that 100% maps to.
        /// </summary>
        public abstract double Calculate(double auto, double percent100);
    }

    public class BinaryLengthExpression : LengthExpression
    {
        /// <summary>
        /// Both operands are required. Operator folding never passes null here, but Min and Max
        /// forward their arguments directly, so a null given to them throws.
        /// </summary>
        public BinaryLengthExpression(BinaryLengthOperator lengthOperator, LengthExpression left, LengthExpression right)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");
            _Operator = lengthOperator;
            _Left = left;
            _Right = right;
        }

        private readonly BinaryLengthOperator _Operator;
        private readonly LengthExpression _Left;
        private readonly LengthExpression _Right;

        public BinaryLengthOperator Operator { get { return _Operator; } }
        public LengthExpression Left { get { return _Left; } }
        public LengthExpression Right { get { return _Right; } }

        public override bool Equals(object obj)
        {
            var b = obj as BinaryLengthExpression;
            return (object)b != null && _Operator == b._Operator && _Left.Equals(b.Left) && _Right.Equals(b.Right);
        }

        public override int GetHashCode()
        {
            var alt = _Left.GetHashCode();
            var blt = _Right.GetHashCode();
            // The right operand's hash is rotated by 16 bits before combining, so swapping
            // operands usually changes the hash; with plain XOR, a - b and b - a would always
            // collide.
            return typeof(BinaryLengthExpression).GetHashCode() ^ Operator.GetHashCode() ^ alt ^ ((blt << 16) | (int)((uint)blt >> 16));
        }

        public override string ToString()
        {
            var aText = Left.ToString();
            var bText = Right.ToString();

            // Min and Max print as function calls, so their operands never need parentheses.
            if (Operator == BinaryLengthOperator.Min || Operator == BinaryLengthOperator.Max)
            {
                return (Operator == BinaryLengthOperator.Min ? "min" : "max") + "(" + aText + ", " + bText + ")";
            }

            // Lower-precedence subexpressions get parentheses, as do equal-precedence ones on the right: 2 * (3 + 4), 5 - (3 + 1).
            if (Right is BinaryLengthExpression && OperatorPrecendence((Right as BinaryLengthExpression).Operator) <= OperatorPrecendence(Operator))
            {
                bText = "(" + bText + ")";
            }

            // Detects a negation built as 0 - b from its text. bText already carries any
            // parentheses, so Zero - (3 + 4) prints "-(3 + 4)".
            if (aText == "0" && Operator == BinaryLengthOperator.Subtract)
            {
                return "-" + bText;
            }

            // The left side takes parentheses only for strictly lower precedence, because
            // left-to-right grouping already covers equal operators: (5 - 3) - 1 prints "5 - 3 -
            // 1".
            if (Left is BinaryLengthExpression && OperatorPrecendence((Left as BinaryLengthExpression).Operator) < OperatorPrecendence(Operator))
            {
                aText = "(" + aText + ")";
            }

            return aText + " " + ToString(Operator) + " " + bText;
        }

        /// <summary>
        /// Min and Max rank highest, so as operands of arithmetic they are never parenthesized. 0
        /// is the fallback for any other value.
        /// </summary>
        private static int OperatorPrecendence(BinaryLengthOperator lengthOperator)
        {
            switch (lengthOperator)
            {
                case BinaryLengthOperator.Add:
                case BinaryLengthOperator.Subtract:
                    return 1;
                case BinaryLengthOperator.Multiply:
                case BinaryLengthOperator.Divide:
                case BinaryLengthOperator.Modulus:
                    return 2;
                case BinaryLengthOperator.Min:
                case BinaryLengthOperator.Max:
                    return 3;
            }
            return 0;
        }

        /// <summary>
        /// Min and Max are not listed because ToString() returns before calling this for them; any
        /// unlisted operator throws.
        /// </summary>
        private static string ToString(BinaryLengthOperator lengthOperator)
        {
            switch (lengthOperator)
            {
                case BinaryLengthOperator.Add: return "+";
                case BinaryLengthOperator.Subtract: return "-";
                case BinaryLengthOperator.Multiply: return "*";
                case BinaryLengthOperator.Divide: return "/";
                case BinaryLengthOperator.Modulus: return "%";
            }
            throw new ArgumentException("lengthOperator");
        }

        /// <summary>
        /// Both operands are evaluated first, recursively with the same arguments. Example: 50% -
        /// 10 with percent100 = 300 evaluates to 150 - 10 = 140.
        /// </summary>
        public override double Calculate(double auto, double percent100)
        {
            var a = Left.Calculate(auto, percent100);
            var b = Right.Calculate(auto, percent100);

            switch (Operator)
            {
                case BinaryLengthOperator.Add: return a + b;
                case BinaryLengthOperator.Subtract: return a - b;
                case BinaryLengthOperator.Multiply: return a * b;
                // Division and modulus by a right value of 0 give 0 instead of infinity or NaN.
                case BinaryLengthOperator.Divide: return b != 0 ? a / b : 0;
                case BinaryLengthOperator.Modulus: return b != 0 ? a % b : 0;
                case BinaryLengthOperator.Min: return Math.Min(a, b);
                case BinaryLengthOperator.Max: return Math.Max(a, b);
                default: throw new InvalidOperationException("Can't calculate binary operator " + Operator);
            }
        }
    }

    public sealed class AutoLengthExpression : LengthExpression
    {
        internal AutoLengthExpression() { }

        public override bool Equals(object obj)
        {
            // Reference equality: obj is typed object, so this is not the overloaded ==.
            return obj == this;
        }

        public override int GetHashCode()
        {
            // A constant is enough because Equals matches only this same object.
            return 179158767 ^ typeof(AutoLengthExpression).GetHashCode();
        }

        public override double Calculate(double auto, double percent100)
        {
            return auto;
        }

        public override string ToString()
        {
            return "auto";
        }
    }

    public sealed class FixedLengthExpression : LengthExpression
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FixedLengthExpression"/> class with the value of the passed in integer.
        /// </summary>
        /// <param name="value">The integer whose value will be assigned to this instance.</param>
        public FixedLengthExpression(int value)
        {
            _Value = value;
        }

        private readonly int _Value;

        public int Value { get { return _Value; } }

        public override bool Equals(object obj)
        {
            var b = obj as FixedLengthExpression;
            return (object)b != null && _Value == b._Value;
        }

        public override int GetHashCode()
        {
            return typeof(FixedLengthExpression).GetHashCode() ^ _Value.GetHashCode();
        }

        public override double Calculate(double auto, double percent100)
        {
            return _Value;
        }

        public override string ToString()
        {
            return _Value.ToString();
        }
    }

    public sealed class PercentageLengthExpression : LengthExpression
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PercentageLengthExpression"/> class with the specified percentage value.
        /// </summary>
        /// <param name="percentage">The percentage number value corresponding to the new instance.</param>
        public PercentageLengthExpression(double percentage)
        {
            _PercentValue = percentage;
        }

        private readonly double _PercentValue;

        public double PercentValue { get { return _PercentValue; } }

        public override bool Equals(object obj)
        {
            var b = obj as PercentageLengthExpression;
            return (object)b != null && Math.Abs(_PercentValue - b._PercentValue) < double.Epsilon;
        }

        public override int GetHashCode()
        {
            return typeof(PercentageLengthExpression).GetHashCode() ^ _PercentValue.GetHashCode();
        }

        public override double Calculate(double auto, double percent100)
        {
            // Example: 25% with percent100 = 400 gives 25 / 100 * 400 = 100.
            return _PercentValue / 100d * percent100;
        }

        public override string ToString()
        {
            // Produces text like "25%". The number is formatted with the current culture.
            return _PercentValue.ToString() + "%";
        }
    }
}
