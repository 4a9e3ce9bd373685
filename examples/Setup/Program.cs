// The setup's part for the installers (the add-on's files, the "MPI Project" wizard): what a setup's custom action does with them.
//   Setup.exe install ASSEMBLY INSTALLPATH STATEFILE     runs Install of each [RunInstaller(true)]
//                                                       class in ASSEMBLY, keeps the state in STATEFILE
//   Setup.exe uninstall ASSEMBLY INSTALLPATH STATEFILE   runs Uninstall with that state, keeps what is left
//   Setup.exe vs-key FOLDER                              makes FOLDER look like an installed VS 2010:
//                                                       FOLDER/Common7/IDE and FOLDER/VC/vcprojects, and the
//                                                       key HKLM\SOFTWARE\Microsoft\VisualStudio\10.0 with
//                                                       InstallDir = FOLDER/Common7/IDE/
//   Setup.exe remove-vs-key                              deletes that key
// Mono's installutil passes no parameters and keeps no state, so it can't host these installers.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Win32;

public static class Setup
{
    public const string VsKey = @"SOFTWARE\Microsoft\VisualStudio\10.0";

    public static void Main(string[] args)
    {
        if (args.Length == 4 && (args[0] == "install" || args[0] == "uninstall"))
        {
            Hashtable states = File.Exists(args[3]) ? Load(args[3]) : new Hashtable();
            if (args[0] == "install")
            {
                Install(args[1], Path.GetFullPath(args[2]), states);
            }
            else
            {
                Uninstall(args[1], Path.GetFullPath(args[2]), states);
            }
            using (FileStream stream = File.Create(args[3]))
            {
                new BinaryFormatter().Serialize(stream, states);
            }
            foreach (DictionaryEntry state in states)
            {
                foreach (DictionaryEntry entry in (IDictionary)state.Value)
                {
                    Console.WriteLine(args[0] + " " + state.Key + ": state " + entry.Key + " = " + entry.Value);
                }
                Console.WriteLine(args[0] + " " + state.Key + ": done, " + ((IDictionary)state.Value).Count + " state entries kept in " + args[3]);
            }
        }
        else if (args.Length == 2 && args[0] == "vs-key")
        {
            Console.WriteLine("HKLM\\" + VsKey + " InstallDir = " + CreateVsKey(args[1]));
        }
        else if (args.Length == 1 && args[0] == "remove-vs-key")
        {
            Registry.LocalMachine.DeleteSubKeyTree(VsKey, false);
            Console.WriteLine("HKLM\\" + VsKey + " deleted");
        }
        else
        {
            Console.WriteLine("usage: Setup.exe install|uninstall ASSEMBLY INSTALLPATH STATEFILE | vs-key FOLDER | remove-vs-key");
            Environment.Exit(2);
        }
    }

    // states holds one saved-state dictionary per installer class, by the class's full name.
    public static void Install(string assemblyPath, string installPath, Hashtable states)
    {
        foreach (Installer installer in Installers(assemblyPath, installPath))
        {
            Hashtable state = new Hashtable();
            installer.Install(state);
            states[installer.GetType().FullName] = state;
        }
    }

    public static void Uninstall(string assemblyPath, string installPath, Hashtable states)
    {
        foreach (Installer installer in Installers(assemblyPath, installPath))
        {
            IDictionary state = (IDictionary)states[installer.GetType().FullName] ?? new Hashtable();
            installer.Uninstall(state);
            states[installer.GetType().FullName] = state;
        }
    }

    public static string CreateVsKey(string folder)
    {
        string installDir = Path.Combine(Path.GetFullPath(folder), "Common7", "IDE") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(installDir);
        Directory.CreateDirectory(Path.Combine(Path.GetFullPath(folder), "VC", "vcprojects"));
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VsKey))
        {
            key.SetValue("InstallDir", installDir);
        }
        return installDir;
    }

    private static Hashtable Load(string stateFile)
    {
        using (FileStream stream = File.OpenRead(stateFile))
        {
            return (Hashtable)new BinaryFormatter().Deserialize(stream);
        }
    }

    private static IEnumerable Installers(string assemblyPath, string installPath)
    {
        foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
        {
            RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(type))
            {
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, new[] { "InstallPath=" + installPath });
                // Mono's InstallContext lowers the case of the values it parses: put the path back.
                installer.Context.Parameters["InstallPath"] = installPath;
                yield return installer;
            }
        }
    }
}
