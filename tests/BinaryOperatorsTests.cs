using System;
using System.Collections;
using System.Reflection;
using Xunit;

// Each body is hex as Run reads it: the Int32 count of protected ranges (00000000 for none), then
// CIL instructions with little-endian operands.
public class BinaryOperatorsTests
{
    private static unsafe object Run(string hex)
    {
        byte[] body = Convert.FromHexString(hex.Replace(" ", ""));
        fixed (byte* code = body)
        {
            return new BinaryOperators((IntPtr)code).Run();
        }
    }

    [Fact]
    public unsafe void LoadsTheRangeTableThenTheCode()
    {
        // An outer range, then a range nested in it with two handlers: 17 bytes an entry.
        byte[] body = Convert.FromHexString((
            "03000000" +
            "00 00000000 20000000 20000000 30000000" +
            "02 04000000 10000000 10000000 18000000" +
            "00 04000000 10000000 18000000 1C000000" +
            "1E 2A").Replace(" ", ""));
        fixed (byte* code = body)
        {
            BinaryOperators interpreter = new BinaryOperators((IntPtr)code);
            Assert.Equal(8, interpreter.Run());
            IList frames = (IList)typeof(BinaryOperators)
                .GetField("ProtectedRanges", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(interpreter);
            Assert.Equal(2, frames.Count);
            // The nested range is searched first.
            Assert.Equal(4, frames[0].GetType().GetMethod("GetStart").Invoke(frames[0], null));
            Assert.Equal(0, frames[1].GetType().GetMethod("GetStart").Invoke(frames[1], null));
        }
    }

    [Theory]
    [InlineData("15 2A", -1)] // ldc.i4.m1
    [InlineData("1F FE 2A", -2)] // ldc.i4.s
    [InlineData("20 78563412 2A", 0x12345678)] // ldc.i4
    [InlineData("21 0100000002000000 2A", 0x200000001L)] // ldc.i8
    [InlineData("22 0000C03F 2A", 1.5f)] // ldc.r4
    [InlineData("23 000000000000F83F 2A", 1.5d)] // ldc.r8
    [InlineData("19 25 5A 2A", 9)] // ldc.i4.3, dup, mul
    public void PushesConstants(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("20 07000000 20 05000000 59 2A", 2)] // sub
    [InlineData("17 21 0200000000000000 58 2A", 3L)] // int32 + int64 gives int64
    [InlineData("17 22 0000C03F 58 2A", 2.5f)] // int32 + float gives float
    [InlineData("18 23 000000000000F83F 5A 2A", 3d)] // int32 * double gives double
    [InlineData("22 0000C03F 22 00002040 5A 2A", 3.75f)] // float * float stays float
    [InlineData("1F FE 17 D7 2A", -1)] // add.ovf.un: 0xFFFFFFFE + 1 fits unsigned
    [InlineData("15 18 D8 2A", -2)] // mul.ovf: -1 * 2
    public void AddsSubtractsAndMultiplies(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("1F F9 18 5B 2A", -3)] // div
    [InlineData("15 18 5C 2A", 0x7FFFFFFF)] // div.un
    [InlineData("1F F9 18 5D 2A", -1)] // rem
    [InlineData("15 1D 5E 2A", 3)] // rem.un: 4294967295 % 7
    [InlineData("17 23 0000000000000000 5B 2A", double.PositiveInfinity)] // 1 / 0.0
    public void DividesAndTakesRemainders(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("1F 0C 1F 0A 5F 2A", 8)] // and
    [InlineData("1F 0C 1F 0A 60 2A", 14)] // or
    [InlineData("1F 0C 1F 0A 61 2A", 6)] // xor
    [InlineData("16 66 2A", -1)] // not
    public void AppliesBitwiseOperators(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("17 1F 21 62 2A", 2)] // shl: the count 33 is masked to 1
    [InlineData("1F F8 17 63 2A", -4)] // shr
    [InlineData("1F F8 17 64 2A", 0x7FFFFFFC)] // shr.un
    [InlineData("21 F8FFFFFFFFFFFFFF 17 64 2A", 0x7FFFFFFFFFFFFFFCL)] // shr.un on int64
    public void Shifts(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("1B 65 2A", -5)]
    [InlineData("22 0000C03F 65 2A", -1.5f)]
    public void Negates(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("17 17 FE01 2A", 1)] // ceq
    [InlineData("15 17 FE02 2A", 0)] // cgt
    [InlineData("15 17 FE03 2A", 1)] // cgt.un: 0xFFFFFFFF > 1
    [InlineData("15 17 FE04 2A", 1)] // clt
    [InlineData("15 17 FE05 2A", 0)] // clt.un
    [InlineData("22 0000C03F 17 FE02 2A", 1)] // float against int32
    [InlineData("17 D3 17 D3 FE01 2A", 0)] // two pointers: Compare cannot order them
    public void Compares(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("20 FF010000 67 2A", -1)] // conv.i1
    [InlineData("20 00800000 68 2A", -32768)] // conv.i2
    [InlineData("21 FFFFFFFF01000000 69 2A", -1)] // conv.i4
    [InlineData("15 6A 2A", -1L)] // conv.i8 sign-extends
    [InlineData("15 D2 2A", 255)] // conv.u1
    [InlineData("15 D1 2A", 65535)] // conv.u2
    [InlineData("22 0000C03F 6D 2A", 1)] // conv.u4
    [InlineData("15 6E 2A", 4294967295L)] // conv.u8 zero-extends
    [InlineData("1B 6B 2A", 5f)] // conv.r4
    [InlineData("22 0000C03F 6C 2A", 1.5d)] // conv.r8
    [InlineData("15 76 2A", 4294967295d)] // conv.r.un of int32
    [InlineData("21 FFFFFFFFFFFFFFFF 76 2A", 18446744073709551615d)] // conv.r.un of int64
    public void ConvertsUnchecked(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("1F 85 B3 2A", -123)] // conv.ovf.i1
    [InlineData("15 88 2A", -1)] // conv.ovf.u4.un keeps 0xFFFFFFFF
    [InlineData("15 85 2A", 4294967295L)] // conv.ovf.i8.un
    [InlineData("15 89 2A", 4294967295L)] // conv.ovf.u8.un widens to 64 bits
    [InlineData("23 3333333333330F40 BA 2A", 3L)] // conv.ovf.u8 truncates 3.9
    public void ConvertsChecked(string code, object expected)
    {
        Assert.Equal(expected, Run("00000000" + code));
    }

    [Theory]
    [InlineData("20 00100000 D3 1F 10 58 2A", 0x1010UL)] // conv.i, add
    [InlineData("20 10100000 E0 1F 10 59 2A", 0x1000UL)] // conv.u, sub
    [InlineData("15 8B 2A", 0xFFFFFFFFUL)] // conv.ovf.u.un
    public unsafe void DoesPointerArithmetic(string code, ulong address)
    {
        object result = Run("00000000" + code);
        Assert.Equal(address, (ulong)Pointer.Unbox(result));
    }

    [Theory]
    [InlineData("20 FFFFFF7F 17 D6 2A", typeof(OverflowException))] // add.ovf
    [InlineData("17 16 5B 2A", typeof(DivideByZeroException))] // div by zero
    [InlineData("17 D3 23 000000000000F83F 58 2A", typeof(InvalidOperationException))] // pointer + double
    [InlineData("20 00010000 B3 2A", typeof(OverflowException))] // conv.ovf.i1 of 256
    [InlineData("00 2A", typeof(InvalidOperationException))] // nop is not interpreted
    public void ThrowsOnErrors(string code, Type exception)
    {
        Assert.Throws(exception, () => Run("00000000" + code));
    }
}
