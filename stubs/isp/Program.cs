// Stands in for the ISP verifier executable (isp.exe): it runs the MPI program once per rank,
// reads the MPI calls each rank reports, explores the interleavings and writes the log.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Isp
{
    /// <summary>
    /// The command line (see Parse); options the stand-in does not use are accepted and ignored.
    /// </summary>
    public class Options
    {
        public int NumberProcesses;
        public int Port = 9999;
        public string LogFile;
        public int ExpSome;
        public string ExpMode = "all";
        public bool ProgramOutputOnly;
        public int Replay;
        public string Program;
        public List<string> ProgramArguments = new List<string>();

        private static readonly string[] Flags = { "--blocking-sends", "--fib", "--mpicalls", "--openmp", "--report-progress", "--verbose", "--prog-out-only", "--ample-set-fix", "--focus-plus" };
        private static readonly string[] Valued = { "--np", "--port", "--log", "--bound-mix", "--exp-some", "--exp-mode", "--replay" };

        /// <summary>
        /// Returns null for a bad command line.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options options = new Options();
            int i = 0;
            for (; i < args.Length && args[i].StartsWith("--"); i++)
            {
                string name = args[i];
                if (Flags.Contains(name))
                {
                    options.ProgramOutputOnly |= name == "--prog-out-only";
                    continue;
                }
                if (!Valued.Contains(name) || i + 1 >= args.Length)
                    return null;
                string value = args[++i];
                int number;
                bool isNumber = int.TryParse(value, out number);
                switch (name)
                {
                    case "--log": options.LogFile = value; break;
                    case "--exp-mode":
                        if (value != "all" && value != "left_most" && value != "random") return null;
                        options.ExpMode = value;
                        break;
                    default:
                        if (!isNumber || number < 0) return null;
                        if (name == "--np") options.NumberProcesses = number;
                        if (name == "--port") options.Port = number;
                        if (name == "--exp-some") options.ExpSome = number;
                        if (name == "--replay") options.Replay = number;
                        break;
                }
            }
            if (i >= args.Length || options.NumberProcesses < 1 || (options.LogFile == null && options.Replay == 0))
                return null;
            options.Program = args[i];
            options.ProgramArguments.AddRange(args.Skip(i + 1));
            return options;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "--rank-client")
                return Replay.RankClient(args);
            Options options = Options.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine("usage: isp --np N --port P --log LOGFILE [options] PROGRAM [ARGS...]");
                return 2;
            }
            bool asserted;
            List<Interleaving> interleavings;
            try
            {
                if (options.Replay > 0)
                    return Replay.Run(options);
                interleavings = Compute(options, out asserted);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException || ex is InvalidDataException)
            {
                Console.Error.WriteLine("isp: " + ex.Message);
                return 2;
            }
            WriteLog(options, interleavings);
            if (asserted)
                return 3;
            return interleavings.Any(interleaving => interleaving.Deadlock) ? 1 : 0;
        }

        /// <summary>
        /// Runs the program once per rank and explores its interleavings, printing the progress.
        /// </summary>
        public static List<Interleaving> Compute(Options options, out bool asserted)
        {
            asserted = false;
            List<List<Call>> traces = new List<List<Call>>();
            for (int rank = 0; rank < options.NumberProcesses; rank++)
            {
                bool rankAsserted;
                traces.Add(RunRank(options, rank, out rankAsserted));
                asserted |= rankAsserted;
            }
            Action<int> progress = k => { if (!options.ProgramOutputOnly) Console.WriteLine("INTERLEAVING " + k); };
            return new Explorer(traces, options.ExpSome, options.ExpMode, progress).Explore();
        }

        /// <summary>
        /// Reads the rank's "MPI CALL PEER LINE FILE" lines up to a failed assertion ("ASSERT LINE
        /// FILE"); every other line is the program's own output and is echoed.
        /// </summary>
        private static List<Call> RunRank(Options options, int rank, out bool asserted)
        {
            asserted = false;
            List<Call> calls = new List<Call>();
            using (Process process = new Process())
            {
                process.StartInfo.FileName = options.Program;
                process.StartInfo.Arguments = string.Join(" ", options.ProgramArguments.Select(argument => "\"" + argument.Replace("\"", "\\\"") + "\""));
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.EnvironmentVariables["ISP_RANK"] = rank.ToString();
                process.StartInfo.EnvironmentVariables["ISP_NPROCS"] = options.NumberProcesses.ToString();
                process.Start();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    string[] fields = line.Split(new[] { ' ' }, 5);
                    if (fields[0] == "MPI" && fields.Length == 5 && !asserted)
                        calls.Add(new Call { Rank = rank, Index = calls.Count, Name = fields[1], Peer = fields[2], Line = fields[3], File = fields[4] });
                    else if (fields[0] == "ASSERT")
                        asserted = true;
                    else if (fields[0] != "MPI")
                        Console.WriteLine(line);
                }
                process.WaitForExit();
            }
            return calls;
        }

        private static void WriteLog(Options options, List<Interleaving> interleavings)
        {
            using (StreamWriter writer = new StreamWriter(options.LogFile))
            {
                writer.WriteLine(options.NumberProcesses);
                foreach (Interleaving interleaving in interleavings)
                {
                    foreach (CallRecord record in interleaving.Calls)
                        writer.WriteLine(record.LogLine);
                    if (interleaving.Deadlock)
                        writer.WriteLine("DEADLOCK " + interleaving.Number);
                }
            }
        }
    }
}
