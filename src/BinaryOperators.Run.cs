using System;
using System.Collections.Generic;
using System.Reflection;

public partial class BinaryOperators {
    /// <summary>
    /// Takes the address of a body: an Int32 count of protected-range entries, the entries as
    /// ReadProtectedRange reads them, then the instructions.
    /// </summary>
    public BinaryOperators(IntPtr code) {
        BaseAddress = code.ToInt64();
        EvaluationStack = new Stack<ValueBase>();
        ProtectedRanges = new List<MethodFrame>();
    }

    /// <summary>
    /// Reads the protected ranges, then executes the instructions until ret and returns the value
    /// it pops. Opcodes are those of System.Reflection.Emit.OpCodes; any other one throws
    /// InvalidOperationException.
    /// </summary>
    public unsafe object Run() {
        int count = ReadInt32();
        for (int i = 0; i < count; i++) {
            ReadProtectedRange();
        }

        while (true) {
            byte opcode = ReadByte();
            Operand right;
            switch (opcode) {
                case >= 0x15 and <= 0x1E: PushValue(new Int32Value(opcode - 0x16)); break; // ldc.i4.m1 .. ldc.i4.8
                case 0x1F: PushValue(new Int32Value((sbyte)ReadByte())); break; // ldc.i4.s
                case 0x20: PushValue(new Int32Value(ReadInt32())); break; // ldc.i4
                case 0x21: PushValue(new Int64Value(ReadInt64())); break; // ldc.i8
                case 0x22: PushValue(new FloatValue(ReadSingle())); break; // ldc.r4
                case 0x23: PushValue(new DoubleValue(ReadDouble())); break; // ldc.r8
                case 0x25: PushValue(PeekValue().Clone()); break; // dup
                case 0x2A: return PopValue().GetValue(); // ret

                case 0x58: right = PopValue(); PushValue(Add(PopValue(), right, false, false)); break; // add
                case 0xD6: right = PopValue(); PushValue(Add(PopValue(), right, true, false)); break; // add.ovf
                case 0xD7: right = PopValue(); PushValue(Add(PopValue(), right, true, true)); break; // add.ovf.un
                case 0x59: right = PopValue(); PushValue(Subtract(PopValue(), right, false, false)); break; // sub
                case 0xDA: right = PopValue(); PushValue(Subtract(PopValue(), right, true, false)); break; // sub.ovf
                case 0xDB: right = PopValue(); PushValue(Subtract(PopValue(), right, true, true)); break; // sub.ovf.un
                case 0x5A: right = PopValue(); PushValue(Multiply(PopValue(), right, false, false)); break; // mul
                case 0xD8: right = PopValue(); PushValue(Multiply(PopValue(), right, true, false)); break; // mul.ovf
                case 0xD9: right = PopValue(); PushValue(Multiply(PopValue(), right, true, true)); break; // mul.ovf.un
                case 0x5B: right = PopValue(); PushValue(Divide(PopValue(), right, false)); break; // div
                case 0x5C: right = PopValue(); PushValue(Divide(PopValue(), right, true)); break; // div.un
                case 0x5D: right = PopValue(); PushValue(Remainder(PopValue(), right, false)); break; // rem
                case 0x5E: right = PopValue(); PushValue(Remainder(PopValue(), right, true)); break; // rem.un
                case 0x5F: right = PopValue(); PushValue(BitwiseAnd(PopValue(), right)); break; // and
                case 0x60: right = PopValue(); PushValue(BitwiseOr(PopValue(), right)); break; // or
                case 0x61: right = PopValue(); PushValue(ExclusiveOr(PopValue(), right)); break; // xor
                case 0x62: right = PopValue(); PushValue(ShiftLeft(PopValue(), right)); break; // shl
                case 0x63: right = PopValue(); PushValue(ShiftRight(PopValue(), right, false)); break; // shr
                case 0x64: right = PopValue(); PushValue(ShiftRight(PopValue(), right, true)); break; // shr.un
                case 0x65: PushValue(Negate(PopValue())); break; // neg
                case 0x66: PushValue(BitwiseNot(PopValue())); break; // not

                case 0x67: PushValue(new Int32Value(PopValue().ToSByte())); break; // conv.i1
                case 0x68: PushValue(new Int32Value(PopValue().ToInt16())); break; // conv.i2
                case 0x69: PushValue(new Int32Value(PopValue().ToInt32())); break; // conv.i4
                case 0x6A: PushValue(new Int64Value(PopValue().ToInt64())); break; // conv.i8
                case 0x6B: PushValue(new FloatValue(PopValue().ToSingle())); break; // conv.r4
                case 0x6C: PushValue(new DoubleValue(PopValue().ToDouble())); break; // conv.r8
                case 0x6D: PushValue(new Int32Value((int)PopValue().ToUInt32())); break; // conv.u4
                case 0x6E: PushValue(new Int64Value((long)PopValue().ToUInt64())); break; // conv.u8
                case 0x76: PushValue(new DoubleValue(PopValue().Unwrap().ToDouble())); break; // conv.r.un
                case 0xD1: PushValue(new Int32Value(PopValue().ToUInt16())); break; // conv.u2
                case 0xD2: PushValue(new Int32Value(PopValue().ToByte())); break; // conv.u1
                case 0xD3: PushValue(NativeInt(PopValue().ToIntPtr().ToPointer())); break; // conv.i
                case 0xE0: PushValue(NativeInt(PopValue().ToUIntPtr().ToPointer())); break; // conv.u

                case 0x82: PushValue(Converted(PopValue().ConvertTo(typeof(sbyte), true))); break; // conv.ovf.i1.un
                case 0x83: PushValue(Converted(PopValue().ConvertTo(typeof(short), true))); break; // conv.ovf.i2.un
                case 0x84: PushValue(Converted(PopValue().ConvertTo(typeof(int), true))); break; // conv.ovf.i4.un
                case 0x85: PushValue(Converted(PopValue().ConvertTo(typeof(long), true))); break; // conv.ovf.i8.un
                case 0x86: PushValue(Converted(PopValue().ConvertTo(typeof(byte), true))); break; // conv.ovf.u1.un
                case 0x87: PushValue(Converted(PopValue().ConvertTo(typeof(ushort), true))); break; // conv.ovf.u2.un
                case 0x88: PushValue(Converted(PopValue().ConvertTo(typeof(uint), true))); break; // conv.ovf.u4.un
                case 0x89: PushValue(Converted(PopValue().ConvertTo(typeof(ulong), true))); break; // conv.ovf.u8.un
                case 0x8A: PushValue(Converted(PopValue().ConvertTo(typeof(IntPtr), true))); break; // conv.ovf.i.un
                case 0x8B: PushValue(Converted(PopValue().ConvertTo(typeof(UIntPtr), true))); break; // conv.ovf.u.un
                case 0xB3: PushValue(Converted(PopValue().ConvertTo(typeof(sbyte), false))); break; // conv.ovf.i1
                case 0xB4: PushValue(Converted(PopValue().ConvertTo(typeof(byte), false))); break; // conv.ovf.u1
                case 0xB5: PushValue(Converted(PopValue().ConvertTo(typeof(short), false))); break; // conv.ovf.i2
                case 0xB6: PushValue(Converted(PopValue().ConvertTo(typeof(ushort), false))); break; // conv.ovf.u2
                case 0xB7: PushValue(Converted(PopValue().ConvertTo(typeof(int), false))); break; // conv.ovf.i4
                case 0xB8: PushValue(Converted(PopValue().ConvertTo(typeof(uint), false))); break; // conv.ovf.u4
                case 0xB9: PushValue(Converted(PopValue().ConvertTo(typeof(long), false))); break; // conv.ovf.i8
                case 0xBA: PushValue(Converted(PopValue().ConvertTo(typeof(ulong), false))); break; // conv.ovf.u8
                case 0xD4: PushValue(Converted(PopValue().ConvertTo(typeof(IntPtr), false))); break; // conv.ovf.i
                case 0xD5: PushValue(Converted(PopValue().ConvertTo(typeof(UIntPtr), false))); break; // conv.ovf.u

                case 0xFE:
                    // Two-byte opcodes: the compares push int32 1 or 0. A pair Compare cannot order
                    // gets a fallback that none of the conditions below accepts, so it pushes 0.
                    byte second = ReadByte();
                    right = PopValue();
                    Operand left = PopValue();
                    switch (second) {
                        case 0x01: PushValue(new Int32Value(Compare(left, right, false, 1) == 0 ? 1 : 0)); break; // ceq
                        case 0x02: PushValue(new Int32Value(Compare(left, right, false, 0) > 0 ? 1 : 0)); break; // cgt
                        case 0x03: PushValue(new Int32Value(Compare(left, right, true, 0) > 0 ? 1 : 0)); break; // cgt.un
                        case 0x04: PushValue(new Int32Value(Compare(left, right, false, 0) < 0 ? 1 : 0)); break; // clt
                        case 0x05: PushValue(new Int32Value(Compare(left, right, true, 0) < 0 ? 1 : 0)); break; // clt.un
                        default: throw new InvalidOperationException();
                    }
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }
    }

    /// <summary>
    /// A native int, as conv.i and conv.u give it: a PointerValue of type void*.
    /// </summary>
    private static unsafe PointerValue NativeInt(void* address) {
        return new PointerValue(Pointer.Box(address, typeof(void*)), typeof(void*));
    }

    /// <summary>
    /// Wraps what ConvertTo gives as its CIL stack type: native ints as pointers, 64-bit values
    /// as Int64Value, the rest as Int32Value.
    /// </summary>
    private static unsafe Operand Converted(object value) {
        switch (value) {
            case IntPtr pointer: return NativeInt(pointer.ToPointer());
            case UIntPtr pointer: return NativeInt(pointer.ToPointer());
            case long number: return new Int64Value(number);
            case ulong number: return new Int64Value((long)number);
            case uint number: return new Int32Value((int)number);
            default: return new Int32Value(Convert.ToInt32(value));
        }
    }
}
