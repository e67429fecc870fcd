/*
 * Declares a COM workspace interface that connects to a data path with a username and password,
 * creates further objects by name, and disconnects. It is IDispatch-only, so each call is
 * dispatched by its DispId rather than by its position in the interface.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SageDataObject220
{
    /// <summary>
    /// TypeIdentifier with this Guid lets the runtime treat this local declaration as the same type
    /// as any other interface that carries the same Guid.
    /// </summary>
    [Guid("7075CC64-F056-11D0-A34B-000000000000")]
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWorkSpace
    {
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(4)]
        bool Connect([MarshalAs(UnmanagedType.BStr)] string Path = "", [MarshalAs(UnmanagedType.BStr)] string Usr = "", [MarshalAs(UnmanagedType.BStr)] string Psw = "", [MarshalAs(UnmanagedType.BStr)] string Unique = "");

        /// <summary>
        /// The object comes back as a plain IDispatch reference, so the caller has to cast it or
        /// use it late-bound.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateObject([MarshalAs(UnmanagedType.BStr)] string Name);

        [DispId(6)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void Disconnect();
    }
}
