using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Isp.Tests")]

namespace Mivifen.Isp
{
    /// <summary>
    /// Message boxes and invariant-culture formatting and parsing used throughout the package.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The host's side: when set, messages go to it instead of a message box (a test host or
        /// a host without a desktop records them this way).
        /// </summary>
        public static Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> ShowMessage;

        public static DialogResult MessageBox(Exception ex, string text)
        {
            return MessageBox(ex, text, null, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult MessageBox(Exception ex, string text, MessageBoxIcon icon)
        {
            return MessageBox(ex, text, null, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// Shows the text; the exception, when given, goes to the trace output. Callable from any
        /// thread: the box runs its own message loop.
        /// </summary>
        public static DialogResult MessageBox(Exception ex, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (ex != null)
                Trace.WriteLine(ex);
            if (ShowMessage != null)
                return ShowMessage(text, caption ?? "ISP", buttons, icon);
            return System.Windows.Forms.MessageBox.Show(text, caption ?? "ISP", buttons, icon);
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static bool TryParseInt(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
