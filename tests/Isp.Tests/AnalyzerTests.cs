using System;
using System.IO;
using Mivifen.Isp;
using Xunit;

namespace Isp.Tests
{
    /// <summary>
    /// The source analyzer (J10): the log parser and the stepping rules of IspStepperGui.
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

        private readonly string _logFile = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_logFile);
        }

        private IspLogParser ParseLog(string text)
        {
            File.WriteAllText(_logFile, text);
            return new IspLogParser(_logFile);
        }

        [Fact]
        public void ParserReadsProcessesInterleavingsCallsAndDeadlocks()
        {
            IspLogParser log = ParseLog(Log);

            Assert.Equal(2, log.NumberProcesses);
            Assert.Equal(2, log.Interleavings.Count);
            Assert.Equal(6, log.Interleavings[0].Count);
            Assert.Equal(4, log.Interleavings[1].Count);
            Assert.All(log.Interleavings[1], call => Assert.Equal(2, call.Interleaving));
            Assert.Equal(new[] { 2 }, log.DeadlockedInterleavings);

            Envelope receive = log.Interleavings[0][2];
            Assert.Equal(new object[] { 0, 2, 3, "MPI_Recv", "*", 1, 2, 13, "/src/ring.c" },
                new object[] { receive.Rank, receive.Index, receive.IssueIndex, receive.FunctionName, receive.Peer, receive.MatchRank, receive.MatchIndex, receive.Line, receive.FilePath });
            Assert.Equal("/src/my ring.c", log.Interleavings[1][3].FilePath);
            Assert.Equal("MPI_Send to 1 (ring.c:12)", log.Interleavings[0][1].ToString());
        }

        [Fact]
        public void ParserRefusesABadLine()
        {
            FormatException error = Assert.Throws<FormatException>(() => ParseLog("2\n1 0 0 0 MPI_Init -\n"));
            Assert.Contains("1 0 0 0 MPI_Init -", error.Message);
        }

        [Fact]
        public void ParserRefusesALogWithoutProcessCount()
        {
            Assert.Throws<FormatException>(() => ParseLog("1 0 0 0 MPI_Init - 1 0 7 /src/ring.c\n"));
        }

        [Fact]
        public void ParserRefusesALogWithoutCalls()
        {
            Assert.Throws<NoMpiCallException>(() => ParseLog("2\n"));
        }

        [Fact]
        public void ParserRefusesAMissingLog()
        {
            File.Delete(_logFile);
            Assert.Throws<FileNotFoundException>(() => new IspLogParser(_logFile));
        }

        [Fact]
        public void IssueOrderStepsByIssueIndexAndStopsAtTheEnds()
        {
            IspStepper stepper = new IspStepper(ParseLog(Log), true);

            Assert.Equal(Resources.SourceAnalyzer_NoPrevTransitions, stepper.PreviousTransition());
            Assert.Equal(Resources.SourceAnalyzer_NoPrevInterleavings, stepper.PreviousInterleaving());
            for (int issue = 1; issue < 6; issue++)
            {
                Assert.Null(stepper.NextTransition());
                Assert.Equal(issue, stepper.Current.IssueIndex);
            }
            Assert.Equal(Resources.SourceAnalyzer_NoNextTransitions, stepper.NextTransition());
            Assert.Equal(new object[] { 0, "MPI_Recv" }, new object[] { stepper.Match.Rank, stepper.Match.FunctionName });
            Assert.Equal(5, stepper.DebugTransition);
        }

        [Fact]
        public void ProgramOrderGoesRankByRankAndNeverIssuedCallsDebugAtTheLastIssue()
        {
            IspStepper stepper = new IspStepper(ParseLog(Log), false);
            Assert.Null(stepper.NextInterleaving());
            Assert.Equal(Resources.SourceAnaylzer_NoNextInterleavings, stepper.NextInterleaving());
            Assert.True(stepper.Deadlocked);

            Assert.Null(stepper.NextTransition());
            Assert.Equal(new[] { 0, 1, -1 }, new[] { stepper.Current.Rank, stepper.Current.Index, stepper.Current.IssueIndex });
            Assert.Null(stepper.Match);
            Assert.Equal(1, stepper.DebugTransition);

            Assert.Null(stepper.PreviousInterleaving());
            Assert.Equal(0, stepper.TransitionPosition);
            Assert.False(stepper.Deadlocked);
        }
    }
}
