using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Mivifen.Isp
{
    /// <summary>
    /// One MPI call of one rank in one interleaving, as the verifier writes it in its log
    /// (the line format is described at <see cref="IspLogParser"/>). The debugger receives
    /// the same line from each rank, so this one parse serves both.
    /// </summary>
    public class Envelope
    {
        /// <summary>
        /// The ten fields of a call line; the file is the rest of the line and may hold spaces.
        /// </summary>
        private static readonly Regex CallLine = new Regex(
            @"^\s*(-?\d+)\s+(-?\d+)\s+(-?\d+)\s+(-?\d+)\s+(\S+)\s+(\S+)\s+(-?\d+)\s+(-?\d+)\s+(-?\d+)\s+(.*\S)\s*$");

        /// <summary>
        /// The interleaving this call belongs to, from 1.
        /// </summary>
        public int Interleaving { get; set; }

        /// <summary>
        /// The rank that made the call.
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// Index of the call in its rank's program order, from 0.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Order in which the verifier issued the call in this interleaving, from 0; -1 when it was never issued.
        /// </summary>
        public int IssueIndex { get; set; }

        /// <summary>
        /// Name of the MPI function, e.g. MPI_Send.
        /// </summary>
        public string FunctionName { get; set; }

        /// <summary>
        /// The peer as the program gave it: a rank, "*" (any source) or "-" (none).
        /// </summary>
        public string Peer { get; set; }

        /// <summary>
        /// Rank of the matching call, -1 when there is none.
        /// </summary>
        public int MatchRank { get; set; }

        /// <summary>
        /// Program order index of the matching call, -1 when there is none.
        /// </summary>
        public int MatchIndex { get; set; }

        /// <summary>
        /// Source line of the call.
        /// </summary>
        public int Line { get; set; }

        /// <summary>
        /// Source file of the call.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Reads one call line of the log.
        /// </summary>
        /// <param name="line">The line, in the form <c>I R X S CALL PEER MR MX LINE FILE</c>.</param>
        /// <returns>The call.</returns>
        /// <exception cref="FormatException">The line is not a call line.</exception>
        public static Envelope Parse(string line)
        {
            Match match = CallLine.Match(line ?? "");
            if (!match.Success)
                throw new FormatException(Utils.StringFormat(Resources.IspParser_InvalidParse, line));
            return new Envelope
            {
                Interleaving = Number(match, 1),
                Rank = Number(match, 2),
                Index = Number(match, 3),
                IssueIndex = Number(match, 4),
                FunctionName = match.Groups[5].Value,
                Peer = match.Groups[6].Value,
                MatchRank = Number(match, 7),
                MatchIndex = Number(match, 8),
                Line = Number(match, 9),
                FilePath = match.Groups[10].Value
            };
        }

        /// <summary>
        /// Reads the number in one group of a matched call line.
        /// </summary>
        private static int Number(Match match, int group)
        {
            return int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text of the call's node, e.g. <c>MPI_Send to 1 (ring.c:12)</c>.
        /// </summary>
        public override string ToString()
        {
            string fileName = FilePath.Substring(FilePath.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            string peer = "";
            if (Peer != "-")
            {
                if (FunctionName.Contains("Send"))
                    peer = " to " + Peer;
                else if (FunctionName.Contains("Recv"))
                    peer = " from " + Peer;
                else
                    peer = " root " + Peer;
            }
            return Utils.StringFormat("{0}{1} ({2}:{3})", FunctionName, peer, fileName, Line);
        }
    }
}
