/*
 * Runtime library choices are numbered 0 to 3 in declaration order, so reordering members changes
 * the numbers sent across COM.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("0CD36BB6-D828-4DB9-91BF-AD493EE76B79", "Microsoft.VisualStudio.VCProjectEngine.runtimeLibraryOption")]
    public enum runtimeLibraryOption
    {
        rtMultiThreaded,
        rtMultiThreadedDebug,
        rtMultiThreadedDLL,
        rtMultiThreadedDebugDLL
    }
}
