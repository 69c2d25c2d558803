/*
 * Interprets a byte-encoded instruction stream held in unmanaged memory. The Read helpers take
 * fixed-size values from BaseAddress plus Offset and move Offset past them, so calls must follow
 * the field order of the encoding. Values flow through EvaluationStack, which stores each pushed
 * operand in its AsPrimitive form. Exception-region records are decoded into MethodFrame objects
 * in ProtectedRanges, and a record with an already-known start and end adds its handler to that
 * frame. For arithmetic, MergeTypeCodes picks a result type, and Add then computes in that type,
 * rebuilding pointer results around the pointer operand's CLR type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

public partial class BinaryOperators {
    private readonly Dictionary<uint, BasicBlock> BlocksByOffset;
    private readonly Module ContainingModule;
    private readonly long BaseAddress;
    /// <summary>
    /// Read cursor relative to BaseAddress; each Read helper advances it by exactly the number of
    /// bytes it consumed.
    /// </summary>
    private int Offset;
    private Type DeclaringType;
    private Stack<ValueBase> EvaluationStack;
    /// <summary>
    /// Static, so this cache and the next are shared by every instance of the class.
    /// </summary>
    private static readonly Dictionary<int, object> ResolvedTokens;
    private static readonly Dictionary<MethodBase, DynamicMethod> dynamicMethodCache;
    private List<Operand> PendingValues;
    private List<MethodFrame> ProtectedRanges;
    private Stack<MethodFrame> SlotStack;
    private Stack<int> offsetStack;
    private Exception PendingException;
    private ExceptionHandler CurrentContext;
    private List<IntPtr> NativePointers;

    /// <summary>
    /// What PopValue or PeekValue later return is the AsPrimitive result, not necessarily the
    /// object that was passed in.
    /// </summary>
    private void PushValue(Operand value) {
        EvaluationStack.Push(value.AsPrimitive());
    }

    /// <summary>
    /// Stack.Pop throws InvalidOperationException on an empty stack; PeekValue has the same
    /// condition but leaves the value in place.
    /// </summary>
    private Operand PopValue() {
        return EvaluationStack.Pop();
    }

    private Operand PeekValue() {
        return EvaluationStack.Peek();
    }

    /// <summary>
    /// Marshal reads in the machine's native byte order, and reading and advancing happen together,
    /// so a skipped or extra call shifts every later field.
    /// </summary>
    private byte ReadByte() {
	    byte result = Marshal.ReadByte(new IntPtr(BaseAddress + Offset));
	    Offset += sizeof(byte);
	    return result;
	}
	
    private short ReadInt16() {
        short result = Marshal.ReadInt16(new IntPtr(BaseAddress + Offset));
        Offset += sizeof(short);
        return result;
    }

    private int ReadInt32() {
        int result = Marshal.ReadInt32(new IntPtr(BaseAddress + Offset));
        Offset += sizeof(int);
        return result;
    }

    private long ReadInt64() {
        long result = Marshal.ReadInt64(new IntPtr(BaseAddress + Offset));
        Offset += sizeof(long);
        return result;
    }

    private float ReadSingle() {
        // Reinterprets the four raw bytes instead of converting the integer: bits 0x3F800000 give
        // 1.0f, not 1065353216.
        return BitConverter.ToSingle(BitConverter.GetBytes(ReadInt32()), 0);
    }

    private double ReadDouble() {
        // Same bit reinterpretation with eight bytes, so Offset advances by 8.
        return BitConverter.ToDouble(BitConverter.GetBytes(ReadInt64()), 0);
    }


    /// <summary>
    /// A record is 17 bytes: a flag byte, then protected start and end, then handler start and end,
    /// each a 32-bit int.
    /// </summary>
    private void ReadProtectedRange() {
        byte flag = ReadByte();
        int start = ReadInt32();
        int end = ReadInt32();
        int handlerStart = ReadInt32();
        int handlerEnd = ReadInt32();
        MethodFrame range = null;
        // Frames are matched on their exact start and end pair, so several records for one
        // protected region share one frame instead of creating duplicates.
        for (int index = 0; index < ProtectedRanges.Count; ++index) {
            MethodFrame value = ProtectedRanges[index];
            if (value.GetStart() == start && value.GetEnd() == end) {
                range = value;
                break;
            }
        }

        if (range == null) {
            bool inserted = false;
            range = new MethodFrame(start, end);
            // The new frame goes before the first existing frame it compares below, which keeps
            // ProtectedRanges sorted. A frame that compares equal to existing ones goes after them,
            // and an empty list simply receives it at the end.
            for (int i = 0; i < ProtectedRanges.Count; i++) {
                MethodFrame value = ProtectedRanges[i];
                if (range.CompareNesting(value) < 0) {
                    ProtectedRanges.Insert(i, range);
                    inserted = true;
                    break;
                }
            }

            if (!inserted) {
                ProtectedRanges.Add(range);
            }
        }

        // Runs for both found and new frames, once per record, in the order the records are read.
        range.AddHandler(flag, handlerStart, handlerEnd);
    }

    /// <summary>
    /// Returns Empty for a disallowed pair. Object or Empty on either side is rejected, UInt32
    /// pairs only with Int32, and UInt64 only with Int32 or Int64, so UInt32 with Int64 gives
    /// Empty. Otherwise the first of Double, Single and Int64 present wins: Int32 with Single gives
    /// Single, and Int32 with Int32 gives Int32.
    /// </summary>
    private TypeCode MergeTypeCodes(Operand left, Operand right) {
	    TypeCode leftType = left.GetTypeCode();
	    TypeCode rightType = right.GetTypeCode();
	    if (leftType == TypeCode.Empty || leftType == TypeCode.Object)
	        return TypeCode.Empty;
	    if (rightType == TypeCode.Empty || rightType == TypeCode.Object)
	        return TypeCode.Empty;
	    // The unsigned checks run before the floating ones, so UInt32 with Double gives Empty, not
	    // Double.
	    if (leftType == TypeCode.UInt32)
	        return rightType == TypeCode.Int32 ? TypeCode.UInt32 : TypeCode.Empty;
	    if (rightType == TypeCode.UInt32)
	        return leftType == TypeCode.Int32 ? TypeCode.UInt32 : TypeCode.Empty;
	    if (leftType == TypeCode.UInt64)
	        return (rightType == TypeCode.Int32 || rightType == TypeCode.Int64) ? TypeCode.UInt64 : TypeCode.Empty;
	    if (rightType == TypeCode.UInt64)
	        return (leftType == TypeCode.Int32 || leftType == TypeCode.Int64) ? TypeCode.UInt64 : TypeCode.Empty;
	    if (leftType == TypeCode.Double || rightType == TypeCode.Double)
	        return TypeCode.Double;
	    if (leftType == TypeCode.Single || rightType == TypeCode.Single)
	        return TypeCode.Single;
	    if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
	        return TypeCode.Int64;
	    return TypeCode.Int32;
	}

    /// <summary>
    /// overflowCheck selects checked addition, which throws OverflowException; isUnsigned makes the
    /// integer paths add the operands as unsigned values.
    /// </summary>
    private unsafe Operand Add(Operand left, Operand right, bool overflowCheck, bool isUnsigned) {
        TypeCode typeCode = MergeTypeCodes(left, right);

        switch (typeCode) {
            case TypeCode.Int32: {
                int result;
                if (isUnsigned) {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    // Unsigned example: 0xFFFFFFFF + 1 throws when checked and wraps to 0
                    // otherwise. The cast to int sits outside checked, so only the addition itself
                    // is tested.
                    if (!overflowCheck)
                        result = (int)(first + second);
                    else
                        result = (int)checked(first + second);
                } else {
                    // Signed example: int.MaxValue + 1 throws when checked and gives int.MinValue
                    // otherwise.
                    if (!overflowCheck)
                        result = left.ToInt32() + right.ToInt32();
                    else
                        result = checked(left.ToInt32() + right.ToInt32());
                }

                return new Int32Value(result);
            }
            case TypeCode.UInt32: {
                int result;
                if (isUnsigned) {
                    uint first = left.ToUInt32();
                    uint second = right.ToUInt32();
                    if (!overflowCheck)
                        result = (int)(first + second);
                    else
                        result = (int)checked(first + second);
                } else {
                    if (!overflowCheck)
                        result = left.ToInt32() + right.ToInt32();
                    else
                        result = checked(left.ToInt32() + right.ToInt32());
                }

                // The holder is whichever operand carries the merged UInt32 code, and its CLR type
                // is reused so the sum stays a pointer of the same type. For left Int32 4 and a
                // right UInt32 pointer, the right operand is the holder.
                PointerValue holder;
                if (left.GetTypeCode() != typeCode)
                    holder = (PointerValue)right;
                else
                    holder = (PointerValue)left;
                // new IntPtr(int) sign-extends, so a negative 32-bit sum becomes a negative native
                // address value.
                object boxed = Pointer.Box(new IntPtr(result).ToPointer(), holder.GetClrType());
                return new PointerValue(boxed, holder.GetClrType());
            }
            case TypeCode.Int64: {
                long result;
                if (isUnsigned) {
                    ulong first = left.ToUInt64();
                    ulong second = right.ToUInt64();
                    if (!overflowCheck)
                        result = (long)(first + second);
                    else
                        result = (long)checked(first + second);
                } else {
                    long first = left.ToInt64();
                    long second = right.ToInt64();
                    if (!overflowCheck)
                        result = first + second;
                    else
                        result = checked(first + second);
                }

                return new Int64Value(result);
            }
            // Same steps as the UInt32 case with 64-bit sums. new IntPtr(long) throws
            // OverflowException in a 32-bit process when the value does not fit.
            case TypeCode.UInt64: {
	            long result;
	            if (isUnsigned) {
		            ulong first = left.ToUInt64();
		            ulong second = right.ToUInt64();
		            if (!overflowCheck)
			            result = (long)(first + second);
		            else
			            result = (long)checked(first + second);
	            } else {
		            if (!overflowCheck)
			            result = left.ToInt64() + right.ToInt64();
		            else
			            result = checked(left.ToInt64() + right.ToInt64());
	            }

	            PointerValue holder;
	            if (left.GetTypeCode() != typeCode)
		            holder = (PointerValue)right;
	            else
		            holder = (PointerValue)left;
	            object boxed = Pointer.Box(new IntPtr(result).ToPointer(), holder.GetClrType());
	            return new PointerValue(boxed, holder.GetClrType());
            }
            case TypeCode.Single: {
                // Each operand goes through Unwrap first in the unsigned variant. overflowCheck is
                // not used here, so a float overflow gives infinity instead of throwing.
                float first = (isUnsigned ? left.Unwrap() : left).ToSingle();
                float second = (isUnsigned ? right.Unwrap() : right).ToSingle();
                return new FloatValue(first + second);
            }
            case TypeCode.Double: {
                double first = (isUnsigned ? left.Unwrap() : left).ToDouble();
                double second = (isUnsigned ? right.Unwrap() : right).ToDouble();
                return new DoubleValue(first + second);
            }
        }

        // Reached when MergeTypeCodes returns Empty, for example for UInt32 with Int64, or for
        // Object on either side.
        throw new InvalidOperationException();
    }
}
