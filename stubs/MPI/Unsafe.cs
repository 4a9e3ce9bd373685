// Stand-in for MPI.Unsafe.ISP_Assert of the ISP verifier's build of MPI.NET (assembly MPI 1.1.0.0),
// the hook that Mivifen.ISP.ISP_Assert calls when the assertion fails. The real hook tells the
// verifier about the violation. This one reports it plainly: it writes the verifier's trace line
// "ASSERT <line> <file>" (the caller's source line when the runtime knows it, else 0 and "?") on
// standard output, and ends the process with exit code 3, the code read as an assertion violation.
// A true assertion does nothing.
using System;
using System.Diagnostics;

namespace MPI
{
    public static class Unsafe
    {
        public static void ISP_Assert(bool assertion)
        {
            if (assertion)
            {
                return;
            }
            int line = 0;
            string file = "?";
            foreach (StackFrame frame in new StackTrace(true).GetFrames())
            {
                if (frame.GetFileName() != null && frame.GetMethod().DeclaringType.Assembly != typeof(Unsafe).Assembly
                    && frame.GetMethod().DeclaringType.FullName != "Mivifen.ISP.ISP_Assert")
                {
                    line = frame.GetFileLineNumber();
                    file = frame.GetFileName();
                    break;
                }
            }
            Console.WriteLine("ASSERT " + line + " " + file);
            Console.Out.Flush();
            Environment.Exit(3);
        }
    }
}
