/*
 * Shows a Windows Forms notification-area icon whose menu items and double-click only raise
 * ShowRequested, ToggleRequested and ExitRequested, leaving the actions to the owner. SetState
 * keeps the tooltip, the disabled status header and the toggle label in step, and Notify shows a
 * balloon. Dispose hides the icon and releases the menu and icon.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VelraRel.Core;

/// <summary>
/// Иконка в трее: меню с состоянием подключения, открытием окна, подключением/отключением
/// и выходом; двойной щелчок по иконке открывает окно.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _toggle;
    private readonly ToolStripMenuItem _status;

    public event Action? ShowRequested;
    public event Action? ToggleRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        // Иконка берётся из самого exe, при неудаче — стандартная.
        Icon icon;
        // A null process path becomes "", which throws, so both a failed extraction and a null
        // result fall back to the stock application icon.
        try { icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application; }
        catch { icon = SystemIcons.Application; }

        _icon = new NotifyIcon
        {
            Icon = icon,
            Visible = true,
            Text = "VELRAREL · отключено",
        };

        var menu = new ContextMenuStrip { ShowImageMargin = false };

        _status = new ToolStripMenuItem("отключено") { Enabled = false };   // заголовок, не кнопка
        menu.Items.Add(_status);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Открыть окно", null, (_, _) => ShowRequested?.Invoke())
        {
            Font = new Font(SystemFonts.MenuFont!, System.Drawing.FontStyle.Bold),
        });
        // The item is kept in a field so SetState can relabel it; the handler only raises the
        // event, and the owner decides whether to connect or disconnect.
        _toggle = new ToolStripMenuItem("Подключить", null, (_, _) => ToggleRequested?.Invoke());
        menu.Items.Add(_toggle);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Выйти", null, (_, _) => ExitRequested?.Invoke()));

        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    public void SetState(bool connected, string text)
    {
        // подсказка иконки ограничена по длине
        var title = connected ? "VELRAREL · подключено · " + text : "VELRAREL · отключено";
        // Capping at 62 characters keeps a long server name from pushing the tooltip past its
        // limit.
        _icon.Text = title.Length > 62 ? title[..62] : title;
        _status.Text = connected ? "подключено · " + text : "отключено";
        _toggle.Text = connected ? "Отключить" : "Подключить";
    }

    public void Notify(string title, string text)
    {
        // The balloon stays for 4000 ms; any failure is swallowed.
        try { _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.Info); }
        catch { /* баннер не критичен */ }
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the notification area at once.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
