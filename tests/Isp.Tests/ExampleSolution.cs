using System;
using System.IO;
using System.Linq;

namespace Isp.Tests
{
    /// <summary>
    /// The repository's example solution (examples/Solution), copied for a test to change freely.
    /// </summary>
    internal static class ExampleSolution
    {
        /// <summary>
        /// The repository's root folder, above the tests' output folder.
        /// </summary>
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Mivifen.sln")))
                root = Path.GetDirectoryName(root);
            return root;
        }

        /// <summary>
        /// Copies the example solution, without its build output, into the folder.
        /// </summary>
        public static void CopyTo(string folder)
        {
            string example = Path.Combine(Root, "examples", "Solution");
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/Debug/")))
            {
                string copy = Path.Combine(folder, file.Substring(example.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }
    }
}
