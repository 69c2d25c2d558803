/*
 * Wraps each value the interpreter handles (int32, int64, float, double, pointer, and an unsigned
 * 64-bit reading) behind one abstract contract, so operators and conversions can treat them alike.
 * Run pushes wrappers onto the evaluation stack, and ret hands back whatever GetValue boxes. Each
 * wrapper offers raw unchecked readings through its To methods, and checked conversion through
 * ConvertTo, which returns a plain CLR object that Run rewraps as a stack type. UInt64Value and
 * PointerValue do no converting of their own: they pass their bits to Int64Value.ConvertTo with
 * asUnsigned set to true.
 */
using System;
using System.Reflection;

public partial class BinaryOperators
{
  /// <summary>
  /// The value contract every operator works through. Unwrap gives the unsigned reading of an
  /// integer and the value itself for every other kind.
  /// </summary>
  private abstract class Operand {
    public abstract ValueBase AsPrimitive();
    public abstract Type GetClrType();
    public abstract TypeCode GetTypeCode();
    /// <summary>
    /// Float, double and pointer wrappers keep this default, so conv.r.un on them reads the value
    /// unchanged.
    /// </summary>
    public virtual Operand Unwrap() {
      return this;
    }
    /// <summary>
    /// dup pushes a clone rather than the same object, because SetValue changes a wrapper in place
    /// and the two stack entries must not share state.
    /// </summary>
    public abstract Operand Clone();
    public abstract object GetValue();
    public abstract void SetValue(object value);
    public abstract bool ToBoolean();
    public abstract char ToChar();
    public abstract byte ToByte();
    public abstract sbyte ToSByte();
    public abstract short ToInt16();
    public abstract int ToInt32();
    public abstract long ToInt64();
    public abstract ushort ToUInt16();
    public abstract uint ToUInt32();
    public abstract ulong ToUInt64();
    public abstract float ToSingle();
    public abstract double ToDouble();
    public abstract IntPtr ToIntPtr();
    public abstract UIntPtr ToUIntPtr();
    /// <summary>
    /// Returns a boxed value of the target type, which Run passes to Converted. asUnsigned is true
    /// for the .un opcodes.
    /// </summary>
    public abstract object ConvertTo(Type type, bool asUnsigned);
  }

  /// <summary>
  /// The form the evaluation stack holds: a value that is already primitive.
  /// </summary>
  private abstract class ValueBase : Operand {
    public override ValueBase AsPrimitive() {
      return this;
    }
  }

  private sealed partial class Int32Value : ValueBase {
    private int intValue;

    public Int32Value(int value) {
      intValue = value;
    }

    public override Type GetClrType() {
      return typeof(int);
    }
    public override TypeCode GetTypeCode() {
      return TypeCode.Int32;
    }
    /// <summary>
    /// Widens through uint, so the value is zero-extended. For example, -1 becomes UInt64Value
    /// 4294967295, and conv.r.un then gives 4294967295d.
    /// </summary>
    public override Operand Unwrap() {
      return new UInt64Value((uint)intValue);
    }
    public override Operand Clone() {
      return new Int32Value(intValue);
    }
    public override object GetValue() {
      return intValue;
    }
    /// <summary>
    /// Convert.ToInt32 throws OverflowException for a value outside the Int32 range, so the wrapper
    /// never silently wraps on assignment.
    /// </summary>
    public override void SetValue(object value) {
      intValue = Convert.ToInt32(value);
    }
    public override bool ToBoolean() {
      return intValue != 0;
    }
    public override char ToChar() {
      return (char)intValue;
    }
    public override byte ToByte() {
      return (byte)intValue;
    }
    public override sbyte ToSByte() {
      return (sbyte)intValue;
    }
    public override short ToInt16() {
      return (short)intValue;
    }
    public override int ToInt32() {
      return intValue;
    }
    public override long ToInt64() {
      return intValue;
    }
    public override ushort ToUInt16() {
      return (ushort)intValue;
    }
    public override uint ToUInt32() {
      return (uint)intValue;
    }
    public override ulong ToUInt64() {
      // Zero-extended: -1 reads as 4294967295.
      return (uint)intValue;
    }
    public override float ToSingle() {
      return intValue;
    }
    public override double ToDouble() {
      return intValue;
    }
    /// <summary>
    /// Sign-extends, whereas ToUIntPtr goes through uint and zero-extends: -1 gives address
    /// 0xFFFFFFFF there.
    /// </summary>
    public override IntPtr ToIntPtr() {
      return new IntPtr(intValue);
    }
    public override UIntPtr ToUIntPtr() {
      return new UIntPtr((uint)intValue);
    }
  }

  /// <summary>
  /// The unsigned reading of a 64-bit integer, as Unwrap gives it.
  /// </summary>
  private sealed class UInt64Value : ValueBase {
    private ulong ulongValue;

    public UInt64Value(ulong value) {
      ulongValue = value;
    }

    public override Type GetClrType() {
      return typeof(ulong);
    }
    public override TypeCode GetTypeCode() {
      return TypeCode.UInt64;
    }
    public override Operand Clone() {
      return new UInt64Value(ulongValue);
    }
    public override object GetValue() {
      return ulongValue;
    }
    public override void SetValue(object value) {
      ulongValue = Convert.ToUInt64(value);
    }
    public override bool ToBoolean() {
      return ulongValue != 0;
    }
    public override char ToChar() {
      return (char)ulongValue;
    }
    public override byte ToByte() {
      return (byte)ulongValue;
    }
    public override sbyte ToSByte() {
      return (sbyte)ulongValue;
    }
    public override short ToInt16() {
      return (short)ulongValue;
    }
    public override int ToInt32() {
      return (int)ulongValue;
    }
    public override long ToInt64() {
      return (long)ulongValue;
    }
    public override ushort ToUInt16() {
      return (ushort)ulongValue;
    }
    public override uint ToUInt32() {
      return (uint)ulongValue;
    }
    public override ulong ToUInt64() {
      return ulongValue;
    }
    public override float ToSingle() {
      return ulongValue;
    }
    public override double ToDouble() {
      return ulongValue;
    }
    public override IntPtr ToIntPtr() {
      // In a 32-bit process the value is narrowed to int before the IntPtr is built, because the
      // pointer holds only 32 bits.
      if (IntPtr.Size == 4)
        return new IntPtr((int)ulongValue);
      return new IntPtr((long)ulongValue);
    }
    public override UIntPtr ToUIntPtr() {
      if (UIntPtr.Size == 4)
        return new UIntPtr((uint)ulongValue);
      return new UIntPtr(ulongValue);
    }

    /// <summary>
    /// The held bits are always read as unsigned, whatever asUnsigned says.
    /// </summary>
    public override object ConvertTo(Type type, bool asUnsigned) {
      // The cast keeps the bits, so 18446744073709551615 is handed over as Int64Value -1, and the
      // true flag makes it be read as unsigned again.
      return new Int64Value((long)ulongValue).ConvertTo(type, true);
    }
  }

  /// <summary>
  /// An unmanaged pointer or native int, boxed with System.Reflection.Pointer. Its type code is
  /// the unsigned integer of the platform's pointer size, which MergeTypeCodes pairs with Int32
  /// and Int64 for pointer arithmetic.
  /// </summary>
  private sealed class PointerValue : ValueBase {
    /// <summary>
    /// A System.Reflection.Pointer box. Since GetValue returns it as is, a pointer result of ret
    /// comes back as a Pointer, which Program prints in hex.
    /// </summary>
    private object boxedPointer;
    private Type pointerType;

    public PointerValue(object boxedPointer, Type pointerType) {
      this.boxedPointer = boxedPointer;
      this.pointerType = pointerType;
    }

    public override Type GetClrType() {
      return pointerType;
    }
    public override TypeCode GetTypeCode() {
      // Depends on the running process, so a 64-bit process reports UInt64 and the pairing with
      // Int64 follows that width.
      return IntPtr.Size == 4 ? TypeCode.UInt32 : TypeCode.UInt64;
    }
    public override Operand Clone() {
      return new PointerValue(boxedPointer, pointerType);
    }
    public override object GetValue() {
      return boxedPointer;
    }
    public override void SetValue(object value) {
      // Takes another boxed pointer, the form GetValue gives.
      boxedPointer = value;
    }
    public override bool ToBoolean() {
      return ToUInt64() != 0;
    }
    public override char ToChar() {
      return (char)ToUInt64();
    }
    public override byte ToByte() {
      return (byte)ToUInt64();
    }
    public override sbyte ToSByte() {
      return (sbyte)ToUInt64();
    }
    public override short ToInt16() {
      return (short)ToUInt64();
    }
    public override int ToInt32() {
      return (int)ToUInt64();
    }
    public override long ToInt64() {
      return (long)ToUInt64();
    }
    public override ushort ToUInt16() {
      return (ushort)ToUInt64();
    }
    public override uint ToUInt32() {
      return (uint)ToUInt64();
    }
    public override unsafe ulong ToUInt64() {
      // Every reading of this wrapper, integer or floating, starts from this address. The
      // narrowing casts above keep only the low bits: address 0x1010 gives 0x10 from ToByte.
      return (ulong)Pointer.Unbox(boxedPointer);
    }
    public override float ToSingle() {
      return ToUInt64();
    }
    public override double ToDouble() {
      return ToUInt64();
    }
    public override unsafe IntPtr ToIntPtr() {
      return (IntPtr)Pointer.Unbox(boxedPointer);
    }
    public override unsafe UIntPtr ToUIntPtr() {
      return (UIntPtr)Pointer.Unbox(boxedPointer);
    }

    /// <summary>
    /// The address is read as unsigned, whatever asUnsigned says.
    /// </summary>
    public override object ConvertTo(Type type, bool asUnsigned) {
      // The chain runs PointerValue, then UInt64Value, then Int64Value. For example, conv.ovf.u.un
      // on address 0xFFFFFFFF arrives as Int64Value 4294967295 with asUnsigned true.
      return new UInt64Value(ToUInt64()).ConvertTo(type, true);
    }
  }

  private sealed partial class FloatValue : ValueBase {
    public FloatValue(float value) {
      // Built by ldc.r4 and conv.r4; arithmetic on two of these stays float.
      floatValue = value;
    }
  }

  private sealed partial class DoubleValue : ValueBase {
    public override IntPtr ToIntPtr() {
      // The cast truncates toward zero: 3.9 gives 3, and -3.9 gives -3.
      if (IntPtr.Size == 4)
        return new IntPtr((int)doubleValue);
      return new IntPtr((long)doubleValue);
    }
    public override UIntPtr ToUIntPtr() {
      if (IntPtr.Size == 4)
        return new UIntPtr((uint)doubleValue);
      return new UIntPtr((ulong)doubleValue);
    }

    /// <summary>
    /// Case for case as the float wrapper: only pointer and integer targets other than Int64 are
    /// handled, every cast is checked, and the fractional part is truncated.
    /// </summary>
    public override object ConvertTo(Type type, bool asUnsigned) {
      if (type == typeof(IntPtr))
        return new IntPtr(checked((long)doubleValue));

      if (type == typeof(UIntPtr))
        return new UIntPtr(checked((ulong)doubleValue));

      switch (Type.GetTypeCode(type)) {
        case TypeCode.SByte:
          if (!asUnsigned) return checked((sbyte)doubleValue);
          // With asUnsigned the double first passes a checked cast to uint. For example, 5.7 goes
          // to 5u and then to sbyte 5, while 200.0 passes as 200u but fails the sbyte cast with
          // OverflowException.
          return checked((sbyte)(uint)doubleValue);
        case TypeCode.Byte:
          return checked((byte)doubleValue);
        case TypeCode.Int16:
          if (!asUnsigned) return checked((short)doubleValue);
          return checked((short)(uint)doubleValue);
        case TypeCode.UInt16:
          return checked((ushort)doubleValue);
        case TypeCode.Int32:
          // asUnsigned is not consulted for Int32 and the wider unsigned targets: the checked cast
          // alone decides the range.
          return checked((int)doubleValue);
        case TypeCode.UInt32:
          return checked((uint)doubleValue);
        case TypeCode.UInt64:
          // For example, 3.9 gives 3UL, which Converted wraps as Int64Value 3.
          return checked((ulong)doubleValue);
        default:
          // Reached for Int64, Boolean, Char, floating and every other target. Run does not catch
          // it, so the ArgumentException ends execution.
          throw new ArgumentException();
      }
    }
  }
}
