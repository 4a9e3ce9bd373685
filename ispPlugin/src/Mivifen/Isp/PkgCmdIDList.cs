/*
 * Numeric identifiers, one per package command, kept in one place so each command is referred to
 * by name rather than by its number.
 */
namespace Mivifen.Isp
{
    static class PkgCmdIDList
    {
        public const uint cmdidRunISP = 0x101u;
        public const uint cmdidNumberProcesses = 0x102u;
        public const uint cmdidNumberProcessesGetList = 0x103u;
        public const uint cmdidConfiguration = 0x107u;
        public const uint cmdidSourceAnalyzer = 0x104u;
        public const uint cmdidJavaGUI = 0x105u;
        public const uint cmdidStatusDisplay = 0x106u;
    }
}
