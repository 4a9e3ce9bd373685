/*
 * Each test runs the verifier through IspChecker on its own fresh copy of the example solution,
 * opened in an in-process IDE object. The tests change the shared ToolsOptions instance before
 * calling Run, and some swap the verifier executable for a small shell script to force an exit
 * code or a process that never ends. They then check the checker's exit code, interleaving count,
 * log file and the IDE status bar text. Several tests also compare the solution file's text before
 * and after a run to show that project settings are restored, whether the run succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.StandIn;
using Mivifen.Isp;
using VisualStudio.Projects;
using Xunit;

namespace Isp.Tests
{
    /// <summary>
    /// Run ISP: IspChecker on a copy of the example solution in the stand-in IDE, with the
    /// stand-in verifier.
    /// </summary>
    public class RunTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, and the "N" Guid format gives
        /// 32 hex digits with no dashes, so no two tests share a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "RunTests_" + Guid.NewGuid().ToString("N"));
        private readonly Ide _ide;
        private readonly ToolsOptions _options;
        private readonly IspChecker _isp;

        public RunTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ExampleSolution.CopyTo(_folder);
            SolutionFile.Register();
            _ide = new Ide();
            // Settings() later rereads this same file, so its text is the record of every
            // project's saved settings.
            _ide.Dte.Solution.Open(Path.Combine(_folder, "Example.xml"));
            // The checker keeps working with this object: tests change its paths after
            // construction and expect the next Run to use the new values.
            _options = new ToolsOptions
            {
                IspExecutablePath = Path.Combine(bin, "isp.exe"),
                IspHeaderPath = Path.Combine(ExampleSolution.Root, "stubs", "isp", "include"),
            };
            _isp = new IspChecker(_ide.Dte, _options);
        }

        public void Dispose()
        {
            // The log is not inside _folder (ViewerTests rebuilds its path from the temp folder
            // and the process id), so deleting the folder alone would leave it behind.
            _isp.RemoveLogFile();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every project's settings as the IDE would save them (saving writes them to the file).
        /// </summary>
        private string Settings()
        {
            // Solution folders are not real projects and are skipped. Saving every other project
            // flushes its in-memory settings into Example.xml, so two calls give equal strings
            // only if no settings were left changed in between.
            foreach (Project project in _ide.Dte.Solution.AllProjects.Where(p => p.Kind != Project.KindSolutionFolder))
                project.Save("");
            return File.ReadAllText(Path.Combine(_folder, "Example.xml"));
        }

        private void RunToProject(string name)
        {
            // The Ring tests run without this and get Ring's results, while a test that calls it
            // gets the named project's results. First throws if no project has that name.
            _ide.Dte.Solution.AllProjects.First(p => p.Name == name).Globals.set_VariableValue("ISP_Startup", "true");
        }

        private string Script(string text)
        {
            string script = Path.Combine(_folder, "verifier.sh");
            // The shebang line lets the system run the file directly as the verifier executable,
            // and the trailing newline ends the last command.
            File.WriteAllText(script, "#!/bin/sh\n" + text + "\n");
            // Without the execute bit the checker could not start the script. Waiting for chmod to
            // exit makes sure the bit is set before Run is called.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            return script;
        }

        [Fact]
        public void RunIspFromTheToolbarReportsNoDeadlocks()
        {
            Ide.SettingsFolder = _folder;
            IspPackage package = _ide.SitePackage(new IspPackage());
            ToolsOptions options = (ToolsOptions)package.GetOptionPage(typeof(ToolsOptions));
            options.ShowIspCompileDialog = false;
            options.IspExecutablePath = _options.IspExecutablePath;
            options.IspHeaderPath = _options.IspHeaderPath;
            string message = null;
            // Messages are captured instead of shown, so nothing blocks the test. The status
            // display command further down reports through this hook.
            Utils.ShowMessage = (text, caption, buttons, icon) => { message = text; return System.Windows.Forms.DialogResult.OK; };
            OleMenuCommand runIsp = (OleMenuCommand)_ide.FindCommand(PkgCmdIDList.cmdidRunISP);

            _ide.Invoke(PkgCmdIDList.cmdidRunISP);
            Stopwatch waited = Stopwatch.StartNew();
            // The button text goes back to "Run ISP" once the run has ended. The loop checks it
            // every 50 ms for up to 60 s before the status is requested.
            while (runIsp.Text != "Run ISP" && waited.Elapsed.TotalSeconds < 60)
                System.Threading.Thread.Sleep(50);
            _ide.Invoke(PkgCmdIDList.cmdidStatusDisplay);

            Assert.StartsWith(Utils.StringFormat(Resources.IspStatus_NoDeadlocks, 2), message);
        }

        [Fact]
        public void RingPassesAndSettingsComeBack()
        {
            string before = Settings();

            // The 4 passed here comes back as the first line of the log, which is asserted below.
            _isp.Run(4);

            Assert.True(_isp.HasRun);
            Assert.False(_isp.IsRunning);
            Assert.Equal(0, _isp.ExitCode);
            Assert.Equal(1, _isp.NumberInterleavings);
            // Assert.Equal on sequences is order-sensitive, so this pins the startup project Ring
            // first and its dependency Common second.
            Assert.Equal(new[] { "Ring", "Common" }, _isp.ProjectsList.Select(p => Path.GetFileNameWithoutExtension(p.UniqueName)));
            string[] log = File.ReadAllLines(_isp.LogFile);
            Assert.Equal("4", log[0]);
            // The expected line must match a whole log line, including a source path inside
            // _folder, so log paths point into the copy.
            Assert.Contains("1 3 1 9 MPI_Recv 2 2 2 13 " + Path.Combine(_folder, "Ring", "ring.c"), log);
            Assert.Equal(Utils.StringFormat(Resources.IspStatus_StatusBar_NoDeadlocks, 1, _isp.ElapsedTime), _ide.Dte.StatusBar.Text);
            Assert.Equal(before, Settings());
        }

        [Fact]
        public void AnySourceDeadlocksInOneInterleaving()
        {
            RunToProject("AnySource");

            _isp.Run(3);

            Assert.Equal(1, _isp.ExitCode);
            Assert.Equal(Resources.IspExitCode_1, _isp.ExitCodeString);
            Assert.Equal(2, _isp.NumberInterleavings);
            // Exactly one DEADLOCK line must be logged, even though two interleavings ran.
            Assert.Equal(new[] { "DEADLOCK 1" }, File.ReadAllLines(_isp.LogFile).Where(l => l.StartsWith("DEADLOCK")));
        }

        [Fact]
        public void FailedBuildStopsTheRunAndSettingsComeBack()
        {
            // Without this file Common's build fails. The test then expects Run to throw before
            // the verifier starts, naming the project by its path relative to the solution.
            File.Delete(Path.Combine(_folder, "Common", "common.sh"));
            string before = Settings();

            ApplicationException error = Assert.Throws<ApplicationException>(() => _isp.Run(2));

            Assert.Equal(Utils.StringFormat(Resources.Message_ProjectBuildFailed, "Common/Common.vcxproj"), error.Message);
            Assert.False(_isp.HasRun);
            Assert.Equal(before, Settings());
        }

        [Fact]
        public void CSharpProjectIsBuiltWithTheVerifiersMpiAndGetsItsReferenceBack()
        {
            RunToProject("Hello");
            string before = Settings();
            // The library path is set after the checker was built, and the file's text marks it,
            // so finding that text in Hello's bin folder proves that this file, and not another
            // MPI.dll, was copied there.
            _options.IspMPIdotNETLibraryPath = Path.Combine(_folder, "MPI.dll");
            File.WriteAllText(_options.IspMPIdotNETLibraryPath, "the verifier's MPI.NET");

            _isp.Run(2);

            Assert.Equal(0, _isp.ExitCode);
            Assert.Equal("the verifier's MPI.NET", File.ReadAllText(Path.Combine(_folder, "Hello", "bin", "Debug", "MPI.dll")));
            Assert.Equal(before, Settings());
        }

        [Fact]
        public void MissingHeaderStopsTheRunAndSettingsComeBack()
        {
            // _folder holds no isp.h, so the header lookup fails and the message names that file.
            _options.IspHeaderPath = _folder;
            string before = Settings();

            ApplicationException error = Assert.Throws<ApplicationException>(() => _isp.Run(2));

            Assert.Equal(Utils.StringFormat(Resources.Message_MpiHPathNotFound, "isp.h"), error.Message);
            Assert.Equal(before, Settings());
        }

        [Fact]
        public void NoStartupProjectIsRefused()
        {
            // With no startup project, Run throws before it builds anything.
            _ide.Dte.Solution.SolutionBuild.StartupProjects = null;

            ApplicationException error = Assert.Throws<ApplicationException>(() => _isp.Run(2));

            Assert.Equal(Resources.Message_NoStartupProject, error.Message);
        }

        [Fact]
        public void UnknownExitCodeIsNamedWithItsNumber()
        {
            // 42 has no named resource, so ExitCodeString falls back to the Unknown format with
            // the number in it, and the status bar shows both.
            _options.IspExecutablePath = Script("exit 42");

            _isp.Run(2);

            Assert.Equal(42, _isp.ExitCode);
            Assert.Equal(Utils.StringFormat(Resources.IspExitCode_Unknown, 42), _isp.ExitCodeString);
            Assert.Equal(Utils.StringFormat(Resources.IspStatus_StatusBar_Error, 42, _isp.ExitCodeString), _ide.Dte.StatusBar.Text);
        }

        [Fact]
        public void StopEndsTheVerifier()
        {
            string pidFile = Path.Combine(_folder, "verifier.pid");
            // The script writes its own process id ($$) for the check at the end, prints one
            // INTERLEAVING line so the checker counts an interleaving, then loops forever, so Run
            // never returns on its own.
            _options.IspExecutablePath = Script("echo $$ > " + pidFile + "\necho INTERLEAVING 1\nwhile true; do sleep 1; done");
            System.Threading.Thread thread = new System.Threading.Thread(() => { try { _isp.Run(2); } catch (ThreadAbortException) { } });
            thread.Start();
            Stopwatch waited = Stopwatch.StartNew();
            // A nonzero count shows the verifier has started and its output is being read, so the
            // abort below hits a run that is in progress.
            while (_isp.NumberInterleavings == 0 && waited.Elapsed.TotalSeconds < 30)
                System.Threading.Thread.Sleep(50);

            // The asserts that follow require the aborted Run to end the verifier, clear
            // IsRunning, leave HasRun false and show the Aborted status, all within 10 s of the
            // abort.
            thread.Abort();

            Assert.True(thread.Join(10000));
            Assert.False(_isp.IsRunning);
            Assert.False(_isp.HasRun);
            Assert.Equal(Resources.IspStatus_StatusBar_Aborted, _ide.Dte.StatusBar.Text);
            // Killed: gone, or a zombie (it may take a moment for the signal to land).
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat", state = "";
            // The loop tries up to 100 times, 50 ms apart (about 5 s). It stops early once the
            // process is gone (state null) or is a zombie ("Z").
            for (int i = 0; i < 100 && state != null && state != "Z"; i++, System.Threading.Thread.Sleep(50))
            {
                // The third space-separated field of /proc/<pid>/stat is the process state letter.
                // A missing file throws an IOException (its not-found exceptions derive from it),
                // which is read as "process gone".
                try { state = File.ReadAllText(stat).Split(' ')[2]; }
                catch (IOException) { state = null; }
            }
            Assert.True(state == null || state == "Z");
        }
    }
}
