/*
 * Implements bitwise and/or/not, shifts, negation and a three-way comparison over Operand values
 * by switching on their TypeCode and wrapping each result in a new Int32Value, Int64Value,
 * FloatValue or DoubleValue. The binary bitwise methods pick a width from the type code
 * MergeTypeCodes returns for both operands, while the unary methods and shifts look only at the
 * first operand's own type. A type code that a method does not handle raises
 * InvalidOperationException. The methods keep no state between calls.
 */
using System;

public partial class BinaryOperators
{
    /// <summary>
    /// Applies a bitwise or to two operands of a shared numeric type.
    /// </summary>
    private Operand BitwiseOr(Operand left, Operand right)
    {
        // When the merged code is Int64, both operands are read through ToInt64 whatever their own
        // type codes are.
        switch (MergeTypeCodes(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() | right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() | right.ToInt64());
            case TypeCode.Single:
                return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Applies a bitwise and to two operands of a shared numeric type.
    /// </summary>
    private Operand BitwiseAnd(Operand left, Operand right)
    {
        switch (MergeTypeCodes(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() & right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() & right.ToInt64());
            case TypeCode.Single:
                return new FloatValue(IntPtr.Size == 4 ? float.NaN : 0f);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Compares two operands and returns -1, 0 or 1.
    /// </summary>
    /// <param name="left">The first operand.</param>
    /// <param name="right">The second operand.</param>
    /// <param name="isUnsigned">Whether integers are compared as unsigned values.</param>
    /// <param name="fallback">The result used when no supported type is involved.</param>
    private int Compare(Operand left, Operand right, bool isUnsigned, int fallback)
    {
        TypeCode leftType = left.GetTypeCode();
        TypeCode rightType = right.GetTypeCode();
        // The fallback survives only when no side is Object, Double, Single, Int64 or Int32, and
        // it still goes through the clamping below, so a fallback of 5 comes back as 1.
        int result = fallback;

        if (leftType == TypeCode.Object || rightType == TypeCode.Object)
        {
            object leftValue = left.GetValue();
            object rightValue = right.GetValue();
            // On values typed as object, == compares references, so two distinct objects with
            // equal contents count as unequal here.
            if (leftValue == rightValue)
            {
                return 0;
            }
            // Unequal values are not truly ordered: any non-null right gives -1, so two different
            // non-null objects compare as -1 in either order, and only a null right gives 1.
            return rightValue != null ? -1 : 1;
        }

        // The checks run from widest to narrowest, so a Double on either side makes both sides
        // compare as doubles, even against an Int64; double.CompareTo puts NaN below every number
        // and equal to itself.
        if (leftType == TypeCode.Double || rightType == TypeCode.Double)
        {
            result = left.ToDouble().CompareTo(right.ToDouble());
        }
        else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
        {
            result = left.ToSingle().CompareTo(right.ToSingle());
        }
        else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
        {
            // isUnsigned switches both sides to their ToUInt64 readings, so the same pair can
            // order differently than on the signed path.
            result = isUnsigned
                ? left.ToUInt64().CompareTo(right.ToUInt64())
                : left.ToInt64().CompareTo(right.ToInt64());
        }
        else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
        {
            result = isUnsigned
                ? left.ToUInt32().CompareTo(right.ToUInt32())
                : left.ToInt32().CompareTo(right.ToInt32());
        }

        // CompareTo may return any negative or positive number, so the result is reduced to
        // exactly -1, 0 or 1.
        if (result < 0)
        {
            return -1;
        }
        if (result > 0)
        {
            return 1;
        }
        return result;
    }

    /// <summary>
    /// Applies a bitwise complement to an integer operand.
    /// </summary>
    private Operand BitwiseNot(Operand operand)
    {
        switch (operand.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(~operand.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(~operand.ToInt64());
            // Only integers have a complement; Single, Double and every other code throw.
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Negates a numeric operand.
    /// </summary>
    private Operand Negate(Operand operand)
    {
        // The result keeps the operand's own type, with no widening.
        switch (operand.GetTypeCode())
        {
            case TypeCode.Int32:
                return new Int32Value(-operand.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(-operand.ToInt64());
            case TypeCode.Single:
                return new FloatValue(-operand.ToSingle());
            case TypeCode.Double:
                return new DoubleValue(-operand.ToDouble());
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Shifts an integer operand to the right, arithmetically or logically.
    /// </summary>
    private Operand ShiftRight(Operand value, Operand shift, bool isUnsigned)
    {
        switch (value.GetTypeCode())
        {
            // Masking the count with 31 keeps it in 0..31: a count of 33 shifts by 1 and a count
            // of -1 shifts by 31.
            case TypeCode.Int32:
                if (isUnsigned)
                {
                    // Shifting the unsigned reading fills the top with zeros; the signed path
                    // below copies the sign bit instead, so -8 shifted by 1 there gives -4.
                    return new Int32Value((int)(value.ToUInt32() >> (shift.ToInt32() & 31)));
                }
                return new Int32Value(value.ToInt32() >> (shift.ToInt32() & 31));
            // Int64 values mask the count with 63 to match their 64-bit width.
            case TypeCode.Int64:
                if (isUnsigned)
                {
                    return new Int64Value((long)(value.ToUInt64() >> (shift.ToInt32() & 63)));
                }
                return new Int64Value(value.ToInt64() >> (shift.ToInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Shifts an integer operand to the left.
    /// </summary>
    private Operand ShiftLeft(Operand value, Operand shift)
    {
        switch (value.GetTypeCode())
        {
            case TypeCode.Int32:
                // Bits shifted past the top are dropped, so 1 shifted by 31 gives int.MinValue.
                return new Int32Value(value.ToInt32() << (shift.ToInt32() & 31));
            case TypeCode.Int64:
                return new Int64Value(value.ToInt64() << (shift.ToInt32() & 63));
            default:
                throw new InvalidOperationException();
        }
    }
}
