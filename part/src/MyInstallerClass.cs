/*
 * Installs a Visual C++ new-project wizard by writing a .vsz file, a .vsdir entry and an icon into
 * the vcprojects folder found from the Visual Studio 10.0 install directory in the registry, and
 * removes them on uninstall. Install returns quietly at each missing prerequisite or write
 * failure, deleting the files it already wrote. It adds the "InstalledTemplate" flag to the saved
 * state only once all three files are in place. Uninstall acts only when that flag is present, and
 * it keeps the flag if any delete fails.
 */
using System;
using Microsoft.Win32;
using System.Configuration.Install;
using System.Collections;
using System.ComponentModel;
using System.IO;

[RunInstaller(true)]
public class MyInstallerClass : Installer
{
    public static void Main(String[] args)
    {
    }

    public MyInstallerClass()
    {
    }

    public override void Install(System.Collections.IDictionary savedState)
    {
        base.Install(savedState);

        // Clearing the flag first means any early return below leaves no flag, so Uninstall will
        // not delete files this run did not create.
        savedState.Remove("InstalledTemplate");

        String templateDir = Context.Parameters["InstallPath"];
        // A path ending in two backslashes loses both of them, so "C:\App\\" becomes "C:\App".
        if (templateDir.EndsWith(@"\\"))
                templateDir = templateDir.Substring(0, templateDir.Length - 2);

        RegistryKey vsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\10.0");
        if (vsKey == null)
            return;
        String vsInstallDir = vsKey.GetValue("InstallDir") as String;
        vsKey.Close();
        if (vsInstallDir == null)
            return;

        templateDir = Path.Combine(templateDir, "Template");
        String icon = Path.Combine(templateDir, "MPI Project.ico");
        if (!File.Exists(icon))
            return;

        // This goes two levels up from the IDE folder, so "C:\VS\Common7\IDE" gives
        // "C:\VS\VC\vcprojects".
        String dir = Path.Combine(Path.Combine(new DirectoryInfo(vsInstallDir).Parent.Parent.FullName, "VC"), "vcprojects");
        if (!Directory.Exists(dir))
            return;

        // If any wizard file already exists, nothing is written and no flag is stored, so those
        // files are neither overwritten nor later removed.
        if (File.Exists(Path.Combine(dir, "MPI Project.vsz")) ||
            File.Exists(Path.Combine(dir, "MPI Project.vsdir")) ||
            File.Exists(Path.Combine(dir, "MPI Project.ico")))
            return;

        try
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(dir, "MPI Project.vsz")))
            {
                sw.WriteLine("VSWIZARD 7.0");
                sw.WriteLine("Wizard=VsWizard.VsWizardEngine.9.0");
                sw.WriteLine("Param=\"WIZARD_NAME = MPI Project\"");
                // This points the wizard at the Template subfolder under the install path.
                sw.WriteLine(String.Format("Param=\"ABSOLUTE_PATH = {0}\"", templateDir));
                sw.WriteLine("Param=\"CONSOLE_TYPE_ONLY = true\"");
                sw.WriteLine("Param=\"WIZARD_ID = 75\"");
            }
        }
        catch (Exception ex)
        {
            return;
        }

        try
        {
            using (StreamWriter sw = new StreamWriter(Path.Combine(dir, "MPI Project.vsdir")))
            {
                sw.WriteLine("MPI Project.vsz| |MPI Project|1|This wizard sets up a project that can be used as the starting point of developing an MPI application.| |6777| |MPI Project");
            }
        }
        catch (Exception ex)
        {
            // Removing the .vsz here avoids leaving a wizard file without its .vsdir listing.
            try
            {
                File.Delete(Path.Combine(dir, "MPI Project.vsz"));
            }
            catch { }
            return;
        }

        try
        {
            File.Copy(icon, Path.Combine(dir, "MPI Project.ico"), true);
        }
        catch (Exception ex)
        {
            // Both earlier files are deleted so that a partial install leaves nothing behind.
            try
            {
                File.Delete(Path.Combine(dir, "MPI Project.vsz"));
                File.Delete(Path.Combine(dir, "MPI Project.vsdir"));
            }
            catch { }
            return;
        }

        // Uninstall reads this flag to decide whether the wizard files belong to this install.
        savedState.Add("InstalledTemplate", true);
    }

    public override void Uninstall(IDictionary savedState)
    {
        base.Uninstall(savedState);

        if (!savedState.Contains("InstalledTemplate"))
            return;

        RegistryKey vsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\10.0");
        if (vsKey == null)
            return;
        String vsInstallDir = vsKey.GetValue("InstallDir") as String;
        vsKey.Close();
        if (vsInstallDir == null)
            return;

        String dir = Path.Combine(Path.Combine(new DirectoryInfo(vsInstallDir).Parent.Parent.FullName, "VC"), "vcprojects");
        if (!Directory.Exists(dir))
            return;

        // Each delete is tried on its own, so one failure does not stop the others.
        bool failed = false;
        try
        {
            File.Delete(Path.Combine(dir, "MPI Project.ico"));
        }
        catch (Exception ex)
        {
            failed = true;
        }

        try
        {
            File.Delete(Path.Combine(dir, "MPI Project.vsz"));
        }
        catch (Exception ex)
        {
            failed = true;
        }

        try
        {
            File.Delete(Path.Combine(dir, "MPI Project.vsdir"));
        }
        catch (Exception ex)
        {
            failed = true;
        }

        // The flag stays if any delete failed.
        if (!failed)
            savedState.Remove("InstalledTemplate");
    }
}
