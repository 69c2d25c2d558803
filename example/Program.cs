using System;
using System.Reflection;

// Runs one body, given as hex on the command line (spaces allowed), and prints what it returns.
unsafe {
    byte[] body = Convert.FromHexString(string.Concat(args).Replace(" ", ""));
    try {
        object result;
        fixed (byte* code = body) {
            result = new BinaryOperators((IntPtr)code).Run();
        }
        Console.WriteLine(result is Pointer ? "0x" + ((ulong)Pointer.Unbox(result)).ToString("X") : result);
    } catch (Exception e) {
        Console.WriteLine(e.GetType().Name);
    }
}
