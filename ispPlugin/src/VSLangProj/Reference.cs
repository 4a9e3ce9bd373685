/*
 * Exposes one project reference through COM: its name and path as read-only BSTRs, plus a Remove
 * call.
 */
namespace VSLangProj
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier, ComImport, Guid("35D6FB50-35B6-4C81-B91C-3930B0D95386")]
    public interface Reference
    {
        [DispId(4)]
        void Remove();
        string Name { [DispId(5)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        string Path { [DispId(8)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
