using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.VCProjectEngine;

namespace Mivifen.Isp
{
    /// <summary>
    /// Debugs one interleaving found by the verifier. The startup project is built with the debug
    /// code and set up for the cluster debugger, which runs the verifier replaying the
    /// interleaving; each rank reports to a DebuggerServer, and its calls are let go one at a time
    /// in the interleaving's order (the smallest issue index among the ranks' next calls goes
    /// next). A call that is to break stops its rank, so the IDE's debugger shows it; the tool
    /// window then says where to go next. The project is the solution's startup project for the
    /// run; it and every project setting are put back at the end.
    /// </summary>
    public class Debugger
    {
        private int _interleaving;
        private int _transition;
        private int _numberProcesses;
        private ProjectHandler _project;
        private DTE2 _dte;
        private ToolsOptions _options;
        private DebuggerToolWindowControl _control;
        private DebuggerServer _server;
        private int _attached;

        /// <summary>
        /// The calls let go so far, in the interleaving's order; the last one that broke is
        /// _current.
        /// </summary>
        private List<Envelope> _done = new List<Envelope>();
        /// <summary>
        /// Each rank's next call as it reported it; null when it is not read yet or the rank ended.
        /// </summary>
        private Envelope[] _next;
        private Envelope _current;

        /// <summary>
        /// What the tool window asked for: null for Next Transition, a call to run to it.
        /// </summary>
        private Queue<Envelope> _commands = new Queue<Envelope>();
        private volatile int _lockedRank = -1;

        public Debugger(int interleaving, int transition, int numberProcesses, List<ProjectHandler> projects, DTE2 dte, ToolsOptions options, DebuggerToolWindow toolWindow)
        {
            if (toolWindow == null)
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            _interleaving = interleaving;
            _transition = transition;
            _numberProcesses = numberProcesses;
            _project = projects[0];
            _dte = dte;
            _options = options;
            _control = toolWindow.Control;
            _next = new Envelope[numberProcesses];
        }

        /// <summary>
        /// Runs the whole debug session; returns when the program has ended or the debugging
        /// stopped.
        /// </summary>
        public void Start()
        {
            VCDebugSettings settings = _project.GetDebugSettings();
            object[] backup = { settings.DebuggerFlavor, settings.MPIRunCommand, settings.MPIRunArguments, settings.MPIRunWorkingDirectory,
                settings.ApplicationCommand, settings.ApplicationArguments, settings.ShimCommand, settings.MPIAcceptMode,
                settings.MPIAcceptFilter, settings.DebuggerType };
            object startupProjects = _dte.Solution.SolutionBuild.StartupProjects;
            _control.NextTransitionClick += NextTransition_Click;
            _control.LockedRankChanged += LockedRank_Changed;
            _control.TransitionClicked += Transition_Clicked;
            try
            {
                Prepare(settings);
                _server = new DebuggerServer(_options.IspPort, _numberProcesses);
                _dte.Debugger.Go(false);
                if (!_server.WaitForClients())
                {
                    return;
                }
                Attach(_server.GetRankToPidMapping().Values);

                bool running = Run(call => call.IssueIndex >= _transition);
                Envelope command;
                while (running && WaitForCommand(out command))
                {
                    if (command != null && command.IssueIndex <= _current.IssueIndex)
                    {
                        continue;
                    }
                    if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
                    {
                        _dte.Debugger.Go(false);
                    }
                    if (command == null)
                    {
                        running = Run(call => _lockedRank < 0 || call.Rank == _lockedRank);
                    }
                    else
                    {
                        running = Run(call => call.IssueIndex >= command.IssueIndex);
                    }
                }
            }
            finally
            {
                _control.NextTransitionClick -= NextTransition_Click;
                _control.LockedRankChanged -= LockedRank_Changed;
                _control.TransitionClicked -= Transition_Clicked;
                if (_server != null)
                {
                    _server.CloseConnections();
                }
                _project.RestoreProjectFiles();
                settings.DebuggerFlavor = (eDebuggerTypes)backup[0];
                settings.MPIRunCommand = (string)backup[1];
                settings.MPIRunArguments = (string)backup[2];
                settings.MPIRunWorkingDirectory = (string)backup[3];
                settings.ApplicationCommand = (string)backup[4];
                settings.ApplicationArguments = (string)backup[5];
                settings.ShimCommand = (string)backup[6];
                settings.MPIAcceptMode = (enumMPIAcceptModes)backup[7];
                settings.MPIAcceptFilter = (string)backup[8];
                settings.DebuggerType = (TypeOfDebugger)backup[9];
                _dte.Solution.SolutionBuild.StartupProjects = startupProjects;
                IspChecker.Restore(_project);
            }
        }

        /// <summary>
        /// Builds the startup project with the debug code and the verifier's settings (as a Run ISP
        /// does), then sets the cluster debugger to run the verifier's replay of the interleaving
        /// and makes the project the one the IDE's debugger starts.
        /// </summary>
        private void Prepare(VCDebugSettings settings)
        {
            _project.AddFileToProject(_options.IspDebugCodePath);
            IspChecker.Build(_dte, _options, _project);

            string executable = _project.GetExecutable();
            if (string.IsNullOrEmpty(executable))
            {
                throw new ApplicationException(Utils.StringFormat(Resources.Message_CouldNotFindExecutable, _project.UniqueName));
            }
            string arguments = _project.GetProgramArguments();
            settings.DebuggerFlavor = eDebuggerTypes.eClusterDebugger;
            settings.MPIRunCommand = _options.IspExecutablePath;
            settings.MPIRunArguments = Utils.StringFormat("--np {0} --port {1} --replay {2} \"{3}\" {4}", _numberProcesses, _options.IspPort, _interleaving, executable, arguments);
            settings.MPIRunWorkingDirectory = _project.GetWorkingDirectory();
            settings.ApplicationCommand = executable;
            settings.ApplicationArguments = arguments;
            settings.ShimCommand = _options.MpishimPath;
            settings.MPIAcceptMode = enumMPIAcceptModes.eMPIAcceptAny;
            settings.MPIAcceptFilter = "";
            settings.DebuggerType = TypeOfDebugger.DbgNativeOnly;
            _project.Save();
            _dte.Solution.SolutionBuild.StartupProjects = new object[] { _project.UniqueName };
        }

        /// <summary>
        /// Attaches the IDE's debugger to the ranks' processes it can see.
        /// </summary>
        private void Attach(ICollection<int> pids)
        {
            foreach (EnvDTE.Process process in _dte.Debugger.LocalProcesses)
            {
                if (pids.Contains(process.ProcessID))
                {
                    process.Attach();
                    _attached++;
                }
            }
        }

        /// <summary>
        /// Lets the ranks' calls go in the interleaving's order until breakAt holds for the next
        /// one, which becomes the current call with its rank stopped there. Returns false when no
        /// call is left to go (the ranks ended, or only calls the verifier never issued are left).
        /// </summary>
        private bool Run(Predicate<Envelope> breakAt)
        {
            while (true)
            {
                Envelope next = null;
                for (int rank = 0; rank < _numberProcesses; rank++)
                {
                    if (_next[rank] == null)
                    {
                        string line = _server.PeekNextEnvelope(rank);
                        _next[rank] = line == null ? null : Envelope.Parse(line);
                    }
                    if (_next[rank] != null && _next[rank].IssueIndex >= 0 && (next == null || _next[rank].IssueIndex < next.IssueIndex))
                    {
                        next = _next[rank];
                    }
                }
                if (next == null)
                {
                    return false;
                }
                bool stop = breakAt(next);
                _server.Step(next.Rank, stop);
                _next[next.Rank] = null;
                _done.Add(next);
                if (stop)
                {
                    _current = next;
                    Show();
                    // The rank stops itself after the answer; wait until the IDE sees it.
                    while (_attached > 0 && _dte.Debugger.CurrentMode == dbgDebugMode.dbgRunMode)
                    {
                        System.Threading.Thread.Sleep(20);
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Shows the calls known so far (those let go, then the ranks' next ones) and the current one.
        /// </summary>
        private void Show()
        {
            List<Envelope> known = new List<Envelope>(_done);
            known.AddRange(_next.Where(call => call != null).OrderBy(call => call.IssueIndex < 0 ? int.MaxValue : call.IssueIndex));
            _control.SetInterleaving(known, _numberProcesses);
            // The tool window shows no rank locked after a new interleaving.
            _lockedRank = -1;
            _control.SetRankToPid(_server.GetRankToPidMapping());
            _control.SetTransition(_current);
        }

        /// <summary>
        /// Waits for the tool window's next command; false when the debugging has stopped.
        /// </summary>
        private bool WaitForCommand(out Envelope command)
        {
            command = null;
            lock (_commands)
            {
                while (_commands.Count == 0)
                {
                    if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
                    {
                        return false;
                    }
                    Monitor.Wait(_commands, 100);
                }
                command = _commands.Dequeue();
                return true;
            }
        }

        private void Enqueue(Envelope command)
        {
            lock (_commands)
            {
                _commands.Enqueue(command);
                Monitor.Pulse(_commands);
            }
        }

        private void NextTransition_Click(object sender, EventArgs e)
        {
            Enqueue(null);
        }

        private void LockedRank_Changed(object sender, LockedRankChangedEventArgs e)
        {
            _lockedRank = e.Rank;
        }

        private void Transition_Clicked(object sender, TransitionClickedEventArgs e)
        {
            Enqueue(e.Transition);
        }
    }
}
