// Stand-in for Visual Studio: what building a project means in the stand-in.
//
// - A C++ project is built by copying its program (its first project item, a path relative to
//   the project's folder) to its linker's (or librarian's) output file, evaluated and taken
//   relative to the project's folder, and making that file executable.
// - A C# or F# project is built by copying its program (first item) to FullPath + OutputPath +
//   OutputFileName and each of its references that exists as a file into that output folder.
// - The build fails when the project has no item, the program file is missing, or the output
//   can't be written. The compiler, linker and platform settings are kept but not used.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;

namespace VisualStudio.Projects
{
    public static class Build
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        public static bool Run(Project project)
        {
            if (project.ProjectItems.Count == 0)
                return false;
            string projectDirectory = Path.GetDirectoryName(project.FullName);
            string program = Path.Combine(projectDirectory, project.ProjectItems.Item(1).Name);
            if (!File.Exists(program))
                return false;
            string output = SolutionFile.OutputFile(project);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.Copy(program, output, true);
            File.SetLastWriteTimeUtc(output, DateTime.UtcNow);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                chmod(output, Convert.ToUInt32("755", 8));
            VSProjectObject dotNet = SolutionFile.ObjectOf(project) as VSProjectObject;
            if (dotNet != null)
            {
                foreach (ReferenceObject reference in dotNet.List.Where(r => File.Exists(r.Path)))
                    File.Copy(reference.Path, Path.Combine(Path.GetDirectoryName(output), Path.GetFileName(reference.Path)), true);
            }
            return true;
        }
    }
}
