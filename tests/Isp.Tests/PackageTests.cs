using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.StandIn;
using Mivifen.Isp;
using VisualStudio.Projects;
using Xunit;

// The tests share the stand-in IDE (Ide.Current) and Utils.ShowMessage, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Isp.Tests
{
    /// <summary>
    /// IspPackage as the stand-in host (examples/IspHost) joins it: sited in an Ide, commands
    /// invoked by id, the example solution (Ring depends on Common, both C++; Hello C#; Scripts F#).
    /// </summary>
    [Collection("IDE stand-in")]
    public class PackageTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance. Dispose deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "PackageTests-" + Guid.NewGuid().ToString("N"));
        private readonly string _solutionFile;
        private readonly List<string> _messages = new List<string>();
        private Ide _ide;

        public PackageTests()
        {
            Directory.CreateDirectory(_folder);
            _solutionFile = Path.Combine(_folder, "Example.xml");
            File.Copy(Path.Combine(ExampleSolution.Root, "examples/Solution/Example.xml"), _solutionFile);
            Ide.SettingsFolder = Path.Combine(_folder, "settings");
            SolutionFile.Register();
            // Every message is recorded and answered with OK. Tests then compare _messages.
            Utils.ShowMessage = (text, caption, buttons, icon) => { _messages.Add(text); return DialogResult.OK; };
            Start();
        }

        public void Dispose()
        {
            // Clears the hook that the constructor set.
            Utils.ShowMessage = null;
            Directory.Delete(_folder, true);
        }

        /// <summary>A start of the IDE: a new Ide with the package sited in it.</summary>
        private IspPackage Start()
        {
            _ide = new Ide();
            // Replaces _ide, so the tests' later calls go to this new IDE.
            return _ide.SitePackage(new IspPackage());
        }

        private Solution Solution { get { return _ide.Dte.Solution; } }

        /// <summary>
        /// Invoked with no input, the combo command returns its current text.
        /// </summary>
        private string CurrentCount { get { return (string)_ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, null, true); } }

        [Fact]
        public void ButtonsFollowTheSolutionAndTheSavedCountComesBack()
        {
            // With no solution open, Run and Configuration are disabled, and the short status says
            // there are no projects.
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidRunISP).Enabled);
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidConfiguration).Enabled);
            Assert.Equal(Resources.IspShortStatus_NoProjects, ((OleMenuCommand)_ide.FindCommand(PkgCmdIDList.cmdidStatusDisplay)).Text);

            Solution.Open(_solutionFile);
            Assert.True(_ide.FindCommand(PkgCmdIDList.cmdidRunISP).Enabled);
            Assert.True(_ide.FindCommand(PkgCmdIDList.cmdidConfiguration).Enabled);
            // Before any run, the source analyzer and the Java GUI stay disabled.
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidSourceAnalyzer).Enabled);
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidJavaGUI).Enabled);
            Assert.Equal(Resources.IspShortStatus_NotRun, ((OleMenuCommand)_ide.FindCommand(PkgCmdIDList.cmdidStatusDisplay)).Text);

            // Sets 7, closes with saving, starts a new IDE and reopens: the count must come back
            // from the solution.
            _ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, "7");
            Solution.Close(true);
            Assert.False(_ide.FindCommand(PkgCmdIDList.cmdidRunISP).Enabled);

            Start();
            Solution.Open(_solutionFile);
            Assert.Equal("7", CurrentCount);
        }

        [Fact]
        public void ComboListsTwoToFortyAndTakesATypedCount()
        {
            Solution.Open(_solutionFile);
            // Enumerable.Range(2, 39) gives 2 to 40. The count starts at 2.
            Assert.Equal(Enumerable.Range(2, 39).Select(i => i.ToString()).ToArray(), _ide.Invoke(PkgCmdIDList.cmdidNumberProcessesGetList, null, true));
            Assert.Equal("2", CurrentCount);

            _ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, "5");
            Assert.Equal("5", CurrentCount);
            // The count is stored as the integer 5 in the solution's globals and marked to
            // persist.
            Assert.Equal(5, Solution.Globals.get_VariableValue("IspNumberProcesses"));
            Assert.True(Solution.Globals.get_VariablePersists("IspNumberProcesses"));
            Assert.Empty(_messages);
        }

        [Fact]
        public void ComboRefusesACountBelowTwoAndText()
        {
            Solution.Open(_solutionFile);
            _ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, "5");
            _ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, "1");
            _ide.Invoke(PkgCmdIDList.cmdidNumberProcesses, "x");
            // "1" and "x" each give one invalid-count message, and the count stays at 5.
            Assert.Equal(new[] { Resources.Message_NumberProcessesInvalid, Resources.Message_NumberProcessesInvalid }, _messages);
            Assert.Equal("5", CurrentCount);
            Assert.Equal(5, Solution.Globals.get_VariableValue("IspNumberProcesses"));
        }

        [Fact]
        public void StatusSaysNotRunBeforeAnyRun()
        {
            Solution.Open(_solutionFile);
            // Invoking the status command shows the long "not run" message.
            _ide.Invoke(PkgCmdIDList.cmdidStatusDisplay);
            Assert.Equal(new[] { Resources.IspStatus_NotRun }, _messages);
        }

        [Fact]
        public void OptionsPageShowsEverySettingWithItsLocalizedNameAndDescription()
        {
            // The page type is taken from the package's ProvideOptionPage attribute. The setting
            // names are the resource names after the 25-character prefix
            // "ToolsOptions_DisplayName_".
            ToolsOptions page = (ToolsOptions)Start().GetOptionPage(typeof(IspPackage).GetCustomAttributes(typeof(ProvideOptionPageAttribute), false).Cast<ProvideOptionPageAttribute>().Single().PageType);
            string[] settings = typeof(Resources).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Select(p => p.Name).Where(n => n.StartsWith("ToolsOptions_DisplayName_")).Select(n => n.Substring(25)).ToArray();
            string[] categories = { Resources.ToolsOptions_Category_General, Resources.ToolsOptions_Category_Paths, Resources.ToolsOptions_Category_IspOptions };

            // What the PropertyGrid of Tools > Options shows.
            PropertyDescriptorCollection shown = TypeDescriptor.GetProperties(page.AutomationObject, new Attribute[] { BrowsableAttribute.Yes });
            // The browsable properties must be exactly those settings. Each must have its resource
            // display name and description, and one of the three categories.
            Assert.Equal(settings.OrderBy(n => n), shown.Cast<PropertyDescriptor>().Select(p => p.Name).OrderBy(n => n));
            foreach (PropertyDescriptor property in shown)
            {
                Assert.Equal(Resources.ResourceManager.GetString("ToolsOptions_DisplayName_" + property.Name), property.DisplayName);
                Assert.Equal(Resources.ResourceManager.GetString("ToolsOptions_Description_" + property.Name), property.Description);
                Assert.Contains(property.Category, categories);
            }
        }

        [Fact]
        public void OptionsGiveTheJarOnlyWhenItIsThere()
        {
            ToolsOptions page = new ToolsOptions { IspUiPath = Path.Combine(_folder, "ispui.jar") };
            // IspUiFile is null while the jar is missing. Once an empty file exists, it gives that
            // path.
            Assert.Null(page.IspUiFile);
            File.WriteAllText(page.IspUiPath, "");
            Assert.Equal(page.IspUiPath, page.IspUiFile.FullName);
        }

        private static string[] Names(IEnumerable<Project> projects) { return projects.Select(p => p.Name).ToArray(); }

        [Fact]
        public void ConfigurationDialogChecksDependenciesKeepsTheStartupProjectAndSavesTheChoice()
        {
            Solution.Open(_solutionFile);
            string[] listed = null;
            CheckState[] before = null, after = null;
            // The dialog is modal, so the Invoke below blocks. A forms timer ticks during the
            // dialog's message loop, fills in the dialog and clicks OK, and it stops once it has
            // found the dialog.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                ConfigurationDialog dialog = Application.OpenForms.OfType<ConfigurationDialog>().FirstOrDefault();
                if (dialog == null)
                    return;
                timer.Stop();
                CheckedListBox projects = (CheckedListBox)dialog.Controls["clbCompileProjects"];
                // Each item's text begins with the project's name.
                listed = projects.Items.Cast<object>().Select(p => p.ToString().Split(' ')[0]).ToArray();
                before = Enumerable.Range(0, projects.Items.Count).Select(projects.GetItemCheckState).ToArray();
                projects.SetItemChecked(0, false);  // Ring, the startup project
                projects.SetItemChecked(1, false);  // Common, which Ring depends on
                projects.SetItemChecked(2, true);   // Hello
                after = Enumerable.Range(0, projects.Items.Count).Select(projects.GetItemCheckState).ToArray();
                ((NumericUpDown)dialog.Controls["numNumberProcesses"]).Value = 4;
                ((Button)dialog.Controls["tableLayoutPanel1"].Controls["btnOK"]).PerformClick();
            };
            timer.Start();
            _ide.Invoke(PkgCmdIDList.cmdidConfiguration);

            // The choices must raise no message.
            Assert.Empty(_messages);
            // AnySource is listed after Hello; only Scripts (F#) is left out.
            Assert.Equal(new[] { "Ring", "Common", "Hello", "AnySource" }, listed);  // Scripts (F#) is not listed
            Assert.Equal(new[] { CheckState.Checked, CheckState.Checked, CheckState.Unchecked, CheckState.Unchecked }, before);
            // Ring and Common stay checked after being unchecked, while Hello becomes checked.
            Assert.Equal(new[] { CheckState.Checked, CheckState.Checked, CheckState.Checked, CheckState.Unchecked }, after);
            Assert.Equal("4", CurrentCount);
            Assert.Equal(4, Solution.Globals.get_VariableValue("IspNumberProcesses"));
            // Ring gets ISP_Startup and Hello gets ISP_Compile. Common, checked only through
            // Ring's dependency, gets no ISP_Compile flag.
            Assert.Equal("true", Solution.FindProject("Ring/Ring.vcxproj").Globals.get_VariableValue("ISP_Startup"));
            Assert.Equal("true", Solution.FindProject("Hello/Hello.csproj").Globals.get_VariableValue("ISP_Compile"));
            Assert.False(Solution.FindProject("Common/Common.vcxproj").Globals.get_VariableExists("ISP_Compile"));
            Solution.Close(true);  // the choice lasts in the solution file
            Solution.Open(_solutionFile);
            // After reopening, the startup project comes first, then its dependency, then Hello.
            Assert.Equal(new[] { "Ring", "Common", "Hello" }, Names(ConfigurationDialog.GetCheckedProjects(Solution)));
        }

        [Fact]
        public void CheckedProjectsFollowDependenciesWithTheStartupProjectFirst()
        {
            Solution.Open(_solutionFile);
            // Saved flags make Hello the startup project and check Ring, which depends on Common.
            Solution.FindProject("Hello/Hello.csproj").Globals.set_VariableValue("ISP_Startup", "true");
            Solution.FindProject("Ring/Ring.vcxproj").Globals.set_VariableValue("ISP_Compile", "true");
            // Hello comes first as the startup project, and Common comes before Ring, which
            // depends on it.
            Assert.Equal(new[] { "Hello", "Common", "Ring" }, Names(ConfigurationDialog.GetCheckedProjects(Solution)));
        }

        [Fact]
        public void FSharpProjectIsNeverChecked()
        {
            Solution.Open(_solutionFile);
            Globals scripts = Solution.FindProject("Tools/Scripts.fsproj").Globals;
            scripts.set_VariableValue("ISP_Startup", "true");
            scripts.set_VariableValue("ISP_Compile", "true");
            // The flags on the F# project are ignored, so the list is the same as with no saved
            // flags: Ring and its dependency Common.
            Assert.Equal(new[] { "Ring", "Common" }, Names(ConfigurationDialog.GetCheckedProjects(Solution)));
        }
    }
}
