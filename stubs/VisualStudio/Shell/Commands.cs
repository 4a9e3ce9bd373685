// Stand-in for Visual Studio (host): Microsoft.VisualStudio.Shell's OleMenuCommand,
// OleMenuCmdEventArgs and OleMenuCommandService (the IDE's System.ComponentModel.Design
// IMenuCommandService), with the real SDK's member names. The host invokes commands through
// Ide.Invoke, which passes combo values in and out through a real VARIANT buffer.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;

namespace Microsoft.VisualStudio.Shell
{
    public partial class OleMenuCmdEventArgs : EventArgs
    {
        public OleMenuCmdEventArgs(object inParam, IntPtr outParam)
        {
            InValue = inParam;
            OutValue = outParam;
        }

        public object InValue { get; private set; }
        public IntPtr OutValue { get; private set; }
    }

    public partial class OleMenuCommand : MenuCommand
    {
        private readonly EventHandler _invokeHandler;
        private string _text;

        public OleMenuCommand(EventHandler invokeHandler, CommandID id)
            : base(invokeHandler, id)
        {
            _invokeHandler = invokeHandler;
        }

        public OleMenuCommand(EventHandler invokeHandler, CommandID id, string Text)
            : this(invokeHandler, id)
        {
            _text = Text;
        }

        public OleMenuCommand(EventHandler invokeHandler, EventHandler changeHandler, CommandID id)
            : this(invokeHandler, id)
        {
            if (changeHandler != null)
                CommandChanged += changeHandler;
        }

        /// <summary>The command's text.</summary>
        public virtual string Text
        {
            get { return _text; }
            set { if (_text != value) { _text = value; OnCommandChanged(EventArgs.Empty); } }
        }

        public override void Invoke(object inArg) { Invoke(inArg, IntPtr.Zero); }

        public virtual void Invoke(object inArg, IntPtr outArg)
        {
            _invokeHandler?.Invoke(this, new OleMenuCmdEventArgs(inArg, outArg));
        }
    }

    public partial class OleMenuCommandService : IMenuCommandService
    {
        private readonly List<MenuCommand> _commands = new List<MenuCommand>();
        private readonly DesignerVerbCollection _verbs = new DesignerVerbCollection();

        public OleMenuCommandService(IServiceProvider serviceProvider) { }

        public DesignerVerbCollection Verbs { get { return _verbs; } }

        public void AddCommand(MenuCommand command)
        {
            if (FindCommand(command.CommandID) != null)
                throw new ArgumentException("A command with this id is already registered: " + command.CommandID);
            lock (_commands)
                _commands.Add(command);
        }

        public void RemoveCommand(MenuCommand command)
        {
            lock (_commands)
                _commands.Remove(command);
        }

        public MenuCommand FindCommand(CommandID commandID)
        {
            lock (_commands)
                return _commands.FirstOrDefault(c => c.CommandID.Equals(commandID));
        }

        public bool GlobalInvoke(CommandID commandID)
        {
            return GlobalInvoke(commandID, null);
        }

        public bool GlobalInvoke(CommandID commandID, object arg)
        {
            MenuCommand command = FindCommand(commandID);
            if (command == null || !command.Enabled)
                return false;
            command.Invoke(arg);
            return true;
        }

        public void AddVerb(DesignerVerb verb) { _verbs.Add(verb); }

        public void RemoveVerb(DesignerVerb verb) { _verbs.Remove(verb); }

        /// <summary>
        /// The body is empty, so this stub shows no menu, whereas the shell's OleMenuCommandService
        /// opens the context menu at the given point.
        /// </summary>
        public void ShowContextMenu(CommandID menuID, int x, int y) { }

        // host's side
        /// <summary>The registered commands, in the order they were added.</summary>
        public IList<MenuCommand> Commands
        {
            get { lock (_commands) return _commands.ToList(); }
        }
    }
}
