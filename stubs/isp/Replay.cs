// Stands in for the ISP verifier's replay of one interleaving under the IDE's debugger
// (--replay I --port P): one live process per rank (isp --rank-client PORT RANK, its calls on
// stdin) reports its rank and process id to the debugger's server on the loopback, then sends
// each of its calls of that interleaving as a log line and waits for the answer: "1" stops the
// process itself (SIGSTOP) as a breakpoint, "0" goes on. Each rank runs in a session of its own:
// left in the IDE's process group, a stopped rank would be sent SIGHUP (and ended) by the kernel
// when that group loses its last parent outside it, e.g. when the shell that started the IDE ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Isp
{
    public static class Replay
    {
        private const int SIGSTOP = 19;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        [DllImport("libc")]
        private static extern int setsid();

        /// <summary>
        /// Computes the interleavings, then runs the ranks' processes of the one to replay and
        /// waits for them.
        /// </summary>
        public static int Run(Options options)
        {
            bool asserted;
            Interleaving interleaving = Program.Compute(options, out asserted).FirstOrDefault(found => found.Number == options.Replay);
            if (interleaving == null)
            {
                Console.Error.WriteLine("isp: there is no interleaving " + options.Replay);
                return 2;
            }
            List<Process> ranks = new List<Process>();
            for (int rank = 0; rank < options.NumberProcesses; rank++)
            {
                Process process = new Process();
                process.StartInfo.FileName = Assembly.GetEntryAssembly().Location;
                process.StartInfo.Arguments = string.Format("--rank-client {0} {1}", options.Port, rank);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.Start();
                foreach (CallRecord record in interleaving.Calls.Where(record => record.Call.Rank == rank))
                    process.StandardInput.WriteLine(record.LogLine);
                process.StandardInput.Close();
                ranks.Add(process);
            }
            foreach (Process process in ranks)
                process.WaitForExit();
            return 0;
        }

        /// <summary>
        /// One rank: args are --rank-client PORT RANK, the calls come on stdin.
        /// </summary>
        public static int RankClient(string[] args)
        {
            setsid();
            string[] calls = Console.In.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int pid = Process.GetCurrentProcess().Id;
            using (TcpClient client = new TcpClient("127.0.0.1", int.Parse(args[1])))
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                writer.WriteLine(args[2]);
                writer.WriteLine(pid);
                foreach (string call in calls)
                {
                    writer.WriteLine(call.TrimEnd('\r'));
                    string answer = reader.ReadLine();
                    if (answer == null)
                        break;
                    if (answer == "1")
                        kill(pid, SIGSTOP);
                }
            }
            return 0;
        }
    }
}
