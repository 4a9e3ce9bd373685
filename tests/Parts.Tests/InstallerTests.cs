/*
 * Runs the plugin and template installer assemblies through Setup.Install and Setup.Uninstall
 * against a throwaway folder tree. VsFolder records the state of the IDE's registry key, lets
 * Setup.CreateVsKey point it at Root/vs, and fills a source folder with small files whose text is
 * their own relative name, so a copy can be traced to its source. A state hashtable is passed from
 * Install to Uninstall. Each installer adds one inner dictionary to it, whose marker entries
 * record what was installed. Tests check that the markers are absent whenever nothing was
 * installed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The installers run as the setup example hosts them, against a temporary VS folder whose
// registry key is restored (or removed) afterwards. One class, so these tests never overlap.
public class InstallerTests
{
    private sealed class VsFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "parts-" + Guid.NewGuid().ToString("N"));
        public readonly string Source;
        private readonly bool keyExisted;
        private readonly object priorValue;

        public VsFolder()
        {
            // The key is read before CreateVsKey changes it. keyExisted tells a missing key apart
            // from a key that has no InstallDir value, which Dispose handles differently.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Setup.VsKey))
            {
                keyExisted = key != null;
                priorValue = key?.GetValue("InstallDir");
            }
            // The tests that delete InstallDir show that this call sets it.
            Setup.CreateVsKey(Path.Combine(Root, "vs"));
            Source = Path.Combine(Root, "Install Path");
            Directory.CreateDirectory(Path.Combine(Source, "Template"));
            // Five files, one of them under Template. Each file holds its own name, which is how
            // the check on ispPlugin.pkgdef proves a straight copy.
            foreach (string file in new[] { "extension.vsixmanifest", "ispPlugin.dll", "ispPlugin.pkgdef", "ispPlugin.vsix", "Template/MPI Project.ico" })
            {
                File.WriteAllText(Path.Combine(Source, file), file);
            }
        }

        public string Plugin => Path.Combine(Root, "vs", "Common7", "IDE", "Extensions", "GalroRen", "ISP", "0.3.0");
        public string Wizards => Path.Combine(Root, "vs", "VC", "vcprojects");

        public void Dispose()
        {
            // If there was no key, it is deleted again. The false argument allows a test that
            // already deleted it. CreateSubKey recreates a key that a test removed and then puts
            // the prior value back, or removes it if there was none.
            if (!keyExisted)
                Registry.LocalMachine.DeleteSubKeyTree(Setup.VsKey, false);
            else
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Setup.VsKey))
                {
                    if (priorValue == null)
                        key.DeleteValue("InstallDir", false);
                    else
                        key.SetValue("InstallDir", priorValue);
                }
            Directory.Delete(Root, true);
        }
    }

    private static readonly string PluginInstaller = typeof(PluginInstallHelper.Installer1).Assembly.Location;
    private static readonly string TemplateInstaller = typeof(MyInstallerClass).Assembly.Location;

    private static IDictionary Install(string assembly, string source, Hashtable states)
    {
        Setup.Install(assembly, source, states);
        // Single throws unless the install added exactly one state dictionary. That inner
        // dictionary is what holds the markers.
        return (IDictionary)states.Values.Cast<object>().Single();
    }

    [Fact]
    public void Plugin_InstallThenUninstall()
    {
        using (VsFolder vs = new VsFolder())
        {
            Hashtable states = new Hashtable();
            Assert.True((bool)Install(PluginInstaller, vs.Source, states)["Installed Plugin"]);
            // GetFiles is not recursive, so the four files are the four top-level source files.
            // The icon under Template does not count here.
            Assert.Equal(4, Directory.GetFiles(vs.Plugin).Length);
            Assert.Equal("ispPlugin.pkgdef", File.ReadAllText(Path.Combine(vs.Plugin, "ispPlugin.pkgdef")));
            Setup.Uninstall(PluginInstaller, vs.Source, states);
            Assert.Empty((IDictionary)states.Values.Cast<object>().Single());
            // Uninstall removes the whole folder chain the install created under Extensions, not
            // just the versioned folder.
            Assert.False(Directory.Exists(Path.Combine(vs.Root, "vs", "Common7", "IDE", "Extensions", "GalroRen")));
        }
    }

    [Fact]
    public void Template_InstallThenUninstall()
    {
        using (VsFolder vs = new VsFolder())
        {
            Hashtable states = new Hashtable();
            Assert.True((bool)Install(TemplateInstaller, vs.Source, states)["InstalledTemplate"]);
            Assert.Equal(3, Directory.GetFiles(vs.Wizards).Length);
            // The .vsz must carry the absolute path of the source Template folder.
            Assert.Contains("ABSOLUTE_PATH = " + Path.Combine(vs.Source, "Template"), File.ReadAllText(Path.Combine(vs.Wizards, "MPI Project.vsz")));
            // Uninstall uses the markers in the same hashtable and empties the dictionary once the
            // files are removed.
            Setup.Uninstall(TemplateInstaller, vs.Source, states);
            Assert.Empty((IDictionary)states.Values.Cast<object>().Single());
            Assert.Empty(Directory.GetFiles(vs.Wizards));
        }
    }

    [Fact]
    public void NoInstallDirOrNoVsKey_NothingInstalledNoMarker()
    {
        using (VsFolder vs = new VsFolder())
        {
            // With the key present but no InstallDir, neither installer has a destination.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Setup.VsKey, true))
                key.DeleteValue("InstallDir");
            Assert.Empty(Install(PluginInstaller, vs.Source, new Hashtable()));
            Assert.Empty(Install(TemplateInstaller, vs.Source, new Hashtable()));
            Hashtable installed = new Hashtable { { "MyInstallerClass", new Hashtable { { "InstalledTemplate", true } } } };
            // Prefilled as if a template install had succeeded. With no install folder known,
            // Uninstall leaves the marker true instead of claiming removal.
            Setup.Uninstall(TemplateInstaller, vs.Source, installed);
            Assert.True((bool)((IDictionary)installed["MyInstallerClass"])["InstalledTemplate"]);
            // The second half repeats the installs with the key gone altogether. Dispose copes
            // with the missing key.
            Registry.LocalMachine.DeleteSubKeyTree(Setup.VsKey);
            Assert.Empty(Install(PluginInstaller, vs.Source, new Hashtable()));
            Assert.Empty(Install(TemplateInstaller, vs.Source, new Hashtable()));
            Assert.False(Directory.Exists(vs.Plugin));
            Assert.Empty(Directory.GetFiles(vs.Wizards));
        }
    }

    [Fact]
    public void Template_IconMissing_NothingInstalledNoMarker()
    {
        using (VsFolder vs = new VsFolder())
        {
            // A missing icon stops the template install before any file is written.
            File.Delete(Path.Combine(vs.Source, "Template", "MPI Project.ico"));
            Assert.Empty(Install(TemplateInstaller, vs.Source, new Hashtable()));
            Assert.Empty(Directory.GetFiles(vs.Wizards));
        }
    }

    [Fact]
    public void Template_FilesAlreadyThere_LeftAsTheyAreNoMarker()
    {
        using (VsFolder vs = new VsFolder())
        {
            // A wizard file already there is not overwritten, and the install writes nothing else
            // and sets no marker.
            File.WriteAllText(Path.Combine(vs.Wizards, "MPI Project.vsdir"), "another install's");
            Assert.Empty(Install(TemplateInstaller, vs.Source, new Hashtable()));
            Assert.Equal(new[] { "MPI Project.vsdir" }, Directory.GetFiles(vs.Wizards).Select(Path.GetFileName));
            Assert.Equal("another install's", File.ReadAllText(Path.Combine(vs.Wizards, "MPI Project.vsdir")));
        }
    }

    [Fact]
    public void Plugin_CopyFails_InstallFailsLeavingNoCopies()
    {
        using (VsFolder vs = new VsFolder())
        {
            File.Delete(Path.Combine(vs.Source, "ispPlugin.vsix"));
            // ThrowsAny also accepts IOException subtypes such as FileNotFoundException. The files
            // copied before the failure must be removed again.
            Assert.ThrowsAny<IOException>(() => Setup.Install(PluginInstaller, vs.Source, new Hashtable()));
            Assert.Empty(Directory.GetFiles(vs.Plugin));
        }
    }
}
