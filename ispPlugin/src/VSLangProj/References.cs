/*
 * A project's reference collection, in which Add takes a path and returns a Reference.
 */
namespace VSLangProj
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [ComImport, Guid("B8758EE4-0553-4BC9-8432-440449D35C14"), TypeIdentifier, DefaultMember("Item")]
    public interface References : IEnumerable
    {
        /// <summary>
        /// DispId -4 is COM's standard enumerator id. The custom marshaler adapts the returned
        /// IEnumVARIANT to a .NET IEnumerator, and the new modifier replaces IEnumerable's member
        /// with this one.
        /// </summary>
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=1.0.3300.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new IEnumerator GetEnumerator();
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Reference Add([MarshalAs(UnmanagedType.BStr), In] string bstrPath);
    }
}
