/*
 * Values run from 0 to 2 in declaration order, and VCDebugSettings.MPIAcceptMode takes one of
 * them.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("0CD36BB6-D828-4DB9-91BF-AD493EE76B79", "Microsoft.VisualStudio.VCProjectEngine.enumMPIAcceptModes")]
    public enum enumMPIAcceptModes
    {
        eMPIAcceptSubnets,
        eMPIAcceptSpecific,
        eMPIAcceptAny
    }
}
