using System;
using System.Collections.Generic;
using System.IO;

namespace Mivifen.Isp
{
    /// <summary>
    /// Reads the log file that the verifier (isp) writes. The log format:
    /// <code>
    /// N                                   first line: number of processes
    /// I R X S CALL PEER MR MX LINE FILE   one line per call of each rank in each interleaving:
    ///                                     I interleaving (from 1), R rank, X index in the rank's program
    ///                                     order (from 0), S issue order in that interleaving (from 0;
    ///                                     -1 never issued), CALL name, PEER as in the trace (rank, * or -),
    ///                                     MR MX the matching call's rank and index (-1 -1 when none;
    ///                                     for a collective, the same call of the next rank, cyclic),
    ///                                     LINE source line, FILE source file (rest of the line, may
    ///                                     contain spaces)
    /// DEADLOCK I                          interleaving I deadlocked
    /// </code>
    /// Lines of interleaving 1 come first (grouped by rank, in program order), then interleaving 2, ...
    /// Fields are separated by white space; blank lines are skipped.
    /// </summary>
    public class IspLogParser
    {
        /// <summary>
        /// Number of processes the verifier ran.
        /// </summary>
        public int NumberProcesses { get; private set; }

        /// <summary>
        /// The interleavings in the order of the log, each a list of its calls in the order of the log.
        /// </summary>
        public List<List<Envelope>> Interleavings { get; private set; }

        /// <summary>
        /// Numbers (from 1) of the interleavings that deadlocked.
        /// </summary>
        public List<int> DeadlockedInterleavings { get; private set; }

        /// <summary>
        /// Reads the given log file.
        /// </summary>
        /// <param name="logFile">Path of the verifier's log.</param>
        /// <exception cref="FileNotFoundException">The log file is not there.</exception>
        /// <exception cref="FormatException">The first line is not the number of processes, or a line can't be read.</exception>
        /// <exception cref="NoMpiCallException">The log holds no call.</exception>
        public IspLogParser(string logFile)
        {
            if (!File.Exists(logFile))
                throw new FileNotFoundException(Utils.StringFormat(Resources.SourceAnalyzer_FileNotFound, logFile), logFile);
            string[] lines = File.ReadAllLines(logFile);

            int numberProcesses;
            if (lines.Length == 0 || !Utils.TryParseInt(lines[0].Trim(), out numberProcesses))
                throw new FormatException(Utils.StringFormat(Resources.IspParser_CouldNotFindProcessCount, logFile));
            NumberProcesses = numberProcesses;

            Interleavings = new List<List<Envelope>>();
            DeadlockedInterleavings = new List<int>();
            List<Envelope> current = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("DEADLOCK", StringComparison.Ordinal))
                {
                    int deadlocked;
                    if (!Utils.TryParseInt(line.Substring("DEADLOCK".Length).Trim(), out deadlocked))
                        throw new FormatException(Utils.StringFormat(Resources.IspParser_InvalidParse, line));
                    DeadlockedInterleavings.Add(deadlocked);
                    continue;
                }
                Envelope envelope = Envelope.Parse(line);
                if (current == null || current[0].Interleaving != envelope.Interleaving)
                {
                    current = new List<Envelope>();
                    Interleavings.Add(current);
                }
                current.Add(envelope);
            }
            if (Interleavings.Count == 0)
                throw new NoMpiCallException(Utils.StringFormat(Resources.SourceAnalyzer_CouldNotFindMpiCall, logFile));
        }
    }
}
