using System.Drawing.Imaging;
using System.Reflection;

namespace JalnoBex.Client.UI;

internal static class TrayBranding
{
    // Not localised: it is the product name.
    public const string ProductName = "JalnoBex";
    /// <summary>
    /// The tooltip is the product name, well under the NotifyIcon text limit.
    /// </summary>
    public const string Tooltip = ProductName;

    public const string IconResourceName = "JalnoBex.ico";

    public static Stream OpenIconStream()
    {
        // The resource name is matched exactly and case-sensitively; a missing icon fails at
        // startup rather than leaving an empty tray icon.
        return typeof(TrayBranding).Assembly.GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException("The application icon is not embedded: " + IconResourceName);
    }

    public static Icon LoadIcon(Size size)
    {
        using Stream stream = OpenIconStream();
        return new Icon(stream, size);
    }

    public static Icon LoadTrayIcon()
    {
        // Taking the small system icon size lets the tray pick up the DPI scaling.
        return LoadIcon(SystemInformation.SmallIconSize);
    }

    /// <summary>The image sizes an .ico file contains, via its directory entries.</summary>
    public static IReadOnlyList<int> IconSizes(Stream ico)
    {
        using var reader = new BinaryReader(ico, System.Text.Encoding.ASCII, leaveOpen: true);
        reader.ReadUInt16(); // reserved
        // In an ICONDIR header, type 1 marks an icon; type 2 would be a cursor.
        if (reader.ReadUInt16() != 1)
        {
            throw new InvalidDataException("Not an .ico file.");
        }

        ushort count = reader.ReadUInt16();
        var sizes = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            byte width = reader.ReadByte();
            // Each directory entry is 16 bytes: width, then 15 more, with height up to the image
            // offset.
            reader.ReadBytes(15); // height .. offset, which the size check does not need
            // A stored width of 0 means 256 pixels, because the byte cannot hold 256.
            sizes.Add(width == 0 ? 256 : width);
        }

        return sizes;
    }
}

/// <summary>
/// A tiny hidden top-level window that exists only to own the menu items' modal dialogs and to marshal work back onto
/// the UI thread.
/// </summary>
internal sealed class TrayWindow : Form
{
    private const int WmClose = 0x0010;
    private const int WmQueryEndSession = 0x0011;
    private const int WmEndSession = 0x0016;
    private const int WsExToolWindow = 0x00000080;

    private readonly Action _exit;

    public TrayWindow(Action exit)
    {
        _exit = exit;

        Text = TrayBranding.ProductName;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(1, 1);
        Location = new Point(-32000, -32000); // belt and braces: never visible while SetVisibleCore is overridden
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ExStyle |= WsExToolWindow; // WS_EX_TOOLWINDOW keeps it out of alt-tab and out of the taskbar
            return cp;
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // Always passing false keeps the form hidden even if Show or Application.Run tries to
        // display it.
        base.SetVisibleCore(false);
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WmClose:
                // Closing the hidden window quits the app.
                BeginInvoke(_exit);
                // A zero result together with skipping base.WndProc stops the default handling
                // from destroying the window.
                m.Result = IntPtr.Zero;
                return;

            case WmQueryEndSession:
                // Let Windows restart or log off; this app has nothing unsaved to protect.
                m.Result = (IntPtr)1;
                return;

            case WmEndSession:
                // A non-zero WParam means the session really is ending; zero means it was
                // cancelled, so the app keeps running.
                if (m.WParam != IntPtr.Zero)
                {
                    // Called directly, not posted, because after this message returns the process
                    // may be ended before a posted call runs.
                    _exit();
                }

                m.Result = IntPtr.Zero;
                return;
        }

        base.WndProc(ref m);
    }
}
