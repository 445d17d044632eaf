/*
 * Hosts the dashboard window and a system tray icon that keeps the app alive when the window is
 * closed. A normal close only hides the window and shows a balloon tip. The tray menu can reopen
 * the window, trigger the view model's turn-on action, or exit. Exit sets a flag first so the next
 * close goes through, and the tray icon is disposed before the application shuts down.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using PrivateAccess.Windows.ViewModels;

namespace PrivateAccess.Windows.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly System.Windows.Forms.NotifyIcon _notifyIcon;
    /// <summary>
    /// Stays false until Exit is chosen from the tray, so any other close request is turned into a
    /// hide.
    /// </summary>
    private bool _allowExit;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        _notifyIcon = CreateNotifyIcon();
        _notifyIcon.Visible = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowExit)
        {
            e.Cancel = true;
            Hide();
            _notifyIcon.ShowBalloonTip(2000, "Block Cross Private Access", "Still running in the system tray.", ToolTipIcon.Info);
            return;
        }

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        base.OnClosing(e);
    }

    private System.Windows.Forms.NotifyIcon CreateNotifyIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Show Dashboard", null, (_, _) => ShowDashboard());
        menu.Items.Add("Service ON", null, async (_, _) => await _viewModel.TurnOnFromTrayAsync());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());

        var icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = "Block Cross Private Access",
            ContextMenuStrip = menu
        };
        icon.DoubleClick += (_, _) => ShowDashboard();
        return icon;
    }

    private void ShowDashboard()
    {
        Show();
        // Resets a minimized window so that reopening from the tray brings it back at normal size.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ExitApplication()
    {
        _allowExit = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
