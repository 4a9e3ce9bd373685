// Stand-in for Visual Studio: the loader and saver of the stand-in's solution file, a plain XML
// file that holds the solution and all its projects (paths relative to the file's folder):
//
// <Solution Configuration="Debug" Platform="Win32" StartupProject="Ring">
//   <Globals><Variable Name="IspNumberProcesses">4</Variable></Globals>   (persisting variables)
//   <Project Name="Ring" Kind="C++" Folder="Ring">                        (Kind: C++, C#, F#)
//     <Globals>...</Globals>
//     <DependsOn>Common</DependsOn>                                        (project names)
//     <Item>ring.sh</Item>                                                 (the first is the program)
//     <Configuration OutDir="$(SolutionDir)Debug/" />                      (optional; Name, Platform)
//     <Compiler AdditionalIncludeDirectories="" RuntimeLibrary="rtMultiThreadedDebugDLL" />
//     <Linker OutputFile="$(OutDir)ring" AdditionalDependencies="" AdditionalLibraryDirectories="" />
//                                                (or <Librarian .../> for a static library)
//     <Platform IncludeDirectories="" />
//     <Debug Command="$(TargetPath)" CommandArguments="" WorkingDirectory="$(ProjectDir)" ... />
//     <CSharp OutputPath="bin/Debug/" OutputFileName="Hello.exe" StartArguments="" />  (C#, F#)
//     <Reference>../lib/MPI.dll</Reference>                                 (C#, F#)
//   </Project>
//   <Folder Name="Tools"> <Project .../> </Folder>                         (a solution folder)
// </Solution>
//
// A project's unique name is "Folder/Name.vcxproj" (.csproj, .fsproj), its FullName that path
// under the solution's folder. Project.Save("") writes the project's element back; closing the
// solution with saving (or Solution.SaveAs) writes the solution's attributes and globals.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;

namespace VisualStudio.Projects
{
    public static class SolutionFile
    {
        private static readonly Dictionary<string, string[]> Kinds = new Dictionary<string, string[]>
        {
            { "C++", new[] { Project.KindVC, ".vcxproj" } },
            { "C#", new[] { Project.KindCSharp, ".csproj" } },
            { "F#", new[] { Project.KindFSharp, ".fsproj" } },
        };

        private static readonly ConditionalWeakTable<Project, Settings> Objects = new ConditionalWeakTable<Project, Settings>();

        /// <summary>The stand-in object behind Project.Object (a VCProjectObject or VSProjectObject).</summary>
        public static Settings ObjectOf(Project project)
        {
            Settings result;
            return Objects.TryGetValue(project, out result) ? result : null;
        }

        /// <summary>Installs the loader, so that DTE2.Solution.Open reads this format.</summary>
        public static void Register() { Solution.Loader = Load; }

        public static void Load(Solution solution, string fileName)
        {
            string path = Path.GetFullPath(fileName);
            XElement root = XElement.Load(path);
            solution.FullName = path;
            solution.SolutionBuild.ActiveConfiguration = new SolutionConfiguration((string)root.Attribute("Configuration") ?? "Debug");
            LoadGlobals(solution.Globals, root);
            Dictionary<Project, XElement> elements = new Dictionary<Project, XElement>();
            foreach (XElement element in root.Elements())
            {
                if (element.Name == "Project")
                    solution.Projects.List.Add(LoadProject(solution, element, root, elements));
                else if (element.Name == "Folder")
                {
                    string name = (string)element.Attribute("Name");
                    Project folder = new Project(name, Project.KindSolutionFolder, name, "") { DTE = solution.DTE };
                    foreach (XElement child in element.Elements("Project"))
                        folder.ProjectItems.Add(new ProjectItem(child.Attribute("Name").Value, LoadProject(solution, child, root, elements)));
                    solution.Projects.List.Add(folder);
                }
            }
            foreach (KeyValuePair<Project, XElement> pair in elements)
                foreach (XElement dependency in pair.Value.Elements("DependsOn"))
                    pair.Key.Dependencies.Add(elements.Keys.First(p => p.Name == dependency.Value));
            string startup = (string)root.Attribute("StartupProject");
            Project startupProject = elements.Keys.FirstOrDefault(p => p.Name == startup);
            solution.SolutionBuild.StartupProjects = startupProject == null ? null : new object[] { startupProject.UniqueName };
            solution.SaveAction = file => SaveSolution(solution, string.IsNullOrEmpty(file) ? solution.FullName : file);
        }

        private static Project LoadProject(Solution solution, XElement element, XElement root, Dictionary<Project, XElement> elements)
        {
            string name = element.Attribute("Name").Value;
            string kind = (string)element.Attribute("Kind");
            string folder = (string)element.Attribute("Folder") ?? name;
            string uniqueName = folder + "/" + name + Kinds[kind][1];
            Project project = new Project(name, Kinds[kind][0], uniqueName,
                Path.Combine(Path.GetDirectoryName(solution.FullName), uniqueName)) { DTE = solution.DTE };
            string projectDirectory = Path.GetDirectoryName(project.FullName) + "/";
            LoadGlobals(project.Globals, element);
            foreach (XElement item in element.Elements("Item"))
                project.ProjectItems.Add(new ProjectItem(item.Value));

            XElement configurationElement = element.Element("Configuration");
            Configuration configuration = new Configuration(
                (string)configurationElement?.Attribute("Name") ?? (string)root.Attribute("Configuration") ?? "Debug",
                (string)configurationElement?.Attribute("Platform") ?? (string)root.Attribute("Platform") ?? "Win32");
            project.ConfigurationManager.ActiveConfiguration = configuration;
            configuration.OutputGroups.Add(new OutputGroup("Built", () => new[] { OutputFile(project) }));

            if (kind == "C++")
            {
                VCConfigurationObject vcConfiguration = new VCConfigurationObject(project, element.Element("Librarian") != null);
                foreach (Settings settings in ToolSettings(vcConfiguration))
                    settings.Load(element);
                Objects.Add(project, new VCProjectObject(project, vcConfiguration));
            }
            else
            {
                XElement dotNet = element.Element("CSharp");
                project.Properties.Set("FullPath", projectDirectory);
                project.Properties.Set("OutputFileName", (string)dotNet?.Attribute("OutputFileName") ?? name + ".exe");
                configuration.Properties.Set("OutputPath", (string)dotNet?.Attribute("OutputPath") ?? "bin/Debug/");
                configuration.Properties.Set("StartArguments", (string)dotNet?.Attribute("StartArguments") ?? "");
                VSProjectObject vsProject = new VSProjectObject();
                foreach (XElement reference in element.Elements("Reference"))
                    vsProject.Add(Path.GetFullPath(Path.Combine(projectDirectory, reference.Value)));
                Objects.Add(project, vsProject);
            }
            project.Object = ObjectOf(project).Com;
            project.BuildAction = () => Build.Run(project);
            // The file name passed to Project.Save is ignored: the project's element is always
            // written into the solution file. Visual Studio's Project.Save, in contrast, writes
            // the project to the given file name.
            project.SaveAction = file => SaveProject(project, solution.FullName);
            elements[project] = element;
            return project;
        }

        /// <summary>The project's build output, a full path.</summary>
        public static string OutputFile(Project project)
        {
            VCProjectObject vcProject = ObjectOf(project) as VCProjectObject;
            if (vcProject != null)
                return vcProject.Configuration.TargetPath;
            return Path.GetFullPath(project.Properties.Item("FullPath").Value.ToString()
                + project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value
                + project.Properties.Item("OutputFileName").Value);
        }

        private static Settings[] ToolSettings(VCConfigurationObject configuration)
        {
            return new[] { configuration, configuration.Compiler, configuration.Linker, configuration.PlatformSettings, configuration.Debug };
        }

        private static void LoadGlobals(Globals globals, XElement owner)
        {
            XElement element = owner.Element("Globals");
            if (element == null)
                return;
            foreach (XElement variable in element.Elements("Variable"))
            {
                globals.set_VariableValue(variable.Attribute("Name").Value, variable.Value);
                globals.set_VariablePersists(variable.Attribute("Name").Value, true);
            }
        }

        private static XElement GlobalsToXml(Globals globals)
        {
            return new XElement("Globals", ((object[])globals.VariableNames).Cast<string>()
                .Where(globals.get_VariablePersists)
                .Select(n => new XElement("Variable", new XAttribute("Name", n), Convert.ToString(globals.get_VariableValue(n)))));
        }

        private static void SaveSolution(Solution solution, string fileName)
        {
            // Because the file is read back from disk, only the startup project and the persisting
            // globals change in it. Projects, folders and the Configuration and Platform
            // attributes stay as they are on disk, whereas Visual Studio's Solution.SaveAs writes
            // the whole solution as it is held in memory.
            XDocument document = XDocument.Load(solution.FullName);
            XElement root = document.Root;
            object[] startup = solution.SolutionBuild.StartupProjects as object[];
            Project startupProject = startup == null || startup.Length == 0 ? null : solution.FindProject((string)startup[0]);
            root.SetAttributeValue("StartupProject", startupProject == null ? null : startupProject.Name);
            root.Elements("Globals").Remove();
            root.AddFirst(GlobalsToXml(solution.Globals));
            document.Save(fileName);
        }

        private static void SaveProject(Project project, string solutionFile)
        {
            XDocument document = XDocument.Load(solutionFile);
            XElement element = document.Root.Descendants("Project").First(e => (string)e.Attribute("Name") == project.Name);
            string projectDirectory = Path.GetDirectoryName(project.FullName) + "/";
            XElement saved = new XElement("Project", element.Attributes(), GlobalsToXml(project.Globals),
                project.Dependencies.Select(d => new XElement("DependsOn", d.Name)),
                project.ProjectItems.List.Select(i => new XElement("Item", i.Name)));
            VCProjectObject vcProject = ObjectOf(project) as VCProjectObject;
            if (vcProject != null)
            {
                foreach (Settings settings in ToolSettings(vcProject.Configuration))
                    saved.Add(settings.ToXml());
            }
            else
            {
                Configuration configuration = project.ConfigurationManager.ActiveConfiguration;
                saved.Add(element.Element("Configuration"), new XElement("CSharp",
                    new XAttribute("OutputPath", configuration.Properties.Item("OutputPath").Value),
                    new XAttribute("OutputFileName", project.Properties.Item("OutputFileName").Value),
                    new XAttribute("StartArguments", configuration.Properties.Item("StartArguments").Value)));
                foreach (ReferenceObject reference in ((VSProjectObject)ObjectOf(project)).List)
                    saved.Add(new XElement("Reference", Uri.UnescapeDataString(new Uri(projectDirectory).MakeRelativeUri(new Uri(reference.Path)).ToString())));
            }
            element.ReplaceWith(saved);
            document.Save(solutionFile);
        }
    }
}
