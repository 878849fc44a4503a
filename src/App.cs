using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using FlowDirection = System.Windows.FlowDirection;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using System.Drawing;
using System.Windows.Forms;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using FontFamily = System.Windows.Media.FontFamily;
using SystemIcons = System.Drawing.SystemIcons;
using TextDecorations = System.Windows.TextDecorations;
namespace VelraRel;

public partial class App : System.Windows.Application
{
    private const string MutexId = "Local\\VelraRel.SingleInstance";
    private const string EventId = "Local\\VelraRel.Activate";

    private static System.Threading.Mutex _instance;
    private System.Threading.EventWaitHandle _activate;
    private volatile bool _stopWatching;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Created before the instance check so a second launch opens the same named event and
            // can signal it. AutoReset wakes one wait per Set. If creation fails, the field stays
            // null, the second copy quits without signalling and no watcher runs.
            _activate = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, EventId);
        }
        catch
        {
        }

        if (!TryAcquireInstance())
        {
            try
            {
                _activate?.Set();
            }
            catch
            {
            }

            Shutdown();
            return;
        }

        var w = new MainWindow();
        MainWindow = w;

        // Запуск с `--minimized` (например, автозапуск) — окно остаётся
        // скрытым и сразу уходит в трей.
        if (System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(),
            a => a == "--minimized"))
            w.StartHidden = true;

        w.Show();
        WatchActivationRequests(w);
    }

    private static bool TryAcquireInstance()
    {
        // Short retry window — absorbs quick restart-after-quit races without
        // blocking the UI for long.
        for (int i = 0; i < 4; i++)
        {
            // Asks for initial ownership. When createdNew is false another process holds it, so
            // only the handle is dropped. Four tries with 700 ms pauses block startup for up to
            // 2.8 s.
            var mutex = new System.Threading.Mutex(true, MutexId, out var createdNew);
            if (createdNew) { _instance = mutex; return true; }

            mutex.Dispose();
            System.Threading.Thread.Sleep(700);
        }
        return false;
    }

    /// <summary>
    /// Отдаёт OS-mutex, если процесс сам решает перезапуститься: иначе новый процесс
    /// увидит владельца и откажется стартовать.
    /// </summary>
    public static void ReleaseInstanceLock()
    {
        // ReleaseMutex succeeds only on the thread that acquired it. Each step is caught so
        // Dispose and the null reset still happen.
        try { _instance?.ReleaseMutex(); } catch { }
        try { _instance?.Dispose(); } catch { }
        _instance = null;
    }

    private void WatchActivationRequests(MainWindow window)
    {
        if (_activate == null) return;

        var evt = _activate;
        var t = new System.Threading.Thread(() =>
        {
            while (!_stopWatching)
            {
                bool signaled;
                // The 400 ms timeout lets the loop recheck _stopWatching, so it stops within about
                // 400 ms of exit.
                try { signaled = evt.WaitOne(400); }
                catch { break; }

                if (!signaled || _stopWatching) continue;
                // RestoreFromTray runs on the UI thread. BeginInvoke keeps the watcher from
                // waiting on it.
                try { Dispatcher.BeginInvoke((System.Action)window.RestoreFromTray); }
                catch { break; }
            }
        })
        { IsBackground = true, Name = "fenronor-activate" };
        t.Start();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _stopWatching = true;
        ReleaseInstanceLock();
        base.OnExit(e);
    }
}
