// Interop declarations of the Windows Script Host Object Model (wshom.ocx, typelib
// {F935DC20-1CF0-11D0-ADB9-00C04FD58A0B}), standing in for the COM reference that does not
// resolve on this machine. Only what ShellUtil.ResolveLink calls; both interfaces are called
// late-bound through IDispatch with the typelib's DISPIDs.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShell3
    {
        [DispId(0x3EA)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell : IWshShell3
    {
    }

    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
    public class WshShellClass
    {
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(0x3ED)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
