// Stand-in for Visual Studio's debugger (host): Go in design mode starts the startup project's
// debug run (for the cluster debugger: its MPIRun command with its arguments in its working
// directory, as the project object says through IDebugStart); it attaches to local processes
// (read from /proc); it is in break mode once an attached process has stopped itself (SIGSTOP,
// state 'T' in /proc/<pid>/stat), and then stops the other attached ones too; Go continues them
// (SIGCONT); the run ends (design mode) when its command and every attached process have ended.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.StandIn;

namespace EnvDTE
{
    public partial class Debugger
    {
        private const int SIGKILL = 9;
        private const int SIGCONT = 18;
        private const int SIGSTOP = 19;
        private readonly object _runLock = new object();
        private readonly List<int> _attached = new List<int>();
        private System.Diagnostics.Process _run;

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        public Processes LocalProcesses
        {
            get
            {
                List<Process> processes = new List<Process>();
                foreach (string folder in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (int.TryParse(Path.GetFileName(folder), out pid) && State(pid) != '?')
                        processes.Add(new Process(this, pid));
                }
                return new Processes(processes);
            }
        }

        /// <summary>Starts the startup project's debug run (design mode) or continues it (break mode).</summary>
        public void Go(bool WaitForBreakOrEnd = true)
        {
            lock (_runLock)
            {
                if (CurrentMode == dbgDebugMode.dbgDesignMode)
                {
                    Solution solution = Ide.Current.Dte.Solution;
                    object[] startup = solution.SolutionBuild.StartupProjects as object[];
                    Project project = startup == null || startup.Length == 0 ? null : solution.FindProject((string)startup[0]);
                    IDebugStart start = project == null ? null : project.Object as IDebugStart;
                    if (start == null)
                        throw new InvalidOperationException("There is no startup project to debug.");
                    _run = System.Diagnostics.Process.Start(start.GetDebugStartInfo());
                    CurrentMode = dbgDebugMode.dbgRunMode;
                    new System.Threading.Thread(Watch) { IsBackground = true }.Start();
                }
                else if (CurrentMode == dbgDebugMode.dbgBreakMode)
                {
                    foreach (int pid in _attached)
                        kill(pid, SIGCONT);
                    CurrentMode = dbgDebugMode.dbgRunMode;
                }
            }
            while (WaitForBreakOrEnd && CurrentMode == dbgDebugMode.dbgRunMode)
                System.Threading.Thread.Sleep(20);
        }

        /// <summary>Ends the debug run: its command and the attached processes are killed.</summary>
        public void Stop(bool WaitForDesignMode = true)
        {
            lock (_runLock)
            {
                if (CurrentMode == dbgDebugMode.dbgDesignMode)
                    return;
                foreach (int pid in _attached)
                    kill(pid, SIGKILL);
                _attached.Clear();
                if (!_run.HasExited)
                    _run.Kill();
                CurrentMode = dbgDebugMode.dbgDesignMode;
            }
        }

        internal void Attach(int pid)
        {
            lock (_runLock)
                if (!_attached.Contains(pid))
                    _attached.Add(pid);
        }

        /// <summary>Follows the run while it lasts: break mode and its end.</summary>
        private void Watch()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(20);
                lock (_runLock)
                {
                    if (CurrentMode == dbgDebugMode.dbgDesignMode)
                        return;
                    _attached.RemoveAll(pid => "?ZX".IndexOf(State(pid)) >= 0);
                    if (_run.HasExited && _attached.Count == 0)
                    {
                        CurrentMode = dbgDebugMode.dbgDesignMode;
                        return;
                    }
                    if (CurrentMode == dbgDebugMode.dbgRunMode && _attached.Any(pid => State(pid) == 'T'))
                    {
                        foreach (int pid in _attached)
                            kill(pid, SIGSTOP);
                        CurrentMode = dbgDebugMode.dbgBreakMode;
                    }
                }
            }
        }

        /// <summary>The process's state letter from /proc/PID/stat, '?' when there is no such process.</summary>
        private static char State(int pid)
        {
            try
            {
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat[stat.LastIndexOf(')') + 2];
            }
            catch (Exception)
            {
                return '?';
            }
        }
    }

    public partial class Process
    {
        private readonly Debugger _debugger;

        public Process(Debugger debugger, int processId)
        {
            _debugger = debugger;
            ProcessID = processId;
        }

        public int ProcessID { get; private set; }

        public void Attach() { _debugger.Attach(ProcessID); }
    }

    public partial class Processes : IEnumerable
    {
        private readonly List<Process> _processes;

        public Processes(List<Process> processes) { _processes = processes; }

        public IEnumerator GetEnumerator() { return _processes.GetEnumerator(); }
    }
}

namespace Microsoft.VisualStudio.Shell.StandIn
{
    /// <summary>Host's side: a project object (Project.Object) that tells how its debug run starts.</summary>
    public interface IDebugStart
    {
        System.Diagnostics.ProcessStartInfo GetDebugStartInfo();
    }
}
