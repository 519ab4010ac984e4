using JalnoBex.Client.Core;

namespace JalnoBex.Client.UI;

/// <summary>
/// Reports print outcomes as balloon tips on the tray icon.
/// </summary>
internal sealed class TrayNotifier : INotifier
{
    private readonly NotifyIcon _tray;

    public TrayNotifier(NotifyIcon tray)
    {
        _tray = tray;
    }

    public void Info(string title, string message)
    {
        Show(title, message, ToolTipIcon.Info);
    }

    public void Error(string title, string message)
    {
        Show(title, message, ToolTipIcon.Error);
    }

    private void Show(string title, string message, ToolTipIcon icon)
    {
        // Balloon text is limited to 255 characters.
        _tray.ShowBalloonTip(5000, title, message.Length > 255 ? message[..255] : message, icon);
    }
}
