using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;

namespace Mivifen.Isp
{
    // Mini blocking TCP server used to communicate with attached debuggee instances
    public class DebuggerServer
    {
        private int _count;
        private string[] _nextEnvelopes;
        private bool[] _nextEnvelopesFilled;
        TcpListener _listener;
        TcpClient[] _clients;
        StreamReader[] _streamReaders;
        StreamWriter[] _streamWriters;
        Dictionary<int, int> _rankToId;  // map MPI ranks to debuggee ids
        Dictionary<int, int> _idToPid;   // map debuggee ids to process ids
        Dictionary<int, int> _rankToPid;

        // create a new server listening on a given port for count clients
        public DebuggerServer(int port, int count)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start(count);
            _count = count;
            _clients = null;
            _streamReaders = null;
            _streamWriters = null;
            _rankToId = null;
            _idToPid = null;
        }

        // wait until all clients register with the listener. Returns false if the listener is closed
        public bool WaitForClients()
        {
            if (_listener == null) return false;

            _clients = new TcpClient[_count];
            _streamReaders = new StreamReader[_count];
            _streamWriters = new StreamWriter[_count];
            _nextEnvelopes = new string[_count];
            _nextEnvelopesFilled = new bool[_count];
            _rankToId = new Dictionary<int, int>();
            _idToPid = new Dictionary<int, int>();
            _rankToPid = new Dictionary<int, int>();
            for (int i = 0; i < _count; i++)
            {
                _clients[i] = _listener.AcceptTcpClient();
                _streamReaders[i] = new StreamReader(_clients[i].GetStream());
                _streamWriters[i] = new StreamWriter(_clients[i].GetStream());
                _streamWriters[i].AutoFlush = true;
                _streamWriters[i].NewLine = "\n";
                _nextEnvelopes[i] = null;
                _nextEnvelopesFilled[i] = false;
                int rank = int.Parse(_streamReaders[i].ReadLine());
                int pid = int.Parse(_streamReaders[i].ReadLine());
                _rankToId.Add(rank, i);
                _idToPid.Add(i, pid);
                _rankToPid.Add(rank, pid);
            }
            _listener.Stop();
            _listener = null;
            return true;
        }

        // closes all active connections
        public void CloseConnections()
        {
            if (_clients == null) return;

            for (int i = 0; i < _clients.Length; i++)
            {
                _clients[i].Close();
            }
            _clients = null;
            _rankToId = null;
            _idToPid = null;
        }

        // reads a copy of the next control envelope for a rank
        public string PeekNextEnvelope(int rank)
        {
            int i = _rankToId[rank];
            if (!_nextEnvelopesFilled[i])
            {
                _nextEnvelopes[i] = ReadString(rank);
                _nextEnvelopesFilled[i] = true;
            }
            return _nextEnvelopes[i];
        }

        // lets the process execute the step and pause on the next step envelope or breakpoint
        public void Step(int rank, bool breakProcess)
        {
            int i = _rankToId[rank];
            if (!_nextEnvelopesFilled[i]) ReadString(rank);
            WriteString(rank, breakProcess ? "1" : "0");
            _nextEnvelopesFilled[i] = false;
        }

        // maps an mpi rank to the corresponding debuggee process id
        public int RankToPid(int rank)
        {
            return _idToPid[_rankToId[rank]];
        }

        public Dictionary<int, int> GetRankToPidMapping()
        {
            return _rankToPid;
        }

        private string ReadString(int rank)
        {
            try
            {
                int i = _rankToId[rank];
                return _streamReaders[i].EndOfStream ? null : _streamReaders[i].ReadLine();
            }
            catch
            {
                return null;
            }
        }

        public void WriteString(int rank, string str)
        {
            try
            {
                int i = _rankToId[rank];
                _streamWriters[i].WriteLine(str);
            }
            catch
            {
            }
        }
    }
}
