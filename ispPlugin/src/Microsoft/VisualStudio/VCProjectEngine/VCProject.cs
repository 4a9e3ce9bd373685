/*
 * Extends VCProjectItem with COM access to a project's configurations and to adding and removing
 * files.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Runtime.InteropServices;

    [ComImport, Guid("885C172E-5B7A-43B9-8AD0-697F48233772"), TypeIdentifier]
    public interface VCProject : VCProjectItem
    {
        /// <summary>
        /// Comes back as an untyped IDispatch object, so callers must cast or late-bind to use it.
        /// </summary>
        object Configurations { [DispId(0x328)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(0x323)]
        object AddFile([MarshalAs(UnmanagedType.BStr)] string bstrPath);
        [DispId(0x326)]
        void RemoveFile([MarshalAs(UnmanagedType.IDispatch), In] object File);
    }
}
