// Stand-in for Visual Studio: the IDE's project objects behind Project.Object (VCProject,
// VCConfiguration, IVCCollection, the tools, VCDebugSettings, VCPlatform, VSLangProj's VSProject,
// References, Reference). ispPlugin declares these as embedded interop interfaces ([TypeIdentifier]),
// which no other assembly can compile against, and reaches the IDE's COM objects through them by
// member name; so the stand-in's objects are reached the same way: each is handed out as a proxy
// (ComObject) that can be cast to the interfaces it names and calls the object's member of the
// same name. A tool's settings are named values (Settings), read from and written to one element
// of the stand-in's solution file (SolutionFile.cs); a property getter returns "" (or the enum's
// first value) for a setting the file doesn't give.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;

namespace VisualStudio.Projects
{
    /// <summary>The proxy through which ispPlugin reaches a stand-in object, as through IDispatch.</summary>
    public class ComObject : RealProxy, IRemotingTypeInfo
    {
        private const string VC = "Microsoft.VisualStudio.VCProjectEngine.";
        private readonly object _target;
        private readonly string[] _interfaces;

        private ComObject(object target, string[] interfaces) : base(typeof(IEnumerable))
        {
            _target = target;
            _interfaces = interfaces.Select(i => i.StartsWith("VSLangProj.") ? i : VC + i).ToArray();
        }

        /// <summary>A proxy of the target, castable to the given interfaces (VCProjectEngine's unless qualified).</summary>
        public static object Wrap(object target, params string[] interfaces)
        {
            return new ComObject(target, interfaces).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return _interfaces.Contains(fromType.FullName) || fromType.IsInstanceOfType(_target);
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage call = (IMethodCallMessage)message;
            MethodInfo method = (MethodInfo)call.MethodBase;
            try
            {
                MethodInfo own = _target.GetType().GetMethods()
                    .FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == call.ArgCount);
                object result;
                Settings settings = _target as Settings;
                if (own != null)
                    result = own.Invoke(_target, call.Args);
                else if (settings != null && method.Name.StartsWith("get_"))
                    result = settings.Get(method.Name.Substring(4));
                else if (settings != null && method.Name.StartsWith("set_"))
                    result = settings.Set(method.Name.Substring(4), call.Args[0]);
                else
                    throw new MissingMethodException(_target.GetType().Name, method.Name);
                if (method.ReturnType.IsEnum && result is string)
                    result = result.Equals("") ? Activator.CreateInstance(method.ReturnType) : Enum.Parse(method.ReturnType, (string)result);
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }
    }

    /// <summary>Named string values kept as the attributes of one element of the solution file.</summary>
    public class Settings
    {
        public Settings(string elementName, params string[] interfaces)
        {
            ElementName = elementName;
            Com = ComObject.Wrap(this, interfaces);
        }

        /// <summary>The proxy that stands for this object (what Project.Object and the collections hand out).</summary>
        public object Com { get; private set; }
        public string ElementName { get; private set; }
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public string Get(string name)
        {
            string value;
            return Values.TryGetValue(name, out value) ? value : "";
        }

        public object Set(string name, object value)
        {
            Values[name] = value == null ? "" : value.ToString();
            return null;
        }

        public void Load(XElement parent)
        {
            XElement element = parent.Element(ElementName);
            if (element != null)
                foreach (XAttribute attribute in element.Attributes())
                    Values[attribute.Name.LocalName] = attribute.Value;
        }

        public XElement ToXml()
        {
            return new XElement(ElementName, Values.Select(v => new XAttribute(v.Key, v.Value)));
        }
    }

    public class VCCollection : Settings
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public VCCollection() : base("", "IVCCollection") { }

        public void Add(string name, object item) { _items.Add(new KeyValuePair<string, object>(name, item)); }

        /// <summary>By 1-based index or by name; null when there is no such item.</summary>
        public object Item(object Index)
        {
            if (Index is int)
                return _items[(int)Index - 1].Value;
            return _items.Where(i => i.Key == (string)Index).Select(i => i.Value).FirstOrDefault();
        }

        public IEnumerator GetEnumerator() { return _items.Select(i => i.Value).GetEnumerator(); }
    }

    /// <summary>
    /// A C++ configuration (element "Configuration": OutDir, and Name/Platform for the loader) with
    /// its tools. Evaluate expands $(Name) macros: OutDir (default "$(SolutionDir)$(Configuration)/"),
    /// ProjectDir, SolutionDir, ProjectName, Configuration(Name), Platform(Name), TargetPath (the
    /// linker's output file, full path); unknown macros expand to nothing, as in Visual Studio.
    /// </summary>
    public class VCConfigurationObject : Settings
    {
        private readonly Project _project;
        private readonly VCCollection _tools = new VCCollection();

        public VCConfigurationObject(Project project, bool isLibrary) : base("Configuration", "VCConfiguration")
        {
            _project = project;
            Compiler = new Settings("Compiler", "VCCLCompilerTool");
            Linker = isLibrary ? new Settings("Librarian", "VCLibrarianTool") : new Settings("Linker", "VCLinkerTool");
            PlatformSettings = new Settings("Platform", "VCPlatform");
            Debug = new Settings("Debug", "VCDebugSettings");
            _tools.Add("VCCLCompilerTool", Compiler.Com);
            _tools.Add(isLibrary ? "VCLibrarianTool" : "VCLinkerTool", Linker.Com);
        }

        public Settings Compiler { get; private set; }
        public Settings Linker { get; private set; }
        public Settings PlatformSettings { get; private set; }
        public Settings Debug { get; private set; }

        public string get_Name()
        {
            Configuration configuration = _project.ConfigurationManager.ActiveConfiguration;
            return configuration.ConfigurationName + "|" + configuration.PlatformName;
        }

        public object get_Platform() { return PlatformSettings.Com; }

        public object get_DebugSettings() { return Debug.Com; }

        public object get_Tools() { return _tools.Com; }

        public string ProjectDir { get { return Path.GetDirectoryName(_project.FullName) + "/"; } }

        /// <summary>The linker's (librarian's) output file, evaluated, as a full path.</summary>
        public string TargetPath { get { return Path.GetFullPath(Path.Combine(ProjectDir, Evaluate(Linker.Get("OutputFile")))); } }

        public string Evaluate(string In)
        {
            string result = In ?? "";
            for (int depth = 0; depth < 10 && result.Contains("$("); depth++)
                result = Regex.Replace(result, @"\$\((\w+)\)", m => Macro(m.Groups[1].Value));
            return result;
        }

        private string Macro(string name)
        {
            Configuration configuration = _project.ConfigurationManager.ActiveConfiguration;
            switch (name)
            {
                case "OutDir": return Values.ContainsKey("OutDir") ? Values["OutDir"] : "$(SolutionDir)$(Configuration)/";
                case "ProjectDir": return ProjectDir;
                case "SolutionDir": return Path.GetDirectoryName(_project.DTE.Solution.FullName) + "/";
                case "ProjectName": return _project.Name;
                case "Configuration": case "ConfigurationName": return configuration.ConfigurationName;
                case "Platform": case "PlatformName": return configuration.PlatformName;
                case "TargetPath": return TargetPath;
                default: return "";
            }
        }
    }

    public partial class VCProjectObject : Settings
    {
        private readonly Project _project;
        private readonly VCCollection _configurations = new VCCollection();

        public VCProjectObject(Project project, VCConfigurationObject configuration) : base("", "VCProject", "VCProjectItem")
        {
            _project = project;
            Configuration = configuration;
            _configurations.Add(configuration.get_Name(), configuration.Com);
        }

        public VCConfigurationObject Configuration { get; private set; }

        public object get_Configurations() { return _configurations.Com; }

        /// <summary>Adds the file (full path or relative to the project's folder) as a project item, which it returns.</summary>
        public object AddFile(string bstrPath)
        {
            return _project.ProjectItems.Add(new ProjectItem(bstrPath));
        }

        public void RemoveFile(object File)
        {
            _project.ProjectItems.Remove((ProjectItem)File);
        }
    }

    public class ReferenceObject : Settings
    {
        private readonly VSProjectObject _owner;

        public ReferenceObject(VSProjectObject owner, string path) : base("", "VSLangProj.Reference")
        {
            _owner = owner;
            Path = path;
        }

        public string Path { get; private set; }

        public string get_Name() { return System.IO.Path.GetFileNameWithoutExtension(Path); }

        public void Remove() { _owner.List.Remove(this); }
    }

    /// <summary>A .NET project's object: its references, each a full path to an assembly.</summary>
    public class VSProjectObject : Settings
    {
        private readonly object _references;

        public VSProjectObject() : base("", "VSLangProj.VSProject")
        {
            _references = ComObject.Wrap(this, "VSLangProj.References");
        }

        public List<ReferenceObject> List { get; } = new List<ReferenceObject>();

        public object get_References() { return _references; }

        public object Add(string bstrPath)
        {
            ReferenceObject reference = new ReferenceObject(this, bstrPath);
            List.Add(reference);
            return reference.Com;
        }

        public IEnumerator GetEnumerator() { return List.Select(r => r.Com).ToList().GetEnumerator(); }
    }
}
