/*
 * Wraps one Visual Studio project, through EnvDTE and, for Visual C++ projects, the
 * VCProjectEngine objects. Callers use it to find the program to run, its working directory, its
 * arguments and header locations, and to change build settings for a while. The constructor
 * resolves the active configuration and the compiler, linker or librarian tools once, and every
 * later query or change goes through those cached objects. Each Add or Change method saves the
 * original value on its first call and sets a changed flag, so the matching Restore method puts
 * back the value from before the first change, not the one before the latest. File, include,
 * linker and runtime changes act only on Visual C++ projects, while reference replacement acts on
 * the other kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using System.IO;
using VSLangProj;

namespace Mivifen.Isp
{
    /// <summary>
    /// A handler is bound to the configuration that was active when it was built; the cached
    /// configuration and tool objects are never refreshed, so a later configuration switch in the
    /// IDE is not seen by it.
    /// </summary>
    public class ProjectHandler
    {
        #region Private Members

        /// <summary>
        /// Set once from the project's Kind GUID; nearly every method branches on it to choose the
        /// VC path or the .NET path.
        /// </summary>
        private ProjType _type;
        private EnvDTE.Project _project;
        private EnvDTE.Configuration _activeConfiguration;

        /// <summary>
        /// Null when the project object is not a VCProject, as for C# or F# projects; the VC-only
        /// fields below then stay unset.
        /// </summary>
        private VCProject _vcProject;
        private VCConfiguration _vcActiveConfiguration;
        private VCCLCompilerTool _vcCompilerTool;
        /// <summary>
        /// For a VC project the constructor ensures that at least one of the linker or the
        /// librarian is non-null; the Linker_* properties use whichever one exists.
        /// </summary>
        private VCLinkerTool _vcLinkerTool;
        private VCLibrarianTool _vcLibrarianTool;

        private bool _buildProject;

        /// <summary>
        /// These originals are captured the first time each setting changes and are meaningful only
        /// while the matching _changed* flag below is true.
        /// </summary>
        private string _compilerIncludeDirectoriesBackup;
        private string _linkerDependenciesBackup;
        private string _linkerLibraryDirectoryBackup;
        private runtimeLibraryOption _compilerRuntimeLibraryBackup;

        /// <summary>
        /// A null path means no existing reference matched in ReplaceReference, so restoring only
        /// removes the added reference by name.
        /// </summary>
        private string _MPIDLLReferencePathBackup;
        private string _MPIDLLReferenceNameBackup;
        /// <summary>
        /// Held as "Configuration|Platform", for example "Debug|Win32", which is the form of
        /// VCConfiguration.Name used in the constructor's match.
        /// </summary>
        private string _activeConfigName;
        private bool _changedCompilerIncludeDirectories = false;
        private bool _changedLinkerDependencies = false;
        private bool _changedLinkerLibraryDirectory = false;
        private bool _changedCompilerRuntimeLibrary = false;

        /// <summary>
        /// Holds the items returned by VCProject.AddFile, so RestoreProjectFiles can remove exactly
        /// what this handler added.
        /// </summary>
        private List<object> _addedProjectFiles;

        #endregion

        #region Properties

        public string ActiveConfigName
        {
            get { return _activeConfigName; }
            set { }
        }
        
        public ProjType Type
        {
            get { return _type; }
            set { }
        }

        public VCConfiguration VCActiveConfiguration
        {
            get { return _vcActiveConfiguration; }
        }

        /// <summary>
        /// Reads the live compiler setting, so after ChangeRuntimeLibrary it reports the new value;
        /// it needs the compiler tool found in the constructor, so it applies only to VC projects.
        /// </summary>
        public runtimeLibraryOption RuntimeLibrary
        {
            get { return _vcCompilerTool.RuntimeLibrary; }
        }

        /// <summary>
        /// Starts as true in the constructor; this class only stores the flag and never reads it.
        /// </summary>
        public bool BuildProject
        {
            get { return _buildProject; }
            set { _buildProject = value; }
        }

        public string UniqueName
        {
            get { return _project.UniqueName; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Throws ArgumentNullException for a null project. Throws ApplicationException when there
        /// is no active configuration, or when a VC project has neither a linker nor a librarian
        /// tool.
        /// </summary>
        public ProjectHandler(EnvDTE.Project project)
        {
            if (project == null)
            {
                throw new System.ArgumentNullException("project");
            }
            _project = project;
            _type = GetProjType(project);
            _vcProject = project.Object as VCProject;
            _activeConfiguration = project.ConfigurationManager.ActiveConfiguration;
            if (_activeConfiguration == null)
            {
                throw new System.ApplicationException("Could not find the active configuration for project " + project.Name + ".");
            }
            _activeConfigName = _activeConfiguration.ConfigurationName + "|" + _activeConfiguration.PlatformName;
            if (_vcProject != null)
            {
                // Linear search for the first VC configuration whose Name equals the composed
                // "Configuration|Platform" string.
                foreach (VCConfiguration vcConfig in (IVCCollection)_vcProject.Configurations)
                {
                    if (vcConfig.Name == _activeConfigName)
                    {
                        _vcActiveConfiguration = vcConfig;
                        break;
                    }
                }
                // The 'as' casts give null when the looked-up item is not of the requested tool
                // type.
                _vcCompilerTool = ((IVCCollection)_vcActiveConfiguration.Tools).Item("VCCLCompilerTool") as VCCLCompilerTool;
                _vcLinkerTool = ((IVCCollection)_vcActiveConfiguration.Tools).Item("VCLinkerTool") as VCLinkerTool;
                // The librarian is tried only for VC projects that have no linker tool, which is
                // what lets the Linker_* properties fall back to it.
                if (_vcLinkerTool == null && _type == ProjType.VC)
                {
                    _vcLibrarianTool = ((IVCCollection)_vcActiveConfiguration.Tools).Item("VCLibrarianTool") as VCLibrarianTool;
                    if (_vcLibrarianTool == null)
                    {
                        throw new System.ApplicationException("Unable to access linker settings for project " + project.Name + ".");
                    }
                }
            }

            _buildProject = true;
            _addedProjectFiles = new List<object>();
        }

        #endregion
        #region Functions

        public void Save()
        {
            _project.Save("");
        }

        /// <summary>
        /// Each call takes a fresh snapshot of output timestamps; take it before a build and ask
        /// ProjectChanged afterwards.
        /// </summary>
        public ProjectModification GetProjectModification()
        {
            return new ProjectModification(_project);
        }

        public VCDebugSettings GetDebugSettings()
        {
            // Guards every VC-only caller, such as GetExecutable, GetWorkingDirectory and
            // GetProgramArguments, which call it only on the VC branch.
            if (_type != ProjType.VC)
                throw new System.ApplicationException(Resources.Message_CalledCFuncOnDotNet);
            return _vcActiveConfiguration.DebugSettings as VCDebugSettings;
        }

        /// <summary>
        /// Returns the first candidate that exists, or null. For VC it tries the linker or
        /// librarian output file with macros expanded, then the same name under $(OutDir), then
        /// under $(ProjectDir)$(OutDir), then the debug Command through the same three steps, and
        /// last the first existing file in the "Built" output group. For other project kinds the
        /// concatenated path is returned as is when non-empty, with no existence check.
        /// </summary>
        public string GetExecutable()
        {
            string Filename;
            if (_type == ProjType.VC)
            {
                Filename = _vcActiveConfiguration.Evaluate(Linker_OutputFile).Trim();
            }
            else
            {
                // Plain concatenation adds no separators, for example "C:\p\" + "bin\Debug\" +
                // "app.exe", so the properties must end with a separator for the result to be a
                // path.
                Filename = _project.Properties.Item("FullPath").Value.ToString() + _project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value.ToString()
                    + _project.Properties.Item("OutputFileName").Value.ToString();
            }
            if (!string.IsNullOrEmpty(Filename))
            {
                if (_type == ProjType.VC && !File.Exists(Filename))
                {
                    // Path.Combine returns Filename itself when it is rooted, so this retry and
                    // the next one only help relative output names.
                    Filename = _vcActiveConfiguration.Evaluate(Path.Combine("$(OutDir)", Filename));
                    if (!File.Exists(Filename))
                    {
                        Filename = _vcActiveConfiguration.Evaluate(Path.Combine(Path.Combine("$(ProjectDir)", "$(OutDir)"), Filename));
                        if (!File.Exists(Filename))
                        {
                            Filename = null;
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(Filename))
            {
                // not found, try debug -> command
                if (_type == ProjType.VC)
                {
                    VCDebugSettings debugsettings = GetDebugSettings();
                    if (debugsettings != null)
                    {
                        string command = debugsettings.Command;
                        if (command != null)
                        {
                            // The debug Command is read only when nothing was found from the
                            // output file.
                            Filename = _vcActiveConfiguration.Evaluate(command);
                            if (!File.Exists(Filename))
                            {
                                Filename = _vcActiveConfiguration.Evaluate(Path.Combine("$(OutDir)", command));
                                if (!File.Exists(Filename))
                                {
                                    Filename = _vcActiveConfiguration.Evaluate(Path.Combine(Path.Combine("$(ProjectDir)", "$(OutDir)"), command));
                                    if (!File.Exists(Filename))
                                    {
                                        Filename = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(Filename))
            {
                // still not found, use Built group 
                EnvDTE.OutputGroup group = _project.ConfigurationManager.ActiveConfiguration.OutputGroups.Item("Built");
                foreach (string item in (object[])group.FileURLs)
                {
                    string builtFilename = item.ToString().Substring("file:///".Length);
                    if (File.Exists(builtFilename))
                    {
                        Filename = builtFilename;
                        break;
                    }
                }
            }
            return Filename;
        }

        /// <summary>
        /// For .NET projects this returns FullPath + OutputPath, joined the same way as in
        /// GetExecutable. For VC it returns the evaluated debug working directory if it exists,
        /// else that directory under $(ProjectDir) if it exists, else $(ProjectDir) itself.
        /// </summary>
        public string GetWorkingDirectory()
        {
            if (_type != ProjType.VC)
            {
                return _project.Properties.Item("FullPath").Value.ToString() + _project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value.ToString();
            }
            else
            {
                VCDebugSettings debug = GetDebugSettings();
                if (debug == null)
                {
                    return _vcActiveConfiguration.Evaluate("$(ProjectDir)");
                }
                string dir = _vcActiveConfiguration.Evaluate(debug.WorkingDirectory);
                if (!Directory.Exists(dir))
                {
                    string dir2 = debug.WorkingDirectory;
                    if (dir2 != null) dir = _vcActiveConfiguration.Evaluate(Path.Combine("$(ProjectDir)", dir2));
                    if (!Directory.Exists(dir))
                        dir = _vcActiveConfiguration.Evaluate("$(ProjectDir)");
                }
                return dir;
            }
        }

        /// <summary>
        /// Static, so callers can classify a project without building a handler; any Kind not
        /// listed yields UNKN, which the instance methods send down their non-VC branches.
        /// </summary>
        public static ProjType GetProjType(EnvDTE.Project p)
        {
            switch (p.Kind)
            {
                case ("{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"): // C#
                    return ProjType.CS;
                case ("{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}"): // VC++
                    return ProjType.VC;
                case ("{f2a71f9b-5d33-465a-a702-920d77279786}"): // F#
                    return ProjType.FS;
                default:
                    return ProjType.UNKN;
            }
        }

        public enum ProjType
        {
            VC,   // Visual C++
            CS,   // Visual C#
            FS,   // Visual F#
            UNKN  // Unsupported project type
        }

        /// <summary>
        /// Always returns a string and never null: for .NET it is the StartArguments property of
        /// the active configuration, and for VC it is the debug CommandArguments.
        /// </summary>
        public string GetProgramArguments()
        {
            if (_type != ProjType.VC)
            {
                string args = string.Empty;
                EnvDTE.Properties props = _project.ConfigurationManager.ActiveConfiguration.Properties;
                // Not every project kind exposes StartArguments, so a failed lookup leaves the
                // empty default.
                try
                {
                    args = props.Item("StartArguments").Value.ToString();
                }
                catch (Exception)
                {
                    // no 'start arguments' available
                }
                return args;
            }
            else
            {
                VCDebugSettings debug = GetDebugSettings();
                if (debug == null)
                {
                    return "";
                }
                string args = debug.CommandArguments;
                if (string.IsNullOrEmpty(args)) return ""; else return args;
            }
        }

        /// <summary>
        /// For VC, it searches the project's additional include directories first and then the
        /// platform's include directories, and returns the first directory that holds the header,
        /// or null. Non-VC projects get an empty string instead, which tells "not supported" apart
        /// from "not found". An empty or null header throws ArgumentNullException.
        /// </summary>
        public string FindHeaderPath(string header)
        {
            if (_type == ProjType.VC)
            {
                if (string.IsNullOrEmpty(header))
                {
                    throw new System.ArgumentNullException("header");
                }
                string includePathsAll = _vcCompilerTool.AdditionalIncludeDirectories;

                VCPlatform platform = _vcActiveConfiguration.Platform as VCPlatform;
                if (platform != null)
                {
                    includePathsAll = includePathsAll + ";" + platform.IncludeDirectories;
                }
                // Empty entries from doubled or trailing semicolons are dropped before the search.
                string[] includePaths = includePathsAll.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < includePaths.Length; ++i)
                {
                    // Quotes are stripped before whitespace and macros are expanded after, so
                    // "\"$(SolutionDir)inc\"" becomes the solution's inc folder before the header
                    // name is appended.
                    includePaths[i] = _vcActiveConfiguration.Evaluate(includePaths[i].Trim(new char[] { '"' }).Trim());
                    string path = Path.Combine(includePaths[i], header);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
                return null;
            }
            else
            {
                return string.Empty; // not supported
            }
        }

        /// <summary>
        /// Ignored for non-VC projects; for VC the returned file item is recorded so it can be
        /// removed later.
        /// </summary>
        public void AddFileToProject(string file)
        {
            if (_type == ProjType.VC)
            {
                _addedProjectFiles.Add(_vcProject.AddFile(file));
            }
        }

        /// <summary>
        /// Removes every file added through AddFileToProject on this handler.
        /// </summary>
        public void RestoreProjectFiles()
        {
            if (_type == ProjType.VC)
            {
                foreach (object file in _addedProjectFiles)
                {
                    _vcProject.RemoveFile(file);
                }
            }
        }

        /// <summary>
        /// Puts the directory first in AdditionalIncludeDirectories and drops case-insensitive
        /// duplicates of it. Example: existing "a;\"C:\My Dir\";b" plus "B" blanks "b", joins to
        /// "B;a;\"C:\My Dir\";", and the trailing semicolon is trimmed to give "B;a;\"C:\My Dir\"".
        /// </summary>
        public void AddCompilerIncludeDirectory(string directory)
         {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (string.IsNullOrEmpty(directory)) return;
            // Outer quotes and spaces are stripped, then the value is requoted if it has an inner
            // space, so "C:\My Dir" is stored as "\"C:\My Dir\"", the same form that existing
            // entries with spaces keep.
            directory = directory.Trim().Trim(new char[] { '"', ' ' });
            if (string.IsNullOrEmpty(directory)) return;
            if (directory.Contains(" "))
            {
                directory = Utils.StringFormat("\"{0}\"", directory);
            }
            // The backup is taken only once, so several Add calls all restore to the value from
            // before the first one.
            if (!_changedCompilerIncludeDirectories)
            {
                _compilerIncludeDirectoriesBackup = _vcCompilerTool.AdditionalIncludeDirectories;
                _changedCompilerIncludeDirectories = true;
            }
            if (string.IsNullOrEmpty(_vcCompilerTool.AdditionalIncludeDirectories))
            {
                _vcCompilerTool.AdditionalIncludeDirectories = directory;
            }
            else
            {
                string[] paths = _vcCompilerTool.AdditionalIncludeDirectories.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < paths.Length; ++i)
                {
                    paths[i] = paths[i].Trim();
                    // Entries containing spaces keep their quotes so they can match the quoted new
                    // directory; entries without spaces lose any stray quotes.
                    if (!paths[i].Contains(" "))
                    {
                        paths[i] = paths[i].Trim(new char[] { '"', ' ' });
                    }
                    // A duplicate is blanked rather than removed, which leaves an empty slot
                    // between semicolons that the Replace below collapses.
                    if (paths[i].ToUpperInvariant() == directory.ToUpperInvariant()) paths[i] = ""; // remove it if in list already
                }
                string val = Utils.StringFormat("{0};{1}", directory, string.Join(";", paths)).Replace(";;", ";");
                if (val.EndsWith(";")) val = val.Substring(0, val.Length - 1);
                _vcCompilerTool.AdditionalIncludeDirectories = val;
            }
        }

        /// <summary>
        /// Unlike the other Restore methods, this one throws on non-VC projects instead of
        /// returning silently.
        /// </summary>
        public void RestoreCompilerIncludeDirectories()
        {
            if (_type != ProjType.VC) throw new System.ApplicationException(Resources.Message_CalledCFuncOnDotNet);
            if (_changedCompilerIncludeDirectories)
            {
                _vcCompilerTool.AdditionalIncludeDirectories = _compilerIncludeDirectoriesBackup;
                _changedCompilerIncludeDirectories = false;
            }
        }

        /// <summary>
        /// Routes to the linker when the project has one and otherwise to the librarian; this
        /// relies on the constructor's guarantee for VC projects.
        /// </summary>
        private string Linker_AdditionalDependencies
        {
            get
            {
                if (_vcLinkerTool != null) return _vcLinkerTool.AdditionalDependencies; else return _vcLibrarianTool.AdditionalDependencies;
            }
            set
            {
                if (_vcLinkerTool != null) _vcLinkerTool.AdditionalDependencies = value; else _vcLibrarianTool.AdditionalDependencies = value;
            }
        }

        private string Linker_AdditionalLibraryDirectories
        {
            get
            {
                if (_vcLinkerTool != null) return _vcLinkerTool.AdditionalLibraryDirectories; else return _vcLibrarianTool.AdditionalLibraryDirectories;
            }
            set
            {
                if (_vcLinkerTool != null) _vcLinkerTool.AdditionalLibraryDirectories = value; else _vcLibrarianTool.AdditionalLibraryDirectories = value;
            }
        }

        /// <summary>
        /// A null output file becomes "", so GetExecutable can Evaluate and Trim it without a null
        /// check.
        /// </summary>
        private string Linker_OutputFile
        {
            get
            {
                string result;
                if (_vcLinkerTool != null) result = _vcLinkerTool.OutputFile; else result = _vcLibrarianTool.OutputFile;
                if (string.IsNullOrEmpty(result)) return ""; else return result;
            }
            set
            {
                if (_vcLinkerTool != null) _vcLinkerTool.OutputFile = value; else _vcLibrarianTool.OutputFile = value;
            }
        }

        /// <summary>
        /// Dependencies are separated by spaces and the new one is put first, with no duplicate
        /// check. For example, "x.lib" added to "kernel32.lib" gives "x.lib kernel32.lib", and a
        /// name with a space is wrapped in quotes.
        /// </summary>
        public void AddLinkerDependency(string dependency)
        {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (string.IsNullOrEmpty(dependency)) return;
            dependency = dependency.Trim().Trim(new char[] { '"', ' ' });
            if (string.IsNullOrEmpty(dependency)) return;
            if (dependency.Contains(" "))
            {
                dependency = Utils.StringFormat("\"{0}\"", dependency);
            }
            if (!_changedLinkerDependencies)
            {
                _linkerDependenciesBackup = Linker_AdditionalDependencies;
                _changedLinkerDependencies = true;
            }
            if (string.IsNullOrEmpty(Linker_AdditionalDependencies))
            {
                Linker_AdditionalDependencies = dependency;
            }
            else
            {
                Linker_AdditionalDependencies = Utils.StringFormat("{0} {1}", dependency, Linker_AdditionalDependencies);
            }
        }

        public void RestoreLinkerDependencies()
        {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (_changedLinkerDependencies)
            {
                Linker_AdditionalDependencies = _linkerDependenciesBackup;
                _changedLinkerDependencies = false;
            }
        }

        /// <summary>
        /// Same prepend and dedupe steps as AddCompilerIncludeDirectory, applied to the linker's or
        /// librarian's additional library directories.
        /// </summary>
        public void AddLinkerLibraryDirectory(string directory)
        {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (string.IsNullOrEmpty(directory)) return;
            directory = directory.Trim().Trim(new char[] { '"', ' ' });
            if (string.IsNullOrEmpty(directory)) return;
            if (directory.Contains(" "))
            {
                directory = Utils.StringFormat("\"{0}\"", directory);
            }
            // The original is backed up only on the first change, as with the other settings.
            if (!_changedLinkerLibraryDirectory)
            {
                _linkerLibraryDirectoryBackup = Linker_AdditionalLibraryDirectories;
                _changedLinkerLibraryDirectory = true;
            }
            if (string.IsNullOrEmpty(Linker_AdditionalLibraryDirectories))
            {
                Linker_AdditionalLibraryDirectories = directory;
            }
            else
            {
                string[] paths = Linker_AdditionalLibraryDirectories.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < paths.Length; ++i)
                {
                    paths[i] = paths[i].Trim();
                    if (!paths[i].Contains(" "))
                    {
                        paths[i] = paths[i].Trim(new char[] { '"', ' ' });
                    }
                    if (paths[i].ToUpperInvariant() == directory.ToUpperInvariant()) paths[i] = ""; // remove it if in list already
                }
                string val = Utils.StringFormat("{0};{1}", directory, string.Join(";", paths)).Replace(";;", ";");
                if (val.EndsWith(";")) val = val.Substring(0, val.Length - 1);
                Linker_AdditionalLibraryDirectories = val;
            }
        }

        public void RestoreLinkerLibraryDirectories()
        {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (_changedLinkerLibraryDirectory)
            {
                Linker_AdditionalLibraryDirectories = _linkerLibraryDirectoryBackup;
                _changedLinkerLibraryDirectory = false;
            }
        }

        /// <summary>
        /// The first call saves the original runtime library; later calls overwrite only the
        /// current value, so RestoreRuntimeLibrary always goes back to the original.
        /// </summary>
        public void ChangeRuntimeLibrary(runtimeLibraryOption newRuntime)
        {

            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }

            if (!_changedCompilerRuntimeLibrary)
            {
                _compilerRuntimeLibraryBackup = _vcCompilerTool.RuntimeLibrary;
                _changedCompilerRuntimeLibrary = true;
            }
            _vcCompilerTool.RuntimeLibrary = newRuntime;
        }

        public void RestoreRuntimeLibrary()
        {
            if (_type != ProjType.VC) //Valid only for VC projects
            { //return silently to prevent from exceptions
                return;
            }
            if (_changedCompilerRuntimeLibrary)
            {
                _vcCompilerTool.RuntimeLibrary = _compilerRuntimeLibraryBackup;
                _changedCompilerRuntimeLibrary = false;
            }
        }

        private bool _changedReference = false;
        //Replace the reference whose name matches the given dll with that dll
        //For .NET projects
        public void ReplaceReference(FileInfo dllPath)
        {
            if (_type == ProjType.VC) return;

            VSProject dotNetProject = _project.Object as VSProject;
            References refs = dotNetProject.References;
            // The loop breaks right after Remove, so the collection is not enumerated further once
            // it has been changed.
            foreach (Reference reference in refs)
            {
                //Remove ".dll" from the end of the file name
                string name = dllPath.Name;
                if (reference != null && name.Remove(name.Length - 4) == reference.Name)
                {

                    if (!_changedReference)
                    {
                        //Backup the original reference Path and Name
                        _MPIDLLReferencePathBackup = reference.Path;
                        _MPIDLLReferenceNameBackup = reference.Name;
                    }
                    _changedReference = true;
                    reference.Remove();
                    break;
                }
            }

            //Add New reference
            Reference newRef = refs.Add(dllPath.FullName);
            if (!_changedReference)
            {
                // No reference matched: restoring removes the added one and re-adds nothing
                _MPIDLLReferencePathBackup = null;
                _MPIDLLReferenceNameBackup = newRef.Name;
                _changedReference = true;
            }
        }

        /// <summary>
        /// Does nothing unless ReplaceReference recorded a change. After restoring it clears the
        /// flag, so a second call is a no-op until the next replacement.
        /// </summary>
        public void RestoreReferences()
        {
            if (_changedReference)
            {
                VSProject dotNetProject = _project.Object as VSProject;
                References refs = dotNetProject.References;
                foreach (Reference reference in refs)
                {
                    // Removes the reference by the backed-up name, then re-adds the original path, if any.
                    if (_MPIDLLReferenceNameBackup == reference.Name)
                    {
                        reference.Remove();
                        break;
                    }
                }
                if (_MPIDLLReferencePathBackup != null)
                    refs.Add(_MPIDLLReferencePathBackup);
                _changedReference = false;
            }
        }
        #endregion

        #region Debug Functions
        /// <summary>
        /// Collects the name and value of each active configuration property and each project
        /// property into a local list, then breaks into the debugger so the list can be inspected
        /// there.
        /// </summary>
        internal void DumpPropertyItems()
        {
            List<String> debugList = new List<string>();
            debugList.Add("Count: " + _project.ConfigurationManager.ActiveConfiguration.Properties.Count);
            foreach (EnvDTE.Property p in _project.ConfigurationManager.ActiveConfiguration.Properties)
            {
                debugList.Add(p.Name + ": " + p.Value.ToString());
            }
            foreach (EnvDTE.Property p in _project.Properties)
            {
                // Reads of project properties are wrapped because some of their values can throw
                // when read; such entries are just skipped.
                try { debugList.Add(p.Name + ": " + p.Value.ToString()); }
                catch (Exception) { }
            }
            System.Diagnostics.Debugger.Break();
        }
        #endregion
    }
}
