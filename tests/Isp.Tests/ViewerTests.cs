/*
 * Each test starts from a finished toolbar run. The constructor copies the example solution, sites
 * the package, points its options at the test verifier, header folder and viewer jar, and sends
 * message boxes into _messages. It then opens the solution, invokes Run ISP and waits until the
 * source analyzer button is enabled again. The tests then drive the viewer commands, closing the
 * analyzer window from a second thread, and check what the window showed, which messages were
 * raised and when each button is off. The log path is rebuilt from the temp folder and the process
 * id so tests can rewrite or delete the log the viewers read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.StandIn;
using Mivifen.Isp;
using VisualStudio.Projects;
using Xunit;

namespace Isp.Tests
{
    /// <summary>
    /// The result viewers through IspPackage after a Run ISP from the toolbar on a copy of the
    /// example solution: the source analyzer and the Java GUI.
    /// </summary>
    public class ViewerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ViewerTests_" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _messages = new List<string>();
        private readonly Ide _ide = new Ide();
        private readonly ToolsOptions _options;
        private readonly string _logFile;

        public ViewerTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            ExampleSolution.CopyTo(_folder);
            SolutionFile.Register();
            // This is set before SitePackage, which is where the options page used below is
            // created.
            Ide.SettingsFolder = _folder;
            _options = (ToolsOptions)_ide.SitePackage(new IspPackage()).GetOptionPage(typeof(ToolsOptions));
            _options.ShowIspCompileDialog = false;
            _options.IspExecutablePath = Path.Combine(bin, "isp.exe");
            _options.IspHeaderPath = Path.Combine(ExampleSolution.Root, "stubs", "isp", "include");
            _options.IspUiPath = Path.Combine(ExampleSolution.Root, "stubs", "ispui", "bin", "Debug", "net48", "ispui.jar");
            Utils.ShowMessage = (text, caption, buttons, icon) => { _messages.Add(text); return DialogResult.OK; };
            _ide.Dte.Solution.Open(Path.Combine(_folder, "Example.xml"));

            // The enabled analyzer button is taken as the sign that the run has ended. Without
            // this wait the tests would race the running verifier.
            _ide.Invoke(PkgCmdIDList.cmdidRunISP);
            WaitFor(PkgCmdIDList.cmdidSourceAnalyzer);
            // For example, process 1234 gives isp_1234.log in the temp folder.
            _logFile = Path.Combine(Path.GetTempPath(), Utils.StringFormat("isp_{0}.log", System.Diagnostics.Process.GetCurrentProcess().Id));
        }

        public void Dispose()
        {
            _ide.Dte.Solution.Close(false);
            // The hook is static. Clearing it stops later tests from adding to this instance's
            // list.
            Utils.ShowMessage = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>Waits until the command's button is on again (its viewer or the run ended).</summary>
        private void WaitFor(uint command)
        {
            Stopwatch waited = Stopwatch.StartNew();
            // The command is looked up again on each pass, up to 60 s. The assert after the loop
            // turns a timeout into a failure.
            while (!_ide.FindCommand(command).Enabled && waited.Elapsed.TotalSeconds < 60)
                System.Threading.Thread.Sleep(50);
            Assert.True(_ide.FindCommand(command).Enabled);
        }

        [Fact]
        public void SourceAnalyzerShowsTheRingAndClosesThenNamesALogWithoutCallsAndADeletedLog()
        {
            string shown = null;
            // The analyzer window stays open after Invoke returns, so this thread finds it in
            // Application.OpenForms, reads it and closes it while the test thread waits on the
            // button.
            System.Threading.Thread closer = new System.Threading.Thread(() =>
            {
                Stopwatch waited = Stopwatch.StartNew();
                IspStepperGui gui;
                while ((gui = Application.OpenForms.OfType<IspStepperGui>().FirstOrDefault()) == null && waited.Elapsed.TotalSeconds < 30)
                    System.Threading.Thread.Sleep(50);
                // The form's controls belong to its UI thread, so they are read and the form is
                // closed through Invoke.
                gui.Invoke((Action)(() =>
                {
                    // The label texts, in control order, and then the group box caption, joined
                    // with "|". This gives the string expected below.
                    shown = string.Join("|", gui.Controls.OfType<Label>().Select(l => l.Text)) + "|" + gui.Controls.OfType<GroupBox>().Single().Text;
                    gui.Close();
                }));
            });
            closer.Start();
            _ide.Invoke(PkgCmdIDList.cmdidSourceAnalyzer);
            // The button stays off while the analyzer window is open.
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidSourceAnalyzer).Enabled);
            WaitFor(PkgCmdIDList.cmdidSourceAnalyzer);
            Assert.Equal("Interleaving 1 of 1|Transition 1 of 10: rank 0: MPI_Init (ring.c:6)|Match: rank 1: MPI_Init (ring.c:6)|"
                + Utils.StringFormat(Resources.SourceAnalyzer_TextBoxCaption, Path.Combine(_folder, "Ring", "ring.c"), 6), shown);

            // A log holding only "2" leads to the NoCalls message. Deleting the log afterwards
            // leads to the FileNotFound message with its path, in that order.
            File.WriteAllText(_logFile, "2\n");
            _ide.Invoke(PkgCmdIDList.cmdidSourceAnalyzer);
            WaitFor(PkgCmdIDList.cmdidSourceAnalyzer);
            File.Delete(_logFile);
            _ide.Invoke(PkgCmdIDList.cmdidSourceAnalyzer);
            Stopwatch waited = Stopwatch.StartNew();
            // The messages come from the viewer and not from this thread, so the test polls for
            // both before comparing the list.
            while (_messages.Count < 2 && waited.Elapsed.TotalSeconds < 30)
                System.Threading.Thread.Sleep(50);

            Assert.Equal(new[] { Resources.SourceAnalyzer_NoCalls, Utils.StringFormat(Resources.SourceAnalyzer_FileNotFound, _logFile) }, _messages);
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidSourceAnalyzer).Enabled);
        }

        [Fact]
        public void JavaGuiNamesAMissingJarAndKeepsItsButtonOffWhileTheJarRuns()
        {
            string jar = _options.IspUiPath;
            _options.IspUiPath = Path.Combine(_folder, "ispui.jar");
            _ide.Invoke(PkgCmdIDList.cmdidJavaGUI);
            // Only the file name appears in the message, not the folder it was looked for in.
            Assert.Equal(new[] { Utils.StringFormat(Resources.Message_CannotFindFile, "ispui.jar") }, _messages);

            // On a log that is gone the stand-in jar ends at once (exit code 1).
            _options.IspUiPath = jar;
            File.Delete(_logFile);
            _ide.Invoke(PkgCmdIDList.cmdidJavaGUI);
            // The button goes off as soon as the jar is started and comes back on when it exits.
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidJavaGUI).Enabled);
            WaitFor(PkgCmdIDList.cmdidJavaGUI);
            // No message beyond the missing-jar one is added when the jar exits.
            Assert.Single(_messages);
        }
    }
}
