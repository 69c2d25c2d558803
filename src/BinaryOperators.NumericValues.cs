/*
 * Numeric operand wrappers for BinaryOperators, one per CLR number type (int, long, float,
 * double), each deriving from ValueBase and holding a single private number. Each wrapper reports
 * its CLR type and TypeCode, boxes and unboxes its value, and offers To* accessors that are plain
 * C# casts, so out-of-range values truncate rather than throw. ConvertTo is the checked path: it
 * converts to a requested target type and throws OverflowException when the value does not fit.
 * Its asUnsigned flag first reads the stored integer bits as the unsigned type of the same width.
 */
using System;

public partial class BinaryOperators
{
  private sealed partial class Int32Value : ValueBase {
    /// <summary>
    /// The intValue field is declared elsewhere in this partial class; pointer-sized targets are
    /// handled before the TypeCode switch because Type.GetTypeCode returns Object for IntPtr and
    /// UIntPtr.
    /// </summary>
    public override object ConvertTo(Type type, bool asUnsigned) {
      if (type == typeof(IntPtr)) {
        if (IntPtr.Size == 4) {
          if (!asUnsigned) return new IntPtr(intValue);
          // The checked block covers the inner uint cast too, so a negative intValue throws
          // OverflowException here, while 0..int.MaxValue passes unchanged.
          return new IntPtr(checked((int)(uint)intValue));
        }
        if (!asUnsigned) return new IntPtr((long)intValue);
        // On 64-bit, unsigned mode zero-extends: -1 becomes 4294967295 rather than -1.
        return new IntPtr((long)unchecked((uint)intValue));
      }

      if (type == typeof(UIntPtr)) {
        // Signed mode refuses negatives (throws), while unsigned mode below reinterprets them, so
        // -1 becomes 0xFFFFFFFF.
        if (!asUnsigned) return new UIntPtr(checked((uint)intValue));
        return new UIntPtr(unchecked((uint)intValue));
      }

      switch (Type.GetTypeCode(type)) {
        case TypeCode.SByte:
          if (!asUnsigned) return checked((sbyte)intValue);
          // For unsigned mode, a negative intValue throws on the uint step, and 128 or more throws
          // on the sbyte step, so only 0..127 succeeds.
          return checked((sbyte)(uint)intValue);
        case TypeCode.Byte:
          if (!asUnsigned) return checked((byte)intValue);
          return checked((byte)(uint)intValue);
        case TypeCode.Int16:
          if (!asUnsigned) return checked((short)intValue);
          return checked((short)(uint)intValue);
        case TypeCode.UInt16:
          if (!asUnsigned) return checked((ushort)intValue);
          return checked((ushort)(uint)intValue);
        case TypeCode.Int32:
          if (!asUnsigned) return intValue;
          // Again throws for any negative intValue, since its uint reading exceeds int.MaxValue.
          return checked((int)(uint)intValue);
        case TypeCode.UInt32:
          if (!asUnsigned) return checked((uint)intValue);
          return unchecked((uint)intValue);
        case TypeCode.Int64:
          if (!asUnsigned) return (long)intValue;
          // Zero-extension: -2 yields 4294967294L, whereas signed mode yields -2L.
          return (long)unchecked((uint)intValue);
        case TypeCode.UInt64:
          // Signed mode rejects negatives via the checked uint cast before widening to ulong.
          if (!asUnsigned) return (ulong)checked((uint)intValue);
          return (ulong)unchecked((uint)intValue);
        case TypeCode.Double:
          if (!asUnsigned) return (double)intValue;
          // Unsigned mode turns -1 into 4294967295.0 instead of -1.0.
          return (double)unchecked((uint)intValue);
        default:
          // Any other TypeCode, including Single, Boolean, Char and Decimal, is rejected with
          // ArgumentException.
          throw new ArgumentException();
      }
    }
  }

  /// <summary>
  /// Holds a long; its To* methods cast without range checks, while ConvertTo performs checked
  /// conversion.
  /// </summary>
  private sealed class Int64Value : ValueBase {
    private long longValue;

    public Int64Value(long value) {
      longValue = value;
    }

    public override Type GetClrType() {
      return typeof(long);
    }
    public override TypeCode GetTypeCode() {
      return TypeCode.Int64;
    }
    /// <summary>
    /// Returns a new UInt64Value from the same bits; outside a checked context, -1 becomes
    /// 18446744073709551615.
    /// </summary>
    public override Operand Unwrap() {
      return new UInt64Value((ulong)longValue);
    }
    public override Operand Clone() {
      return new Int64Value(longValue);
    }
    public override object GetValue() {
      return longValue;
    }
    public override void SetValue(object value) {
      longValue = Convert.ToInt64(value);
    }
    public override bool ToBoolean() {
      return longValue != 0;
    }
    /// <summary>
    /// These narrowing casts keep only the low bits when not compiled as checked, e.g. 65601 gives
    /// (char)65, which is 'A'.
    /// </summary>
    public override char ToChar() {
      return (char)longValue;
    }
    public override byte ToByte() {
      return (byte)longValue;
    }
    public override sbyte ToSByte() {
      return (sbyte)longValue;
    }
    public override short ToInt16() {
      return (short)longValue;
    }
    public override int ToInt32() {
      return (int)longValue;
    }
    public override long ToInt64() {
      return longValue;
    }
    public override ushort ToUInt16() {
      return (ushort)longValue;
    }
    public override uint ToUInt32() {
      return (uint)longValue;
    }
    public override ulong ToUInt64() {
      return (ulong)longValue;
    }
    /// <summary>
    /// Implicit long-to-float conversion can lose precision for magnitudes above 2^24.
    /// </summary>
    public override float ToSingle() {
      return longValue;
    }
    public override double ToDouble() {
      return longValue;
    }
    /// <summary>
    /// On 32-bit the explicit int cast truncates, because the IntPtr(long) constructor throws
    /// OverflowException on a 32-bit process when the value exceeds the int range.
    /// </summary>
    public override IntPtr ToIntPtr() {
      if (IntPtr.Size == 4)
        return new IntPtr((int)longValue);
      return new IntPtr(longValue);
    }
    public override UIntPtr ToUIntPtr() {
      if (UIntPtr.Size == 4)
        return new UIntPtr((uint)longValue);
      return new UIntPtr((ulong)longValue);
    }

    public override object ConvertTo(Type type, bool asUnsigned) {
      if (type == typeof(IntPtr)) {
        if (!asUnsigned) return new IntPtr(longValue);
        // Unsigned mode throws for any negative longValue, because its ulong reading exceeds
        // long.MaxValue.
        return new IntPtr(checked((long)(ulong)longValue));
      }

      if (type == typeof(UIntPtr)) {
        // Signed mode throws for negatives; unsigned mode reinterprets them, though the UIntPtr
        // constructor still throws on 32-bit for values above uint.MaxValue.
        if (!asUnsigned) return new UIntPtr(checked((ulong)longValue));
        return new UIntPtr(unchecked((ulong)longValue));
      }

      switch (Type.GetTypeCode(type)) {
        case TypeCode.SByte:
          if (!asUnsigned) return checked((sbyte)longValue);
          return checked((sbyte)(ulong)longValue);
        case TypeCode.Byte:
          if (!asUnsigned) return checked((byte)longValue);
          return checked((byte)(ulong)longValue);
        case TypeCode.Int16:
          if (!asUnsigned) return checked((short)longValue);
          return checked((short)(ulong)longValue);
        case TypeCode.UInt16:
          if (!asUnsigned) return checked((ushort)longValue);
          // Goes through uint rather than ulong, yet the accepted range is the same: only 0..65535
          // succeeds, and negatives or larger values throw.
          return checked((ushort)(uint)longValue);
        case TypeCode.Int32:
          if (!asUnsigned) return checked((int)longValue);
          return checked((int)(ulong)longValue);
        case TypeCode.UInt32:
          if (!asUnsigned) return checked((uint)longValue);
          return checked((uint)(ulong)longValue);
        case TypeCode.Int64:
          if (!asUnsigned) return longValue;
          return checked((long)(ulong)longValue);
        case TypeCode.UInt64:
          if (!asUnsigned) return checked((ulong)longValue);
          // Bit reinterpretation: -1 becomes ulong.MaxValue.
          return unchecked((ulong)longValue);
        case TypeCode.Double:
          if (!asUnsigned) return (double)longValue;
          // Unsigned mode turns -1 into roughly 1.8446744073709552E19.
          return (double)unchecked((ulong)longValue);
        default:
          throw new ArgumentException();
      }
    }
  }

  private sealed partial class FloatValue : ValueBase {
    /// <summary>
    /// The constructor is declared elsewhere in this partial class; Clone relies on it taking a
    /// float.
    /// </summary>
    private float floatValue;

    public override Type GetClrType() {
      return typeof(float);
    }
    public override TypeCode GetTypeCode() {
      return TypeCode.Single;
    }
    public override Operand Clone() {
      return new FloatValue(floatValue);
    }
    public override object GetValue() {
      return floatValue;
    }
    public override void SetValue(object value) {
      floatValue = Convert.ToSingle(value);
    }
    public override bool ToBoolean() {
      // Convert.ToBoolean returns true for any nonzero value, so 0.1f is true.
      return Convert.ToBoolean(floatValue);
    }
    public override sbyte ToSByte() {
      return (sbyte)floatValue;
    }
    public override short ToInt16() {
      return (short)floatValue;
    }
    public override int ToInt32() {
      return (int)floatValue;
    }
    public override long ToInt64() {
      return (long)floatValue;
    }
    public override char ToChar() {
      // Truncates toward zero through ushort, so 65.9f becomes 65, giving 'A'.
      return (char)(ushort)floatValue;
    }
    public override byte ToByte() {
      return (byte)floatValue;
    }
    public override ushort ToUInt16() {
      return (ushort)floatValue;
    }
    public override uint ToUInt32() {
      return (uint)floatValue;
    }
    public override ulong ToUInt64() {
      return (ulong)floatValue;
    }
    public override float ToSingle() {
      return floatValue;
    }
    public override double ToDouble() {
      return floatValue;
    }
    public override IntPtr ToIntPtr() {
      if (IntPtr.Size == 4)
        return new IntPtr((int)floatValue);
      return new IntPtr((long)floatValue);
    }
    public override UIntPtr ToUIntPtr() {
      if (IntPtr.Size == 4)
        return new UIntPtr((uint)floatValue);
      return new UIntPtr((ulong)floatValue);
    }

    /// <summary>
    /// asUnsigned only matters for the SByte and Int16 targets; the other cases do the same checked
    /// cast whatever the flag, e.g. 200.9f to Byte gives 200 while 300.7f throws OverflowException.
    /// </summary>
    public override object ConvertTo(Type type, bool asUnsigned) {
      if (type == typeof(IntPtr))
        return new IntPtr(checked((long)floatValue));

      if (type == typeof(UIntPtr))
        return new UIntPtr(checked((ulong)floatValue));

      switch (Type.GetTypeCode(type)) {
        case TypeCode.SByte:
          if (!asUnsigned) return checked((sbyte)floatValue);
          // The uint step throws for values at or below -1 after truncation toward zero, so -0.5f
          // still gives 0.
          return checked((sbyte)(uint)floatValue);
        case TypeCode.Byte:
          return checked((byte)floatValue);
        case TypeCode.Int16:
          if (!asUnsigned) return checked((short)floatValue);
          return checked((short)(uint)floatValue);
        case TypeCode.UInt16:
          return checked((ushort)floatValue);
        case TypeCode.Int32:
          return checked((int)floatValue);
        case TypeCode.UInt32:
          return checked((uint)floatValue);
        case TypeCode.UInt64:
          return checked((ulong)floatValue);
        // Int64, Single and Double targets are not listed and reach this ArgumentException.
        default:
          throw new ArgumentException();
      }
    }
  }

  private sealed partial class DoubleValue : ValueBase {
    /// <summary>
    /// Set by the constructor and by SetValue; the To* methods below cast it without range checks.
    /// </summary>
    private double doubleValue;

    public DoubleValue(double value) {
      doubleValue = value;
    }

    public override Type GetClrType() {
      return typeof(double);
    }
    public override TypeCode GetTypeCode() {
      return TypeCode.Double;
    }
    public override Operand Clone() {
      return new DoubleValue(doubleValue);
    }
    public override object GetValue() {
      return doubleValue;
    }
    public override void SetValue(object value) {
      // A direct unbox, unlike the Convert calls in the other wrappers: value must be a boxed
      // double, so a boxed int throws InvalidCastException.
      doubleValue = (double)value;
    }
    public override bool ToBoolean() {
      return Convert.ToBoolean(doubleValue);
    }
    public override sbyte ToSByte() {
      return (sbyte)doubleValue;
    }
    public override short ToInt16() {
      return (short)doubleValue;
    }
    public override int ToInt32() {
      return (int)doubleValue;
    }
    public override long ToInt64() {
      return (long)doubleValue;
    }
    public override char ToChar() {
      // Truncates toward zero through ushort, e.g. 97.99 gives 97, which is 'a'.
      return (char)(ushort)doubleValue;
    }
    public override byte ToByte() {
      return (byte)doubleValue;
    }
    public override ushort ToUInt16() {
      return (ushort)doubleValue;
    }
    public override uint ToUInt32() {
      return (uint)doubleValue;
    }
    public override ulong ToUInt64() {
      return (ulong)doubleValue;
    }
    public override float ToSingle() {
      // Rounds to the nearest float; magnitudes beyond float.MaxValue become infinity.
      return (float)doubleValue;
    }
    public override double ToDouble() {
      return doubleValue;
    }
  }
}
