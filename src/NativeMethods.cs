using System.Runtime.InteropServices;

namespace ObneTix.App;

/// <summary>Win32 calls the app needs.</summary>
internal static class NativeMethods
{
    /// <summary>Frees an HICON, such as the one Bitmap.GetHicon returns.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyIcon(IntPtr handle);
}
