/*
 * Exposes a platform's include directories through COM as one read-write BSTR property.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier, ComImport, Guid("9E1E9136-B3E5-4502-87C0-96C64F359BA5")]
    public interface VCPlatform
    {
        string IncludeDirectories { [DispId(0x9c5)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x9c5)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
