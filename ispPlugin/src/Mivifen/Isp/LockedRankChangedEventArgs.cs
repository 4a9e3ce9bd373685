using System;

namespace Mivifen.Isp
{
    /// <summary>
    /// Carries the rank locked in the debugger tool window; -1 when no rank is locked.
    /// </summary>
    public class LockedRankChangedEventArgs : EventArgs
    {
        public LockedRankChangedEventArgs(int rank)
        {
            Rank = rank;
        }

        public int Rank { get; private set; }
    }
}
