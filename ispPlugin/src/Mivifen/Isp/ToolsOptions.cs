/*
 * Holds the verifier's settings as public properties of a DialogPage, which the IDE shows in a
 * property grid. The constructor builds path defaults from the folder of this assembly, and the
 * IDE then replaces them with any stored values. Each grid property names three resource keys, for
 * its category, display name and description. The nested attribute turns a category key into text
 * through the package's Resources. Two hidden, read-only properties recompute on each read:
 * ispui.jar as a FileInfo when the file exists, and the java command with a fallback.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Mivifen.Isp.Attributes;

namespace Mivifen.Isp
{
    /// <summary>
    /// Tools > Options > ISP > General. The IDE keeps the values from one start to the next. The
    /// paths default to the folder of the add-on's own assembly, where the setup puts the
    /// verifier's files.
    /// </summary>
    [Guid("af71aa1b-f9e2-4daa-9a0f-666224e8a58e")]
    public class ToolsOptions : DialogPage
    {
        /// <summary>
        /// Computed once, when the type is first used, from the folder of the loaded assembly. For
        /// example, D:\Ext\Isp.dll gives D:\Ext, so the constructor's IspExecutablePath becomes
        /// D:\Ext\isp.exe. Every path default below except IspDLLPath and JavaPath is built on this
        /// folder.
        /// </summary>
        private static readonly string InstallFolder = Path.GetDirectoryName(typeof(ToolsOptions).Assembly.Location);

        /// <summary>
        /// Category whose name is looked up in Resources.
        /// </summary>
        private sealed class LocalizedCategoryAttribute : CategoryAttribute
        {
            /// <summary>
            /// The key given here is kept as the category's value and is later passed to
            /// GetLocalizedString when the grid first asks for the category text.
            /// </summary>
            public LocalizedCategoryAttribute(string categoryId) : base(categoryId) { }

            /// <summary>
            /// CategoryAttribute calls this once and keeps the key itself as the category when this
            /// returns null, so a key missing from Resources shows as the raw key, such as
            /// ToolsOptions_Category_Paths.
            /// </summary>
            protected override string GetLocalizedString(string value)
            {
                return Resources.ResourceManager.GetString(value);
            }
        }

        /// <summary>
        /// The defaults, until the IDE loads the saved values.
        /// </summary>
        public ToolsOptions()
        {
            ShowIspCompileDialog = true;
            IspExecutablePath = Path.Combine(InstallFolder, "isp.exe");
            IspHeaderPath = Path.Combine(InstallFolder, "include");
            IspLibraryPath = Path.Combine(InstallFolder, "lib");
            // A bare file name rather than a path under InstallFolder, like JavaPath below;
            // nothing in this class resolves either of them against a folder.
            IspDLLPath = "isp.lib";
            IspMPIdotNETLibraryPath = Path.Combine(InstallFolder, "MPI.dll");
            IspUiPath = Path.Combine(InstallFolder, "ispui.jar");
            JavaPath = "java";
            MpishimPath = Path.Combine(InstallFolder, "mpishim.exe");
            // The three-part combine puts the file in the same include folder that IspHeaderPath
            // names.
            IspDebugCodePath = Path.Combine(InstallFolder, "include", "isp_debug.c");
            IspPort = 9999;
            IspReportProgress = true;
            // Properties not assigned here keep the CLR defaults: UseIssueOrder, IspBlockingSends,
            // IspFib, IspMpicalls, IspOpenMP, ProgOutOnly, Verbose, AmpleSetFix and FocusPlus are
            // false, and BoundMix and ExpSome are 0.
            ExpMode = "all";
        }

        /// <summary>
        /// Properties that share a category key are grouped together in the grid: General for this
        /// property and UseIssueOrder, Paths from IspExecutablePath to IspDebugCodePath, and
        /// IspOptions for the rest.
        /// </summary>
        [LocalizedCategory("ToolsOptions_Category_General")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_ShowIspCompileDialog")]
        [LocalizedDescription("ToolsOptions_Description_ShowIspCompileDialog")]
        public bool ShowIspCompileDialog { get; set; }

        [LocalizedCategory("ToolsOptions_Category_General")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_UseIssueOrder")]
        [LocalizedDescription("ToolsOptions_Description_UseIssueOrder")]
        public bool UseIssueOrder { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspExecutablePath")]
        [LocalizedDescription("ToolsOptions_Description_IspExecutablePath")]
        public string IspExecutablePath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspHeaderPath")]
        [LocalizedDescription("ToolsOptions_Description_IspHeaderPath")]
        public string IspHeaderPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspLibraryPath")]
        [LocalizedDescription("ToolsOptions_Description_IspLibraryPath")]
        public string IspLibraryPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspDLLPath")]
        [LocalizedDescription("ToolsOptions_Description_IspDLLPath")]
        public string IspDLLPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspMPIdotNETLibraryPath")]
        [LocalizedDescription("ToolsOptions_Description_IspMPIdotNETLibraryPath")]
        public string IspMPIdotNETLibraryPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspUiPath")]
        [LocalizedDescription("ToolsOptions_Description_IspUiPath")]
        public string IspUiPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_JavaPath")]
        [LocalizedDescription("ToolsOptions_Description_JavaPath")]
        public string JavaPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_MpishimPath")]
        [LocalizedDescription("ToolsOptions_Description_MpishimPath")]
        public string MpishimPath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_Paths")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspDebugCodePath")]
        [LocalizedDescription("ToolsOptions_Description_IspDebugCodePath")]
        public string IspDebugCodePath { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspPort")]
        [LocalizedDescription("ToolsOptions_Description_IspPort")]
        public int IspPort { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspBlockingSends")]
        [LocalizedDescription("ToolsOptions_Description_IspBlockingSends")]
        public bool IspBlockingSends { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspFib")]
        [LocalizedDescription("ToolsOptions_Description_IspFib")]
        public bool IspFib { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspMpicalls")]
        [LocalizedDescription("ToolsOptions_Description_IspMpicalls")]
        public bool IspMpicalls { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspOpenMP")]
        [LocalizedDescription("ToolsOptions_Description_IspOpenMP")]
        public bool IspOpenMP { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_IspReportProgress")]
        [LocalizedDescription("ToolsOptions_Description_IspReportProgress")]
        public bool IspReportProgress { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_ProgOutOnly")]
        [LocalizedDescription("ToolsOptions_Description_ProgOutOnly")]
        public bool ProgOutOnly { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_Verbose")]
        [LocalizedDescription("ToolsOptions_Description_Verbose")]
        public bool Verbose { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_AmpleSetFix")]
        [LocalizedDescription("ToolsOptions_Description_AmpleSetFix")]
        public bool AmpleSetFix { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_FocusPlus")]
        [LocalizedDescription("ToolsOptions_Description_FocusPlus")]
        public bool FocusPlus { get; set; }

        /// <summary>
        /// No range or value check is made on BoundMix, ExpSome or ExpMode in this class, so the
        /// grid stores whatever int or string is entered.
        /// </summary>
        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_BoundMix")]
        [LocalizedDescription("ToolsOptions_Description_BoundMix")]
        public int BoundMix { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_ExpSome")]
        [LocalizedDescription("ToolsOptions_Description_ExpSome")]
        public int ExpSome { get; set; }

        [LocalizedCategory("ToolsOptions_Category_IspOptions")]
        [LocalizedDisplayName("ToolsOptions_DisplayName_ExpMode")]
        [LocalizedDescription("ToolsOptions_Description_ExpMode")]
        public string ExpMode { get; set; }

        /// <summary>
        /// ispui.jar, or null when it isn't there.
        /// </summary>
        [Browsable(false)]
        public FileInfo IspUiFile
        {
            // File.Exists is checked on every read, so the result follows the current setting and
            // the current disk. File.Exists is also false for an empty or malformed path, so such
            // a setting gives null here instead of an exception from the FileInfo constructor.
            get { return File.Exists(IspUiPath) ? new FileInfo(IspUiPath) : null; }
        }

        /// <summary>
        /// The java executable; an empty setting means the one on the PATH.
        /// </summary>
        [Browsable(false)]
        public string JavaExecutable
        {
            // Clearing the setting in the grid therefore behaves like the constructor's default,
            // which is the same bare "java".
            get { return string.IsNullOrEmpty(JavaPath) ? "java" : JavaPath; }
        }
    }
}
