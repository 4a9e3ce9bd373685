using System;

namespace Mivifen.Isp
{
    /// <summary>
    /// Carries the call double-clicked in the debugger tool window.
    /// </summary>
    public class TransitionClickedEventArgs : EventArgs
    {
        public TransitionClickedEventArgs(Envelope transition)
        {
            Transition = transition;
        }

        public Envelope Transition { get; private set; }
    }
}
