/*
 * Declares the COM interop types of the Visual C++ project engine that the plugin calls into: a
 * collection, a debugger kind, a compiler tool's settings and a project configuration. Each
 * interface carries ComImport, a GUID and TypeIdentifier, so the runtime treats it as equivalent
 * to the engine's own type with that identity, and calls on it reach the engine's COM object by
 * DispId. Members that return another engine object give back an untyped IDispatch object, which
 * the caller casts to the interface it needs. Strings cross as BSTRs in both directions.
 */
namespace Microsoft.VisualStudio.VCProjectEngine {
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("CE4191C3-0F46-4F66-ACF2-BBFECE3B8B7B")]
    [System.Reflection.DefaultMemberAttribute("Item")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IVCCollection : System.Collections.IEnumerable {
        
        /// <summary>
        /// DispId -4 is the standard DISPID_NEWENUM. The custom marshaler wraps the COM enumerator
        /// as a .NET IEnumerator, which lets foreach walk the collection. The new modifier hides
        /// IEnumerable.GetEnumerator so that this marshaled declaration is the one used.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(-4)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalCookie="", MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler" +
            ", CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d5" +
            "0a3a")]
        new System.Collections.IEnumerator GetEnumerator();
        
        /// <summary>
        /// DispId 0 makes this the default member, in line with DefaultMember("Item"). Index is
        /// sent as a VARIANT, so a boxed int or string crosses as it is.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object Item([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Index);
    }
    
    /// <summary>
    /// The scope GUID and full name identify the enum for type equivalence. Values cross as plain
    /// integers, so each number must stay the one the engine uses.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("0CD36BB6-D828-4DB9-91BF-AD493EE76B79", "Microsoft.VisualStudio.VCProjectEngine.TypeOfDebugger")]
    public enum TypeOfDebugger {
        
        DbgNativeOnly = 0,
        
        DbgManagedOnly = 1,
        
        DbgMixed = 2,
        
        DbgAuto = 3,
        
        DbgScript = 4,
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("F6DEA060-B8B5-48BC-8986-AC2BB5E4788C")]
    [System.Reflection.DefaultMemberAttribute("toolName")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface VCCLCompilerTool {
        
        /// <summary>
        /// The getter and setter repeat the property's DispId 10. Each accessor is dispatched on
        /// its own, so all three numbers must agree.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string AdditionalIncludeDirectories { [System.Runtime.InteropServices.DispIdAttribute(10)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        get; [System.Runtime.InteropServices.DispIdAttribute(10)]
        [param: System.Runtime.InteropServices.In()]
        [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        set; }
        
        /// <summary>
        /// The enum crosses as its integer value, with no BSTR marshaling.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(125)]
        runtimeLibraryOption RuntimeLibrary { [System.Runtime.InteropServices.DispIdAttribute(125)]
        get; [System.Runtime.InteropServices.DispIdAttribute(125)]
        [param: System.Runtime.InteropServices.In()]
        set; }
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0168EA0D-6DB0-457E-BDDD-27FD7A3EDFBB")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface VCConfiguration {
        
        [System.Runtime.InteropServices.DispIdAttribute(705)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string Name { [System.Runtime.InteropServices.DispIdAttribute(705)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        get; [System.Runtime.InteropServices.DispIdAttribute(705)]
        [param: System.Runtime.InteropServices.In()]
        [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        set; }
        
        /// <summary>
        /// Read-only, with no setter declared; the result is an IDispatch object to be cast by the
        /// caller.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(706)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object Platform { [System.Runtime.InteropServices.DispIdAttribute(706)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        get; }
        
        [System.Runtime.InteropServices.DispIdAttribute(728)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object DebugSettings { [System.Runtime.InteropServices.DispIdAttribute(728)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        get; }
        
        /// <summary>
        /// Returned as an untyped IDispatch object, like Platform and DebugSettings.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(707)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object Tools { [System.Runtime.InteropServices.DispIdAttribute(707)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        get; }
        
        /// <summary>
        /// One BSTR goes in and one comes back from the engine.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(709)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string Evaluate([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string In);
    }
}
