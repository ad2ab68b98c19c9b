using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TripperSnipper;

// The few calls that go straight to Windows.
public static class Native
{
    /// <summary>
    /// Values of the DWMWINDOWATTRIBUTE enumeration that DwmSetWindowAttribute accepts.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;
    private const int BorderColor = 34;
    private const int CaptionColor = 35;
    private const int TextColor = 36;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// Paints the system caption bar dark to match the window. Applied as soon as the window has a handle.
    public static void DarkTitleBar(Window window)
    {
        void Apply()
        {
            nint handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int dark = 1;
            // The HRESULT is ignored. Where Windows doesn't support an attribute, the call fails
            // and that part keeps its default look.
            DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int));

            // Colours are COLORREF, 0x00BBGGRR.
            int caption = 0x13151B;
            DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
            int text = 0x98A8BF;
            DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
            int border = 0x2A303A;
            DwmSetWindowAttribute(handle, BorderColor, ref border, sizeof(int));
        }

        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Apply();
            return;
        }
        // There is no handle yet, and SourceInitialized is the first point one exists. The check
        // above matters because the event doesn't fire again for a window that already has one.
        window.SourceInitialized += (_, _) => Apply();
    }

    /// Opens a link or file with whatever Windows has registered for it.
    public static void Open(string target)
    {
        try
        {
            // Disposing lets go of the handle to the started program, which carries on running.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch
        {
            // Nothing registered to open it; not worth interrupting the user over.
        }
    }
}
