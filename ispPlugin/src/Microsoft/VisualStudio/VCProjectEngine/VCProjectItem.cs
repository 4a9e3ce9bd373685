namespace Microsoft.VisualStudio.VCProjectEngine
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base of VCProject; no member of it is called, so none is declared.
    /// </summary>
    [ComImport, Guid("75D2F731-97C4-420A-9AE4-B6C961DE52CD"), TypeIdentifier]
    public interface VCProjectItem
    {
    }
}
