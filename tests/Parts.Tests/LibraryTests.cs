/*
 * Checks Memory.LoadAddress and LoadAddressOfOut by reading and writing through the returned
 * addresses with Marshal. It also checks where ISP_Assert.Assert sends a false condition: with MPI
 * never loaded, to the trace listeners' Fail, counted by FailListener; with MPI loaded first, to a
 * hook that ends the process, observed from a child process's exit code and output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Mivifen.ISP;
using MPIUtils;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void LoadAddress_PointsAtTheVariable()
    {
        int local = 42;
        Assert.Equal(42, Marshal.ReadInt32(Memory.LoadAddress(ref local)));
        int written;
        // Writing 7 through the returned address must land in written, which is otherwise never
        // assigned except by the out parameter.
        Marshal.WriteInt32(Memory.LoadAddressOfOut(out written), 7);
        Assert.Equal(7, written);
    }

    /// <summary>
    /// Counts Fail calls and discards any other trace output.
    /// </summary>
    private class FailListener : TraceListener
    {
        public int Failures;
        public override void Fail(string message, string detail) { Failures++; }
        public override void Write(string message) { }
        public override void WriteLine(string message) { }
    }

    // This process never loads MPI, so ISP_Assert's static constructor finds no hook.
    [Fact]
    public void Assert_WithoutMpi_FalseGoesToDebugAssert()
    {
        FailListener listener = new FailListener();
        // Fail is called on every registered listener, so the count shows exactly how many asserts
        // failed.
        Trace.Listeners.Add(listener);
        try
        {
            ISP_Assert.Assert(true);
            Assert.Equal(0, listener.Failures);
            ISP_Assert.Assert(false);
            Assert.Equal(1, listener.Failures);
        }
        finally
        {
            // Trace.Listeners is process-wide, so the listener is removed even when an assert
            // fails.
            Trace.Listeners.Remove(listener);
        }
    }

    // The hook ends the process, so the example runs in a process of its own, loading MPI first.
    [Fact]
    public void Assert_WithMpiLoadedFirst_FalseGoesToTheHook()
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Libraries.exe") + "\" --with-mpi")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (Process process = Process.Start(start))
        {
            // All output is read before waiting, so a full output pipe cannot stall the child
            // while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(3, process.ExitCode);
            Assert.Contains("Assert(true) done", output);
            Assert.Contains("ASSERT ", output);
            Assert.Contains("Program.cs", output);
            // No "returned" text means the program did not go on past the failed assert.
            Assert.DoesNotContain("returned", output);
        }
    }
}
