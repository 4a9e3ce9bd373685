/*
 * Gives COM access to a linker tool's output file, extra library directories and extra
 * dependencies as BSTR strings. Same-named properties here carry different DispIds from those in
 * VCLibrarianTool, so each must be called through its own interface.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [Guid("06E06FC2-1392-485A-9871-382D14783B6F"), DefaultMember("toolName"), TypeIdentifier, ComImport]
    public interface VCLinkerTool
    {
        string OutputFile { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string AdditionalLibraryDirectories { [DispId(9)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(9)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string AdditionalDependencies { [DispId(20)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(20)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
