/*
 * Shows a Windows Forms dialog where the user picks how many processes to run, which solution
 * projects to compile and which project to launch. It saves those choices in each project's
 * Globals variables ISP_Compile and ISP_Startup. ProjectManager walks the solution breadth-first,
 * wraps each CS or VC project in a VSProject, and links each wrapper to the projects the solution
 * build manager reports as its dependencies. A VSProject's effective Checked state is derived on
 * every read: startup projects, and anything a checked project depends on, count as checked, so
 * the list box is redrawn from the model after each change. State is written only when OK is
 * clicked, and the static GetCheckedProjects later rebuilds a fresh ProjectManager from the saved
 * variables to produce a build order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;
namespace Mivifen.Isp
{
    /// <summary>
    /// Dialog for changing the ISP configuration, such as which projects to run.
    /// </summary>
    public class ConfigurationDialog : Form
    {
        /// <summary>
        /// Items are VSProject objects added in ProjectManager order, so an item's position equals
        /// its VSProject.Index and the ItemCheck event index can be passed straight to
        /// ProjectManager.GetProject(int).
        /// </summary>
        private System.Windows.Forms.CheckedListBox clbCompileProjects;
        private System.Windows.Forms.Label lblCompileProjects;
        private System.Windows.Forms.Label lblNumberProcesses;
        /// <summary>
        /// The designer bounds this control to 2..1000, so NumberProcesses values outside that
        /// range are rejected by the control itself.
        /// </summary>
        private System.Windows.Forms.NumericUpDown numNumberProcesses;
        private System.Windows.Forms.Label lblRunProject;
        /// <summary>
        /// Holds only projects whose CantCheck is false, so its indices can differ from the list
        /// box's; the selection is therefore read through SelectedItem rather than by index.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbProjectToRun;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;


        /// <summary>
        /// The number of processes chosen.
        /// </summary>
        private int _numberProcesses;


        /// <summary>
        /// Manager of the projects in the solution.
        /// </summary>
        private ProjectManager _projectManager;


        /// <summary>
        /// Handler of the ItemCheck event of the compile projects list.
        /// </summary>
        private ItemCheckEventHandler _compileProjectsCheckEventHandler;


        /// <summary>
        /// Constructs a configuration dialog for the projects of the given solution.
        /// 
        /// **Note:** <code>InitializeComponent</code> is from the Windows Forms toolbox.
        /// </summary>
        /// <param name="solution">solution containing projects to configure.</param>
        public ConfigurationDialog(Solution solution)
        {
            InitializeComponent();
            if ((solution == null) || (solution.Count <= 0)
                || (solution.Projects.Count <= 0))
                throw new InvalidOperationException(Resources.Message_NoProjects);


            // With CheckOnClick off, the first click on an item only selects it and a further
            // click toggles it; the resulting state is then decided by CheckedListBox_ItemChecked.
            clbCompileProjects.CheckOnClick = false;
            // DropDownList keeps the user from typing a name that matches no project.
            cmbProjectToRun.DropDownStyle = ComboBoxStyle.DropDownList;


            _projectManager = new ProjectManager(solution);
            // The field and the control both start at 2, the control's minimum, so NumberProcesses
            // reads 2 if the dialog is cancelled and the setter was never used.
            _numberProcesses = 2;
            numNumberProcesses.Value = 2m;
            // btnOK also carries DialogResult.OK, so the form closes after this handler saves
            // state; Cancel has no handler, and nothing is written to the projects.
            btnOK.Click += new EventHandler(btnOK_Click);


            int index;
            // Both controls are filled from the same enumeration. The startup project is selected
            // before SelectedIndexChanged is hooked up, so this initial selection does not run
            // StartupProject_ItemChanged.
            foreach (VSProject proj in _projectManager)
            {
                if (!proj.CantCheck)
                {
                    index = cmbProjectToRun.Items.Add(proj);
                    if (proj.StartupProject)
                        cmbProjectToRun.SelectedIndex = index;
                }
                // Every project goes into the list, including those that cannot be checked, so
                // item positions stay equal to VSProject.Index; RefreshCheckboxes applies the real
                // states.
                clbCompileProjects.Items.Add(proj, CheckState.Unchecked);
            }


            cmbProjectToRun.SelectedIndexChanged += new EventHandler(StartupProject_ItemChanged);
            // The delegate is kept in a field because RefreshCheckboxes must remove and re-add
            // this exact instance.
            _compileProjectsCheckEventHandler = new ItemCheckEventHandler(CheckedListBox_ItemChecked);
            clbCompileProjects.ItemCheck += _compileProjectsCheckEventHandler;


            // Shows the states loaded from the project Globals, including derived ones such as
            // dependencies of the startup project.
            RefreshCheckboxes();
        }


        /// <summary>
        /// Pushes each VSProject's derived Checked value into the list box, and Indeterminate
        /// overrides it for projects that cannot be checked. It runs after every model change,
        /// because checking one project can change the displayed state of the projects it depends
        /// on.
        /// </summary>
        private void RefreshCheckboxes()
        {
            // This is done to prevent the events from firing.
            clbCompileProjects.ItemCheck -= _compileProjectsCheckEventHandler;
            for (int i = 0; i < clbCompileProjects.Items.Count; ++i)
            {
                VSProject project = (clbCompileProjects.Items[i] as VSProject);
                if (project != null)
                {
                    // Uses project.Index rather than i; the two match because items were added in
                    // ProjectManager order with consecutive indexes.
                    clbCompileProjects.SetItemChecked(project.Index, project.Checked);
                    if (project.CantCheck)
                        clbCompileProjects.SetItemCheckState(project.Index, CheckState.Indeterminate);
                }
            }


            clbCompileProjects.ItemCheck += _compileProjectsCheckEventHandler;
        }


        /// <summary>
        /// Moves the startup flag to the chosen project and clears it on all others, then redraws.
        /// The new startup project and its dependencies show as checked, while the previous one
        /// keeps only what its explicit flag or its dependents give it.
        /// </summary>
        private void StartupProject_ItemChanged(object sender, EventArgs e)
        {
            ComboBox box = sender as ComboBox;
            // SelectedItem is a VSProject, because only VSProject objects are added to the combo
            // box.
            _projectManager.StartupProject = (box.SelectedItem as VSProject).Project;
            RefreshCheckboxes();
        }


        /// <summary>
        /// Toggles the explicit flag away from the state being left, then overrides the new state
        /// with the derived one. For example, unchecking a project that a checked project depends
        /// on clears its _checked, but Dependent still makes Checked true, so e.NewValue is forced
        /// back to Checked.
        /// </summary>
        private void CheckedListBox_ItemChecked(object sender, ItemCheckEventArgs e)
        {
            VSProject project = _projectManager.GetProject(e.Index);
            // An index outside the manager's list gives null, and the control then applies its own
            // plain toggle.
            if (project == null) return;


            // Do not allow unchecking of startup project: its compilation should then fail.
            if (e.CurrentValue == CheckState.Checked) project.Checked = false;
            else if (e.CurrentValue == CheckState.Unchecked) project.Checked = true;


            // The control applies the NewValue set here after this handler returns, so it takes
            // the place of the plain toggle.
            if (project.CantCheck)
                e.NewValue = CheckState.Indeterminate;
            else if (project.Checked)
                e.NewValue = CheckState.Checked;
            else if (!project.Checked)
                e.NewValue = CheckState.Unchecked;


            // Other boxes may derive their state from this project's new flag, so all of them are
            // redrawn; RefreshCheckboxes detaches this handler meanwhile, so the redraw does not
            // re-enter it.
            RefreshCheckboxes();
        }


        /// <summary>
        /// Runs before the dialog closes with DialogResult.OK. It copies the spinner value and
        /// writes every project's explicit compile and startup flags to its Globals.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            _numberProcesses = (int)numNumberProcesses.Value;
            _projectManager.SaveStates();
        }


        #region Cleanup


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless the designer adds container-owned parts; base.Dispose
            // disposes the child controls.
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }


        #endregion |Cleanup|


        #region Component Designer generated code


        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.clbCompileProjects = new System.Windows.Forms.CheckedListBox();
            this.lblCompileProjects = new System.Windows.Forms.Label();
            this.lblNumberProcesses = new System.Windows.Forms.Label();
            this.numNumberProcesses = new System.Windows.Forms.NumericUpDown();
            this.lblRunProject = new System.Windows.Forms.Label();
            this.cmbProjectToRun = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.numNumberProcesses)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // clbCompileProjects
            // 
            this.clbCompileProjects.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.clbCompileProjects.FormattingEnabled = true;
            this.clbCompileProjects.Location = new System.Drawing.Point(12, 75);
            this.clbCompileProjects.Name = "clbCompileProjects";
            this.clbCompileProjects.Size = new System.Drawing.Size(318, 139);
            this.clbCompileProjects.TabIndex = 0;
            // 
            // lblCompileProjects
            // 
            this.lblCompileProjects.AutoSize = true;
            this.lblCompileProjects.Location = new System.Drawing.Point(9, 59);
            this.lblCompileProjects.Name = "lblCompileProjects";
            this.lblCompileProjects.Size = new System.Drawing.Size(243, 13);
            this.lblCompileProjects.TabIndex = 1;
            this.lblCompileProjects.Text = "Projects needing compilation (those that use MPI):";
            // 
            // lblNumberProcesses
            // 
            this.lblNumberProcesses.AutoSize = true;
            this.lblNumberProcesses.Location = new System.Drawing.Point(9, 13);
            this.lblNumberProcesses.Name = "lblNumberProcesses";
            this.lblNumberProcesses.Size = new System.Drawing.Size(110, 13);
            this.lblNumberProcesses.TabIndex = 2;
            this.lblNumberProcesses.Text = "Number of processes:";
            // 
            // numNumberProcesses
            // 
            this.numNumberProcesses.Location = new System.Drawing.Point(12, 29);
            this.numNumberProcesses.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.numNumberProcesses.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numNumberProcesses.Name = "numNumberProcesses";
            this.numNumberProcesses.Size = new System.Drawing.Size(74, 20);
            this.numNumberProcesses.TabIndex = 3;
            this.numNumberProcesses.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            // 
            // lblRunProject
            // 
            this.lblRunProject.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.lblRunProject.AutoSize = true;
            this.lblRunProject.Location = new System.Drawing.Point(12, 234);
            this.lblRunProject.Name = "lblRunProject";
            this.lblRunProject.Size = new System.Drawing.Size(73, 13);
            this.lblRunProject.TabIndex = 4;
            this.lblRunProject.Text = "Project to run:";
            // 
            // cmbProjectToRun
            // 
            this.cmbProjectToRun.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.cmbProjectToRun.FormattingEnabled = true;
            this.cmbProjectToRun.Location = new System.Drawing.Point(12, 251);
            this.cmbProjectToRun.Name = "cmbProjectToRun";
            this.cmbProjectToRun.Size = new System.Drawing.Size(318, 21);
            this.cmbProjectToRun.TabIndex = 5;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(83, 3);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(164, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 7;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(SizeType.Percent, 50.63559F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(SizeType.Percent, 49.36441F));
            this.tableLayoutPanel1.Controls.Add(this.btnOK, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.btnCancel, 1, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(12, 278);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(318, 41);
            this.tableLayoutPanel1.TabIndex = 8;
            // 
            // ConfigurationDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(342, 336);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.cmbProjectToRun);
            this.Controls.Add(this.lblRunProject);
            this.Controls.Add(this.numNumberProcesses);
            this.Controls.Add(this.lblNumberProcesses);
            this.Controls.Add(this.lblCompileProjects);
            this.Controls.Add(this.clbCompileProjects);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigurationDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "ISP Configuration for Active Solution";
            ((System.ComponentModel.ISupportInitialize)(this.numNumberProcesses)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        #endregion |  Component Designer generated code |


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// The number of processes to run.
        /// </summary>
        public int NumberProcesses
        {
            // Returns the value captured at the last OK click or by the setter, not a live reading
            // of the control.
            get { return _numberProcesses; }
            set {
                // The control is assigned first, so a value outside 2..1000 makes NumericUpDown
                // throw ArgumentOutOfRangeException before the field changes.
                numNumberProcesses.Value = value;
                _numberProcesses = value;
            }
        }


        /// <summary>
        /// Returns a list of checked projects for the given solution.
        /// A project is checked if it depends on another which is checked, or if
        /// explicitly checked.
        /// </summary>
        /// <param name="solution">Solution to check for projects within.</param>
        /// <returns>List of checked project</returns>
        public static List<Project> GetCheckedProjects(Solution solution)
        {
            // A fresh ProjectManager is used, so the result reflects the saved ISP_Compile and
            // ISP_Startup values and the solution's own startup project, not an open dialog's
            // unsaved state.
            ProjectManager projManager = new ProjectManager(solution);
            List<Project> projects = new List<Project>();
            bool unchanged;


            // Makes repeated passes, adding a checked project only once all its dependencies are
            // already in the list, so each project follows its dependencies; any deferral clears
            // unchanged and forces another pass. Example: checked A depends on checked B,
            // enumerated A then B. Pass one defers A and adds B; pass two adds A and defers
            // nothing, giving [B, A].
            do
            {
                unchanged = true;
                foreach (VSProject proj in projManager)
                {
                    // Contains skips projects added in an earlier pass, so each project appears at
                    // most once.
                    if (proj.Checked && !projects.Contains(proj.Project))
                    {
                        if (proj.AllDependenciesInList(projects))
                            projects.Add(proj.Project);
                        else unchanged = false;
                    }
                }
            } while (!unchanged);


            foreach (VSProject proj in projManager)
            {
                if (proj.Checked && proj.StartupProject)
                {
                    // Only the checked startup project is tested; an FS startup project aborts the
                    // whole call with ApplicationException.
                    if (ProjectHandler.GetProjType(proj.Project) == ProjectHandler.ProjType.FS)
                        throw new ApplicationException(Resources.Message_ErrorFSNotSup);
                    // The startup project moves to index 0, ahead of its dependencies. When no
                    // project is both checked and startup, nothing is moved.
                    projects.Remove(proj.Project);
                    // Continuing the example, [B, A] with A as startup becomes [A, B].
                    projects.Insert(0, proj.Project);
                    // Only the first checked startup project in enumeration order is moved.
                    break;
                }
            }


            return projects;
        }


        /// <summary>
        /// Wraps one solution Project with its list index, explicit and startup flags loaded from
        /// Globals, and a two-way dependency graph: _dependencies holds the projects this one needs
        /// and _dependents mirrors those links from the other side. Checked is computed from these
        /// on every read, so no cached checked state has to be kept in sync; only _checked and
        /// _startup are persisted.
        /// </summary>
        private class VSProject
        {
            /// <summary>
            /// Project container.
            /// </summary>
            private Project _project;


            /// <summary>
            /// IVsHierarchy container.
            /// </summary>
            private IVsHierarchy _ivsHierarchy;


            /// <summary>
            /// Index in the CheckedListBox.
            /// </summary>
            private int _index;


            /// <summary>
            /// Whether the project is a startup project or not.
            /// </summary>
            private bool _startup;


            /// <summary>
            /// Whether the project is checked or not explicitly.
            /// </summary>
            private bool _checked;


            /// <summary>
            /// Whether the project can be checked or not.
            /// </summary>
            private bool _cantCheck;


            /// <summary>
            /// Whether the project is loaded or not. Cannot compile if not.
            /// </summary>
            private bool _unloadedProject;


            /// <summary>
            /// Dictionary which keys are the VSProjects this project
            /// depends on.
            /// </summary>
            private Dictionary<VSProject, int> _dependencies;


            /// <summary>
            /// Dictionary which keys are the VSProjects that depend
            /// on this project.
            /// </summary>
            private Dictionary<VSProject, int> _dependents;


            /// <summary>
            /// Sets the index for this VSProject.
            /// </summary>
            /// <value>Index.</value>
            public int Index
            {
                get { return _index; }
                set { _index = value; }
            }
            /// <summary>
            /// The getter checks in order: a project that cannot be checked is never checked;
            /// otherwise the startup flag, the explicit flag or being needed by a checked project
            /// makes it checked. The setter changes only the explicit flag, so setting false on a
            /// startup or depended-on project leaves the getter true.
            /// </summary>
            public bool Checked
            {
                get
                {
                    if (CantCheck) return false;
                    else if (_startup) return true;
                    else if (_checked) return true;
                    else if (Dependent) return true;
                    else return false;
                }
                set { _checked = value; }
            }


            public bool CantCheck
            {
                get { return _cantCheck; }
            }


            /// <summary>
            /// True when any project that lists this one among its dependencies is itself Checked,
            /// which in turn evaluates that project's own chain; with no dependents it is false.
            /// </summary>
            public bool Dependent
            {
                get
                {
                    foreach (KeyValuePair<VSProject, int> p in _dependents)
                        if (p.Key.Checked) return true;
                    return false;
                }
            }


            /// <summary>
            /// A plain flag; ProjectManager.StartupProject's setter sets it on the matching project
            /// and clears it on the rest.
            /// </summary>
            public bool StartupProject
            {
                get { return _startup; }
                set { _startup = value; }
            }


            /// <summary>
            /// Key of ProjectManager's dictionary, and the value compared when the startup flag is
            /// moved.
            /// </summary>
            public string UniqueName
            {
                get { return _project.UniqueName; }
            }
            
            public Project Project
            {
                get { return _project; }
            }


            /// <summary>
            /// Loads one project's state. An exception from FullName marks it unloaded and
            /// uncheckable, and the hierarchy is looked up from the solution service by unique
            /// name. Each ISP flag counts only when its variable exists and holds the string
            /// "true"; any exception while reading it leaves the flag false.
            /// </summary>
            public VSProject(Project project)
            {
                if (project == null)
                    throw new ArgumentNullException("project");


                _project = project;


                string fullname;
                // Reading FullName serves as the probe for an unloaded project.
                try { fullname = project.FullName; }
                catch {
                    _cantCheck = true;
                    _unloadedProject = true;
                }


                // When the SVsSolution service is unavailable, _ivsHierarchy stays null.
                IVsSolution solution = Package.GetGlobalService(typeof(SVsSolution)) as IVsSolution;
                if (solution != null)
                    solution.GetProjectOfUniqueName(project.UniqueName, out _ivsHierarchy);


                try
                {
                    // The as string cast makes a non-string value count as not set, and the
                    // comparison is case-sensitive.
                    if (_project.Globals.get_VariableExists("ISP_Compile")
                        && (_project.Globals.get_VariableValue("ISP_Compile") as string == "true"))
                    {
                        _checked = true;
                    }
                } catch {}


                try
                {
                    if (_project.Globals.get_VariableExists("ISP_Startup")
                        && (_project.Globals.get_VariableValue("ISP_Startup") as string == "true"))
                    {
                        _startup = true;
                    }
                } catch {}


                // Both maps start empty; ProjectManager fills them after every project has been
                // wrapped.
                _dependencies = new Dictionary<VSProject,int>();
                _dependents = new Dictionary<VSProject,int>();
            }


            /// <summary>
            /// Writes only the explicit _checked and _startup flags, not the derived Checked value.
            /// A true flag is written when the variable is not persisted or not already "true"; a
            /// false flag only overwrites a variable that already persists with another value, so
            /// projects never marked get no variables. An exception skips the rest of this
            /// project's writes.
            /// </summary>
            public void SaveState()
            {
                try
                {
                    if (_checked)
                    {
                        if (!_project.Globals.get_VariablePersists("ISP_Compile")
                                || (_project.Globals.get_VariableValue("ISP_Compile") as string != "true"))
                        {
                            _project.Globals.set_VariableValue("ISP_Compile", "true");
                            // Marking the variable as persisting makes the DTE store it with the
                            // project rather than only for the session.
                            _project.Globals.set_VariablePersists("ISP_Compile", true);
                        }
                    }
                    else
                    {
                        if (_project.Globals.get_VariablePersists("ISP_Compile")
                             && (_project.Globals.get_VariableValue("ISP_Compile") as string != "false"))
                        {
                            _project.Globals.set_VariableValue("ISP_Compile", "false");
                            _project.Globals.set_VariablePersists("ISP_Compile", true);
                        }
                    }


                    if (_startup)
                    {
                        if (!_project.Globals.get_VariablePersists("ISP_Startup")
                                || (_project.Globals.get_VariableValue("ISP_Startup") as string != "true"))
                        {
                            _project.Globals.set_VariableValue("ISP_Startup", "true");
                            _project.Globals.set_VariablePersists("ISP_Startup", true);
                        }
                    }
                    else
                    {
                        if (_project.Globals.get_VariablePersists("ISP_Startup")
                             && (_project.Globals.get_VariableValue("ISP_Startup") as string != "false"))
                        {
                            _project.Globals.set_VariableValue("ISP_Startup", "false");
                            _project.Globals.set_VariablePersists("ISP_Startup", true);
                        }
                    }
                } catch {}
            }


            /// <summary>
            /// Removes this project from each dependency's _dependents before clearing its own map,
            /// so the two maps remain mirrors of each other.
            /// </summary>
            public void ClearDependencies()
            {
                foreach (KeyValuePair<VSProject,int> p in _dependencies)
                {
                    p.Key._dependents.Remove(this);
                }
                _dependencies.Clear();
            }


            /// <summary>
            /// Records the link in both directions. Dictionary.Add throws ArgumentException on a
            /// duplicate key, and swallowing it makes repeated calls harmless; the values are
            /// always 0, so the dictionaries act as sets.
            /// </summary>
            public void AddDependency(VSProject proj)
            {
                try { _dependencies.Add(proj, 0); } catch {}
                try { proj._dependents.Add(this, 0); } catch {}
            }


            /// <summary>
            /// Skips null keys and this project itself, which GetDependentProjects includes because
            /// its walk starts from the project's own hierarchy.
            /// </summary>
            public void AddDependencies(Dictionary<VSProject, int> projects)
            {
                foreach (KeyValuePair<VSProject, int> p in projects)
                {
                    if ((p.Key != null) && (p.Key != this))
                    {
                        AddDependency(p.Key);
                    }
                }
            }


            /// <summary>
            /// Returns whether all the projects listed as dependencies for this
            /// project are listed in the dependencies list.
            /// </summary>
            public bool AllDependenciesInList(List<Project> dependencies)
            {
                foreach (KeyValuePair<VSProject, int> p in _dependencies)
                {
                    if (!dependencies.Contains(p.Key.Project))
                        return false;
                }
                // True when there are no dependencies at all, so such projects are added in the
                // first pass of GetCheckedProjects.
                return true;
            }


            /// <summary>
            /// Depth-first walk that appends the starting hierarchy, then recurses into each
            /// hierarchy the solution build manager reports for it, filling and returning the same
            /// accum list. No visited set is kept, so a hierarchy reachable along two paths is
            /// appended twice; GetDependentProjects drops the duplicates.
            /// </summary>
            private List<IVsHierarchy> GetDependentIVsHierarchies(List<IVsHierarchy> accum, IVsHierarchy project)
            {
                try {
                    accum.Add(project);
                    IVsSolutionBuildManager2 mgr = Package.GetGlobalService(typeof(SVsSolutionBuildManager))
                        as IVsSolutionBuildManager2;
                    if (mgr == null) return accum;
                    // Dependencies are recalculated on every call, including each recursive one.
                    ErrorHandler.ThrowOnFailure(mgr.CalculateProjectDependencies());


                    // First call, with size 0 and a null array, only reports the count; the second
                    // call fetches that many hierarchies into the sized array.
                    uint[] pdwDependentHierarchyCount = new uint[1];
                    ErrorHandler.ThrowOnFailure(mgr.GetProjectDependencies(project, 0, null,
                         pdwDependentHierarchyCount));
                    if (pdwDependentHierarchyCount[0] != 0)
                    {
                        IVsHierarchy[] dependents = new IVsHierarchy[pdwDependentHierarchyCount[0]];
                        ErrorHandler.ThrowOnFailure(mgr.GetProjectDependencies(project, pdwDependentHierarchyCount[0],
                            dependents, pdwDependentHierarchyCount));


                        foreach (IVsHierarchy dependent in dependents)
                        {
                            GetDependentIVsHierarchies(accum, dependent);
                        }
                    }
                } catch {}


                // A failed COM call, turned into an exception by ThrowOnFailure, ends this level
                // early but keeps whatever accum already holds.
                return accum;
            }


            /// <summary>
            /// Maps each hierarchy from the walk to its DTE Project through VSHPROPID_ExtObject,
            /// then to this manager's VSProject by unique name. Hierarchies without an
            /// extensibility object and projects the manager did not register are dropped, and
            /// repeats from the walk are dropped by the swallowed Add. The result normally includes
            /// this project itself.
            /// </summary>
            public Dictionary<VSProject, int> GetDependentProjects(ProjectManager projectManager)
            {
                // Starts from this project's own hierarchy, which stays null if the solution
                // service was unavailable; a null hierarchy is skipped like an unknown project.
                List<IVsHierarchy> dependentProjects = GetDependentIVsHierarchies(new List<IVsHierarchy>(), _ivsHierarchy);
                Dictionary<VSProject, int> result = new Dictionary<VSProject, int>();


                object pVar;
                VSProject depProject;
                foreach (IVsHierarchy p in dependentProjects)
                {
                    depProject = null;
                    if (p == null || ErrorHandler.Failed(p.GetProperty(
                            VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out pVar)))
                        pVar = null;


                    if (pVar != null)
                    {
                        depProject = projectManager.GetProject((pVar as Project).UniqueName);
                    }


                    // Unknown projects are ignored.
                    if (depProject != null)
                    {
                        try { result.Add(depProject, 0); }
                        catch {}
                    }
                }


                return result;
            }


            /// <summary>
            /// Reads the hierarchy from Project.Object, independently of the _ivsHierarchy looked
            /// up in the constructor.
            /// </summary>
            public IVsHierarchy GetIVsHierarchy()
            {
                return _project.Object as IVsHierarchy;
            }


            /// <summary>
            /// Supplies the text shown for the item in both the list box and the combo box.
            /// _unloadedProject is tested first, so FullName, which threw in the constructor, is
            /// not read again; otherwise the text is the name followed by the full path in
            /// parentheses.
            /// </summary>
            public override string ToString()
            {
                if (_unloadedProject || string.IsNullOrEmpty(_project.FullName)) return _project.Name;
                else return Utils.StringFormat("{0} ({1})", _project.Name, _project.FullName);
            }
        }


        /// <summary>
        /// Owns the VSProjects of one solution: a dictionary by unique name for lookups, and a list
        /// whose order defines each Index and the enumeration order. The constructor discovers
        /// projects, settles a single startup project, then wires dependencies, in that order,
        /// because the dependency step looks projects up by name.
        /// </summary>
        private class ProjectManager : IEnumerable<VSProject>
        {
            /// <summary>
            /// The projects wrapped in VSProject, indexed by their unique name.
            /// </summary>
            private Dictionary<string, VSProject> _projectsDictionary;


            /// <summary>
            /// Projects wrapped in VSProject.
            /// </summary>
            private List<VSProject> _projectsList;


            /// <summary>
            /// The startup project, in VSProject form.
            /// </summary>
            private VSProject _startupProject;


            /// <summary>
            /// Sets the startup project.
            /// </summary>
            /// <value>The startup project.</value>
            public Project StartupProject
            {
                get
                {
                    if (_startupProject == null) return null;
                    else return _startupProject.Project;
                }
                // Looks up the wrapper by unique name and flags only that project. An unknown name
                // leaves _startupProject null and clears every flag, and value must not be null,
                // since its UniqueName is read.
                set
                {
                    _startupProject = GetProject(value.UniqueName);
                    foreach (VSProject proj in _projectsList)
                    {
                        if (proj.UniqueName == value.UniqueName)
                            proj.StartupProject = true;
                        else proj.StartupProject = false;
                    }
                }
            }


            /// <summary>
            /// Initializes a project a manager given a solution.
            /// It will search all the projects stored by the solution for
            /// dependencies and also set the ISP startup configurations.
            /// </summary>
            public ProjectManager(Solution solution)
            {
                _projectsDictionary = new Dictionary<string, VSProject>();
                _projectsList = new List<VSProject>();


                string startupProj = null;
                // Only the first entry of the solution's StartupProjects array is used, read as a
                // unique-name string.
                SolutionBuild2 build = solution.SolutionBuild as SolutionBuild2;
                if (((object[])build.StartupProjects) != null
                    && (((object[])build.StartupProjects).Length > 0))
                    startupProj = ((object[])build.StartupProjects)[0] as string;
                else startupProj = null;


                int numberStartupProjs = 0, index = 0;
                // Breadth-first: top-level projects come first, then sub-projects found through
                // project items, so nested projects receive later indexes.
                Queue<Project> projectQueue = new Queue<Project>();
                if (solution.Projects.Count > 0)
                {
                    foreach (Project project in solution.Projects)
                    {
                        projectQueue.Enqueue(project);
                    }
                }
                while (projectQueue.Count > 0)
                {
                    Project current = projectQueue.Dequeue();
                    // A project with no items is neither expanded nor registered, because the
                    // registration switch sits inside this test.
                    if ((current.ProjectItems != null)
                         && (current.ProjectItems.Count > 0))
                    {
                        foreach (ProjectItem item in current.ProjectItems)
                        {
                            if (item.SubProject != null)
                            {
                                projectQueue.Enqueue(item.SubProject);
                            }
                        }
                        // Only CS and VC projects are wrapped; any other type matches no wrapping
                        // case and is skipped, and index counts only wrapped projects, keeping it
                        // equal to list position.
                        switch (ProjectHandler.GetProjType(current))
                        {
                            case ProjectHandler.ProjType.CS:
                            case ProjectHandler.ProjType.VC:
                                VSProject proj = new VSProject(current);
                                proj.Index = index++;
                                if (proj.StartupProject) numberStartupProjs += 1;
                                // Add throws ArgumentException if two wrapped projects share a
                                // unique name.
                                _projectsDictionary.Add(proj.UniqueName, proj);
                                _projectsList.Add(proj);
                                break;
                            case ProjectHandler.ProjType.UNKN:
                                // Do nothing
                                break;
                        }
                    }
                }


                // With no ISP_Startup flag saved, the solution's own startup project is adopted if
                // it was registered; with exactly one flag saved, nothing changes here.
                if ((numberStartupProjs == 0) && (startupProj != null))
                {
                    VSProject startup = GetProject(startupProj);
                    if (startup != null) StartupProject = startup.Project;
                }
                // It can be configured to more than one, but I will take the first one from
                // the projects list.
                else if (numberStartupProjs > 1)
                {
                    foreach (VSProject proj in _projectsList)
                    {
                        if (proj.StartupProject)
                        {
                            StartupProject = proj.Project;
                            break;
                        }
                    }
                }


                // Runs only after every project is registered, because GetDependentProjects
                // resolves dependencies through GetProject(string); ClearDependencies first drops
                // old links so each set is rebuilt from scratch.
                foreach (VSProject proj in _projectsList)
                {
                    Dictionary<VSProject, int> deps = proj.GetDependentProjects(this);
                    proj.ClearDependencies();
                    proj.AddDependencies(deps);
                }
            }


            /// <summary>
            /// Returns the VSProject associated with that unique name.
            /// </summary>
            public VSProject GetProject(string name)
            {
                // Returns null for an unknown name; a null name makes ContainsKey throw
                // ArgumentNullException.
                if (_projectsDictionary.ContainsKey(name)) {
                    return _projectsDictionary[name];
                } else {
                    return null;
                }
            }


            /// <summary>
            /// Called with the list box's ItemCheck index; an index out of range gives null.
            /// </summary>
            public VSProject GetProject(int index)
            {
                if ((index >= 0) && (index < _projectsList.Count))
                    return _projectsList[index];
                return null;
            }


            /// <summary>
            /// Saves the state of all the projects to
            /// ISP_Startup and ISP_Compile.
            /// </summary>
            public void SaveStates()
            {
                // Saves in list order, and each project swallows its own failures, so one failing
                // project does not stop the others.
                foreach (VSProject proj in _projectsList)
                {
                    proj.SaveState();
                }
            }


            /// <summary>
            /// Enumerates in discovery order, the order used by both dialog controls and by
            /// GetCheckedProjects.
            /// </summary>
            public IEnumerator<VSProject> GetEnumerator()
            {
                return _projectsList.GetEnumerator();
            }


            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _projectsList.GetEnumerator();
            }
        }
    }
}
