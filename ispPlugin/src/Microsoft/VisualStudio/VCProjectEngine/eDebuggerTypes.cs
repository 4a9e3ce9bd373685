/*
 * Lists debugger kinds by implicit value, from 0 for eLocalDebugger up to 5 for eDebuggerTypeLast,
 * so reordering members changes the numbers passed through COM.
 */
namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("0CD36BB6-D828-4DB9-91BF-AD493EE76B79", "Microsoft.VisualStudio.VCProjectEngine.eDebuggerTypes")]
    public enum eDebuggerTypes
    {
        eLocalDebugger,
        eRemoteDebugger,
        eWebSvcDebugger,
        eClusterDebugger,
        eWebBrowserDebugger,
        eDebuggerTypeLast
    }
}
