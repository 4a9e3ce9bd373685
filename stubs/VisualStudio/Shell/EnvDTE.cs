// Stand-in for Visual Studio (host): the automation model of EnvDTE (solution, projects, items,
// globals, configurations, output groups, properties, events, status bar, debugger mode) with the
// real SDK's member names, as plain in-memory classes. Members under "host's side" exist only in
// the stand-in: the solution file loader (VisualStudio.Projects) and the host use them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace EnvDTE
{
    public delegate void _dispSolutionEvents_OpenedEventHandler();
    public delegate void _dispSolutionEvents_AfterClosingEventHandler();
    public delegate void _dispBuildEvents_OnBuildProjConfigDoneEventHandler(string Project, string ProjectConfig, string Platform, string SolutionConfig, bool Success);

    public enum vsStatusAnimation
    {
        vsStatusAnimationGeneral = 0,
        vsStatusAnimationBuild = 5,
    }

    public enum dbgDebugMode
    {
        dbgDesignMode = 1,
        dbgBreakMode = 2,
        dbgRunMode = 3,
    }

    public partial class SolutionEvents
    {
        public event _dispSolutionEvents_OpenedEventHandler Opened;
        public event _dispSolutionEvents_AfterClosingEventHandler AfterClosing;

        // host's side
        public void RaiseOpened() { Opened?.Invoke(); }

        public void RaiseAfterClosing() { AfterClosing?.Invoke(); }
    }

    public partial class BuildEvents
    {
        public event _dispBuildEvents_OnBuildProjConfigDoneEventHandler OnBuildProjConfigDone;

        // host's side
        public void RaiseOnBuildProjConfigDone(string project, string projectConfig, string platform, string solutionConfig, bool success)
        {
            OnBuildProjConfigDone?.Invoke(project, projectConfig, platform, solutionConfig, success);
        }
    }

    public partial class Events
    {
        private readonly SolutionEvents _solutionEvents = new SolutionEvents();
        private readonly BuildEvents _buildEvents = new BuildEvents();

        public SolutionEvents SolutionEvents { get { return _solutionEvents; } }

        public BuildEvents BuildEvents { get { return _buildEvents; } }
    }

    public partial class StatusBar
    {
        private string _text = "";

        public string Text
        {
            get { return _text; }
            set { _text = value ?? ""; OnChanged(); }
        }

        /// <summary>
        /// AnimationType is ignored in this stub, whereas Visual Studio uses it to choose which
        /// animation the status bar plays.
        /// </summary>
        public void Animate(bool On, object AnimationType) { Animating = On; OnChanged(); }

        public void Progress(bool InProgress, string Label = "", int AmountCompleted = 0, int Total = 0)
        {
            ProgressLabel = InProgress ? Label : null;
            ProgressCompleted = InProgress ? AmountCompleted : 0;
            ProgressTotal = InProgress ? Total : 0;
            OnChanged();
        }

        // host's side: what the status bar shows, and a hook raised on every change (any thread)
        public bool Animating { get; private set; }
        public string ProgressLabel { get; private set; }
        public int ProgressCompleted { get; private set; }
        public int ProgressTotal { get; private set; }
        public event EventHandler Changed;

        private void OnChanged() { Changed?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>The debugger; the stand-in debugger adds its members in partial files of its own.</summary>
    public partial class Debugger
    {
        public dbgDebugMode CurrentMode { get; set; } = dbgDebugMode.dbgDesignMode;
    }

    /// <summary>Variables of a solution or project; persisting ones are saved with their owner.</summary>
    public partial class Globals
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _persists = new HashSet<string>();

        public object get_VariableValue(string VariableName)
        {
            object value;
            return _values.TryGetValue(VariableName, out value) ? value : null;
        }

        public void set_VariableValue(string VariableName, object Value) { _values[VariableName] = Value; }

        public bool get_VariableExists(string Name) { return _values.ContainsKey(Name); }

        public bool get_VariablePersists(string VariableName) { return _persists.Contains(VariableName); }

        public void set_VariablePersists(string VariableName, bool Value)
        {
            if (!Value)
                _persists.Remove(VariableName);
            else if (_values.ContainsKey(VariableName))
                _persists.Add(VariableName);
            else
                throw new ArgumentException("No variable named " + VariableName);
        }

        public object VariableNames { get { return _values.Keys.Cast<object>().ToArray(); } }

        // host's side
        public void Clear() { _values.Clear(); _persists.Clear(); }
    }

    public partial class Property
    {
        public Property(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public partial class Properties : IEnumerable
    {
        private readonly List<Property> _items = new List<Property>();

        public int Count { get { return _items.Count; } }

        /// <summary>By name or by 1-based index; an unknown name throws ArgumentException as VS does.</summary>
        public Property Item(object index)
        {
            Property found = index is int ? _items[(int)index - 1] : _items.FirstOrDefault(p => p.Name == (string)index);
            if (found == null)
                throw new ArgumentException("No property named " + index);
            return found;
        }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }

        // host's side
        public Property Set(string name, object value)
        {
            Property property = _items.FirstOrDefault(p => p.Name == name);
            if (property == null)
                _items.Add(property = new Property(name, value));
            else
                property.Value = value;
            return property;
        }
    }

    public partial class OutputGroup
    {
        private readonly Func<string[]> _files;

        // host's side: the group's files come from the project (full paths, computed when read)
        public OutputGroup(string canonicalName, Func<string[]> files)
        {
            CanonicalName = canonicalName;
            _files = files;
        }

        public string CanonicalName { get; private set; }

        /// <summary>object[] of "file:///" + full path strings.</summary>
        public object FileURLs { get { return _files().Select(f => (object)("file:///" + f)).ToArray(); } }
    }

    public partial class OutputGroups : IEnumerable
    {
        private readonly List<OutputGroup> _groups = new List<OutputGroup>();

        public int Count { get { return _groups.Count; } }

        public OutputGroup Item(object index)
        {
            OutputGroup found = index is int ? _groups[(int)index - 1] : _groups.FirstOrDefault(g => g.CanonicalName == (string)index);
            if (found == null)
                throw new ArgumentException("No output group " + index);
            return found;
        }

        public IEnumerator GetEnumerator() { return _groups.GetEnumerator(); }

        // host's side
        public void Add(OutputGroup group) { _groups.Add(group); }
    }

    public partial class Configuration
    {
        public Configuration(string configurationName, string platformName)
        {
            ConfigurationName = configurationName;
            PlatformName = platformName;
            Properties = new Properties();
            OutputGroups = new OutputGroups();
        }

        public string ConfigurationName { get; private set; }
        public string PlatformName { get; private set; }
        public Properties Properties { get; private set; }
        public OutputGroups OutputGroups { get; private set; }
    }

    public partial class ConfigurationManager
    {
        /// <summary>
        /// ActiveConfiguration is settable in this stub, whereas it is read-only in EnvDTE.
        /// </summary>
        public Configuration ActiveConfiguration { get; set; }
    }

    public partial class ProjectItem
    {
        public ProjectItem(string name, Project subProject = null)
        {
            Name = name;
            SubProject = subProject;
        }

        public string Name { get; set; }
        public Project SubProject { get; private set; }
    }

    public partial class ProjectItems : IEnumerable
    {
        private readonly List<ProjectItem> _items = new List<ProjectItem>();

        public int Count { get { return _items.Count; } }

        public ProjectItem Item(object index)
        {
            // In this stub an unknown name makes First throw InvalidOperationException, whereas
            // Visual Studio gives ArgumentException.
            return index is int ? _items[(int)index - 1] : _items.First(i => i.Name == (string)index);
        }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }

        // host's side
        public ProjectItem Add(ProjectItem item) { _items.Add(item); return item; }

        public void Remove(ProjectItem item) { _items.Remove(item); }

        public List<ProjectItem> List { get { return _items; } }
    }

    public partial class Project
    {
        public const string KindCSharp = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string KindVC = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
        public const string KindFSharp = "{f2a71f9b-5d33-465a-a702-920d77279786}";
        public const string KindSolutionFolder = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        public Project(string name, string kind, string uniqueName, string fullName)
        {
            Name = name;
            Kind = kind;
            UniqueName = uniqueName;
            FullName = fullName;
            Globals = new Globals();
            ConfigurationManager = new ConfigurationManager();
            Properties = new Properties();
            ProjectItems = new ProjectItems();
            Dependencies = new List<Project>();
            Hierarchy = new Hierarchy(this);
        }

        public string Name { get; set; }
        public string Kind { get; private set; }
        public string UniqueName { get; private set; }
        public string FullName { get; private set; }
        /// <summary>
        /// Object is settable here, whereas in EnvDTE it is read-only and comes from the project
        /// system; the same holds for DTE below.
        /// </summary>
        public object Object { get; set; }
        public Globals Globals { get; private set; }
        public ConfigurationManager ConfigurationManager { get; private set; }
        public Properties Properties { get; private set; }
        public ProjectItems ProjectItems { get; private set; }
        public EnvDTE80.DTE2 DTE { get; set; }

        /// <summary>Saves the project (its part of the stand-in's solution file).</summary>
        public void Save(string FileName = "")
        {
            if (SaveAction == null)
                throw new InvalidOperationException("The project " + Name + " can't be saved.");
            SaveAction(FileName);
        }

        // host's side
        public List<Project> Dependencies { get; private set; }
        public IVsHierarchy Hierarchy { get; private set; }
        /// <summary>Builds the project's active configuration; true on success (called on the build thread).</summary>
        public Func<bool> BuildAction { get; set; }
        public Action<string> SaveAction { get; set; }
    }

    public partial class Projects : IEnumerable
    {
        private readonly List<Project> _projects = new List<Project>();

        public int Count { get { return _projects.Count; } }

        public Project Item(object index)
        {
            // In this stub an unknown name makes First throw InvalidOperationException, whereas
            // Visual Studio gives ArgumentException.
            return index is int ? _projects[(int)index - 1] : _projects.First(p => p.UniqueName == (string)index || p.Name == (string)index);
        }

        public IEnumerator GetEnumerator() { return _projects.GetEnumerator(); }

        // host's side
        public List<Project> List { get { return _projects; } }
    }

    public partial class SolutionConfiguration
    {
        public SolutionConfiguration(string name) { Name = name; }

        public string Name { get; private set; }
    }

    public partial class SolutionBuild
    {
        public Solution Parent { get; internal set; }
        /// <summary>
        /// ActiveConfiguration is settable here, whereas in EnvDTE it is read-only and a
        /// configuration becomes active through SolutionConfiguration.Activate.
        /// </summary>
        public SolutionConfiguration ActiveConfiguration { get; set; }

        /// <summary>object[] of the unique names of the startup projects (null when none).</summary>
        public object StartupProjects { get; set; }
    }

    public partial class Solution
    {
        private readonly EnvDTE80.DTE2 _dte;

        public Solution(EnvDTE80.DTE2 dte)
        {
            _dte = dte;
            Projects = new Projects();
            Globals = new Globals();
            SolutionBuild = new EnvDTE80.SolutionBuild2(dte) { Parent = this };
        }

        public EnvDTE80.DTE2 DTE { get { return _dte; } }
        /// <summary>
        /// FullName is settable in this stub, whereas EnvDTE's Solution.FullName is read-only.
        /// </summary>
        public string FullName { get; set; } = "";
        public bool IsOpen { get; private set; }
        public int Count { get { return Projects.Count; } }
        public Projects Projects { get; private set; }
        public Globals Globals { get; private set; }
        public SolutionBuild SolutionBuild { get; private set; }

        /// <summary>Opens a solution file through the loader the host installed (Loader).</summary>
        public void Open(string FileName)
        {
            if (IsOpen)
                Close(false);
            if (Loader == null)
                throw new InvalidOperationException("No solution loader is installed.");
            Loader(this, FileName);
            IsOpen = true;
            _dte.Events.SolutionEvents.RaiseOpened();
        }

        /// <summary>Closes the solution (saving it first if asked) and raises AfterClosing.</summary>
        public void Close(bool SaveFirst = false)
        {
            if (!IsOpen)
                return;
            if (SaveFirst)
            {
                // As in VS, the projects are saved too (their persisting globals, e.g. ISP_Compile).
                foreach (Project project in AllProjects.Where(p => p.SaveAction != null))
                    project.Save();
                SaveAs(FullName);
            }
            Projects.List.Clear();
            Globals.Clear();
            SolutionBuild.StartupProjects = null;
            SolutionBuild.ActiveConfiguration = null;
            FullName = "";
            IsOpen = false;
            SaveAction = null;
            _dte.Events.SolutionEvents.RaiseAfterClosing();
        }

        public void SaveAs(string FileName)
        {
            if (SaveAction == null)
                throw new InvalidOperationException("The solution can't be saved.");
            SaveAction(FileName);
        }

        // host's side
        /// <summary>Fills the given (closed) solution from a file; installed by the solution file's loader.</summary>
        public static Action<Solution, string> Loader { get; set; }
        public Action<string> SaveAction { get; set; }

        /// <summary>Every project, nested ones (in solution folders) included.</summary>
        public IEnumerable<Project> AllProjects
        {
            get
            {
                Queue<Project> queue = new Queue<Project>(Projects.List);
                while (queue.Count > 0)
                {
                    Project project = queue.Dequeue();
                    yield return project;
                    foreach (ProjectItem item in project.ProjectItems)
                        if (item.SubProject != null)
                            queue.Enqueue(item.SubProject);
                }
            }
        }

        public Project FindProject(string uniqueName)
        {
            return AllProjects.FirstOrDefault(p => p.UniqueName == uniqueName);
        }
    }
}
