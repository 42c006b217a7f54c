/*
 * Shows a notification-area icon whose menu entries, double-click and balloon clicks only raise
 * events, so subscribers do the actual work. The icon image comes from an embedded WPF resource
 * when it can be read, otherwise the stock shield. Long alerts are shortened before showing, and
 * Dispose hides the icon before releasing it.
 */
using System.IO;
using System.Windows.Forms;

namespace Alneto.Dashboard;

// Tray icon with a right-click menu and balloon alerts. Uses a unique
// shield icon; falls back to the stock shield if the .ico can't load.
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public event EventHandler? OpenRequested;
    public event EventHandler? QuickScanRequested;
    public event EventHandler? WifiCheckRequested;
    public event EventHandler? ExitRequested;

    public TrayIcon()
    {
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(out _),
            Text = "ALNETO Security",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        // Each entry raises its event through a null-conditional invoke, so a click with no
        // subscriber does nothing.
        _icon.ContextMenuStrip.Items.Add("Open ALNETO Security", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        _icon.ContextMenuStrip.Items.Add("Quick scan (Defender)", null, (_, _) => QuickScanRequested?.Invoke(this, EventArgs.Empty));
        _icon.ContextMenuStrip.Items.Add("Check Wi-Fi safety", null, (_, _) => WifiCheckRequested?.Invoke(this, EventArgs.Empty));
        _icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
        _icon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        // Double-clicking the icon and clicking a balloon both raise OpenRequested, as the first
        // menu entry does.
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public static System.Drawing.Icon LoadIcon(out bool fromResources)
    {
        try
        {
            // Errors of the four filtered kinds are caught below, and a null result or null stream
            // falls through, so both end with the stock shield.
            var res = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Alneto.Dashboard;component/Assets/alneto.ico"));
            if (res?.Stream is { } stream)
            {
                using (stream)
                {
                    fromResources = true;
                    return new System.Drawing.Icon(stream, SystemInformation.SmallIconSize);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UriFormatException or InvalidOperationException)
        {
            // Icon broken or Application.Current unavailable — use stock shield.
        }
        fromResources = false;
        return System.Drawing.SystemIcons.Shield;
    }

    public void Notify(string title, string message, bool warning)
    {
        // A 300-character message becomes its first 247 characters plus "...", 250 in all.
        if (message.Length > 250)
            message = message.Substring(0, 247) + "...";
        _icon.ShowBalloonTip(8000, "ALNETO Security - " + title, message,
            warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
