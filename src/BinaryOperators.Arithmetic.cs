/*
 * Implements subtraction, multiplication, division, remainder and exclusive-or over Operand
 * values. Each method first settles on one TypeCode, mostly through MergeTypeCodes on both
 * operands (Remainder uses only the left operand's). It then converts both operands to the
 * matching primitive and wraps the result in Int32Value, Int64Value, FloatValue or DoubleValue.
 * isUnsigned reinterprets integer operands as uint or ulong, and checkOverflow, where present,
 * switches to checked arithmetic. Subtract alone accepts UInt32 and UInt64 codes and returns a
 * boxed pointer; any unhandled type code throws InvalidOperationException.
 */
using System;
using System.Reflection;

public partial class BinaryOperators
{
    /// <summary>
    /// Marked unsafe because the UInt32 and UInt64 branches turn the integer difference into a
    /// void*.
    /// </summary>
    private unsafe Operand Subtract(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        TypeCode typeCode = MergeTypeCodes(left, right);
        switch (typeCode)
        {
            case TypeCode.Int32:
            {
                int result;
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    // The unsigned result is cast back to int: unchecked, 1u - 2u wraps to
                    // 0xFFFFFFFF and is stored as -1, while the checked form throws
                    // OverflowException.
                    result = (int)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    // Checked signed subtraction throws on results outside int's range, such as
                    // int.MinValue - 1; unchecked, that wraps to int.MaxValue.
                    result = checkOverflow ? checked(first - second) : first - second;
                }
                return new Int32Value(result);
            }
            // The difference is computed exactly as in the Int32 branch, but the result is
            // returned as a pointer rather than an integer.
            case TypeCode.UInt32:
            {
                int result;
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    result = (int)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    result = checkOverflow ? checked(first - second) : first - second;
                }
                // The pointer type comes from whichever operand carries the merged type code,
                // testing left first. That operand is cast to PointerValue so its CLR type can
                // label the result.
                PointerValue holder = left.GetTypeCode() == typeCode ? (PointerValue)left : (PointerValue)right;
                void* pointer = new IntPtr(result).ToPointer();
                // Pointer.Box wraps the unmanaged address in an object tagged with that pointer
                // type, and the same type is passed to PointerValue beside it.
                return new PointerValue(Pointer.Box(pointer, holder.GetClrType()), holder.GetClrType());
            }
            case TypeCode.Int64:
            {
                long result;
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    result = (long)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    result = checkOverflow ? checked(first - second) : first - second;
                }
                return new Int64Value(result);
            }
            // Same steps as the UInt32 branch with 64-bit arithmetic. new IntPtr(long) throws
            // OverflowException in a 32-bit process when the value does not fit.
            case TypeCode.UInt64:
            {
                long result;
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    result = (long)(checkOverflow ? checked(first - second) : first - second);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    result = checkOverflow ? checked(first - second) : first - second;
                }
                PointerValue holder = left.GetTypeCode() == typeCode ? (PointerValue)left : (PointerValue)right;
                void* pointer = new IntPtr(result).ToPointer();
                return new PointerValue(Pointer.Box(pointer, holder.GetClrType()), holder.GetClrType());
            }
            case TypeCode.Single:
            {
                // For floating types, isUnsigned only decides whether operands pass through Unwrap
                // first. No overflow check applies, so IEEE results such as infinity come back
                // unchanged.
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new FloatValue(first.ToSingle() - second.ToSingle());
            }
            case TypeCode.Double:
            {
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new DoubleValue(first.ToDouble() - second.ToDouble());
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Has no pointer branches, so merged UInt32 or UInt64 codes reach the default case and throw.
    /// </summary>
    private Operand Multiply(Operand left, Operand right, bool checkOverflow, bool isUnsigned)
    {
        switch (MergeTypeCodes(left, right))
        {
            case TypeCode.Int32:
            {
                int result;
                if (isUnsigned)
                {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    // Checked, 65536u * 65536u throws OverflowException; unchecked, it wraps to 0.
                    result = (int)(checkOverflow ? checked(first * second) : first * second);
                }
                else
                {
                    int first = left.ToInt32();
                    int second = right.ToInt32();
                    result = checkOverflow ? checked(first * second) : first * second;
                }
                return new Int32Value(result);
            }
            case TypeCode.Int64:
            {
                long result;
                if (isUnsigned)
                {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    result = (long)(checkOverflow ? checked(first * second) : first * second);
                }
                else
                {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    result = checkOverflow ? checked(first * second) : first * second;
                }
                return new Int64Value(result);
            }
            case TypeCode.Single:
            {
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new FloatValue(first.ToSingle() * second.ToSingle());
            }
            case TypeCode.Double:
            {
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new DoubleValue(first.ToDouble() * second.ToDouble());
            }
            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Takes no overflow flag. Integer division by zero throws DivideByZeroException, while float
    /// and double division by zero yield infinity or NaN.
    /// </summary>
    private Operand Divide(Operand left, Operand right, bool isUnsigned)
    {
        switch (MergeTypeCodes(left, right))
        {
            case TypeCode.Int32:
            {
                int result;
                // Integer quotients truncate toward zero: signed 7 / 2 gives 3 and -7 / 2 gives
                // -3.
                if (isUnsigned)
                    result = (int)(left.ToUInt32() / right.ToUInt32());
                else
                    result = left.ToInt32() / right.ToInt32();
                return new Int32Value(result);
            }
            case TypeCode.Int64:
            {
                long result;
                if (isUnsigned)
                    result = (long)(left.ToUInt64() / right.ToUInt64());
                else
                    result = left.ToInt64() / right.ToInt64();
                return new Int64Value(result);
            }
            case TypeCode.Single:
            {
                // As in Subtract, isUnsigned matters here only for whether Unwrap is applied
                // before converting.
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new FloatValue(first.ToSingle() / second.ToSingle());
            }
            case TypeCode.Double:
            {
                Operand first = isUnsigned ? left.Unwrap() : left;
                Operand second = isUnsigned ? right.Unwrap() : right;
                return new DoubleValue(first.ToDouble() / second.ToDouble());
            }
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand Remainder(Operand left, Operand right, bool isUnsigned)
    {
        // Only the left operand's type code picks the width; the right operand is converted to
        // that width whatever its own type.
        switch (left.GetTypeCode())
        {
            case TypeCode.Int32:
                if (isUnsigned)
                    return new Int32Value((int)(left.ToUInt32() % right.ToUInt32()));
                // The C# remainder takes the sign of the dividend: -7 % 2 is -1 and 7 % -2 is 1.
                // There is no floating-point case, so Single and Double throw.
                return new Int32Value(left.ToInt32() % right.ToInt32());
            case TypeCode.Int64:
                if (isUnsigned)
                    return new Int64Value((long)(left.ToUInt64() % right.ToUInt64()));
                // Same sign rule as the 32-bit branch, applied to long or ulong values.
                return new Int64Value(left.ToInt64() % right.ToInt64());
            default:
                throw new InvalidOperationException();
        }
    }

    private Operand ExclusiveOr(Operand left, Operand right)
    {
        // The operands are not converted to unsigned here, since the bitwise result is the same
        // for either reading.
        switch (MergeTypeCodes(left, right))
        {
            case TypeCode.Int32:
                return new Int32Value(left.ToInt32() ^ right.ToInt32());
            case TypeCode.Int64:
                return new Int64Value(left.ToInt64() ^ right.ToInt64());
            case TypeCode.Single:
                // Floating operands are not combined. The result is 0 when IntPtr.Size is not 4
                // and NaN in a 32-bit process, whatever the operand values.
                return new FloatValue(IntPtr.Size != 4 ? 0f : float.NaN);
            case TypeCode.Double:
                return new DoubleValue(IntPtr.Size != 4 ? 0d : double.NaN);
            default:
                throw new InvalidOperationException();
        }
    }
}
