// Example for the two libraries, as a caller's code uses them.
//   Libraries.exe              address of a local and of an array element, read back;
//                              Assert(true), then Assert(false) without MPI.NET: Debug.Assert
//                              (shown by a console trace listener)
//   Libraries.exe --with-mpi   loads the stand-in MPI.NET first, then Assert(true) and
//                              Assert(false): the hook reports it and ends the process with code 3
// ISP_Assert looks for MPI.NET once, in its static constructor, so MPI must be loaded before
// ISP_Assert is first used.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Mivifen.ISP;
using MPIUtils;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--with-mpi")
        {
            Assembly mpi = Assembly.Load("MPI, Version=1.1.0.0, Culture=neutral, PublicKeyToken=29b4a045737654fe");
            Console.WriteLine("loaded " + mpi.FullName);
        }
        else
        {
            int local = 42;
            IntPtr address = Memory.LoadAddress(ref local);
            Console.WriteLine("local = " + local + ", read back through 0x" + address.ToString("x") + ": " + Marshal.ReadInt32(address));
            int[] array = { 10, 20, 30 };
            address = Memory.LoadAddress(ref array[1]);
            Console.WriteLine("array[1] = " + array[1] + ", read back through 0x" + address.ToString("x") + ": " + Marshal.ReadInt32(address));
            int written;
            address = Memory.LoadAddressOfOut(out written);
            Marshal.WriteInt32(address, 7);
            Console.WriteLine("7 written through the address of an out variable, which now holds " + written);
            Trace.Listeners.Add(new ConsoleTraceListener());
        }
        ISP_Assert.Assert(true);
        Console.WriteLine("Assert(true) done");
        Console.WriteLine("Assert(false) ...");
        ISP_Assert.Assert(false);
        Console.WriteLine("Assert(false) returned");
    }
}
