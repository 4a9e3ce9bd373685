/*
 * Gives COM access to a librarian tool's output file, extra dependencies and extra library
 * directories as BSTR strings. The TypeIdentifier and Guid attributes let the runtime treat this
 * interface as equivalent to other declarations with the same identity.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [DefaultMember("toolName"), TypeIdentifier, Guid("E5778BFF-3398-45C4-9A38-BFF45FBCA3BC")]
    [ComImport]
    public interface VCLibrarianTool
    {
        string OutputFile { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string AdditionalDependencies { [DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(3)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string AdditionalLibraryDirectories { [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(4)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
