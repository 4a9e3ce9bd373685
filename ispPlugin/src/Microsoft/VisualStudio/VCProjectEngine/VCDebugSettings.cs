/*
 * Exposes a C++ project's debug launch settings to managed code through COM: the program to run,
 * its arguments and working directory, the debugger choice, and a group of MPI launch settings
 * with an accept mode and filter. Each property's getter and setter carry the same DispId, so
 * late-bound reads and writes reach one property, and every string crosses as a BSTR.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier, Guid("B534E0D7-DC24-4E8F-8354-E451FE192250")]
    [ComImport]
    public interface VCDebugSettings
    {
        string Command { [DispId(0x910)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x910)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string CommandArguments { [DispId(0x912)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x912)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string WorkingDirectory { [DispId(0x911)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x911)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        TypeOfDebugger DebuggerType { [DispId(0x913)] get; [DispId(0x913)] [param: In] set; }
        /// <summary>
        /// Typed with the eDebuggerTypes enum declared alongside, whereas DebuggerType above uses
        /// TypeOfDebugger.
        /// </summary>
        eDebuggerTypes DebuggerFlavor { [DispId(0x91e)] get; [DispId(0x91e)] [param: In] set; }
        string MPIRunCommand { [DispId(0x91f)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x91f)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string MPIRunArguments { [DispId(0x920)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x920)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string MPIRunWorkingDirectory { [DispId(0x921)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x921)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ApplicationCommand { [DispId(0x922)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x922)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ApplicationArguments { [DispId(0x923)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x923)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        string ShimCommand { [DispId(0x924)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x924)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Takes a value of the enumMPIAcceptModes enum declared alongside.
        /// </summary>
        enumMPIAcceptModes MPIAcceptMode { [DispId(0x94d)] get; [DispId(0x94d)] [param: In] set; }
        string MPIAcceptFilter { [DispId(0x94e)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x94e)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}
