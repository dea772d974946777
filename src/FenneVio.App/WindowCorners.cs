using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FenneVio.App;

/// <summary>
/// Asks DWM for rounded corners: the large radius for the main window, the small one for dialogs.
/// Windows before 11 refuse the attribute; the main window then keeps its own clip.
/// </summary>
internal sealed class WindowCorners(Window window, bool large = true)
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwcpRound = 2, DwmwcpRoundSmall = 3;

    internal void Attach()
    {
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();
        else window.SourceInitialized += (_, _) => Apply();
    }

    private void Apply()
    {
        var preference = large ? DwmwcpRound : DwmwcpRoundSmall;
        // The HRESULT is ignored on purpose: an unsupported attribute only leaves square corners.
        _ = DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DwmwaWindowCornerPreference, ref preference, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
