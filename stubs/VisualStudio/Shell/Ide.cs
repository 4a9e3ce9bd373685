// Stand-in for Visual Studio: the HOST'S SIDE, which exists only in the stand-in. It creates the
// IDE (the DTE and its services), sites packages, invokes their commands (combo values in and out
// through a real VARIANT buffer, as the IDE's command routing passes them), and tells the host's
// window about tool windows. Opening and closing a solution go through the real API
// (DTE2.Solution.Open / Close) once a solution loader is installed (VisualStudio.Projects'
// SolutionFile.Register()).
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell.StandIn
{
    public partial class Ide : IServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        private readonly List<Package> _packages = new List<Package>();

        /// <summary>The IDE that Package.GetGlobalService answers for (the last one created).</summary>
        public static Ide Current { get; private set; }

        /// <summary>Folder of the option pages' saved values; tests may point it elsewhere.</summary>
        public static string SettingsFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VisualStudioStandIn");

        public Ide()
        {
            Dte = new DTE2();
            CommandService = new OleMenuCommandService(this);
            SolutionService solutionService = new SolutionService(Dte);
            AddService(typeof(SDTE), Dte);
            AddService(typeof(DTE2), Dte);
            AddService(typeof(IMenuCommandService), CommandService);
            AddService(typeof(OleMenuCommandService), CommandService);
            AddService(typeof(SVsSolution), solutionService);
            AddService(typeof(SVsSolutionBuildManager), solutionService);
            Current = this;
        }

        public DTE2 Dte { get; private set; }
        public OleMenuCommandService CommandService { get; private set; }
        public IList<Package> Packages { get { return _packages; } }

        public void AddService(Type serviceType, object service)
        {
            lock (_services)
                _services[serviceType] = service;
        }

        public object GetService(Type serviceType)
        {
            object service;
            lock (_services)
                return _services.TryGetValue(serviceType, out service) ? service : null;
        }

        /// <summary>Sites the package (it calls its Initialize) and returns it.</summary>
        public T SitePackage<T>(T package) where T : Package
        {
            _packages.Add(package);
            package.SetSite(this);
            return package;
        }

        public MenuCommand FindCommand(uint id)
        {
            return CommandService.Commands.FirstOrDefault(c => c.CommandID.ID == (int)id);
        }

        /// <summary>
        /// Invokes a command by id, as the IDE does: inValue goes in as the command's in-value; when
        /// wantOutValue is set, a VARIANT buffer goes as its out-value and what the command wrote
        /// there is returned (null otherwise). Returns null as well for a missing or disabled command.
        /// </summary>
        public object Invoke(uint id, object inValue = null, bool wantOutValue = false)
        {
            MenuCommand command = FindCommand(id);
            if (command == null || !command.Enabled)
                return null;
            OleMenuCommand oleCommand = command as OleMenuCommand;
            if (oleCommand == null)
            {
                command.Invoke(inValue);
                return null;
            }
            if (!wantOutValue)
            {
                oleCommand.Invoke(inValue, IntPtr.Zero);
                return null;
            }
            IntPtr variant = Marshal.AllocCoTaskMem(64);
            try
            {
                for (int i = 0; i < 64; i += 8)
                    Marshal.WriteInt64(variant, i, 0);
                oleCommand.Invoke(inValue, variant);
                return Marshal.GetObjectForNativeVariant(variant);
            }
            finally
            {
                Marshal.FreeCoTaskMem(variant);
            }
        }

        /// <summary>Raised when a package creates a tool window (FindToolWindow with create).</summary>
        public event EventHandler<ToolWindowEventArgs> ToolWindowCreated;

        /// <summary>Raised when a tool window's frame is shown.</summary>
        public event EventHandler<ToolWindowEventArgs> ToolWindowShown;

        internal void RaiseToolWindowCreated(ToolWindowPane pane) { ToolWindowCreated?.Invoke(this, new ToolWindowEventArgs(pane)); }

        internal void RaiseToolWindowShown(ToolWindowPane pane) { ToolWindowShown?.Invoke(this, new ToolWindowEventArgs(pane)); }
    }

    public partial class ToolWindowEventArgs : EventArgs
    {
        public ToolWindowEventArgs(ToolWindowPane pane) { Pane = pane; }

        public ToolWindowPane Pane { get; private set; }
    }
}
