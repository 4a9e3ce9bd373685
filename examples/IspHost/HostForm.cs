/*
 * Hosts IspPackage in a Windows Forms window: the constructor sites the package, builds the
 * toolbar from the command table beside the executable, adds the menus and status bar, and opens
 * the optional solution argument. Toolbar clicks and combo input go to the package as command
 * invocations through the Ide object. A 200 ms timer on the UI thread polls command state, the
 * status bar text and the solution name back into the view. Tool windows the package creates or
 * shows become tabs, and the option pages it declares are edited in a PropertyGrid dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.StandIn;
using Mivifen.Isp;
using VisualStudio.Projects;

namespace IspHost
{
    /// <summary>
    /// The IDE's part for the ISP package, on the Visual Studio stand-in: opens the solution given
    /// on the command line, sites IspPackage, shows its toolbar built from ispPlugin.vsct, the
    /// status bar, Tools > Options and a place where tool windows open.
    /// </summary>
    internal class HostForm : Form
    {
        private readonly Ide _ide = new Ide();
        private readonly Package _package;
        /// <summary>
        /// Every toolbar control with the entry it was built from; RefreshView walks this map to
        /// poll each command.
        /// </summary>
        private readonly Dictionary<ToolStripItem, ToolbarEntry> _toolbarItems = new Dictionary<ToolStripItem, ToolbarEntry>();
        private readonly TabControl _toolWindows = new TabControl { Dock = DockStyle.Fill };
        private readonly ToolStripStatusLabel _statusText = new ToolStripStatusLabel();
        /// <summary>
        /// The last file passed to OpenSolution, reused by Reopen Solution; while it is null,
        /// Reopen shows the file dialog instead.
        /// </summary>
        private string _solutionFile;

        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(new HostForm(args.Length > 0 ? args[0] : null));
        }

        public HostForm(string solutionFile)
        {
            Text = "ISP on the Visual Studio stand-in";
            Size = new Size(900, 520);
            SolutionFile.Register();
            // BeginInvoke posts the tab creation to the form's UI thread, because these events can
            // be raised away from it.
            _ide.ToolWindowCreated += (sender, e) => BeginInvoke((Action)(() => ShowToolWindow(e.Pane)));
            _ide.ToolWindowShown += (sender, e) => BeginInvoke((Action)(() => ShowToolWindow(e.Pane)));
            _package = _ide.SitePackage(new IspPackage());

            ToolStrip toolbar = new ToolStrip();
            foreach (ToolbarEntry entry in CommandTable.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ispPlugin.vsct")))
            {
                // A combo gets a label with its button text in front, since the combo box itself
                // shows only the current value.
                if (entry.IsCombo)
                    toolbar.Items.Add(new ToolStripLabel(entry.Text));
                toolbar.Items.Add(CreateToolbarItem(entry));
            }

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            // Passing null makes OpenSolution ask for the file.
            file.DropDownItems.Add("&Open Solution...", null, (sender, e) => OpenSolution(null));
            file.DropDownItems.Add("&Close Solution", null, (sender, e) => _ide.Dte.Solution.Close(true));
            file.DropDownItems.Add("&Reopen Solution", null, (sender, e) => OpenSolution(_solutionFile));
            ToolStripMenuItem tools = new ToolStripMenuItem("&Tools");
            tools.DropDownItems.Add("&Options...", null, (sender, e) => ShowOptions());
            ToolStripMenuItem debug = new ToolStripMenuItem("&Debug");
            debug.DropDownItems.Add("&Continue", null, (sender, e) =>
            {
                if (_ide.Dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgBreakMode)
                    _ide.Dte.Debugger.Go(false);
            });
            debug.DropDownItems.Add("Stop &Debugging", null, (sender, e) => _ide.Dte.Debugger.Stop(false));
            menu.Items.AddRange(new ToolStripItem[] { file, tools, debug });

            StatusStrip statusBar = new StatusStrip();
            statusBar.Items.Add(_statusText);
            // Windows Forms docks controls in reverse order of this collection: the status bar
            // goes to the bottom, then the menu and the toolbar stack at the top, and the Fill tab
            // control, added first, takes the space that is left.
            Controls.AddRange(new Control[] { _toolWindows, toolbar, menu, statusBar });

            // Polling covers changes that commands make to their state and text without any event
            // reaching the form.
            Timer refresh = new Timer { Interval = 200 };
            refresh.Tick += (sender, e) => RefreshView();
            refresh.Start();
            FormClosing += (sender, e) => _ide.Dte.Solution.Close(true);
            if (solutionFile != null)
                OpenSolution(solutionFile);
            RefreshView();
        }

        private ToolStripItem CreateToolbarItem(ToolbarEntry entry)
        {
            ToolStripItem item;
            if (entry.IsCombo)
            {
                ToolStripComboBox combo = new ToolStripComboBox { Width = 60 };
                // The list comes from the list command, the current value from the combo command.
                Action fillList = () =>
                {
                    combo.Items.Clear();
                    // Invoking the list command with the third argument true is expected to return
                    // the items as an object array, which the cast requires.
                    combo.Items.AddRange((object[])_ide.Invoke((uint)entry.ListId, null, true));
                };
                fillList();
                // The list is refetched on each drop-down, so it tracks changes the package makes
                // after startup.
                combo.DropDown += (sender, e) => fillList();
                // SelectionChangeCommitted fires only on a user's choice, not when RefreshView
                // sets Text, so polling never re-invokes the command.
                combo.ComboBox.SelectionChangeCommitted += (sender, e) => _ide.Invoke((uint)entry.Id, combo.SelectedItem as string);
                combo.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                        _ide.Invoke((uint)entry.Id, combo.Text);
                };
                // Leaving the box throws away uncommitted typing and shows the value the command
                // reports.
                combo.Leave += (sender, e) => combo.Text = _ide.Invoke((uint)entry.Id, null, true) as string;
                item = combo;
            }
            else
            {
                item = new ToolStripButton(entry.Text);
                item.Click += (sender, e) => _ide.Invoke((uint)entry.Id);
            }
            _toolbarItems[item] = entry;
            return item;
        }

        /// <summary>Commands change their state and text from any thread; the view follows them here.</summary>
        private void RefreshView()
        {
            foreach (KeyValuePair<ToolStripItem, ToolbarEntry> pair in _toolbarItems)
            {
                // Commands are looked up by numeric id alone; the entry's Guid plays no part.
                MenuCommand command = _ide.FindCommand((uint)pair.Value.Id);
                pair.Key.Enabled = command.Enabled;
                ToolStripComboBox combo = pair.Key as ToolStripComboBox;
                // A combo that has focus or is dropped down is left alone, so polling does not
                // overwrite what the user is typing or choosing.
                if (combo != null && !combo.Focused && !combo.DroppedDown)
                    combo.Text = _ide.Invoke((uint)pair.Value.Id, null, true) as string;
                else if (combo == null && ((OleMenuCommand)command).Text != null)
                    pair.Key.Text = ((OleMenuCommand)command).Text;
            }
            _statusText.Text = _ide.Dte.StatusBar.Text;
            Text = "ISP on the Visual Studio stand-in - " + (_ide.Dte.Solution.IsOpen ? _ide.Dte.Solution.FullName : "no solution");
        }

        private void OpenSolution(string fileName)
        {
            if (fileName == null)
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Solution (*.xml)|*.xml" })
                {
                    // Cancelling the dialog returns before _solutionFile or the solution changes.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return;
                    fileName = dialog.FileName;
                }
            }
            // The name is stored before Open runs, so Reopen retries it even if that open fails.
            _solutionFile = fileName;
            _ide.Dte.Solution.Open(fileName);
        }

        private void ShowToolWindow(ToolWindowPane pane)
        {
            // Content is preferred over Window; a pane offering neither as a Control gets no tab.
            Control content = (pane.Content ?? pane.Window) as Control;
            // Both ToolWindowCreated and ToolWindowShown arrive for a pane, and a control that
            // already has a parent was placed before, so each pane gets one tab.
            if (content == null || content.Parent != null)
                return;
            TabPage page = new TabPage(pane.Caption);
            content.Dock = DockStyle.Fill;
            page.Controls.Add(content);
            _toolWindows.TabPages.Add(page);
        }

        /// <summary>Tools > Options: the pages the package registers, each in a PropertyGrid.</summary>
        private void ShowOptions()
        {
            using (Form dialog = new Form { Text = "Options", Size = new Size(640, 480), StartPosition = FormStartPosition.CenterParent })
            {
                ListBox pages = new ListBox { Dock = DockStyle.Left, Width = 150 };
                PropertyGrid grid = new PropertyGrid { Dock = DockStyle.Fill };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                // The pages are the package type's ProvideOptionPageAttributes, including
                // inherited ones, each listed as Category > Page.
                foreach (ProvideOptionPageAttribute attribute in _package.GetType().GetCustomAttributes(typeof(ProvideOptionPageAttribute), true))
                    pages.Items.Add(new OptionPageEntry(attribute.CategoryName + " > " + attribute.PageName, _package.GetOptionPage(attribute.PageType)));
                // The grid edits the page's automation object in place, so changes take effect
                // before OK or Cancel is chosen.
                pages.SelectedIndexChanged += (sender, e) => grid.SelectedObject = ((OptionPageEntry)pages.SelectedItem).Page.AutomationObject;
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                dialog.Controls.AddRange(new Control[] { grid, pages, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Selecting the first page raises SelectedIndexChanged, which fills the grid
                // before the dialog appears.
                pages.SelectedIndex = 0;
                // Closing the dialog by its window frame also yields Cancel.
                bool saved = dialog.ShowDialog(this) == DialogResult.OK;
                // On OK every page, viewed or not, is saved; otherwise every page reloads from
                // storage, which undoes the grid's edits.
                foreach (OptionPageEntry entry in pages.Items)
                {
                    if (saved)
                        entry.Page.SaveSettingsToStorage();
                    else
                        entry.Page.LoadSettingsFromStorage();
                }
            }
        }

        private class OptionPageEntry
        {
            public OptionPageEntry(string name, DialogPage page) { Name = name; Page = page; }

            public string Name;
            public DialogPage Page;

            /// <summary>
            /// The ListBox displays items through ToString, so this supplies the Category &gt; Page
            /// text.
            /// </summary>
            public override string ToString() { return Name; }
        }
    }
}
