/*
 * Tests the log parser (IspLogParser) and the stepper (IspStepper). Most tests use the two-rank
 * log text below; one uses the log that isp.exe writes for the AnySource example. Each log line
 * holds these fields: interleaving, rank, index, issue order, function, peer, matched rank,
 * matched index, source line and file. A call that was never issued has -1 for its issue order and
 * its match. Each test writes its log into its own temp file, and Dispose deletes that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mivifen.Isp;
using Xunit;

namespace Isp.Tests
{
    /// <summary>
    /// The source analyzer: the log parser and the stepping rules of IspStepperGui.
    /// </summary>
    public class AnalyzerTests : IDisposable
    {
        /// <summary>
        /// Two ranks; interleaving 1 completes, interleaving 2 deadlocks with calls never issued.
        /// </summary>
        private const string Log = @"2
1 0 0 0 MPI_Init - 1 0 7 /src/ring.c
1 0 1 2 MPI_Send 1 1 1 12 /src/ring.c
1 0 2 3 MPI_Recv * 1 2 13 /src/ring.c
1 1 0 1 MPI_Init - 0 0 7 /src/ring.c
1 1 1 4 MPI_Recv 0 0 1 17 /src/ring.c
1 1 2 5 MPI_Send 0 0 2 18 /src/ring.c
2 0 0 0 MPI_Init - 1 0 7 /src/ring.c
2 0 1 -1 MPI_Recv * -1 -1 13 /src/ring.c
2 1 0 1 MPI_Init - 0 0 7 /src/ring.c
2 1 1 -1 MPI_Recv 0 -1 -1 17 /src/my ring.c
DEADLOCK 2
";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temp file.
        /// GetTempFileName creates that file empty.
        /// </summary>
        private readonly string _logFile = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_logFile);
        }

        /// <summary>
        /// The parser reads the file in its constructor, so a bad log makes the constructor throw.
        /// </summary>
        private IspLogParser ParseLog(string text)
        {
            File.WriteAllText(_logFile, text);
            return new IspLogParser(_logFile);
        }

        [Fact]
        public void ParserReadsTheLogTheVerifierWroteOnTheAnySourceProgram()
        {
            string folder = Path.Combine(ExampleSolution.Root, "examples/Solution/AnySource");
            // Runs the verifier from the tests' output folder on 3 processes, inside the example
            // folder, so that anysource.sh is found.
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "isp.exe"),
                "--np 3 --log \"" + _logFile + "\" sh anysource.sh") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (System.Diagnostics.Process isp = System.Diagnostics.Process.Start(start))
            {
                // Stdout is read to the end before WaitForExit, so the child can't block on a full
                // pipe.
                isp.StandardOutput.ReadToEnd();
                isp.WaitForExit();
                Assert.Equal(1, isp.ExitCode);
            }

            IspLogParser log = new IspLogParser(_logFile);

            Assert.Equal(3, log.NumberProcesses);
            Assert.Equal(new[] { 10, 10 }, log.Interleavings.Select(i => i.Count));
            // DeadlockedInterleavings is zero-based. Index 1 is the interleaving whose calls carry
            // the number 2 (checked on the next line).
            Assert.Equal(new[] { 1 }, log.DeadlockedInterleavings);
            Assert.All(log.Interleavings[1], call => Assert.Equal(2, call.Interleaving));
            // Grouped by rank in program order; rank 0's receive from any source took rank 1's
            // send in interleaving 1 and rank 2's in interleaving 2.
            Assert.Equal(new[] { "0:0", "0:1", "0:2", "0:3", "1:0", "1:1", "1:2", "2:0", "2:1", "2:2" }, log.Interleavings[0].Select(e => e.Rank + ":" + e.Index));
            // Because calls are grouped by rank, position 1 is rank 0's index 1, its receive. The
            // expected file is anysource.c given as a full path in the example folder.
            Envelope receive = log.Interleavings[1][1];
            Assert.Equal(new object[] { 5, "MPI_Recv", "*", 2, 1, 10, Path.Combine(folder, "anysource.c") },
                new object[] { receive.IssueIndex, receive.FunctionName, receive.Peer, receive.MatchRank, receive.MatchIndex, receive.Line, receive.FilePath });
            Assert.Equal(1, log.Interleavings[0][1].MatchRank);
            // Rank 0's index 2 was never issued in interleaving 1, so its issue order and match
            // are all -1.
            Assert.Equal(new[] { -1, -1, -1 }, new[] { log.Interleavings[0][2].IssueIndex, log.Interleavings[0][2].MatchRank, log.Interleavings[0][2].MatchIndex });
            // ToString shows only the file's name, not its folder.
            Assert.Equal("MPI_Recv from * (anysource.c:10)", receive.ToString());
        }

        [Fact]
        public void ParserKeepsSpacesInTheFileName()
        {
            // Position 3 of interleaving 2 is rank 1's index 1. Its file name contains a space,
            // yet it must come back whole as the last field.
            Envelope send = ParseLog(Log).Interleavings[1][3];
            Assert.Equal("/src/my ring.c", send.FilePath);
            Assert.Equal("MPI_Recv from 0 (my ring.c:17)", send.ToString());
        }

        [Fact]
        public void ParserRefusesABadLine()
        {
            // The line has only six fields. The error message quotes the line.
            FormatException error = Assert.Throws<FormatException>(() => ParseLog("2\n1 0 0 0 MPI_Init -\n"));
            Assert.Contains("1 0 0 0 MPI_Init -", error.Message);
        }

        [Fact]
        public void ParserRefusesALogWithoutProcessCount()
        {
            // The first line must be the process count alone.
            Assert.Throws<FormatException>(() => ParseLog("1 0 0 0 MPI_Init - 1 0 7 /src/ring.c\n"));
        }

        [Fact]
        public void ParserRefusesALogWithoutCalls()
        {
            // A count with no call lines gives NoMpiCallException, not FormatException.
            Assert.Throws<NoMpiCallException>(() => ParseLog("2\n"));
        }

        [Fact]
        public void ParserRefusesAMissingLog()
        {
            // Deleting the temp file first makes the parser meet a missing file.
            File.Delete(_logFile);
            Assert.Throws<FileNotFoundException>(() => new IspLogParser(_logFile));
        }

        [Fact]
        public void IssueOrderStepsByIssueIndexAndStopsAtTheEnds()
        {
            // true selects issue order. At the start the current call is issue 0, so nothing comes
            // before it.
            IspStepper stepper = new IspStepper(ParseLog(Log), true);

            Assert.Equal(Resources.SourceAnalyzer_NoPrevTransitions, stepper.PreviousTransition());
            Assert.Equal(Resources.SourceAnalyzer_NoPrevInterleavings, stepper.PreviousInterleaving());
            // A step returns null when it moves and a message when it can't. Five steps lead from
            // issue 0 through to issue 5.
            for (int issue = 1; issue < 6; issue++)
            {
                Assert.Null(stepper.NextTransition());
                Assert.Equal(issue, stepper.Current.IssueIndex);
            }
            Assert.Equal(Resources.SourceAnalyzer_NoNextTransitions, stepper.NextTransition());
            // Issue 5 is rank 1's MPI_Send. Its match is rank 0's MPI_Recv, and DebugTransition
            // equals the current issue order.
            Assert.Equal(new object[] { 0, "MPI_Recv" }, new object[] { stepper.Match.Rank, stepper.Match.FunctionName });
            Assert.Equal(5, stepper.DebugTransition);
        }

        [Fact]
        public void ProgramOrderGoesRankByRankAndNeverIssuedCallsDebugAtTheLastIssue()
        {
            // false selects program order. Moving to interleaving 2 succeeds, the next move finds
            // none, and that interleaving has a DEADLOCK line.
            IspStepper stepper = new IspStepper(ParseLog(Log), false);
            Assert.Null(stepper.NextInterleaving());
            Assert.Equal(Resources.SourceAnalyzer_NoNextInterleavings, stepper.NextInterleaving());
            Assert.True(stepper.Deadlocked);

            // One step from rank 0 index 0 reaches rank 0 index 1, which was never issued, so it
            // has no match. Its DebugTransition is 1, the last issue order in interleaving 2.
            Assert.Null(stepper.NextTransition());
            Assert.Equal(new[] { 0, 1, -1 }, new[] { stepper.Current.Rank, stepper.Current.Index, stepper.Current.IssueIndex });
            Assert.Null(stepper.Match);
            Assert.Equal(1, stepper.DebugTransition);

            // Going back to interleaving 1 sets the position back to 0 and clears Deadlocked.
            Assert.Null(stepper.PreviousInterleaving());
            Assert.Equal(0, stepper.TransitionPosition);
            Assert.False(stepper.Deadlocked);
        }
    }
}
