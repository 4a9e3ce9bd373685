/*
 * Gives COM access to a project's References collection, returned as a typed interface rather than
 * IDispatch.
 */
namespace VSLangProj
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("2CFB826F-F6BF-480D-A546-95A0381CC411"), TypeIdentifier, ComImport]
    public interface VSProject
    {
        References References { [DispId(1)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
