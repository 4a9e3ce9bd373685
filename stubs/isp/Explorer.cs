// Stands in for the ISP verifier's exploration: sends are buffered (FIFO per sender and
// receiver), a receive completes when a message from its source is waiting, collectives complete
// when every rank is at the same one, and each waiting match of a receive from any source ("*")
// is explored as its own interleaving, depth first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Isp
{
    /// <summary>
    /// One MPI call as a rank reported it.
    /// </summary>
    public class Call
    {
        public int Rank;
        public int Index;
        public string Name;
        public string Peer;
        public string Line;
        public string File;
    }

    /// <summary>
    /// One call in one interleaving, with its issue order (-1 never issued) and match (-1 -1 none).
    /// </summary>
    public class CallRecord
    {
        public Call Call;
        public int Issue;
        public int MatchRank;
        public int MatchIndex;
        public string LogLine;
    }

    public class Interleaving
    {
        public int Number;
        public bool Deadlock;
        /// <summary>
        /// Grouped by rank, in program order.
        /// </summary>
        public List<CallRecord> Calls = new List<CallRecord>();
    }

    public class Explorer
    {
        private class State
        {
            public int[] Position;
            public List<Call>[,] Queues;
            public int[][] Issue;
            public int[][] MatchRank;
            public int[][] MatchIndex;
            public int Issued;

            public State Clone()
            {
                State clone = (State)MemberwiseClone();
                clone.Position = (int[])Position.Clone();
                clone.Queues = new List<Call>[Queues.GetLength(0), Queues.GetLength(1)];
                for (int sender = 0; sender < Queues.GetLength(0); sender++)
                    for (int receiver = 0; receiver < Queues.GetLength(1); receiver++)
                        clone.Queues[sender, receiver] = new List<Call>(Queues[sender, receiver]);
                clone.Issue = Issue.Select(a => (int[])a.Clone()).ToArray();
                clone.MatchRank = MatchRank.Select(a => (int[])a.Clone()).ToArray();
                clone.MatchIndex = MatchIndex.Select(a => (int[])a.Clone()).ToArray();
                return clone;
            }
        }

        private readonly List<List<Call>> _traces;
        private readonly int _expSome;
        private readonly string _expMode;
        private readonly Action<int> _progress;
        private readonly Random _random = new Random();
        private readonly List<Interleaving> _interleavings = new List<Interleaving>();
        private int _started;

        /// <param name="expSome">Most interleavings to explore, 0 for all.</param>
        /// <param name="expMode">"all", "left_most" (first match only) or "random" (matches in random order).</param>
        /// <param name="progress">Called with k when interleaving k starts.</param>
        public Explorer(List<List<Call>> traces, int expSome, string expMode, Action<int> progress)
        {
            _traces = traces;
            _expSome = expSome;
            _expMode = expMode;
            _progress = progress;
        }

        private int Ranks
        {
            get { return _traces.Count; }
        }

        public List<Interleaving> Explore()
        {
            State state = new State
            {
                Position = new int[Ranks],
                Queues = new List<Call>[Ranks, Ranks],
                Issue = _traces.Select(t => Enumerable.Repeat(-1, t.Count).ToArray()).ToArray(),
                MatchRank = _traces.Select(t => Enumerable.Repeat(-1, t.Count).ToArray()).ToArray(),
                MatchIndex = _traces.Select(t => Enumerable.Repeat(-1, t.Count).ToArray()).ToArray(),
            };
            for (int sender = 0; sender < Ranks; sender++)
                for (int receiver = 0; receiver < Ranks; receiver++)
                    state.Queues[sender, receiver] = new List<Call>();
            _started = 1;
            _progress(1);
            Run(state);
            return _interleavings;
        }

        /// <summary>
        /// Goes on while some rank can, then branches on the first "*" receive that has messages
        /// waiting; with nothing left to do the interleaving ends (a deadlock if a rank is not done).
        /// </summary>
        private void Run(State state)
        {
            while (Step(state))
            {
            }
            for (int rank = 0; rank < Ranks; rank++)
            {
                Call call = Current(state, rank);
                if (call == null || call.Name != "MPI_Recv" || call.Peer != "*")
                    continue;
                List<int> senders = Enumerable.Range(0, Ranks).Where(sender => state.Queues[sender, rank].Count > 0).ToList();
                if (senders.Count == 0)
                    continue;
                if (_expMode == "left_most")
                    senders.RemoveRange(1, senders.Count - 1);
                else if (_expMode == "random")
                    senders = senders.OrderBy(sender => _random.Next()).ToList();
                for (int i = 0; i < senders.Count; i++)
                {
                    if (i > 0)
                    {
                        if (_expSome > 0 && _started >= _expSome)
                            return;
                        _progress(++_started);
                    }
                    State branch = i == senders.Count - 1 ? state : state.Clone();
                    Receive(branch, rank, senders[i]);
                    Run(branch);
                }
                return;
            }
            _interleavings.Add(Record(state));
        }

        /// <summary>
        /// Lets each rank make the one move it can without a choice; false when none could.
        /// </summary>
        private bool Step(State state)
        {
            bool progressed = false;
            for (int rank = 0; rank < Ranks; rank++)
            {
                Call call = Current(state, rank);
                if (call == null)
                    continue;
                if (call.Name == "MPI_Send")
                {
                    state.Queues[rank, PeerRank(call)].Add(call);
                    Issue(state, call);
                    state.Position[rank]++;
                    progressed = true;
                }
                else if (call.Name == "MPI_Recv")
                {
                    if (call.Peer != "*" && state.Queues[PeerRank(call), rank].Count > 0)
                    {
                        Receive(state, rank, PeerRank(call));
                        progressed = true;
                    }
                }
                else
                {
                    Call[] collective = Enumerable.Range(0, Ranks).Select(other => Current(state, other)).ToArray();
                    if (collective.Any(other => other == null || other.Name != call.Name))
                        continue;
                    for (int other = 0; other < Ranks; other++)
                    {
                        Issue(state, collective[other]);
                        Match(state, collective[other], collective[(other + 1) % Ranks]);
                        state.Position[other]++;
                    }
                    progressed = true;
                }
            }
            return progressed;
        }

        private void Receive(State state, int rank, int sender)
        {
            Call send = state.Queues[sender, rank][0];
            state.Queues[sender, rank].RemoveAt(0);
            Call receive = Current(state, rank);
            Issue(state, receive);
            Match(state, send, receive);
            Match(state, receive, send);
            state.Position[rank]++;
        }

        private Call Current(State state, int rank)
        {
            return state.Position[rank] < _traces[rank].Count ? _traces[rank][state.Position[rank]] : null;
        }

        private static void Issue(State state, Call call)
        {
            state.Issue[call.Rank][call.Index] = state.Issued++;
        }

        private static void Match(State state, Call call, Call match)
        {
            state.MatchRank[call.Rank][call.Index] = match.Rank;
            state.MatchIndex[call.Rank][call.Index] = match.Index;
        }

        private int PeerRank(Call call)
        {
            int peer;
            if (!int.TryParse(call.Peer, out peer) || peer < 0 || peer >= Ranks)
                throw new InvalidDataException(string.Format("rank {0}: bad peer '{1}' of {2} at {3}:{4}", call.Rank, call.Peer, call.Name, call.File, call.Line));
            return peer;
        }

        private Interleaving Record(State state)
        {
            Interleaving interleaving = new Interleaving { Number = _interleavings.Count + 1 };
            for (int rank = 0; rank < Ranks; rank++)
            {
                interleaving.Deadlock |= Current(state, rank) != null;
                foreach (Call call in _traces[rank])
                {
                    CallRecord record = new CallRecord
                    {
                        Call = call,
                        Issue = state.Issue[rank][call.Index],
                        MatchRank = state.MatchRank[rank][call.Index],
                        MatchIndex = state.MatchIndex[rank][call.Index],
                    };
                    record.LogLine = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9}", interleaving.Number, rank, call.Index, record.Issue,
                        call.Name, call.Peer, record.MatchRank, record.MatchIndex, call.Line, call.File);
                    interleaving.Calls.Add(record);
                }
            }
            return interleaving;
        }
    }
}
