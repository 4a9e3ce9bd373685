using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace Mivifen.Isp
{
    /// <summary>
    /// The tool window that shows the interleaving being debugged; the IDE creates it through
    /// IspPackage's FindToolWindow and hosts the Windows Forms control given by Window.
    /// </summary>
    [Guid("5f3e9d5a-8c41-4d2b-9a57-1c6e2b7d4f10")]
    public class DebuggerToolWindow : ToolWindowPane
    {
        private DebuggerToolWindowControl _control;

        public DebuggerToolWindow()
            : base(null)
        {
            Caption = Resources.ToolWindowTitle;
            _control = new DebuggerToolWindowControl();
        }

        public DebuggerToolWindowControl Control
        {
            get { return _control; }
        }

        public override IWin32Window Window
        {
            get { return _control; }
        }
    }
}
