using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace PluginInstallHelper
{
    [RunInstaller(true)]
    public partial class Installer1 : Installer
    {
        private readonly string[] SOURCE_FILES = new string[] { "extension.vsixmanifest",
                                                        "ispPlugin.dll",
                                                        "ispPlugin.pkgdef",
                                                        "ispPlugin.vsix"
                                                      };

        private readonly string[] DEST_FILES = new string[] { "extension.vsixmanifest",
                                                        "ispPlugin.dll",
                                                        "ispPlugin.pkgdef",
                                                        "ispPlugin.vsix",
                                                      };
        private System.ComponentModel.IContainer components = null;

        public Installer1()
        {
            InitializeComponent();
        }

        private string GetVSInstallPath()
        {
            Microsoft.Win32.RegistryKey vsKey;

            // Get the VS Instal directory
            // In 64bit, the install path can be found at HKLM
            // in 32 bit, the path can be found at HKCU

            // Check if it is 64bit - Check if HKLM!=null
            vsKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\10.0");
            string installPath;
            if (vsKey == null)//32 bit?
            {
                vsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\VisualStudio\\10.0_Config");
                if (vsKey != null)
                    vsKey.Close();
                installPath = "C:\\Program Files (x86)\\Microsoft Visual Studio 10.0\\Common7\\IDE\\";
                if (System.IO.Directory.Exists(installPath) == false)
                {
                    installPath = "C:\\Program Files\\Microsoft Visual Studio 10.0\\Common7\\IDE\\";
                    if (System.IO.Directory.Exists(installPath) == false)
                    {
                        return String.Empty;
                    }
                }
            }
            else
            {
                installPath = vsKey.GetValue("InstallDir") as string;
                vsKey.Close();
                if (installPath == null)
                {
                    return String.Empty;
                }
            }
            return installPath;
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            stateSaver.Remove("Installed Plugin");
            String sourceDir = Context.Parameters["InstallPath"];


            // Get the directory to which the VS is installed
            String vsInstallDir = GetVSInstallPath();
            if (vsInstallDir == String.Empty) //VS not found, nothing to copy
            {
            }
            else
            {
                // Create the VisualStudioInstallPath\Extensions directory if it does not exist
                if (System.IO.File.Exists(vsInstallDir + "Extensions") == false)
                {
                    System.IO.Directory.CreateDirectory(vsInstallDir + "Extensions");
                }
                // Create the VisualStudioInstallPath\Extensions\GalroRen\ISP\0.3.0 directory if it does not exist
                if (System.IO.File.Exists(vsInstallDir + "Extensions\\GalroRen\\ISP\\0.3.0") == false)
                {
                    System.IO.Directory.CreateDirectory(vsInstallDir + "Extensions\\GalroRen\\ISP\\0.3.0");
                }
                // Delete any existing files in the plugin dir
                string destDir = vsInstallDir + "Extensions\\GalroRen\\ISP\\0.3.0";
                if (System.IO.Directory.GetFiles(destDir).Count() > 0)
                {
                    //Get files in the plugin folder
                    String[] existingFiles = System.IO.Directory.GetFiles(destDir);
                    foreach (String file in existingFiles)
                    {
                        System.IO.File.Delete(file);
                    }
                }

                // Copy the files to plugin dir
                for (int i = 0; i < SOURCE_FILES.Length; ++i)
                {
                    String sourceFile = SOURCE_FILES[i];
                    String destFile = DEST_FILES[i];

                    // copy file
                    try
                    {
                        System.IO.File.Copy(System.IO.Path.Combine(sourceDir, sourceFile), System.IO.Path.Combine(destDir, destFile));
                    }
                    catch (Exception ex)
                    {
                        // Remove the files copied so far, then let the setup report the failure
                        for (int j = 0; j < i; ++j)
                            System.IO.File.Delete(System.IO.Path.Combine(destDir, DEST_FILES[j]));
                        throw;
                    }
                }

                // All the files were copied successfully. So, adding this information to stateSaver
                // in case the user wants to rollback/uninstall
                stateSaver.Add("Installed Plugin", true);
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            bool error = false;

            base.Uninstall(savedState);
            if (savedState.Contains("Installed Plugin") == false)
            {
            }
            else
            {

                String vsInstallDir = GetVSInstallPath();
                if (vsInstallDir == String.Empty) //VS not found, nothing to delete
                {
                    return;
                }

                // Traverse the direcotry recursively and delete all files
                try
                {
                    System.IO.Directory.Delete(Path.Combine(vsInstallDir, "Extensions\\GalroRen\\ISP\\0.3.0"), true);
                }
                catch (Exception ex)
                {
                    error = true;
                }

                // Check if the dir is empty after the delete operation
                if (Directory.EnumerateFiles(Path.Combine(vsInstallDir, "Extensions\\GalroRen\\ISP")).Count() == 0 &&
                    Directory.EnumerateDirectories(Path.Combine(vsInstallDir, "Extensions\\GalroRen\\ISP")).Count() == 0)
                {
                    // Delete the empty product dir
                    try
                    {
                        System.IO.Directory.Delete(Path.Combine(vsInstallDir, "Extensions\\GalroRen\\ISP"));
                    }
                    catch (Exception ex)
                    {
                        error = true;
                    }
                }

                // Check if the dir is empty after the product dir was deleted. If so delete it
                if (Directory.EnumerateFiles(Path.Combine(vsInstallDir, "Extensions\\GalroRen")).Count() == 0 &&
                    Directory.EnumerateDirectories(Path.Combine(vsInstallDir, "Extensions\\GalroRen")).Count() == 0)
                {
                    // Delete the empty vendor dir
                    try
                    {
                        System.IO.Directory.Delete(Path.Combine(vsInstallDir, "Extensions\\GalroRen"));
                    }
                    catch (Exception ex)
                    {
                        error = true;
                    }
                }


                if (!error)
                {
                    savedState.Remove("Installed Plugin");
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
