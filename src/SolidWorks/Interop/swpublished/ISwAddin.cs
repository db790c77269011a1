/*
 * Declares a COM interface, identified by its GUID and bound through IUnknown, with one call that
 * receives a host object and an integer cookie and one that disconnects.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.swpublished
{
    [Guid("DA306A0D-EAC5-4406-8610-B1DA805D9270")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface ISwAddin
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool ConnectToSW([MarshalAs(UnmanagedType.IDispatch)][In] object ThisSW, [In] int Cookie);

        [MethodImpl(MethodImplOptions.InternalCall)]
        bool DisconnectFromSW();
    }
}
