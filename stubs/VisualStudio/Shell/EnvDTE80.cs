// Stand-in for Visual Studio (host): EnvDTE80's DTE2 (the IDE's automation root) and
// SolutionBuild2, with the real SDK's member names.
//
// Build semantics of the stand-in: BuildProject builds the one named project (not its
// dependencies; callers build those first) on a background thread, through the project's
// BuildAction that the solution file's loader installs (VisualStudio.Projects/Build.cs says what a
// build does and when it fails), then raises BuildEvents.OnBuildProjConfigDone(unique name,
// project configuration, platform, solution configuration, success) on that thread. An exception
// from the build counts as a failure.
using System;
using EnvDTE;

namespace EnvDTE80
{
    public partial class DTE2
    {
        public DTE2()
        {
            Events = new Events();
            StatusBar = new StatusBar();
            Debugger = new EnvDTE.Debugger();
            Solution = new Solution(this);
        }

        public Solution Solution { get; private set; }
        public Events Events { get; private set; }
        public StatusBar StatusBar { get; private set; }
        public EnvDTE.Debugger Debugger { get; private set; }
    }

    public partial class SolutionBuild2 : SolutionBuild
    {
        private readonly DTE2 _dte;
        private readonly object _buildLock = new object();

        public SolutionBuild2(DTE2 dte) { _dte = dte; }

        public void BuildProject(string SolutionConfiguration, string ProjectUniqueName, bool WaitForBuildToFinish = false)
        {
            Project project = Parent.FindProject(ProjectUniqueName);
            if (project == null)
                throw new ArgumentException("No project named " + ProjectUniqueName);

            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                bool success;
                lock (_buildLock)
                {
                    try { success = project.BuildAction != null && project.BuildAction(); }
                    catch (Exception) { success = false; }
                }
                Configuration configuration = project.ConfigurationManager.ActiveConfiguration;
                _dte.Events.BuildEvents.RaiseOnBuildProjConfigDone(project.UniqueName,
                    configuration == null ? "" : configuration.ConfigurationName,
                    configuration == null ? "" : configuration.PlatformName, SolutionConfiguration, success);
            });
            thread.IsBackground = true;
            thread.Start();
            if (WaitForBuildToFinish)
                thread.Join();
        }
    }
}
