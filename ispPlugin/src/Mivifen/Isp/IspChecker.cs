using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.VCProjectEngine;
using Process = System.Diagnostics.Process;

namespace Mivifen.Isp
{
    /// <summary>
    /// Runs the verifier on the startup project: builds the checked projects with the verifier's
    /// settings, puts every setting back, then runs isp and keeps its log, exit code, number of
    /// interleavings and time.
    /// </summary>
    public class IspChecker
    {
        private DTE2 _dte;
        private ToolsOptions _options;
        private Stopwatch _stopwatch = new Stopwatch();

        public IspChecker(DTE2 dte, ToolsOptions options)
        {
            _dte = dte;
            _options = options;
            ProjectsList = new List<ProjectHandler>();
        }

        /// <summary>
        /// True once the verifier has finished and its log is kept (until RemoveLogFile).
        /// </summary>
        public bool HasRun { get; private set; }

        public bool IsRunning { get; private set; }

        public string LogFile { get; private set; }

        public int ExitCode { get; private set; }

        public string ExitCodeString
        {
            get { return Resources.ResourceManager.GetString("IspExitCode_" + ExitCode, Resources.Culture) ?? Utils.StringFormat(Resources.IspExitCode_Unknown, ExitCode); }
        }

        public int NumberProcesses { get; private set; }

        public int NumberInterleavings { get; private set; }

        /// <summary>
        /// Time the verifier has run (so far, while it runs).
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get { return _stopwatch.Elapsed; }
        }

        /// <summary>
        /// The projects of the last run, the startup project first.
        /// </summary>
        public List<ProjectHandler> ProjectsList { get; private set; }

        public void RemoveLogFile()
        {
            if (LogFile != null && File.Exists(LogFile))
            {
                File.Delete(LogFile);
            }
            HasRun = false;
        }

        /// <summary>
        /// Throws an ApplicationException with the message for the user when the run can't be done.
        /// A thread abort stops the build or the verifier; the settings are put back either way.
        /// </summary>
        public void Run(int numberProcesses)
        {
            IsRunning = true;
            NumberProcesses = numberProcesses;
            NumberInterleavings = 0;
            _stopwatch.Reset();
            try
            {
                if (_dte.Solution.Projects.Count == 0)
                {
                    throw new ApplicationException(Resources.Message_NoProjects);
                }
                // Holds only C++ and C# projects: the startup project first, then the others with
                // dependencies before the projects that need them.
                List<Project> projects = ConfigurationDialog.GetCheckedProjects(_dte.Solution);
                if (!_dte.Solution.Projects.Cast<Project>().Any(HasCOrDotNetProject))
                {
                    throw new ApplicationException(Resources.Message_NoCOrDotNetProjects);
                }
                if (projects.Count == 0 || !IsStartupProject(projects[0]))
                {
                    throw new ApplicationException(Resources.Message_NoStartupProject);
                }
                string tempPath = Path.GetTempPath();
                if (!Directory.Exists(tempPath))
                {
                    throw new ApplicationException(Utils.StringFormat(Resources.Message_TempDirectoryNotExist, tempPath));
                }
                LogFile = Path.Combine(tempPath, Utils.StringFormat("isp_{0}.log", Process.GetCurrentProcess().Id));

                ProjectsList = projects.Select(project => new ProjectHandler(project)).ToList();
                try
                {
                    foreach (ProjectHandler handler in ProjectsList.Skip(1).Concat(ProjectsList.Take(1)))
                    {
                        Build(_dte, _options, handler);
                    }
                }
                finally
                {
                    foreach (ProjectHandler handler in ProjectsList)
                    {
                        Restore(handler);
                    }
                }
                RunVerifier(ProjectsList[0]);
            }
            catch (ThreadAbortException)
            {
                SetStatusBar(Resources.IspStatus_StatusBar_Aborted);
                throw;
            }
            finally
            {
                _stopwatch.Stop();
                IsRunning = false;
            }
        }

        /// <summary>
        /// True for a C++ or C# project, or a solution folder holding one.
        /// </summary>
        private static bool HasCOrDotNetProject(Project project)
        {
            ProjectHandler.ProjType type = ProjectHandler.GetProjType(project);
            return type == ProjectHandler.ProjType.VC || type == ProjectHandler.ProjType.CS || (project.ProjectItems != null
                && project.ProjectItems.Cast<ProjectItem>().Any(item => item.SubProject != null && HasCOrDotNetProject(item.SubProject)));
        }

        /// <summary>
        /// The project to run, as the configuration dialog chose it: the one marked in its globals,
        /// else the solution's startup project.
        /// </summary>
        private bool IsStartupProject(Project project)
        {
            object[] startupProjects = _dte.Solution.SolutionBuild.StartupProjects as object[];
            return (project.Globals.get_VariableExists("ISP_Startup") && project.Globals.get_VariableValue("ISP_Startup") as string == "true")
                || (startupProjects != null && startupProjects.Length > 0 && startupProjects[0] as string == project.UniqueName);
        }

        /// <summary>
        /// Gives the project the verifier's header folder, library folder, library and runtime
        /// library (C++) or its MPI.NET (C#), and builds it (for a Run ISP and a debug run).
        /// </summary>
        internal static void Build(DTE2 dte, ToolsOptions options, ProjectHandler handler)
        {
            if (handler.Type == ProjectHandler.ProjType.VC)
            {
                handler.AddCompilerIncludeDirectory(options.IspHeaderPath);
                if (handler.FindHeaderPath("isp.h") == null)
                {
                    throw new ApplicationException(Utils.StringFormat(Resources.Message_MpiHPathNotFound, "isp.h"));
                }
                handler.AddLinkerLibraryDirectory(options.IspLibraryPath);
                handler.AddLinkerDependency(options.IspDLLPath);
                handler.ChangeRuntimeLibrary(runtimeLibraryOption.rtMultiThreaded);
            }
            else
            {
                handler.ReplaceReference(new FileInfo(options.IspMPIdotNETLibraryPath));
            }
            new IspBuildThread(dte, dte.Solution.SolutionBuild.ActiveConfiguration.Name, handler.UniqueName).Build();
        }

        /// <summary>
        /// Puts back what Build changed and saves the project.
        /// </summary>
        internal static void Restore(ProjectHandler handler)
        {
            if (handler.Type == ProjectHandler.ProjType.VC)
            {
                handler.RestoreCompilerIncludeDirectories();
                handler.RestoreLinkerLibraryDirectories();
                handler.RestoreLinkerDependencies();
                handler.RestoreRuntimeLibrary();
            }
            handler.RestoreReferences();
            handler.Save();
        }

        /// <summary>
        /// Runs isp on the startup project's program (command line: see the verifier stand-in),
        /// counting the interleavings it reports as "INTERLEAVING k".
        /// </summary>
        private void RunVerifier(ProjectHandler startup)
        {
            string executable = startup.GetExecutable();
            if (string.IsNullOrEmpty(executable))
            {
                throw new ApplicationException(Utils.StringFormat(Resources.Message_CouldNotFindExecutable, startup.UniqueName));
            }
            StringBuilder arguments = new StringBuilder(Utils.StringFormat("--np {0} --port {1} --log \"{2}\"", NumberProcesses, _options.IspPort, LogFile));
            bool[] flags = { _options.IspBlockingSends, _options.IspFib, _options.IspMpicalls, _options.IspOpenMP, _options.IspReportProgress,
                _options.Verbose, _options.ProgOutOnly, _options.AmpleSetFix, _options.FocusPlus };
            string[] flagNames = { "--blocking-sends", "--fib", "--mpicalls", "--openmp", "--report-progress", "--verbose", "--prog-out-only",
                "--ample-set-fix", "--focus-plus" };
            for (int i = 0; i < flags.Length; i++)
            {
                if (flags[i])
                {
                    arguments.Append(" " + flagNames[i]);
                }
            }
            if (_options.BoundMix > 0)
            {
                arguments.Append(Utils.StringFormat(" --bound-mix {0}", _options.BoundMix));
            }
            if (_options.ExpSome > 0)
            {
                arguments.Append(Utils.StringFormat(" --exp-some {0}", _options.ExpSome));
            }
            if (!string.IsNullOrEmpty(_options.ExpMode))
            {
                arguments.Append(Utils.StringFormat(" --exp-mode {0}", _options.ExpMode));
            }
            arguments.Append(Utils.StringFormat(" \"{0}\" {1}", executable, startup.GetProgramArguments()));

            using (Process process = new Process())
            {
                process.StartInfo.FileName = _options.IspExecutablePath;
                process.StartInfo.Arguments = arguments.ToString();
                process.StartInfo.WorkingDirectory = startup.GetWorkingDirectory();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                _stopwatch.Start();
                process.Start();
                try
                {
                    SetStatusBar(Resources.IspStatus_StatusBar_Running, NumberInterleavings);
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        int interleaving;
                        if (line.StartsWith("INTERLEAVING ") && Utils.TryParseInt(line.Substring("INTERLEAVING ".Length), out interleaving))
                        {
                            NumberInterleavings = interleaving;
                            SetStatusBar(Resources.IspStatus_StatusBar_Running, NumberInterleavings);
                        }
                    }
                    process.WaitForExit();
                }
                catch (ThreadAbortException)
                {
                    // "Stop ISP": the verifier must not go on without us.
                    process.Kill();
                    throw;
                }
                _stopwatch.Stop();
                ExitCode = process.ExitCode;
                HasRun = true;
            }
            switch (ExitCode)
            {
                case 0: SetStatusBar(Resources.IspStatus_StatusBar_NoDeadlocks, NumberInterleavings, ElapsedTime); break;
                case 1: SetStatusBar(Resources.IspStatus_StatusBar_Deadlock, NumberInterleavings, ElapsedTime); break;
                case 3: SetStatusBar(Resources.IspStatus_StatusBar_AssertionViolation, NumberInterleavings, ElapsedTime); break;
                case 4: SetStatusBar(Resources.IspStatus_StatusBar_Abort, NumberInterleavings, ElapsedTime); break;
                case 5: SetStatusBar(Resources.IspStatus_StatusBar_InvalidRank, NumberInterleavings, ElapsedTime); break;
                default: SetStatusBar(Resources.IspStatus_StatusBar_Error, ExitCode, ExitCodeString); break;
            }
        }

        private void SetStatusBar(string format, params object[] args)
        {
            _dte.StatusBar.Text = Utils.StringFormat(format, args);
        }
    }
}
