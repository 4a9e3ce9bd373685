// Stand-in for Visual Studio: how the IDE's debugger (Shell/DebuggerStandIn.cs) starts a C++
// project's debug run from its debug settings. Only the cluster debugger is stood in for: it runs
// the MPIRun command with the MPIRun arguments in the MPIRun working directory (macros expanded).
using System;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell.StandIn;

namespace VisualStudio.Projects
{
    public partial class VCProjectObject : IDebugStart
    {
        public ProcessStartInfo GetDebugStartInfo()
        {
            Settings debug = Configuration.Debug;
            if (debug.Get("DebuggerFlavor") != "eClusterDebugger")
                throw new NotSupportedException("The stand-in debugger runs only the cluster debugger.");
            return new ProcessStartInfo(Configuration.Evaluate(debug.Get("MPIRunCommand")), Configuration.Evaluate(debug.Get("MPIRunArguments")))
            {
                WorkingDirectory = Configuration.Evaluate(debug.Get("MPIRunWorkingDirectory")),
                UseShellExecute = false
            };
        }
    }
}
