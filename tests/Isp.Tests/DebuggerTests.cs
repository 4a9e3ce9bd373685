using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.StandIn;
using Mivifen.Isp;
using VisualStudio.Projects;
using Xunit;

namespace Isp.Tests
{
    /// <summary>
    /// Debugging interleaving 1 of the ring on 3 processes: the test plays the ranks (loopback
    /// clients of the Debugger's server) and the verifier (a script the stand-in IDE runs), and
    /// clicks the tool window. Ring is the project to run, not the solution's startup project.
    /// </summary>
    public class DebuggerTests : IDisposable
    {
        // rank, index, issue order, call, peer (the rest of a log line does not matter here)
        private static readonly string[][] Ring =
        {
            new[] { "0 0 0 MPI_Init -", "0 1 3 MPI_Send 1", "0 2 8 MPI_Recv 2", "0 3 9 MPI_Barrier -", "0 4 12 MPI_Finalize -" },
            new[] { "1 0 1 MPI_Init -", "1 1 4 MPI_Recv 0", "1 2 5 MPI_Send 2", "1 3 10 MPI_Barrier -", "1 4 13 MPI_Finalize -" },
            new[] { "2 0 2 MPI_Init -", "2 1 6 MPI_Recv 1", "2 2 7 MPI_Send 0", "2 3 11 MPI_Barrier -", "2 4 14 MPI_Finalize -" },
        };

        /// <summary>
        /// A unique folder for each run. Dispose deletes it with everything inside.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DebuggerTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The rank threads fill this, and Answers drains it on the test thread. Each entry is an
        /// issue order paired with its answer.
        /// </summary>
        private readonly BlockingCollection<KeyValuePair<int, string>> _answers = new BlockingCollection<KeyValuePair<int, string>>();
        /// <summary>
        /// Kept in a field so that Dispose can stop a session left running by a failed assertion.
        /// </summary>
        private Ide _ide;

        [Fact]
        public void StepsInOrderWithLockAndRunToThenPutsSettingsBack()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "Ring"));
            File.WriteAllText(Path.Combine(_folder, "Ring", "ring.sh"), "#!/bin/sh\n");
            string verifier = Path.Combine(_folder, "isp.sh");
            // The script only sleeps, because the test itself plays the ranks. chmod makes it
            // executable.
            File.WriteAllText(verifier, "#!/bin/sh\nexec sleep 60\n");
            Process.Start("chmod", "+x " + verifier).WaitForExit();
            // Ring holds one item, ring.sh. Other is the solution's startup project, which must be
            // the startup project again at the end.
            File.WriteAllText(Path.Combine(_folder, "test.sln"), "<Solution StartupProject=\"Other\"><Project Name=\"Ring\" Kind=\"C++\"><Item>ring.sh</Item>"
                + "<Linker OutputFile=\"$(OutDir)ring\" /><Debug MPIRunCommand=\"mpiexec\" /></Project><Project Name=\"Other\" Kind=\"C++\" /></Solution>");
            _ide = new Ide();
            SolutionFile.Register();
            _ide.Dte.Solution.Open(Path.Combine(_folder, "test.sln"));
            ProjectHandler project = new ProjectHandler(_ide.Dte.Solution.Projects.Item(1));
            Settings settings = ((VCProjectObject)SolutionFile.ObjectOf(_ide.Dte.Solution.Projects.Item(1))).Configuration.Debug;
            Settings compiler = ((VCProjectObject)SolutionFile.ObjectOf(_ide.Dte.Solution.Projects.Item(1))).Configuration.Compiler;
            // Kept so the last assertion can show the include directories end up unchanged.
            string includes = compiler.Get("AdditionalIncludeDirectories");
            // Port 0 makes the system pick a free loopback port. The listener is stopped at once
            // so the Debugger's server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ToolsOptions options = new ToolsOptions { IspExecutablePath = verifier, IspPort = port, IspHeaderPath = Path.Combine(ExampleSolution.Root, "stubs", "isp", "include") };
            DebuggerToolWindow window = new DebuggerToolWindow();

            Mivifen.Isp.Debugger debugger = new Mivifen.Isp.Debugger(1, 3, 3, new List<ProjectHandler> { project }, _ide.Dte, options, window);
            // Start runs until the session ends, so it gets its own thread. Stop and Join end it
            // at the end of the test.
            System.Threading.Thread session = new System.Threading.Thread(debugger.Start);
            session.Start();
            for (int rank = 0; rank < 3; rank++)
            {
                // A for loop shares one variable across its iterations, so each lambda gets its
                // own copy of the rank.
                int played = rank;
                new System.Threading.Thread(() => PlayRank(port, played)) { IsBackground = true }.Start();
            }

            // Issues 0 to 2, each rank's MPI_Init, go on. The first stop is issue 3, rank 0's
            // MPI_Send. Meanwhile the project is switched to the cluster debugger with the replay
            // arguments.
            Assert.Equal("0:0 1:0 2:0 3:1", Answers(4));
            Assert.Equal("eClusterDebugger", settings.Get("DebuggerFlavor"));
            Assert.StartsWith("--np 3 --port " + port + " --replay 1 ", settings.Get("MPIRunArguments"));
            Shown(window.Control, 3);
            // The window's first button steps once: issue 4 is answered "1".
            Raise(Find<Button>(window.Control), "OnClick");
            Assert.Equal("4:1", Answers(1));
            Shown(window.Control, 4);
            // With the combo box's fourth entry selected, the same button lets issue 5 go on and
            // stops at 6.
            Find<ComboBox>(window.Control).SelectedIndex = 3;
            Raise(Find<Button>(window.Control), "OnClick");
            Assert.Equal("5:0 6:1", Answers(2));
            TreeView tree = Find<TreeView>(window.Control);
            Shown(window.Control, 6);
            // Double-clicking rank 1's node for issue 10 (its MPI_Barrier) lets issues 7 to 9 go
            // on and stops at 10.
            tree.SelectedNode = tree.Nodes[1].Nodes.Cast<TreeNode>().First(node => ((Envelope)node.Tag).IssueIndex == 10);
            Raise(tree, "OnDoubleClick");
            Assert.Equal("7:0 8:0 9:0 10:1", Answers(4));

            // Ending the debugger must end the session within 10 seconds. The session must put
            // back the flavor, keep the run command, clear the arguments, leave only ring.sh, keep
            // the include directories and restore Other as the startup project.
            _ide.Dte.Debugger.Stop(false);
            Assert.True(session.Join(10000));
            Assert.Equal("eLocalDebugger", settings.Get("DebuggerFlavor"));
            Assert.Equal("mpiexec", settings.Get("MPIRunCommand"));
            Assert.Equal("", settings.Get("MPIRunArguments"));
            Assert.Equal(1, _ide.Dte.Solution.Projects.Item(1).ProjectItems.Count);
            Assert.Equal(includes, compiler.Get("AdditionalIncludeDirectories"));
            Assert.Equal(new object[] { _ide.Dte.Solution.Projects.Item(2).UniqueName }, _ide.Dte.Solution.SolutionBuild.StartupProjects);
        }

        /// <summary>A rank: reports itself (with a process id that no process has), then each call, recording the answers.</summary>
        private void PlayRank(int port, int rank)
        {
            // Retries every 50 ms until the Debugger's server listens.
            TcpClient client = null;
            while (client == null)
            {
                try { client = new TcpClient("127.0.0.1", port); }
                catch (SocketException) { System.Threading.Thread.Sleep(50); }
            }
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
                writer.WriteLine(rank);
                // A different process id for each rank, taken from the top of the int range.
                writer.WriteLine(int.MaxValue - rank);
                foreach (string call in Ring[rank])
                {
                    writer.WriteLine("1 " + call + " -1 -1 5 ring.c");
                    string answer = reader.ReadLine();
                    // A null answer means the server closed the connection, so this rank stops.
                    if (answer == null)
                        return;
                    // The key is the issue order, the third field of the call string; for example,
                    // "0 1 3 MPI_Send 1" gives 3.
                    _answers.Add(new KeyValuePair<int, string>(int.Parse(call.Split(' ')[2]), answer));
                }
            }
        }

        /// <summary>The next count answers, by issue order: "issue:answer ...".</summary>
        private string Answers(int count)
        {
            List<KeyValuePair<int, string>> answers = new List<KeyValuePair<int, string>>();
            KeyValuePair<int, string> answer;
            // Waits up to 10 seconds for each answer. On a timeout it returns fewer, so the
            // assertion shows what did arrive.
            while (answers.Count < count && _answers.TryTake(out answer, 10000))
                answers.Add(answer);
            // Rank threads add answers in any order, so sorting by issue makes the text stable,
            // e.g. "5:0 6:1".
            return string.Join(" ", answers.OrderBy(a => a.Key).Select(a => a.Key + ":" + a.Value));
        }

        /// <summary>Waits until the tool window marks the call with that issue order as the current one.</summary>
        private static void Shown(Control control, int issue)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The tree has one node per rank, with that rank's calls below it. A blue call node
            // marks the current call; this polls every 20 ms.
            while (!Find<TreeView>(control).Nodes.Cast<TreeNode>().SelectMany(rank => rank.Nodes.Cast<TreeNode>())
                .Any(node => node.ForeColor == System.Drawing.Color.Blue && ((Envelope)node.Tag).IssueIndex == issue))
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "call " + issue + " not shown");
                System.Threading.Thread.Sleep(20);
            }
        }

        private static T Find<T>(Control control) where T : Control
        {
            // Depth-first: the control itself, then each child in turn, and the first match wins.
            return control as T ?? control.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found != null);
        }

        private static void Raise(Control control, string method)
        {
            // Calls the protected On… handler by reflection, which raises the event without
            // showing the window.
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        public void Dispose()
        {
            // Stops a session that an assertion left running, so its thread can end.
            if (_ide != null)
                _ide.Dte.Debugger.Stop(false);
            Directory.Delete(_folder, true);
        }
    }
}
